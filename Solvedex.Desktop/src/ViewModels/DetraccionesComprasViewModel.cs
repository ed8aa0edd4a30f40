/*
 * Holds the state for a screen that lists the purchase detracciones of one tax period, filters
 * them with chips and tracks progress on deposits, constancias and journal entries. The
 * constructor picks the previous month as the default period, offers the last five years and
 * builds the filter chips. The period text used for folders and prompts comes from SelectedYear
 * and SelectedMonth. The entry account of each row is kept in a dictionary keyed by the row's
 * Clave and is written to a JSON file under the period folder whenever a row's CuentaAsiento
 * changes. Confirmations, save paths and SOL fetches go through callbacks that the view assigns.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Parties;
using Solvedex.Application.Sunat;
using Solvedex.Domain.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Detracciones de compras (SUNAT) — depósitos a proveedores y registro en FENRINO.
/// </summary>
public partial class DetraccionesComprasViewModel : ObservableObject
{
    /// <summary>
    /// Keyed case-insensitively by DetraccionCompraRow.Item.Clave; values are trimmed account text,
    /// and a blank value removes the key instead of being stored.
    /// </summary>
    private Dictionary<string, string> _cuentasAsiento = new(StringComparer.OrdinalIgnoreCase);
    private const string CodigosFile = "compras_codigos.json";
    private const string CuentasAsientoFile = "compras_cuentas_asiento.json";
    /// <summary>
    /// Set only while ApplyCuentaAsiento writes CuentaAsiento itself, so the change handler does
    /// not save back a value that was just read from the dictionary.
    /// </summary>
    private bool _settingCuentasAsiento;
    private const string LotesFile = "lotes_pago.json";
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ICompanyContext _companyContext;
    private bool _loading;
    private bool _reloadPending;
    private List<SireProposalRow> _compras = new();
    private readonly Dictionary<string, CpeDocument> _xml = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, DetraccionCompraBuilder.FenrinoDoc> _fenrino = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, string> _cuentas = new(StringComparer.Ordinal);
    private Dictionary<string, string> _codigos = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, PartyTaxProfileDto> _perfiles = new(StringComparer.Ordinal);
    private readonly List<DetraccionCompraRow> _rows = new();
    private string _baseFolder = string.Empty;
    private List<DetraccionLoteGuardado> _lotes = new();
    private Task _pendingSave = Task.CompletedTask;

    [ObservableProperty]
    private bool sinPropuestaSire;
    [ObservableProperty]
    private bool puedeVerSinPropuesta;
    [ObservableProperty]
    private string sinPropuestaWarning = string.Empty;
    /// <summary>
    /// Remembers the operator's answer per period string (PerTributario), so each period is asked
    /// about at most once.
    /// </summary>
    private readonly Dictionary<string, bool> _sinPropuestaRespuestas = new(StringComparer.Ordinal);

    /// <summary>
    /// Builds twelve options once, using the es-PE month name with its first letter upper-cased
    /// (month 3 gives "marzo", shown as "Marzo"); if the culture returns an empty name, the label
    /// falls back to the two-digit number, such as "03".
    /// </summary>
    public IReadOnlyList<SireMonthOption> Months { get; } = Enumerable.Range(1, 12)
        .Select(m =>
        {
            var name = CultureInfo.GetCultureInfo("es-PE").DateTimeFormat.GetMonthName(m);
            var label = string.IsNullOrEmpty(name)
                ? m.ToString("00", CultureInfo.InvariantCulture)
                : char.ToUpper(name[0], CultureInfo.GetCultureInfo("es-PE")) + name.Substring(1);
            return new SireMonthOption(m, label);
        })
        .ToList();

    [ObservableProperty]
    private int selectedYear;
    [ObservableProperty]
    private SireMonthOption selectedMonth;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    private bool isBusy;
    [ObservableProperty]
    private string busyText = string.Empty;
    [ObservableProperty]
    private string statusMessage = string.Empty;
    [ObservableProperty]
    private bool statusIsError;
    [ObservableProperty]
    private bool hasRows;
    [ObservableProperty]
    private string emptyTitle = "Sin datos";
    [ObservableProperty]
    private string emptyHint = string.Empty;

    [ObservableProperty]
    private string step1Text = "Compras sujetas del SIRE";
    [ObservableProperty]
    private string step2Text = "Monto calculado";
    [ObservableProperty]
    private string step3Text = "Por depositar";
    [ObservableProperty]
    private string step4Text = "Constancias en FENRINO";
    [ObservableProperty]
    private bool step1Done;
    [ObservableProperty]
    private bool step2Done;
    [ObservableProperty]
    private bool step3Done;
    [ObservableProperty]
    private bool step4Done;
    [ObservableProperty]
    private string totalDetraidoText = string.Empty;
    [ObservableProperty]
    private string nextStepText = string.Empty;
    [ObservableProperty]
    private string nextStepActionText = string.Empty;
    [ObservableProperty]
    private bool nextStepIsDone;
    [ObservableProperty]
    private bool nextStepIsUrgent;
    private Func<Task> _nextStepAction;

    [ObservableProperty]
    private string searchText = string.Empty;
    [ObservableProperty]
    private DetraccionChip selectedChip;
    public ObservableCollection<DetraccionCompraRow> DisplayedRows { get; } = new();
    [ObservableProperty]
    private int selectedCount;
    [ObservableProperty]
    private string depositarText = "Depositar seleccionadas";
    [ObservableProperty]
    private int constanciasPorGrabar;
    [ObservableProperty]
    private string grabarText = "Grabar constancias en FENRINO";
    [ObservableProperty]
    private IReadOnlyList<CatalogOption> chartOptions = Array.Empty<CatalogOption>();
    private bool _sunatLoaded;
    [ObservableProperty]
    private int asientosPorLlevar;
    [ObservableProperty]
    private string llevarAsientoText = "Llevar a FENRINO";

    private const bool IsVentasLlevar = false;

    private const string SinAsientosText =
        "No hay detracciones pagadas para llevar: tienen que tener constancia, la compra en FENRINO y no estar vinculadas a un cargo en Bancos.";

    [ObservableProperty]
    private bool loteMessageIsError;
    [ObservableProperty]
    private bool loteArchivoListo;
    [ObservableProperty]
    private int lotesPorVincular;
    public ObservableCollection<DetraccionCompraRow> LoteRows { get; } = new();
    [ObservableProperty]
    private string loteNumero = string.Empty;
    [ObservableProperty]
    private string loteTitle = string.Empty;
    [ObservableProperty]
    private string loteTotalText = string.Empty;
    [ObservableProperty]
    private string loteMessage = string.Empty;
    [ObservableProperty]
    private string loteArchivo = string.Empty;
    [ObservableProperty]
    private bool loteEsNuevo = true;
    private DetraccionLoteGuardado? _loteActual;

    // El cargo del banco con el que se concilia un lote.
    [ObservableProperty]
    private DetraccionCargoOption? cargoElegido;
    [ObservableProperty]
    private bool loteVinculado;
    [ObservableProperty]
    private string vincularCargoText = "Vincular cargo del banco";
    public ObservableCollection<DetraccionCargoOption> CargoOptions { get; } = new();
    [ObservableProperty]
    private string cargoNota = string.Empty;

    public DetraccionesComprasViewModel(IServiceScopeFactory scopeFactory, ICompanyContext companyContext)
    {
        _scopeFactory = scopeFactory;
        _companyContext = companyContext;
        // Defaults to the month before today; in January this gives December of the prior year, so
        // the year changes along with the month.
        var previousMonth = DateTime.Today.AddMonths(-1);
        // The current year and the four before it; the default year is at most one less than the
        // current one, so it is always in this list.
        Years = Enumerable.Range(0, 5).Select(i => DateTime.Today.Year - i).ToList();
        selectedYear = previousMonth.Year;
        // Months is zero-based while month numbers run 1 to 12, hence the minus one.
        selectedMonth = Months[previousMonth.Month - 1];
        // Each chip holds a label, a predicate over a row and a style key. "Falta un dato" also
        // matches rows that are pending, due soon or overdue but have no CuentaBn, so one row can
        // show under two chips.
        Chips = new List<DetraccionChip>
        {
            new("Todas", _ => true, "info"),
            new("Por depositar",
                r => r.Item.Estado is DetraccionCompraEstado.PorDepositar or DetraccionCompraEstado.PorVencer,
                "warn"),
            new("Vencidas", r => r.Item.Estado == DetraccionCompraEstado.Vencida, "danger"),
            new("Falta un dato",
                r => r.Item.Estado == DetraccionCompraEstado.FaltaDato ||
                     ((r.Item.Estado is DetraccionCompraEstado.PorDepositar or DetraccionCompraEstado.PorVencer or DetraccionCompraEstado.Vencida)
                      && r.Item.CuentaBn.Length == 0),
                "warn"),
            new("Constancia por grabar", r => r.Item.ConstanciaPorGrabar, "info"),
            new("Depositadas", r => r.Item.Estado == DetraccionCompraEstado.Depositada, "ok"),
            new("No corresponde", r => r.Item.Estado == DetraccionCompraEstado.NoCorresponde, ""),
        };
        // Assigns the backing field directly, so no generated change notification runs during
        // construction; "Todas" starts as the active filter.
        selectedChip = Chips[0];
        selectedChip.IsSelected = true;
    }

    private void ApplyCuentaAsiento(DetraccionCompraRow row, bool isNew)
    {
        // The guard wraps only the assignment, so edits the operator makes later still reach the
        // handler.
        _settingCuentasAsiento = true;
        row.CuentaAsiento = _cuentasAsiento.TryGetValue(row.Item.Clave, out var cuenta) ? cuenta : string.Empty;
        _settingCuentasAsiento = false;
        // Only new rows subscribe; reapplying to a row that is already known would otherwise stack
        // duplicate handlers and save the same change more than once.
        if (isNew)
        {
            row.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(DetraccionCompraRow.CuentaAsiento) && !_settingCuentasAsiento)
                {
                    // Fire-and-forget; SaveCuentaAsientoAsync catches and logs its own failures,
                    // so none escapes from the event.
                    _ = SaveCuentaAsientoAsync(row);
                }
            };
        }
    }

    private async Task SaveCuentaAsientoAsync(DetraccionCompraRow row)
    {
        // Trimming first means a value made only of spaces counts as empty and clears the stored
        // account.
        var cuenta = row.CuentaAsiento.Trim();
        if (cuenta.Length == 0)
        {
            _cuentasAsiento.Remove(row.Item.Clave);
        }
        else
        {
            _cuentasAsiento[row.Item.Clave] = cuenta;
        }
        try
        {
            // Rewrites the whole dictionary to compras_cuentas_asiento.json inside the period
            // folder under _baseFolder; on failure the in-memory value stays and only a warning is
            // logged.
            await WriteJsonAsync(Path.Combine(_baseFolder, PerTributario, CuentasAsientoFile), _cuentasAsiento);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Detracciones: no se pudo guardar la cuenta del asiento");
        }
    }

    public Func<string, string, string, string, Task<(int Count, string Folder)?>>? RequestSolFetchAsync { get; set; }
    public Func<string, string, string, string, Task>? RequestSolOpenAsync { get; set; }
    // Pregunta de sí/no al operador.
    public Func<string, bool>? Confirm { get; set; }

    // El aviso se pregunta una vez por período.
    private bool UsarSinPropuesta(string period)
    {
        // A cached answer is returned without asking again.
        if (_sinPropuestaRespuestas.TryGetValue(period, out var v))
        {
            return v;
        }
        // With no Confirm callback set, the answer is false. The answer is stored either way, so a
        // "no" is not asked again for the same period.
        var usar = Confirm?.Invoke(
            DetraccionSinPropuesta.Pregunta("compras", PeriodDisplay, "SUNAT → SIRE Compras")) ?? false;
        _sinPropuestaRespuestas[period] = usar;
        return usar;
    }

    [RelayCommand]
    private async Task VerSinPropuestaAsync()
    {
        // Marks the current period as accepted without prompting, so the following LoadAsync does
        // not raise the question.
        _sinPropuestaRespuestas[PerTributario] = true;
        await LoadAsync();
    }

    // Pide la ruta de guardado.
    public Func<string, string, string>? RequestSavePath { get; set; }

    public event Action? LoteRequested;

    public IReadOnlyList<int> Years { get; }
    /// <summary>
    /// Zero-padded year followed by month, for example year 2024 and month 5 give "202405"; it
    /// names the period subfolder and keys the per-period answers.
    /// </summary>
    public string PerTributario => $"{SelectedYear:0000}{SelectedMonth.Number:00}";
    public string PeriodDisplay => $"{SelectedMonth.Name} {SelectedYear}";

    public string Subtitle => PeriodDisplay + " · depósitos a proveedores";
    public bool IsIdle => !IsBusy;
    public IReadOnlyList<DetraccionChip> Chips { get; }

    /// <summary>El toque a un chip elige que filtra (radio).</summary>
    [RelayCommand]
    private void SelectChip(DetraccionChip chip)
    {
        if (chip == null) return;
        // Tapping the chip that is already selected only sets its IsSelected back to true; any
        // other chip goes through the SelectedChip setter.
        if (ReferenceEquals(SelectedChip, chip)) chip.IsSelected = true; else SelectedChip = chip;
    }

    /// <summary>
    /// Checked against the company context every time it is read, not cached.
    /// </summary>
    public bool CanWriteFenrino => _companyContext.HasPermission("Integraciones.Configurar");
}
