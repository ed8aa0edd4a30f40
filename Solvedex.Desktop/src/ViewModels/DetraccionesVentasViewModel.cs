/*
 * Loads the sales detractions of one tax period and runs the screen that follows each one from
 * sale to deposit to FENRINO. LoadAsync reads the saved SIRE sales proposal, or a list built from
 * FENRINO and SUNAT once the user agrees to that. It parses the XML of the relevant sales off the
 * UI thread, maps FENRINO lines and SUNAT deposits by document key, and reads the per-period JSON
 * choices. Rebuild turns all of it into rows through DetraccionVentaBuilder, reusing row objects
 * by key, and recomputes chips, totals, counters and the next-step hint. Commands write
 * constancias to FENRINO, link deposits to bank movements or open the asiento editor, then reload
 * or recount. A loading flag and a pending-reload flag keep loads from overlapping, and a load for
 * a period the user has left does not rebuild the rows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Accounting;
using Solvedex.Application.Reconciliation;
using Solvedex.Application.Receivables;
using Solvedex.Application.Sunat;
using Solvedex.Application.Utilities.Queries;
using Solvedex.Application.Utilities.Updates;
using Solvedex.Domain.Entities;
using Solvedex.Domain.Interfaces;
using Solvedex.Infrastructure.Security;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

/// <summary>Detracciones de ventas: las de esta empresa, con la constancia que se registró al emitir (XML), el depósito que SUNAT le hizo a la cuenta del BN de detracciones, el pago a SUNAT y la constancia registrada en FENRINO. Aquí se graba la constancia en FENRINO (registro de ventas).</summary>
public partial class DetraccionesVentasViewModel : ObservableObject
{
    /// <summary>Los códigos de detracción que el usuario eligió por venta.</summary>
    private const string CodigosFile = "ventas_codigos.json";
    /// <summary>
    /// Stores the account the user typed for each sale's asiento, keyed by the row's Clave. It
    /// lives in the period's own folder, next to the other JSON files.
    /// </summary>
    private const string CuentasAsientoFile = "ventas_cuentas_asiento.json";
    /// <summary>
    /// Set while ApplyCuentaAsiento writes a saved value into a row, so that the row's change
    /// handler does not write the file again for a value that was just read from it.
    /// </summary>
    private bool _settingCuentasAsiento;

    /// <summary>Lado del asiento en FENRINO: el movimiento de Bancos que cruzó con cada venta.</summary>
    private const string VinculosFile = "ventas_vinculos.json";
    /// <summary>
    /// Each load or command opens its own DI scope from this factory and disposes it at the end, so
    /// services are never kept between operations.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ICompanyContext _companyContext;
    /// <summary>
    /// Copied from the FENRINO comparison on each load. It tells whether SUNAT deposits were
    /// downloaded for the period, is passed to DetraccionVentaBuilder, and makes UpdateNextStep ask
    /// for the download first.
    /// </summary>
    private bool _sunatLoaded;
    /// <summary>
    /// True while LoadAsync runs. A second LoadAsync call only sets _reloadPending, and ReloadAsync
    /// polls this flag before it starts its own load.
    /// </summary>
    private bool _loading;
    private bool _reloadPending;

    /// <summary>El SIRE de ventas no está para el periodo: se arma la lista desde FENRINO y SUNAT (con la pregunta). Se resetea al cambiar de periodo.</summary>
    [ObservableProperty] private bool sinPropuestaSire;

    /// <summary>El SIRE no está y aún no se ha decidido el período de ventas sin empadronamiento: aparece el botón.</summary>
    [ObservableProperty] private bool puedeVerSinPropuesta;

    /// <summary>Arma la lista del período sin la propuesta SIRE (desde FENRINO y SUNAT) y recarga.</summary>
    [RelayCommand]
    private async Task VerSinPropuestaAsync()
    {
        // Stores a yes for the current period, so UsarSinPropuesta returns it without asking and
        // LoadAsync builds the list from FENRINO and SUNAT.
        _sinPropuestaRespuestas[PerTributario] = true;
        await LoadAsync();
    }

    /// <summary>Años disponibles en el selector.</summary>
    public IReadOnlyList<int> Years { get; } = Enumerable.Range(0, 5)
        .Select(i => DateTime.Today.Year - i)
        .ToList();

    [ObservableProperty] private int selectedYear;

    /// <summary>
    /// Puts the saved account for the row's Clave into the row, or an empty string when none is
    /// saved. The flag around the assignment keeps the change handler from saving during this step.
    /// The handler is attached only when isNew is true, because Rebuild reuses row objects and a
    /// second subscription would save each edit twice.
    /// </summary>
    private void ApplyCuentaAsiento(DetraccionVentaRow row, bool isNew)
    {
        _settingCuentasAsiento = true;
        row.CuentaAsiento = _cuentasAsiento.TryGetValue(row.Item.Clave, out var guardada)
            ? guardada
            : string.Empty;
        _settingCuentasAsiento = false;
        if (!isNew) return;
        row.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(DetraccionVentaRow.CuentaAsiento) && !_settingCuentasAsiento)
                _ = SaveCuentaAsientoAsync(row);
        };
    }

    /// <summary>
    /// Trims the typed account. An empty or blank value removes the entry, and any other value
    /// replaces it. The whole dictionary is then written to the folder of the period that is shown
    /// at save time. A failed write is only logged, so the in-memory value stays until the next
    /// load reads the file again.
    /// </summary>
    private async Task SaveCuentaAsientoAsync(DetraccionVentaRow row)
    {
        var cuenta = row.CuentaAsiento.Trim();
        if (cuenta.Length == 0)
            _cuentasAsiento.Remove(row.Item.Clave);
        else
            _cuentasAsiento[row.Item.Clave] = cuenta;
        try
        {
            await WriteJsonAsync(Path.Combine(_baseFolder, PerTributario, CuentasAsientoFile), _cuentasAsiento);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Detracciones: no se pudo guardar la cuenta del asiento");
        }
    }

    /// <summary>
    /// Row Clave to the asiento account. LoadAsync replaces it from the JSON file and it always
    /// uses a case-insensitive comparer.
    /// </summary>
    private Dictionary<string, string> _cuentasAsiento = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The sales of the period: the SIRE proposal rows, or the list built by DetraccionSinPropuesta
    /// when the user chose to go without the proposal.
    /// </summary>
    private List<SireProposalRow> _ventas = new();
    /// <summary>
    /// Parsed XML by XmlKey. It holds a null value when the file is missing or can't be parsed, so
    /// a lookup can find the key and still get no document.
    /// </summary>
    private readonly Dictionary<string, CpeDocument?> _xml = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// FENRINO lines and SUNAT deposits by DocKey. A document can sit here both under its RUC key
    /// and under a key with an empty RUC, so a deposit can still match when the RUC isn't known.
    /// </summary>
    private Dictionary<string, DetraccionCompraBuilder.FenrinoDoc> _fenrino = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Detraction code chosen by the user per row Clave. It is saved to CodigosFile and passed to
    /// the builder so the amount can be computed for sales whose XML gives no code.
    /// </summary>
    private Dictionary<string, string> _codigos = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Row Clave to the bank transaction it was linked to. Rebuild sets Vinculado from it, and rows
    /// marked this way are left out of the asientos that can be carried to FENRINO.
    /// </summary>
    private Dictionary<string, Guid> _vinculos = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Every row of the period. DisplayedRows is the filtered view of this list built by
    /// ApplyFilter, and it holds the same row instances.
    /// </summary>
    private readonly List<DetraccionVentaRow> _rows = new();
    /// <summary>
    /// Comes from the detracciones service on each load. Period files are read and written under
    /// this folder in a subfolder named by PerTributario.
    /// </summary>
    private string _baseFolder = string.Empty;
    [ObservableProperty] private string sinPropuestaWarning = string.Empty;

    /// <summary>La respuesta a la pregunta de «Sin SIRE», una sola vez por período.</summary>
    private readonly Dictionary<string, bool> _sinPropuestaRespuestas = new(StringComparer.Ordinal);
    /// <summary>
    /// Indented output keeps the saved JSON files readable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Builds twelve month options from the es-PE culture, capitalizing the first letter, so
    /// "marzo" becomes "Marzo". If a name comes back empty, the two-digit month number is used
    /// instead.
    /// </summary>
    public IReadOnlyList<SireMonthOption> Months { get; } = Enumerable.Range(1, 12)
        .Select(m =>
        {
            // The culture lookup sits inside the lambda, so it runs once for each of the twelve
            // months when the list is built.
            var name = CultureInfo.GetCultureInfo("es-PE").DateTimeFormat.GetMonthName(m);
            return new SireMonthOption(m, name is { Length: > 0 }
                ? char.ToUpper(name[0], CultureInfo.GetCultureInfo("es-PE")) + name[1..]
                : m.ToString("00", CultureInfo.InvariantCulture));
        })
        .ToList();

    /// <summary>
    /// The period key used for folders, service calls and cached answers: the year padded to four
    /// digits followed by the month padded to two, so year Y with month 3 gives "Y03".
    /// </summary>
    public string PerTributario => $"{SelectedYear:0000}{SelectedMonth.Number:00}";

    /// <summary>Mes del periodo.</summary>
    [ObservableProperty] private SireMonthOption? selectedMonth;

    /// <summary>
    /// IsIdle is the negation of IsBusy, so every change of the busy flag also raises a change for
    /// IsIdle.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsIdle))]
    private bool isBusy;

    [ObservableProperty] private string busyText = string.Empty;
    [ObservableProperty] private string statusMessage = string.Empty;
    [ObservableProperty] private bool statusIsError;
    [ObservableProperty] private bool hasRows;
    [ObservableProperty] private string emptyTitle = "Sin datos";
    [ObservableProperty] private string emptyHint = string.Empty;
    [ObservableProperty] private string depositadoText = "S/ 0";
    [ObservableProperty] private string porCobrarText = "S/ 0";
    [ObservableProperty] private string sinDepositoText = "S/ 0";
    /// <summary>
    /// The number of rows in the SinDeposito state. UpdateNextStep uses it to decide whether
    /// collecting from clients is the urgent next step.
    /// </summary>
    [ObservableProperty] private int sinDepositoCount;
    [ObservableProperty] private string nextStepText = string.Empty;
    [ObservableProperty] private string nextStepActionText = string.Empty;
    [ObservableProperty] private bool nextStepIsDone;
    [ObservableProperty] private bool nextStepIsUrgent;
    /// <summary>
    /// Set by UpdateNextStep together with NextStepActionText. DoNextStepAsync runs it, and it
    /// stays null when the hint has no button.
    /// </summary>
    private Func<Task>? _nextStepAction;

    /// <summary>
    /// The grid binds to this collection. ApplyFilter refills it only when the filtered rows differ
    /// from the ones already shown.
    /// </summary>
    public ObservableCollection<DetraccionVentaRow> DisplayedRows { get; } = new();

    /// <summary>
    /// The constructor sets the backing field directly, so OnSelectedChipChanged does not run
    /// before the chips are built.
    /// </summary>
    [ObservableProperty] private DetraccionVentaChip selectedChip;
    [ObservableProperty] private string searchText = string.Empty;
    [ObservableProperty] private int constanciasPorGrabar;
    [ObservableProperty] private string grabarText = "Grabar constancias en FENRINO";
    [ObservableProperty] private string vincularText = "Vincular depósitos";
    /// <summary>
    /// Filled by CountDepositosPorVincularAsync. It drives the text of the link button and one
    /// branch of the next-step hint.
    /// </summary>
    [ObservableProperty] private int depositosPorVincular;

    /// <summary>El plan de cuentas para los «+ Otra cuenta» del editor de asientos.</summary>
    [ObservableProperty] private IReadOnlyList<CatalogOption> chartOptions = Array.Empty<CatalogOption>();

    /// <summary>Cuántas detracciones se pueden llevar a FENRINO como asiento.</summary>
    [ObservableProperty] private int asientosPorLlevar;

    private const bool IsVentasLlevar = true;
    /// <summary>
    /// Shown when the user asks to carry asientos and no row passes the filter in
    /// AsientosLlevables. It repeats that filter's conditions in words.
    /// </summary>
    private const string SinAsientosText = "No hay detracciones cobradas para llevar: tienen que estar depositadas (con constancia), la venta en FENRINO y no vinculadas a un movimiento en Bancos.";
    [ObservableProperty] private string llevarAsientoText = "Llevar a FENRINO";

    /// <summary>El editor de asientos lo muestra la ventana principal; al cerrarlo llama a <see cref="AfterLlevarAsientoAsync"/>.</summary>
    public event Func<Task>? LlevarAsientoRequested;

    /// <summary>Recalcula el contador del botón con la misma lista con la que se abre el editor.</summary>
    private void UpdateLlevarAsiento()
    {
        // Uses the same AsientosLlevables list that is passed to the editor, so the count on the
        // button matches what the editor will receive.
        AsientosPorLlevar = AsientosLlevables().Count;
        LlevarAsientoText = AsientosPorLlevar == 0
            ? "Llevar a FENRINO"
            : $"Llevar a FENRINO ({AsientosPorLlevar})";
    }

    /// <summary>Pide a la ventana principal que abra el editor de asientos con las detracciones que se pueden llevar.</summary>
    [RelayCommand]
    private async Task LlevarAsientoAsync()
    {
        // With no subscriber there is no window to show the editor in, so the command does
        // nothing.
        if (LlevarAsientoRequested == null) return;
        if (AsientosLlevables().Count == 0)
        {
            SetStatus(SinAsientosText, false);
            return;
        }
        // The event handler shows the editor. After closing it, the handler is expected to call
        // AfterLlevarAsientoAsync with the editor's view model.
        await LlevarAsientoRequested();
    }

    /// <summary>
    /// Passes a snapshot of the current eligible rows and the period. Later changes to _rows do not
    /// reach an editor that is already open.
    /// </summary>
    public DetraccionLlevarViewModel CreateDetraccionLlevarViewModel()
        => new(_scopeFactory, _companyContext, ventas: true, PerTributario, PeriodDisplay, AsientosLlevables());

    /// <summary>Al cerrar el editor: si escribió los asientos, recarga para que las filas pasen a «Ya en FENRINO».</summary>
    public async Task AfterLlevarAsientoAsync(DetraccionLlevarViewModel llevar)
    {
        // Reloads only when the editor reports that it wrote something. Cancelling the editor
        // leaves the rows as they are.
        if (llevar.Wrote)
            await LoadAsync();
    }

    /// <summary>Elegibles: depositadas con constancia y fecha, la venta en FENRINO, con monto, y sin vínculo a un movimiento de Bancos.</summary>
    private List<DetraccionAsientoInput> AsientosLlevables() => _rows
        .Where(r => !r.Vinculado)
        .Where(r => r.Item.Estado == DetraccionVentaEstado.Depositada
            && r.Item.Constancia.Length > 0
            && r.Item.FechaDeposito.HasValue
            && r.Item.EnFenrino
            && (r.Item.MontoDepositado ?? r.Item.Monto ?? 0M) > 0M)
        .Select(r => new DetraccionAsientoInput(
            r.Item.Clave,
            r.Item.Documento,
            r.Item.Ruc,
            r.Item.Cliente,
            r.Item.FenrinoDoc,
            r.Item.FenrinoNumero,
            (r.Item.MontoDepositado ?? r.Item.Monto)!.Value,
            r.Item.FechaDeposito!.Value,
            r.Item.Constancia,
            SireComparer.NormalizeCurrency(r.Item.Row.Moneda) == "USD",
            r.CuentaAsiento))
        .ToList();

    /// <summary>
    /// Recomputes the asiento counter first, then applies the selected chip's predicate and then
    /// the search text. The search matches Documento, RUC, client or constancia,
    /// case-insensitively, after trimming. A blank search keeps everything the chip allows.
    /// </summary>
    private void ApplyFilter()
    {
        UpdateLlevarAsiento();
        var text = SearchText.Trim();
        IEnumerable<DetraccionVentaRow> filtered = _rows.Where(SelectedChip.Matches);
        if (text.Length > 0)
        {
            filtered = filtered.Where(r =>
                r.Documento.Contains(text, StringComparison.OrdinalIgnoreCase) ||
                r.Ruc.Contains(text, StringComparison.OrdinalIgnoreCase) ||
                r.Cliente.Contains(text, StringComparison.OrdinalIgnoreCase) ||
                r.Item.Constancia.Contains(text, StringComparison.OrdinalIgnoreCase));
        }

        // The filter keeps the order of _rows, which is the order DetraccionVentaBuilder returned.
        var ordered = filtered.ToList();
        // Cada tecla del buscador pasa por aquí: no vaciar y volver a llenar la grilla si el resultado no cambió.
        if (ordered.Count == DisplayedRows.Count
            && ordered.Zip(DisplayedRows).All(pair => ReferenceEquals(pair.First, pair.Second)))
        {
            return;
        }

        // Raises AllSelected after the refill, because its value depends on which rows are shown.
        DisplayedRows.Clear();
        foreach (var row in ordered)
            DisplayedRows.Add(row);
        OnPropertyChanged(nameof(AllSelected));
    }

    /// <summary>
    /// Changing the year or the month starts a load without awaiting it. If a load is already
    /// running, LoadAsync only marks a reload for the new period.
    /// </summary>
    partial void OnSelectedYearChanged(int value)
    {
        OnPropertyChanged(nameof(Subtitle));
        _ = LoadAsync();
    }

    partial void OnSelectedMonthChanged(SireMonthOption? value)
    {
        OnPropertyChanged(nameof(Subtitle));
        _ = LoadAsync();
    }

    /// <summary>
    /// Marks only the chosen chip as selected, so a chip clicked earlier loses its mark.
    /// </summary>
    partial void OnSelectedChipChanged(DetraccionVentaChip value)
    {
        foreach (var chip in Chips)
            chip.IsSelected = ReferenceEquals(chip, value);
        ApplyFilter();
    }

    /// <summary>
    /// Runs on every change of the search text. The check in ApplyFilter keeps the grid from being
    /// refilled when the result is the same.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplyFilter();

    public string PeriodDisplay => $"{SelectedMonth.Name} {SelectedYear}";
    public string Subtitle => PeriodDisplay + " · depósitos de clientes";
    public bool IsIdle => !IsBusy;
    public IReadOnlyList<DetraccionVentaChip> Chips { get; }

    /// <summary>
    /// Opens on the month before today. AddMonths(-1) also moves the year back when today is in
    /// January. The backing fields are set directly, so constructing the view model does not start
    /// a load. The order of Chips matters: UpdateNextStep jumps to index 1 for "Sin depósito" and
    /// to index 3 for "Falta un dato".
    /// </summary>
    public DetraccionesVentasViewModel(IServiceScopeFactory scopeFactory, ICompanyContext companyContext)
    {
        _scopeFactory = scopeFactory;
        _companyContext = companyContext;
        var previous = DateTime.Today.AddMonths(-1);
        selectedYear = previous.Year;
        selectedMonth = Months[previous.Month - 1];
        Chips = new List<DetraccionVentaChip>
        {
            new("Todas", _ => true, "info"),
            new("Sin depósito", r => r.Item.Estado == DetraccionVentaEstado.SinDeposito, "danger"),
            new("Aún en plazo", r => r.Item.Estado == DetraccionVentaEstado.Pendiente, "warn"),
            new("Falta un dato", r => r.Item.Estado == DetraccionVentaEstado.SinCodigoBd, "warn"),
            new("Constancia por grabar", r => r.Item.ConstanciaPorGrabar, "info"),
            new("Depositadas", r => r.Item.Estado == DetraccionVentaEstado.Depositada, "ok"),
            new("No corresponde", r => r.Item.Estado == DetraccionVentaEstado.NoCorresponde, string.Empty),
        };
        selectedChip = Chips[0];
        selectedChip.IsSelected = true;
    }

    /// <summary>Consulta SUNAT con la clave SOL (RUC, usuario, clave, periodo): devuelve el estado y la respuesta, o null si se canceló.</summary>
    public Func<string, string, string, string, Task<(int Status, string Body)?>>? RequestSolFetchAsync { get; set; }

    /// <summary>
    /// Shows a yes/no question and returns the answer. When it is null, UsarSinPropuesta and
    /// DownloadYearAsync take it as no, while GrabarConstanciasAsync and VincularDepositosAsync go
    /// on without asking.
    /// </summary>
    public Func<string, bool>? Confirm { get; set; }

    /// <summary>
    /// Asks once per period whether to build the list without the SIRE proposal. The answer is
    /// cached even when it is no, or when no Confirm is set, so later reloads of that period never
    /// ask again. VerSinPropuestaAsync is the way to turn a no into a yes.
    /// </summary>
    private bool UsarSinPropuesta(string period)
    {
        if (_sinPropuestaRespuestas.TryGetValue(period, out var usar))
            return usar;
        usar = Confirm?.Invoke(DetraccionSinPropuesta.Pregunta("ventas", PeriodDisplay, "SUNAT → SIRE Ventas")) ?? false;
        _sinPropuestaRespuestas[period] = usar;
        return usar;
    }

    /// <summary>
    /// Both the FENRINO write and its permission check in GrabarConstanciasAsync depend on this
    /// permission.
    /// </summary>
    public bool CanWriteFenrino => _companyContext.HasPermission("Integraciones.Configurar");

    [RelayCommand]
    private void SelectChip(DetraccionVentaChip? chip)
    {
        if (chip is null)
            return;
        // Clicking the chip that is already selected does not change SelectedChip, so
        // OnSelectedChipChanged would not run. The chip is marked again here so it stays
        // highlighted.
        if (ReferenceEquals(SelectedChip, chip))
        {
            chip.IsSelected = true;
            return;
        }

        SelectedChip = chip;
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        // «Sin SIRE» se decide por período: lo que volvería automática la advertencia en cada cambio de mes, si se resetea aquí.
        if (SelectedMonth is null)
            return;
        // A load is already running: this call only asks for one more load, which starts after the
        // running one finishes and reads the period chosen by then.
        if (_loading)
        {
            _reloadPending = true;
            return;
        }

        _loading = true;
        IsBusy = true;
        BusyText = "Leyendo el SIRE, los XML y FENRINO…";
        StatusMessage = string.Empty;
        StatusIsError = false;
        // The period is captured before the first await. Everything read for this load uses it,
        // even if the user changes the month during the awaits.
        var period = PerTributario;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var sire = scope.ServiceProvider.GetRequiredService<ISunatSireService>();
            var service = scope.ServiceProvider.GetRequiredService<ISunatDetraccionesService>();
            // The base folder is refreshed on every load, before any period file is read.
            _baseFolder = await service.GetBaseFolderAsync();

            // El plan de cuentas para los «+ Otra cuenta»: una sola vez (no cambia con el periodo).
            if (ChartOptions.Count == 0)
            {
                try
                {
                    // A failure here is only logged. The chart stays empty, so the next load tries
                    // again.
                    var chart = await scope.ServiceProvider.GetRequiredService<IChartOfAccountService>().ListAsync();
                    ChartOptions = chart.Where(a => a.IsActive && a.PermiteMovimientos).OrderBy(a => a.Code, StringComparer.Ordinal)
                        .Select(a => new CatalogOption(a.Code, a.Name))
                        .ToList();
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Detracciones: no se pudo leer el plan de cuentas para el buscador");
                }
            }

            var proposal = await sire.LoadSavedProposalAsync(SireBook.Ventas, period);
            // Starts from the saved proposal rows. When the proposal failed and the user agrees,
            // these rows are replaced by the list built from FENRINO and SUNAT.
            _ventas = proposal.Rows.ToList();
            // Cleared before the comparison, so no XML from the previous period can match a key of
            // this one.
            _xml.Clear();
            var fenrino = await service.CompareAsync(SireBook.Ventas, period);
            var sinPropuesta = false;
            // period is compared with PerTributario again because the user can change month during
            // the awaits. A load for an outdated period must not ask the question or build from
            // FENRINO.
            if (!proposal.Succeeded && period == PerTributario && UsarSinPropuesta(period))
            {
                _ventas = DetraccionSinPropuesta.FromFenrino(period, fenrino.Rows, proposal.Rows);
                sinPropuesta = true;
            }

            SinPropuestaSire = sinPropuesta;
            SinPropuestaWarning = sinPropuesta ? DetraccionSinPropuesta.Advertencia("ventas", PeriodDisplay, "SUNAT → SIRE Ventas") : string.Empty;
            // The button to go without the proposal appears only when the proposal is missing and
            // the list was not built without it, either because the user said no or the question
            // was skipped for a stale period.
            PuedeVerSinPropuesta = !proposal.Succeeded && !sinPropuesta;
            if (_ventas.Count > 0)
            {
                // Only the rows that have both a SUNAT record and an XML path get their XML
                // parsed. Among those, a sale is read when SireCierreChecks marks it as subject to
                // detraction or when its absolute total is over 150. A sale of 120 that is not
                // marked is skipped, while one of -200 is read.
                var comparison = await sire.CompareWithFenrinoAsync(SireBook.Ventas, period, _ventas);
                var paths = comparison.Rows
                    .Where(r => r.Sunat is not null && r.XmlPath is not null)
                    .Select(r => (r.Sunat!, r.XmlPath!))
                    .Where(x => SireCierreChecks.SujetaDetraccion(x.Item1) || Math.Abs(x.Item1.Total) > 150M)
                    .ToList();
                // Parsing runs on the thread pool, and ConfigureAwait(true) brings the loop back
                // to the UI thread, where _xml and the bound properties are written.
                foreach (var loaded in await Task.Run(() => paths
                    .Select(x => (Row: x.Item1, Xml: ParseXml(x.Item2)))
                    .ToList()).ConfigureAwait(true))
                {
                    _xml[XmlKey(loaded.Row)] = loaded.Xml;
                }
            }

            // The map is built from this period's FENRINO comparison first.
            // AddNeighbourDepositsAsync then adds deposits found in other downloaded periods to
            // the same map.
            _fenrino = BuildFenrinoMap(fenrino.Rows);
            await AddNeighbourDepositsAsync(service, SireBook.Ventas, period, _fenrino);
            _sunatLoaded = fenrino.SunatLoaded;
            // A failed comparison with an empty message leaves the status alone. Only a non-empty
            // message is shown as an error.
            if (!fenrino.Succeeded && fenrino.Message.Length > 0)
            {
                StatusMessage = fenrino.Message;
                StatusIsError = true;
            }

            // The three JSON files come from the captured period's folder. A missing or unreadable
            // file gives an empty dictionary, and each one is copied into a new case-insensitive
            // dictionary whatever comparer the deserializer used.
            var codigos = await ReadJsonAsync<Dictionary<string, string>>(Path.Combine(_baseFolder, period, CodigosFile));
            _codigos = codigos is null ? new(StringComparer.OrdinalIgnoreCase) : new(codigos, StringComparer.OrdinalIgnoreCase);
            var cuentas = await ReadJsonAsync<Dictionary<string, string>>(Path.Combine(_baseFolder, period, CuentasAsientoFile));
            _cuentasAsiento = cuentas is null ? new(StringComparer.OrdinalIgnoreCase) : new(cuentas, StringComparer.OrdinalIgnoreCase);
            var vinculos = await ReadJsonAsync<Dictionary<string, Guid>>(Path.Combine(_baseFolder, period, VinculosFile));
            _vinculos = vinculos is null ? new(StringComparer.OrdinalIgnoreCase) : new(vinculos, StringComparer.OrdinalIgnoreCase);
            // Rows, bank counts and the next-step hint are built only when the user is still on
            // the period this load read. A stale load still updates the shared fields, and the
            // pending reload then replaces them.
            if (period == PerTributario)
            {
                Rebuild();
                await CountDepositosPorVincularAsync(scope.ServiceProvider.GetRequiredService<IReconciliationService>());
                UpdateNextStep();
            }

            // When the list came from FENRINO, the empty message says that no sale is subject to
            // detraction. Otherwise an empty _ventas means the proposal is missing, and a
            // non-empty one means none of its sales qualified.
            EmptyTitle = SinPropuestaSire
                ? "Ninguna venta de FENRINO de " + PeriodDisplay + " aparece sujeta a detracción"
                : _ventas.Count == 0
                ? "No está la propuesta de ventas del SIRE de " + PeriodDisplay
                : "Ninguna venta de " + PeriodDisplay + " está sujeta a detracción";
            EmptyHint = SinPropuestaSire
                ? "Sin la propuesta SIRE solo cuentan las que tienen XML con detracción, constancia o depósito en SUNAT. Baja la propuesta en SUNAT → SIRE Ventas."
                : _ventas.Count == 0
                ? "Bájala en SUNAT → SIRE Ventas y vuelve aquí."
                : "Según el SIRE, tus XML y los depósitos de SUNAT (bájalos con «Bajar depósitos de SUNAT»).";
        }
        catch (Exception ex)
        {
            // The period is logged with the error. The message the user sees adds the exception
            // text after a fixed prefix.
            Log.Error(ex, "Detracciones de ventas: error al cargar {Periodo}", period);
            StatusMessage = "No se pudo cargar: " + ex.Message;
            StatusIsError = true;
        }
        finally
        {
            // Runs on every path, so a failed load never leaves the screen busy or blocks later
            // loads.
            IsBusy = false;
            _loading = false;
        }

        // Checked after the flags are cleared, so the follow-up LoadAsync is not turned into yet
        // another pending request.
        if (_reloadPending)
        {
            // Se cambió el período mientras se cargaba el anterior: esa lectura se descarta y entra la del período ya elegido.
            _reloadPending = false;
            await LoadAsync();
        }
    }

    /// <summary>
    /// Used after commands that changed data. It waits for a load in progress to end instead of
    /// merging with it, checking every 100 ms, so the load that follows reads the data as changed.
    /// </summary>
    private async Task ReloadAsync()
    {
        // Una carga ya en curso no se descarta (los cambios de grabar/vincular/bajar recargan): su resultado llegaría con datos viejos.
        while (_loading)
        {
            await Task.Delay(100);
        }
        await LoadAsync();
    }

    /// <summary>
    /// The XML cache key is the trimmed client document number plus series and number, built with
    /// the same DocKey used for the FENRINO map.
    /// </summary>
    private static string XmlKey(SireProposalRow r)
        => DetraccionCompraBuilder.DocKey(r.NroDocIdentidad.Trim(), r.Serie, r.Numero);

    /// <summary>
    /// A missing file or a parse error gives null. The row is then built without XML data, and the
    /// error is logged with the path.
    /// </summary>
    private static CpeDocument? ParseXml(string path)
    {
        try
        {
            return File.Exists(path) ? CpeDocumentReader.ParseDocumentFile(path) : null;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Detracciones de ventas: no se pudo leer el XML {Path}", path);
            return null;
        }
    }

    /// <summary>
    /// Los depósitos de SUNAT del lado cliente de los periodos al día. El banco acredita a veces en el mes siguiente:
    /// ese depósito tiene que cruzar con la venta del mes anterior.
    /// </summary>
    private static async Task AddNeighbourDepositsAsync(
        ISunatDetraccionesService service,
        SireBook book,
        string period,
        Dictionary<string, DetraccionCompraBuilder.FenrinoDoc> map)
    {
        // Los otros periodos ya descargados del año.
        foreach (var other in await DetraccionAnual.OtherDownloadedPeriodsAsync(service, period))
        {
            // Each period is read inside its own try, so an unreadable period is logged and the
            // remaining ones are still read.
            try
            {
                var rows = await service.ReadSunatDepositsAsync(book, other);
                foreach (var row in rows)
                {
                    // Only deposits that exist only in SUNAT, whose side is known and which carry
                    // a constancia are added. Deposits already matched to a FENRINO line of that
                    // period are skipped.
                    if (!row.OnlyInSunat || !row.SunatLadoConocido || row.SunatConstancia.Length == 0)
                        continue;
                    // The document carries only the SUNAT constancia, payment date, amount and
                    // business name, and leaves the FENRINO line fields empty. This is the same
                    // shape BuildFenrinoMap uses for deposits found only in SUNAT.
                    var nativo = new DetraccionCompraBuilder.FenrinoDoc(
                        string.Empty, string.Empty, string.Empty, string.Empty, null,
                        row.SunatConstancia, row.SunatFechaPago, string.Empty, string.Empty, string.Empty, row.SunatMonto, row.RazonSocial);
                    // Por RUC, si el depósito lo trae.
                    if (row.Rut.Length > 0)
                        DetraccionCompraBuilder.AddToMap(map, DetraccionCompraBuilder.DocKey(row.Rut, row.Serie, row.Numero), nativo);
                    // Por serie+número a secas: siempre el depósito sin RUC; el que trae RUC, solo si es del mes vecino.
                    if (row.Rut.Length == 0 || DetraccionAnual.MonthDistance(period, other) <= 1)
                        DetraccionCompraBuilder.AddToMap(map, DetraccionCompraBuilder.DocKey(string.Empty, row.Serie, row.Numero), nativo);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Detracciones: no se pudieron leer los depósitos de SUNAT de {Period}", other);
            }
        }
    }

    /// <summary>
    /// Every row of the comparison goes into a map keyed by DocKey. A FENRINO line carries its own
    /// voucher, constancia and document fields, while a deposit found only in SUNAT carries just
    /// the deposit data.
    /// </summary>
    private static Dictionary<string, DetraccionCompraBuilder.FenrinoDoc> BuildFenrinoMap(IEnumerable<FenrinoDetraccionDoc> rows)
    {
        var map = new Dictionary<string, DetraccionCompraBuilder.FenrinoDoc>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            var doc = row.OnlyInSunat
                ? new DetraccionCompraBuilder.FenrinoDoc(
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    null,
                    row.SunatConstancia,
                    row.SunatFechaPago,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    row.SunatMonto,
                    row.RazonSocial)
                : new DetraccionCompraBuilder.FenrinoDoc(
                    row.Mesv,
                    row.Origen,
                    row.Voucher,
                    row.Constancia,
                    row.FechaConstancia,
                    row.SunatConstancia,
                    row.SunatFechaPago,
                    row.Rut,
                    row.TipoDoc,
                    row.NumeroRaw,
                    row.SunatMonto,
                    string.Empty);
            // A deposit that is only in SUNAT and has no known side is skipped. Such a deposit
            // can't be told apart as a client's.
            if (row.OnlyInSunat && !row.SunatLadoConocido)
                continue;
            // FENRINO lines are always keyed with their RUC. SUNAT-only deposits get that key only
            // when the RUC is not blank, because an empty RUC key is added for them just below
            // anyway.
            if (!row.OnlyInSunat || row.Rut.Trim().Length > 0)
                DetraccionCompraBuilder.AddToMap(map, DetraccionCompraBuilder.DocKey(row.Rut, row.Serie, row.Numero), doc);
            // El depósito que solo está en SUNAT también se empareja por serie+número a secas.
            if (row.OnlyInSunat)
                DetraccionCompraBuilder.AddToMap(map, DetraccionCompraBuilder.DocKey(string.Empty, row.Serie, row.Numero), doc);
        }

        return map;
    }

    /// <summary>
    /// The builder gets the period, the sales, an XML lookup, the FENRINO map, today's date, the
    /// chosen codes and whether SUNAT deposits are loaded. Today's date is what lets it tell a
    /// pending sale from one whose deposit is overdue.
    /// </summary>
    private void Rebuild()
    {
        var items = DetraccionVentaBuilder.Build(
            PerTributario,
            _ventas,
            r => _xml.TryGetValue(XmlKey(r), out var xml) ? xml : null,
            _fenrino,
            DateTime.Today,
            _codigos,
            _sunatLoaded);

        // Old rows are indexed by Clave. The first old row wins when several share a key, so
        // existing rows keep their selection and handlers across rebuilds.
        var byKey = _rows.GroupBy(r => r.Item.Clave, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Each old row is reused at most once. When the builder returns two items with the same
        // Clave, the second one gets a new row instead of sharing the first one's object.
        var reused = new HashSet<DetraccionVentaRow>();
        _rows.Clear();
        foreach (var item in items)
        {
            DetraccionVentaRow row;
            bool isNew;
            if (byKey.TryGetValue(item.Clave, out row!) && reused.Add(row))
            {
                row.Update(item);
                isNew = false;
            }
            else
            {
                // The code-change callback goes through the dispatcher at Background priority, so
                // OnCodigoChangedAsync and its Rebuild run after the row's current change
                // notification has finished rather than inside it.
                row = new DetraccionVentaRow(item, r =>
                {
                    _ = System.Windows.Application.Current.Dispatcher.InvokeAsync(() => OnCodigoChangedAsync(r), DispatcherPriority.Background);
                });
                // Only new rows get this subscription, which keeps the Grabar button text in step
                // with the checkboxes.
                row.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(DetraccionVentaRow.IsSelected))
                        UpdateSelection();
                };
                isNew = true;
            }

            // Reused rows have their saved account set again without a second handler. New rows
            // get both the value and the handler.
            ApplyCuentaAsiento(row, isNew);
            row.Vinculado = _vinculos.ContainsKey(item.Clave);
            // A saved code counts as the user's choice only when the XML has no non-empty code of
            // its own. If the XML has one, the saved code is not flagged.
            row.CodigoElegidoPorUsuario = _codigos.ContainsKey(item.Clave)
                && !(_xml.TryGetValue(XmlKey(item.Row), out var xml) && xml?.DetraccionCodigo is { Length: > 0 });
            _rows.Add(row);
        }

        // Every chip counts how many of all the rows match it, not just the rows on display.
        HasRows = _rows.Count > 0;
        foreach (var chip in Chips)
            chip.Count = _rows.Count(chip.Matches);
        var rowItems = _rows.Select(r => r.Item).ToList();
        // Deposited rows add up the deposited amount, falling back to the computed amount and then
        // to zero. With a deposit of 118.6 and no other rows, the text is "S/ 119". Amounts still
        // to collect add only Monto, over the Pendiente and SinDeposito states.
        DepositadoText = Soles(rowItems.Where(i => i.Estado == DetraccionVentaEstado.Depositada).Sum(i => i.MontoDepositado ?? i.Monto ?? 0M));
        PorCobrarText = Soles(rowItems
            .Where(i => i.Estado is DetraccionVentaEstado.Pendiente or DetraccionVentaEstado.SinDeposito)
            .Sum(i => i.Monto ?? 0M));
        SinDepositoCount = rowItems.Count(i => i.Estado == DetraccionVentaEstado.SinDeposito);
        SinDepositoText = Soles(rowItems.Where(i => i.Estado == DetraccionVentaEstado.SinDeposito).Sum(i => i.Monto ?? 0M));
        ConstanciasPorGrabar = rowItems.Count(i => i.ConstanciaPorGrabar);
        // Button texts are updated before filtering. ApplyFilter then refreshes the grid and the
        // asiento counter.
        UpdateSelection();
        ApplyFilter();
    }

    /// <summary>
    /// The count is only of rows that are checked and still need their constancia, so checked rows
    /// that are already recorded don't inflate the button text.
    /// </summary>
    private void UpdateSelection()
    {
        var selected = _rows.Count(r => r.IsSelected && r.Item.ConstanciaPorGrabar);
        GrabarText = ConstanciasPorGrabar == 0
            ? "Grabar constancias en FENRINO"
            : $"Grabar {selected} en FENRINO";
        OnPropertyChanged(nameof(AllSelected));
    }

    /// <summary>
    /// The header checkbox reads and writes only the rows on display. Setting it to true or to null
    /// checks all of them, and false clears them, leaving rows hidden by the filter untouched.
    /// </summary>
    public bool? AllSelected
    {
        get => RowSelection.State(DisplayedRows, r => r.IsSelected);
        set
        {
            var select = value != false;
            foreach (var r in DisplayedRows.ToList())
            {
                r.IsSelected = select;
            }

            UpdateSelection();
        }
    }

    /// <summary>
    /// Rounds to whole units with invariant grouping, so 1234.6 becomes "S/ 1,235".
    /// </summary>
    private static string Soles(decimal value)
        => "S/ " + value.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Resets the hint and then takes the first step that applies, in this order: missing proposal,
    /// SUNAT deposits not downloaded, clients that didn't deposit, sales without a code,
    /// constancias to record, deposits to link. It only reports everything done when there are
    /// rows. The counters it reads must already be up to date from Rebuild and
    /// CountDepositosPorVincularAsync.
    /// </summary>
    private void UpdateNextStep()
    {
        var items = _rows.Select(r => r.Item).ToList();
        _nextStepAction = null;
        NextStepActionText = string.Empty;
        NextStepIsDone = false;
        NextStepIsUrgent = false;
        var porFijar = items.Count(i => i.Estado == DetraccionVentaEstado.SinCodigoBd);
        if (_ventas.Count == 0)
        {
            NextStepText = "Baja la propuesta de ventas del SIRE de " + PeriodDisplay + " (SUNAT → SIRE Ventas): de ahí salen las ventas sujetas a detracción.";
        }
        else if (!_sunatLoaded && items.Count > 0)
        {
            NextStepText = "Baja los depósitos de SUNAT para saber qué clientes ya depositaron la detracción.";
            NextStepActionText = "Bajar depósitos de SUNAT";
            _nextStepAction = DownloadAsync;
        }
        else if (SinDepositoCount > 0)
        {
            NextStepText = $"{SinDepositoCount} cliente(s) no depositaron la detracción ({SinDepositoText}). Cóbrales la detracción: hasta que "
                         + "depositen, esa parte de la factura sigue pendiente en Cuentas por Cobrar.";
            NextStepIsUrgent = true;
            NextStepActionText = $"Ver los {SinDepositoCount}";
            _nextStepAction = () =>
            {
                // Shows the "Sin depósito" chip, index 1 in the order set by the constructor.
                SelectedChip = Chips[1];
                return Task.CompletedTask;
            };
        }
        else if (porFijar > 0)
        {
            NextStepText = $"{porFijar} venta(s) sujetas sin código del bien o servicio en el XML: elígelo en la grilla para calcular el monto.";
            NextStepActionText = "Ver cuáles";
            _nextStepAction = () =>
            {
                // Shows the "Falta un dato" chip, index 3 in the constructor's list.
                SelectedChip = Chips[3];
                return Task.CompletedTask;
            };
        }
        else if (ConstanciasPorGrabar > 0)
        {
            NextStepText = $"SUNAT tiene {ConstanciasPorGrabar} depósito(s) de clientes cuya constancia no está en FENRINO. Grábalas en el registro de ventas.";
            // Reuses the Grabar button's text, which already shows how many checked rows need a
            // constancia.
            NextStepActionText = GrabarText;
            _nextStepAction = GrabarConstanciasAsync;
        }
        else if (DepositosPorVincular > 0)
        {
            NextStepText = $"{DepositosPorVincular} depósito(s) de clientes están en tu cuenta del Banco de la Nación en Bancos: vincúlalos con su factura.";
            NextStepActionText = VincularText;
            _nextStepAction = VincularDepositosAsync;
        }
        else
        {
            NextStepText = items.Count == 0 ? string.Empty : "Todo al día: los clientes depositaron y las constancias están en FENRINO.";
            NextStepIsDone = items.Count > 0;
        }
    }

    [RelayCommand]
    private async Task DoNextStepAsync()
    {
        if (_nextStepAction is not null)
            await _nextStepAction();
    }

    /// <summary>El usuario eligió el código de detracción de una venta: se recalcula y se guarda.</summary>
    private async Task OnCodigoChangedAsync(DetraccionVentaRow row)
    {
        // A cleared choice does nothing: the code saved earlier stays in the dictionary and in the
        // file.
        if (row.CodigoElegido is null)
            return;
        _codigos[row.Item.Clave] = row.CodigoElegido.Codigo;
        // Rebuilds right away so the amount and state use the new code. The file is written
        // afterwards, and a failed write is only logged, so the choice lasts until the next load
        // reads the file again.
        Rebuild();
        UpdateNextStep();
        try
        {
            await WriteJsonAsync(Path.Combine(_baseFolder, PerTributario, CodigosFile), _codigos);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Detracciones de ventas: no se pudo guardar el código elegido");
        }
    }

    public SolFetchManyHandler? RequestSolFetchManyAsync { get; set; }

    public RunWithProgressHandler? RunWithProgressAsync { get; set; }

    /// <summary>
    /// Downloads every period DetraccionAnual lists for the selected year. It needs the
    /// multi-period SOL hook and an explicit yes. Reload comes before the status, so the result
    /// message is not cleared by the load.
    /// </summary>
    [RelayCommand]
    private async Task DownloadYearAsync()
    {
        if (RequestSolFetchManyAsync is null || IsBusy)
            return;
        // An empty list means the year has no periods to download yet, for example a year that has
        // only just started.
        var periods = DetraccionAnual.Periods(SelectedYear);
        if (periods.Count == 0)
        {
            SetStatus($"{SelectedYear} todavía no tiene periodos para bajar.", true);
            return;
        }
        if (Confirm?.Invoke(DetraccionAnual.Pregunta(SireBook.Ventas, SelectedYear, periods)) != true)
            return;
        try
        {
            var (text, isError) = await DetraccionAnual.DownloadAsync(_scopeFactory, SireBook.Ventas, periods, RequestSolFetchManyAsync, RunWithProgressAsync);
            await ReloadAsync();
            SetStatus(text, isError);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Detracciones de ventas: error al bajar todo el año");
            SetStatus("No se pudo bajar todo el año: " + ex.Message, true);
        }
    }

    [RelayCommand]
    private async Task DownloadAsync()
    {
        // Needs the single-period SOL hook and an idle screen. Without the hook there is no way to
        // ask for the SOL password.
        if (RequestSolFetchAsync is null || IsBusy)
            return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var (ruc, usuario, clave) = await scope.ServiceProvider.GetRequiredService<ISunatSireService>().GetSolLoginPrefillAsync();
            // The RUC must have exactly 11 characters and the user must not be empty before SUNAT
            // is contacted.
            if (ruc.Length != 11 || usuario.Length == 0)
            {
                SetStatus("Faltan el RUC o el usuario SOL: configúralos en Utilitarios → Integraciones, tarjeta SUNAT.", true);
                return;
            }
            // Captured before the fetch, so the response is saved under the period that was asked
            // for even if the user changes month while the dialog is open.
            var period = PerTributario;
            var fetched = await RequestSolFetchAsync(ruc, usuario, clave, period);
            // A null result means the user cancelled the dialog. Nothing is saved in that case.
            if (fetched is null)
            {
                SetStatus("Descarga cancelada: no se consultó nada en SUNAT.", true);
                return;
            }
            var saved = await scope.ServiceProvider.GetRequiredService<ISunatDetraccionesService>()
                .SaveSunatResponseAsync(period, fetched.Value.Status, fetched.Value.Body);
            // Reloads before showing the save message, because LoadAsync clears the status when it
            // starts.
            await ReloadAsync();
            SetStatus(saved.Message, !saved.Succeeded);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Detracciones de ventas: error al bajar los depósitos de SUNAT");
            SetStatus("No se pudo bajar de SUNAT: " + ex.Message, true);
        }
    }

    /// <summary>Graba en la línea «V» de FENRINO la constancia de las ventas marcadas que aún no la tienen.</summary>
    [RelayCommand]
    private async Task GrabarConstanciasAsync()
    {
        if (IsBusy)
            return;
        // Only rows that are checked and still need their constancia are written. The message for
        // an empty selection tells apart nothing checked from nothing left to record at all.
        var items = _rows.Where(r => r.IsSelected).Select(r => r.Item).Where(i => i.ConstanciaPorGrabar).ToList();
        if (items.Count == 0)
        {
            SetStatus(_rows.Any(r => r.Item.ConstanciaPorGrabar)
                ? "No hay constancias marcadas: marca en la primera columna de la grilla las que quieres grabar en FENRINO."
                : "No hay constancias por grabar: baja primero los depósitos de SUNAT.", false);
            return;
        }
        if (!CanWriteFenrino)
        {
            SetStatus("Tu usuario no tiene permiso para actualizar FENRINO (se requiere «Integraciones → Configurar»).", true);
            return;
        }

        // Each update carries the FENRINO line identifiers, the SUNAT constancia and the deposit
        // date, and targets the sales line "V".
        var updates = items
            .Select(i => new DetraccionConstanciaUpdate(
                i.FenrinoMes, i.FenrinoOrigen, i.FenrinoVoucher, i.FenrinoRut, i.FenrinoDoc, i.FenrinoNumero,
                i.Constancia, i.FechaDeposito!.Value, "V"))
            .ToList();
        // The confirmation lists at most eight sales and adds an ellipsis when there are more.
        var resumen = string.Join("\n", items.Take(8).Select(i => $"• {i.Documento} {i.Cliente}: {i.Constancia}"));
        if (Confirm != null && !Confirm($"Se grabará en FENRINO la constancia de {updates.Count} venta(s) (SNUMERO y SFECHA de la línea «V»):\n\n{resumen}{(items.Count > 8 ? "\n…" : string.Empty)}\n\nAntes se saca una copia de la base y queda en Actualizar FENRINO, con «Deshacer». ¿Continuar?"))
            return;

        IsBusy = true;
        BusyText = "Grabando las constancias en FENRINO…";
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var schema = await scope.ServiceProvider.GetRequiredService<IFenrinoQueryService>().LoadSchemaAsync();
            var service = scope.ServiceProvider.GetRequiredService<IFenrinoUpdateService>();
            UpdateExecutionResult result;
            try
            {
                // The first attempt does not force. If the service rejects it because FENRINO is
                // open, the user may confirm, and the same updates are sent again with the force
                // flag set.
                result = await service.RegisterDetraccionConstanciasAsync(schema, updates, false, UserName);
            }
            catch (QueryValidationException ex) when (ex.Message.Contains("está abierto", StringComparison.OrdinalIgnoreCase))
            {
                // Declining returns from inside the try, and the finally block still clears the
                // busy state.
                if (Confirm == null || !Confirm(ex.Message + "\n\nLo recomendable es cerrarlo antes. ¿Grabar igual?"))
                    return;
                result = await service.RegisterDetraccionConstanciasAsync(schema, updates, true, UserName);
            }

            // The busy state is cleared before the reload. The status is set after it, so the load
            // does not erase the result message.
            IsBusy = false;
            await ReloadAsync();
            // Zero affected lines means FENRINO already had those constancias. Otherwise the
            // message counts the requests and the lines written.
            SetStatus(result.Rows == 0
                ? "FENRINO ya tenía esas constancias."
                : $"Listo: {updates.Count} constancia(s) grabadas en FENRINO ({result.Rows} línea(s)). Se puede deshacer en Actualizar FENRINO.", false);
        }
        catch (QueryValidationException ex)
        {
            SetStatus(ex.Message, true);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Detracciones de ventas: error al grabar las constancias");
            SetStatus("No se grabaron las constancias: " + ex.Message, true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Cuenta los depósitos del lado cliente que tienen un abono en Bancos que se puede vincular solo.</summary>
    private async Task CountDepositosPorVincularAsync(IReconciliationService reconciliation)
    {
        try
        {
            // Candidates are rows in the SinDeposito state that already carry a positive deposited
            // amount and a deposit date. A row with an amount of 0 or no date is not counted.
            var pending = _rows
                .Where(r => r.Item.Estado == DetraccionVentaEstado.SinDeposito
                    && r.Item.MontoDepositado is > 0M && r.Item.FechaDeposito is not null)
                .ToList();
            if (pending.Count == 0)
            {
                DepositosPorVincular = 0;
            }
            else
            {
                // Reads up to 2000 pending movements that target receivables. Each row is checked
                // against the whole list on its own, while VincularDepositosAsync also keeps each
                // movement to a single deposit.
                var movements = await reconciliation.GetPendingMovementsAsync(ReconciliationTargetType.AccountReceivable, null, 2000);
                DepositosPorVincular = pending.Count(r => DetraccionAbonoMatcher.AutoPick(
                    DetraccionAbonoMatcher.Find(r.Item.MontoDepositado!.Value, r.Item.FechaDeposito!.Value, movements)) is not null);
            }
        }
        catch (Exception ex)
        {
            // If the bank can't be read, the count falls back to zero and the button goes back to
            // its plain text.
            Log.Warning(ex, "Detracciones de ventas: no se pudieron leer los movimientos del banco");
            DepositosPorVincular = 0;
        }

        VincularText = DepositosPorVincular == 0
            ? "Vincular depósitos"
            : $"Vincular depósitos ({DepositosPorVincular})";
    }

    /// <summary>Vincula cada depósito con su abono en Bancos (por importe y fecha, un abono por depósito) y con su factura en Cuentas por
    /// Cobrar. El asiento lo escribe después Bancos al procesar el movimiento.</summary>
    [RelayCommand]
    private async Task VincularDepositosAsync()
    {
        if (IsBusy)
            return;
        IsBusy = true;
        BusyText = "Buscando los depósitos en Bancos…";
        var linked = 0;
        var problems = new List<string>();
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var reconciliation = scope.ServiceProvider.GetRequiredService<IReconciliationService>();
            // The movements are read once and filtered in memory for each deposit, so the pairing
            // below works on a fixed snapshot.
            var movements = (await reconciliation.GetPendingMovementsAsync(ReconciliationTargetType.AccountReceivable, null, 2000)).ToList();
            var pending = _rows
                .Where(r => r.Item.Estado == DetraccionVentaEstado.SinDeposito
                    && r.Item.MontoDepositado is > 0M && r.Item.FechaDeposito is not null)
                .ToList();
            // Pairing comes first and nothing is written yet. usados removes a movement from the
            // candidates once a deposit takes it, so two deposits of the same amount and date
            // can't share one bank credit.
            var plan = new List<(DetraccionVentaRow Row, DetraccionAbonoCandidate Abono)>();
            var usados = new HashSet<Guid>();
            foreach (var row in pending)
            {
                var candidates = DetraccionAbonoMatcher.Find(
                    row.Item.MontoDepositado!.Value,
                    row.Item.FechaDeposito!.Value,
                    movements.Where(m => !usados.Contains(m.TransactionId)));
                var unico = DetraccionAbonoMatcher.AutoPick(candidates);
                // When no single pick comes out but candidates exist, the reason is recorded:
                // several candidates, or exactly one that AutoPick did not accept. Deposits with
                // no candidate at all add no message.
                if (unico is not null && usados.Add(unico.Movement.TransactionId))
                    plan.Add((row, unico));
                else if (candidates.Count > 0)
                    problems.Add(row.Documento + ": " + (candidates.Count > 1
                        ? $"hay {candidates.Count} abonos posibles"
                        : "el abono no es de la cuenta del Banco de la Nación") + "; vincúlalo en Bancos");
            }
            // With nothing paired, up to three reasons are shown. With no reasons at all, the
            // message asks for the bank statement to be imported.
            if (plan.Count == 0)
            {
                SetStatus(problems.Count > 0
                    ? string.Join("; ", problems.Take(3)) + "."
                    : "No se encontraron en Bancos los abonos de esos depósitos. Importa el estado de cuenta de tu cuenta del Banco de la Nación.", true);
                return;
            }
            var resumen = string.Join("\n", plan.Take(8).Select(p => $"• {p.Row.Documento} {p.Row.Cliente}: S/ {p.Abono.Movement.Remaining:N2} del {p.Abono.Movement.TransactionDate:dd/MM} ({p.Abono.Movement.BankAccountLabel})"));
            // The busy state is lifted while the confirmation is open and set again after a yes. A
            // no returns through the finally block, which clears it.
            IsBusy = false;
            if (Confirm != null && !Confirm($"Se vincularán {plan.Count} depósito(s) con su factura en Cuentas por Cobrar:\n\n{resumen}{(plan.Count > 8 ? "\n…" : string.Empty)}\n\nEl asiento sale después desde Bancos. ¿Continuar?"))
                return;
            IsBusy = true;
            BusyText = "Vinculando los depósitos…";
            // Cuentas por Cobrar debe estar al día con FENRINO: se traen los pendientes antes de vincular.
            var imported = await scope.ServiceProvider.GetRequiredService<IAccountReceivableService>().ImportFromFenrinoAsync();
            // When the receivables import fails, the method stops before any link is created.
            if (!imported.Succeeded)
            {
                SetStatus("No se pudieron traer los pendientes de FENRINO (" + imported.ErrorMessage + "). No se vinculó nada.", true);
                return;
            }
            // Each deposit is linked on its own, and a failure is only added to the problem list,
            // so one bad deposit doesn't stop the rest.
            foreach (var (row, abono) in plan)
            {
                try
                {
                    var item = row.Item;
                    var cobros = await reconciliation.SearchOpenDocumentsAsync(
                        item.Ruc,
                        ReconciliationTargetType.AccountReceivable);
                    // The invoice must belong to the same client, with the party code trimmed and
                    // compared case-insensitively, and have the same series and number as the
                    // sale.
                    var doc = cobros.FirstOrDefault(d =>
                        string.Equals(d.PartyCode.Trim(), item.Ruc, StringComparison.OrdinalIgnoreCase)
                        && DetraccionCargoMatcher.SameNumber(d.DocumentNumber, item.Row.Serie, item.Row.Numero));
                    if (doc is null)
                    {
                        problems.Add(row.Documento + ": no está en Cuentas por Cobrar");
                        continue;
                    }
                    // A document whose currency differs from the bank account's is left for manual
                    // linking in Bancos.
                    if (DocumentCurrency.Differs(doc.CurrencyCode, abono.Movement.BankCurrency))
                    {
                        problems.Add(row.Documento + ": la factura está en dólares; vincúlalo en Bancos con el tipo de cambio");
                        continue;
                    }
                    // The amount linked is the smaller of what is left on the movement and what is
                    // still open on the invoice. With a remaining 300 and a balance of -1000 that
                    // already has 800 linked, the invoice has 200 open and 200 is linked. A
                    // negative difference counts as zero, and the row then goes to the problem
                    // list.
                    var docPending = Math.Max(0M, Math.Abs(doc.Balance) - doc.AlreadyLinkedAmount);
                    var amount = Math.Min(abono.Movement.Remaining, docPending);
                    if (amount <= 0M)
                    {
                        problems.Add(row.Documento + ": ya no tiene saldo por vincular");
                        continue;
                    }
                    await reconciliation.CreateLinkAsync(new CreateReconciliationLinkRequest
                    {
                        BankTransactionId = abono.Movement.TransactionId,
                        TargetType = ReconciliationTargetType.AccountReceivable,
                        DocumentId = doc.DocumentId,
                        Amount = amount,
                        Notes = "Detracción " + row.Documento + " · constancia " + item.Constancia,
                    });
                    // The link is recorded in memory and on the row at once. The file is written
                    // once after the loop, and only if something was linked.
                    _vinculos[item.Clave] = abono.Movement.TransactionId;
                    row.Vinculado = true;
                    linked++;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Detracciones de ventas: no se pudo vincular {Documento}", row.Documento);
                    problems.Add(row.Documento + ": " + ex.Message);
                }
            }
            if (linked > 0)
                await WriteJsonAsync(Path.Combine(_baseFolder, PerTributario, VinculosFile), _vinculos);
            // Only the first three problems are listed. The status counts as an error when nothing
            // was linked or any deposit had a problem.
            var msg = linked > 0
                ? $"Listo: {linked} depósito(s) vinculados con su factura. Procésalos en Bancos para que el asiento llegue a FENRINO."
                : "No se vinculó ningún depósito.";
            if (problems.Count > 0)
                msg += " Pendientes: " + string.Join("; ", problems.Take(3)) + (problems.Count > 3 ? "…" : string.Empty) + ".";
            SetStatus(msg, linked == 0 || problems.Count > 0);
            // Recounts and refreshes the hint without a full reload. The rows already carry their
            // new Vinculado state.
            await CountDepositosPorVincularAsync(reconciliation);
            UpdateNextStep();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Detracciones de ventas: error al vincular los depósitos");
            SetStatus("No se pudo vincular: " + ex.Message, true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void OpenFolder()
    {
        // Opens the period folder, or the base folder when the period has none yet. When neither
        // exists, nothing happens.
        var folder = Path.Combine(_baseFolder, PerTributario);
        try
        {
            var target = Directory.Exists(folder) ? folder : _baseFolder;
            if (Directory.Exists(target))
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Detracciones de ventas: no se pudo abrir la carpeta");
        }
    }

    /// <summary>
    /// The session user takes priority over the Windows one in the FENRINO update log.
    /// </summary>
    private string UserName => _companyContext is SessionCompanyContext session && session.Username is { Length: > 0 } u
        ? u
        : Environment.UserName;

    /// <summary>
    /// Every command reports through this, so the message and its error flag always change
    /// together.
    /// </summary>
    private void SetStatus(string message, bool isError)
    {
        StatusMessage = message;
        StatusIsError = isError;
    }

    /// <summary>
    /// A missing file returns null without logging. IO, JSON and access errors are logged and also
    /// give null, and any other exception reaches the caller. Callers treat null as an empty
    /// dictionary.
    /// </summary>
    private static async Task<T?> ReadJsonAsync<T>(string path) where T : class
    {
        try
        {
            if (!File.Exists(path)) return null;
            await using var stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<T>(stream);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "Detracciones de ventas: no se pudo leer {Path}", path);
            return null;
        }
    }

    /// <summary>
    /// Creates the folder if needed and writes the JSON to a ".tmp" file next to the target, then
    /// moves it over the target. A write that fails part way leaves the previous file in place.
    /// Exceptions go up to the callers, which log them.
    /// </summary>
    private static async Task WriteJsonAsync<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(value, JsonOptions), Encoding.UTF8);
        File.Move(temp, path, overwrite: true);
    }
}
