/*
 * Loads one month's sales budget lines through a scoped service and shows them filtered by the
 * search text, with totals. Changing the month starts a load. Each load takes a version number, so
 * only the newest one may write rows, status and the busy flag. The full result stays in _all and
 * is filtered again into Rows on every search change, which also recomputes both totals from the
 * visible rows.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Presupuesto de Ventas: partidas del presupuesto para un mes.
/// </summary>
public sealed partial class PresupuestoViewModel : ObservableObject
{
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Unfiltered rows from the latest accepted load; ApplyFilter always reads from here, never
    /// from Rows.
    /// </summary>
    private List<PresupuestoPartidaRow> _all = new();
    /// <summary>
    /// Incremented by every load; a load whose number no longer matches has been superseded.
    /// </summary>
    private int _loadVersion;

    public PresupuestoViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
        var culture = new CultureInfo("es-PE");
        // Mesv is the two-digit month ("01" to "12") passed to the service, and Name is the
        // title-cased es-PE month name.
        Months = Enumerable.Range(1, 12)
            .Select(m => new MonthOption(m.ToString("00", CultureInfo.InvariantCulture),
                culture.TextInfo.ToTitleCase(culture.DateTimeFormat.GetMonthName(m))))
            .ToList();
        // Assigning the backing field skips OnSelectedMonthChanged, so construction triggers no
        // load; in March the index is 2 and Mesv is "03".
        selectedMonth = Months[Math.Clamp(DateTime.Today.Month, 1, 12) - 1];
    }

    public IReadOnlyList<MonthOption> Months { get; }
    public ObservableCollection<PresupuestoPartidaRow> Rows { get; } = new();

    /// <summary>Mes cuyas partidas se cargan cada vez que cambia.</summary>
    [ObservableProperty]
    private MonthOption selectedMonth;

    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private bool statusIsError;
    [ObservableProperty] private string searchText = string.Empty;
    [ObservableProperty] private string statusMessage = string.Empty;
    [ObservableProperty] private string totalMes = "0.00";
    [ObservableProperty] private string totalAcumulado = "0.00";

    [RelayCommand]
    private async System.Threading.Tasks.Task LoadAsync()
    {
        // If a second load starts before this await returns, the versions differ and this one's
        // results are dropped.
        var version = ++_loadVersion;
        IsBusy = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var reader = scope.ServiceProvider.GetRequiredService<IFenrinoPresupuestoService>();
            var result = await reader.LoadAsync(SelectedMonth.Mesv);
            if (version != _loadVersion) return;
            _all = result.Rows.ToList();
            StatusMessage = result.Message;
            StatusIsError = !result.Succeeded;
            ApplyFilter();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Presupuesto: error al cargar");
            // The error is still logged, but a stale failure must not overwrite the newer load's
            // status.
            if (version != _loadVersion) return;
            StatusMessage = "No se pudo cargar el presupuesto: " + ex.Message;
            StatusIsError = true;
        }
        finally { if (version == _loadVersion) IsBusy = false; }
    }

    private void ApplyFilter()
    {
        // A search of only spaces trims to empty and shows every row.
        var query = SearchText.Trim();
        var filtered = query.Length == 0
            ? _all
            : _all.Where(r =>
                r.Codigo.Contains(query, StringComparison.OrdinalIgnoreCase)
                || r.Nombre.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();

        Rows.Clear();
        foreach (var r in filtered) Rows.Add(r);
        // Sums only the filtered rows; 1234.5 formats as "1,234.50" regardless of the user's
        // culture.
        TotalMes = filtered.Sum(r => r.NetoMes).ToString("N2", CultureInfo.InvariantCulture);
        TotalAcumulado = filtered.Sum(r => r.NetoAcumulado).ToString("N2", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The task is discarded; LoadAsync catches its own exceptions and reports them through
    /// StatusMessage.
    /// </summary>
    partial void OnSelectedMonthChanged(MonthOption value) => _ = LoadAsync();
    partial void OnSearchTextChanged(string value) => ApplyFilter();

    public sealed record MonthOption(string Mesv, string Name)
    {
        public override string ToString() => Name;
    }
}
