/*
 * Loads the accounting lines of one voucher, identified by origin, voucher number and an optional
 * month, and shows them in a grid that is filtered in memory. LoadAsync opens a service scope,
 * asks IBankVoucherAnalysisService for the lines, refills Lines and attaches FilterLine to the
 * default collection view of Lines. Each filter property change calls Refresh on that same view,
 * which runs FilterLine again over every line. Filters typed before the first load only take
 * effect once LoadAsync installs the predicate. Failures and empty results are shown through
 * ErrorMessage instead of being thrown.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Banking;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

public partial class FenrinoVoucherDetailViewModel : ObservableObject
{
    /// <summary>
    /// Each load creates its own scope from this factory and disposes it when the load ends, so
    /// services resolved for the query last only for that call.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    public FenrinoVoucherDetailViewModel(IServiceScopeFactory scopeFactory, string origen, string vou, string? mesv = null)
    {
        _scopeFactory = scopeFactory;
        Origen = origen;
        Vou = vou;
        Mesv = mesv;
    }

    public string Origen { get; }
    public string Vou { get; }
    /// <summary>
    /// Passed unchanged as the last argument to GetVoucherDetailAsync, and stays null when the
    /// caller gives no month.
    /// </summary>
    public string? Mesv { get; }

    [ObservableProperty]
    private bool isBusy;

    /// <summary>Grilla del voucher: una fila por línea de asiento. Los filtros se aplican en memoria mediante CollectionViewSource.</summary>
    public ObservableCollection<BankVoucherDetailLineDto> Lines { get; } = new();

    [ObservableProperty] private string filterCuenta = string.Empty;
    [ObservableProperty] private string filterNombre = string.Empty;
    [ObservableProperty] private string filterDebe = string.Empty;
    [ObservableProperty] private string filterHaber = string.Empty;
    [ObservableProperty] private string filterMon = string.Empty;
    [ObservableProperty] private string filterTc = string.Empty;
    [ObservableProperty] private string filterDoc = string.Empty;
    [ObservableProperty] private string filterNumero = string.Empty;
    [ObservableProperty] private string filterRuc = string.Empty;
    [ObservableProperty] private string filterRazonSocial = string.Empty;
    [ObservableProperty] private string filterGlosa = string.Empty;
    [ObservableProperty] private string errorMessage = string.Empty;

    [RelayCommand]
    private async Task LoadAsync()
    {
        // IsBusy is reset in the finally block, so it clears on success, on an empty result and on
        // an exception.
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IBankVoucherAnalysisService>();
            var lines = await service.GetVoucherDetailAsync(Origen, Vou, default, Mesv);

            // Lines is cleared only after the service returns, so a failed reload leaves the
            // previous lines on screen, and a successful one replaces them instead of appending.
            Lines.Clear();
            foreach (var line in lines)
            {
                Lines.Add(line);
            }

            // An empty result is not an exception from the service, but the user still gets a
            // message.
            if (Lines.Count == 0)
            {
                ErrorMessage = "No se encontraron líneas para este voucher — puede que se haya eliminado directamente en Fenrino.";
            }

            // The default view is shared per source collection, so RefreshFilter later refreshes
            // the view that holds this predicate.
            CollectionViewSource.GetDefaultView(Lines).Filter = FilterLine;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al leer el detalle del voucher {Origen}-{Vou} (mes {Mesv})", Origen, Vou, Mesv);
            // GetBaseException gives the innermost exception, so the message shows the root error
            // rather than an outer wrapper's text.
            ErrorMessage = "No se pudo leer el detalle del voucher: " + ex.GetBaseException().Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool FilterLine(object obj)
    {
        // Items that are not voucher lines are never hidden.
        if (obj is not BankVoucherDetailLineDto line)
        {
            return true;
        }

        // Every filter must match. Amounts are compared as invariant N2/N3 text, so for a Debe of
        // 1234.5 the text is "1,234.50": the filter "34.5" matches it, but "1234" does not.
        return Matches(line.AccountCode, FilterCuenta)
            && Matches(line.AccountName, FilterNombre)
            && Matches(line.Debe.ToString("N2", CultureInfo.InvariantCulture), FilterDebe)
            && Matches(line.Haber.ToString("N2", CultureInfo.InvariantCulture), FilterHaber)
            && Matches(line.Moneda, FilterMon)
            && Matches(line.Tc.ToString("N3", CultureInfo.InvariantCulture), FilterTc)
            && Matches(line.Doc, FilterDoc)
            && Matches(line.Numero, FilterNumero)
            && Matches(line.Rut, FilterRuc)
            && Matches(line.PartyName, FilterRazonSocial)
            && Matches(line.Glosa, FilterGlosa);
    }

    private static bool Matches(string? value, string? filter)
    {
        // A blank or whitespace-only filter matches every line. A null value counts as an empty
        // string, so it matches only a blank filter. Matching is a case-insensitive substring
        // test.
        return string.IsNullOrWhiteSpace(filter)
            || (value ?? string.Empty).Contains(filter, StringComparison.OrdinalIgnoreCase);
    }

    private void RefreshFilter()
    {
        CollectionViewSource.GetDefaultView(Lines).Refresh();
    }

    /// <summary>
    /// These generated change hooks call Refresh. Before LoadAsync sets the Filter, a refresh still
    /// shows every line.
    /// </summary>
    partial void OnFilterCuentaChanged(string value) => RefreshFilter();
    partial void OnFilterNombreChanged(string value) => RefreshFilter();
    partial void OnFilterDebeChanged(string value) => RefreshFilter();
    partial void OnFilterHaberChanged(string value) => RefreshFilter();
    partial void OnFilterMonChanged(string value) => RefreshFilter();
    partial void OnFilterTcChanged(string value) => RefreshFilter();
    partial void OnFilterDocChanged(string value) => RefreshFilter();
    partial void OnFilterNumeroChanged(string value) => RefreshFilter();
    partial void OnFilterRucChanged(string value) => RefreshFilter();
    partial void OnFilterRazonSocialChanged(string value) => RefreshFilter();
    partial void OnFilterGlosaChanged(string value) => RefreshFilter();
}
