/*
 * Loads, compares and filters one SIRE period for the sales or purchases book and holds the panel
 * state the view binds to. ReloadPeriodAsync reads the saved SUNAT proposal for the selected year
 * and month and compares it with the local records. It then passes the result to SetRows, which
 * fills _allRows. ApplyFilter narrows _allRows into DisplayedRows using the chosen status filter,
 * the search text and the excluded-row switch. Every service call runs in its own DI scope through
 * UseServiceAsync or RunServiceAsync. The _loading and IsBusy flags keep a reload from starting
 * during the credential load or while another load is running.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Parties;
using Solvedex.Application.Sunat;
using Solvedex.Domain.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Panel SIRE (SUNAT): descarga la propuesta del periodo y la compara con lo que está registrado en
/// FENRINO.
/// </summary>
public sealed partial class SunatSireViewModel : ObservableObject
{
    /// <summary>Fija el libro del panel sin tratarlo como un cambio hecho por el usuario.</summary>
    public void ConfigureBook(SireBook book)
    {
        // The flag is raised only while IsVentas is assigned. It is reset in finally, so an
        // exception during the assignment cannot leave it set.
        _configuringBook = true;
        try { IsVentas = book == SireBook.Ventas; }
        finally { _configuringBook = false; }
    }

    public ObservableCollection<SireCreditAlert> CreditAlerts { get; } = [];
    /// <summary>
    /// Starts empty and is replaced by the saved proposal rows on each period load. It is also the
    /// input that is handed to the comparison.
    /// </summary>
    private IReadOnlyList<SireProposalRow> _proposal = Array.Empty<SireProposalRow>();

    /// <summary>Todas las filas (sin filtrar) del último periodo cargado.</summary>
    private List<SireComparisonRow> _allRows = [];

    /// <summary>
    /// Builds the twelve month options with es-PE month names and an upper-cased first letter. If a
    /// name comes back empty, the option shows the two-digit number instead, so month 3 would show
    /// "03".
    /// </summary>
    public IReadOnlyList<SireMonthOption> Months { get; } = Enumerable.Range(1, 12)
        .Select(m =>
        {
            var monthName = CultureInfo.GetCultureInfo("es-PE").DateTimeFormat.GetMonthName(m);
            var display = string.IsNullOrEmpty(monthName)
                ? m.ToString("00", CultureInfo.InvariantCulture)
                : char.ToUpper(monthName[0], CultureInfo.GetCultureInfo("es-PE")) + monthName.Substring(1);
            return new SireMonthOption(m, display);
        })
        .ToList();

    [ObservableProperty] private bool isVentas = true;
    [ObservableProperty] private string? ruc = string.Empty;
    [ObservableProperty] private string? solUser = string.Empty;
    [ObservableProperty] private string? clientId = string.Empty;
    [ObservableProperty] private string? apiBaseUrl = string.Empty;
    [ObservableProperty] private string? solPasswordPlaceholder = "(sin guardar)";
    [ObservableProperty] private string? clientSecretPlaceholder = "(sin guardar)";
    [ObservableProperty] private string? credentialsStatus = string.Empty;
    [ObservableProperty] private string? credentialsSummary = string.Empty;
    [ObservableProperty] private string? progressMessage = string.Empty;
    [ObservableProperty] private double progressMax = 1;
    [ObservableProperty] private bool progressIndeterminate = true;
    [ObservableProperty] private string? progressPercentText = string.Empty;
    [ObservableProperty] private string? statusMessage = string.Empty;

    /// <summary>
    /// The first filter has no status and no observation flag, and it is the default. The last
    /// filter also has no status but sets the observation flag, which FilterByStatus uses to find
    /// it. The final argument is a tone tag.
    /// </summary>
    public IReadOnlyList<SireStatusFilter> Filters { get; } =
    [
        new("Todos", null, false, ""),
        new("Con diferencias",  SireMatchStatus.Diferencia, false, "warn"),
        new("Faltan en FENRINO",SireMatchStatus.SoloSunat,  false, "danger"),
        new("En otro mes",      SireMatchStatus.OtroMes,    false, "info"),
        new("No están en SUNAT",SireMatchStatus.SoloFenrino,false, "danger"),
        new("Coinciden",        SireMatchStatus.Coincide,   false, "ok"),
        new("Con observaciones",null,                       true,  "info")
    ];

    [ObservableProperty] private string searchText = string.Empty;
    public SireRowCollection DisplayedRows { get; } = new();

    // --- Selección de las filas que se llevan a FENRINO -------------------
    private readonly HashSet<string> _unselected = new(StringComparer.Ordinal);

    [ObservableProperty] private string nextStepText = string.Empty;
    [ObservableProperty] private string nextStepActionText = string.Empty;
    private string _nextStepAction = string.Empty;
    public ObservableCollection<PartyBankAccountDto> SupplierAccounts { get; } = new();

    [ObservableProperty] private string? supplierAccountsNote = string.Empty;
    [ObservableProperty] private string? paymentText = string.Empty;
    [ObservableProperty] private string paymentTone = "info";

    public ObservableCollection<SupplierPaymentMovementDto> PaymentMovements { get; } = new();
    private string _sessionNote = string.Empty;
    public ObservableCollection<SireMonthSummary> YearMonths { get; } = new();
    [ObservableProperty] private string? yearMessage = string.Empty;

    private readonly HashSet<string> _autoGlosaSinDatos = new(StringComparer.Ordinal);

    [ObservableProperty] private string autoGlosaText = string.Empty;

    public ObservableCollection<SireDocAccountOption> DocAccountOptions { get; } = new();

    [ObservableProperty] private string docAccountText = string.Empty;
    [ObservableProperty] private string docAccountSource = string.Empty;
    [ObservableProperty] private string docAccountError = string.Empty;
    /// <summary>
    /// Keys are compared ignoring case, so account codes that differ only in letter case share one
    /// entry.
    /// </summary>
    private readonly Dictionary<string, string> _chartTypeByCode = new(StringComparer.OrdinalIgnoreCase);
    [ObservableProperty] private string gridEditMessage = string.Empty;

    private readonly HashSet<string> _columnMovesAsked = new(StringComparer.Ordinal);

    /// <summary>
    /// Party keys are looked up ignoring case.
    /// </summary>
    private Dictionary<string, List<PartyAccountingAccountDto>> _partyLedger = new(StringComparer.OrdinalIgnoreCase);

    public ObservableCollection<SirePaymentLinkOption> PaymentLinkOptions { get; } = new();

    [ObservableProperty] private string paymentLinkNote = string.Empty;
    [ObservableProperty] private string paymentLinkResult = string.Empty;
    [ObservableProperty] private string linkedJournalText = string.Empty;
    [ObservableProperty] private string linkedJournalResult = string.Empty;

    [ObservableProperty] private bool downloadXml = true;
    [ObservableProperty] private bool downloadCdr = true;
    [ObservableProperty] private bool downloadPdf = true;

    public SunatSireViewModel(IServiceScopeFactory scopeFactory, ICompanyContext companyContext)
    {
        _scopeFactory = scopeFactory;
        _companyContext = companyContext;

        // When today falls in January, AddMonths(-1) gives December of the previous year. That
        // means selectedYear becomes year minus one and Months[11] is chosen, and Years always
        // contains that year.
        var hoy = DateTime.Today;

        // Por defecto se abre el mes anterior al de hoy.
        var mesAnterior = hoy.AddMonths(-1);
        Years = Enumerable.Range(0, 5).Select(i => hoy.Year - i).ToList();
        selectedYear = mesAnterior.Year;

        // Assigning the backing fields directly skips the toolkit's generated change notifications
        // and partial change methods, so no change handling runs during construction.
        selectedMonth = Months[mesAnterior.Month - 1];
        selectedFilter = Filters[0];
        // The default filter is marked here by hand because SelectFilter is not called during
        // construction.
        Filters[0].IsSelected = true;
        // Captures the dispatcher of the thread that builds the view model, to be used later when
        // work must return to that thread.
        _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        autoGlosasEnabled = Configuration.SirePreferences.AutoGlosas;
    }


    /// <summary>El año en curso y los cuatro anteriores.</summary>
    public IReadOnlyList<int> Years { get; }

    public SireBook Book => IsVentas ? SireBook.Ventas : SireBook.Compras;

    public string ScreenTitle => IsVentas ? "SIRE — Registro de Ventas (RVIE)" : "SIRE — Registro de Compras (RCE)";
    /// <summary>'YYYYMM' armado con el año y el mes seleccionados.</summary>
    public string PerTributario => $"{SelectedYear:0000}{SelectedMonth.Number:00}";
    public string PeriodDisplay => $"{SelectedMonth.Name} {SelectedYear}";
    public string CounterpartHeader => IsVentas ? "Cliente" : "Proveedor";

    public bool CanConfigurar =>
        _companyContext.HasPermission("Integraciones.Configurar")
        || _companyContext.HasPermission("Integraciones");

    public bool IsIdle => !IsBusy;

    /// <summary>Texto del bloque vacío de la tabla.</summary>
    public string EmptyTitle => ProposalDownloaded
        ? "SUNAT no tiene comprobantes de " + (IsVentas ? "ventas" : "compras") + " en " + PeriodDisplay
        : "Sin propuesta de " + PeriodDisplay;
    public string EmptyHint => ProposalDownloaded
        ? "La propuesta se bajó de SUNAT y vino vacía (solo el encabezado). Si hubo comprobantes ese mes, revisa en SOL que estén informados; luego pulsa «Descargar de SUNAT» para volver a pedirla."
        : "«Descargar de SUNAT» trae la lista de comprobantes y la compara con FENRINO. «Bajar comprobantes de SUNAT» hace eso mismo y además baja el XML, CDR y PDF. Todo queda guardado en esta PC.";

    // Totales y diferencias de la barra de control.
    public decimal DifBase => BaseSunat - BaseFenrino;
    public decimal DifIgv => IgvSunat - IgvFenrino;
    public decimal DifTotal => TotalSunat - TotalFenrino;
    /// <summary>
    /// A side counts as balanced when the absolute difference is under half a cent. For example, a
    /// difference of 0.004 balances, while 0.005 does not.
    /// </summary>
    public bool BaseCuadra => Math.Abs(DifBase) < 0.005m;
    public bool IgvCuadra => Math.Abs(DifIgv) < 0.005m;
    public bool TotalCuadra => Math.Abs(DifTotal) < 0.005m;
    /// <summary>
    /// Missing vouchers are only offered when the FENRINO side was actually compared.
    /// </summary>
    public bool HasMissing => CountSoloSunat > 0 && FenrinoAvailable;

    public bool IsDetailOpen => SelectedRow is not null;

    [RelayCommand]
    private void CloseDetail() => SelectedRow = null;

    [RelayCommand]
    private void SelectFilter(SireStatusFilter? filter)
    {
        if (filter is null) return;

        // Picking the filter that is already active changes no state. It only marks that filter
        // selected again, in case the click had cleared its check.
        if (ReferenceEquals(SelectedFilter, filter))
        {
            filter.IsSelected = true;
            return;
        }

        SelectedFilter = filter;
    }

    /// <summary>Clic en la barra de resumen: filtra por una clase de estado (o por observaciones en general).</summary>
    [RelayCommand]
    private void FilterByStatus(string? status)
    {
        // A null or unknown status falls back to the first filter. Each First call has a matching
        // entry in Filters, so none of them throws.
        var filter = status switch
        {
            "Diferencia" => Filters.First(f => f.Status == SireMatchStatus.Diferencia),
            "SoloSunat" => Filters.First(f => f.Status == SireMatchStatus.SoloSunat),
            "SoloFenrino" => Filters.First(f => f.Status == SireMatchStatus.SoloFenrino),
            "OtroMes" => Filters.First(f => f.Status == SireMatchStatus.OtroMes),
            "Coincide" => Filters.First(f => f.Status == SireMatchStatus.Coincide),
            "Observaciones" => Filters.First(f => f.OnlyObservations),
            _ => Filters[0],
        };

        SelectFilter(filter);
    }

    private void UpdateFilterCounts()
    {
        // Excluded rows are never counted, so each badge counts only the rows that are in play.
        foreach (var filter in Filters)
            filter.Count = _allRows.Count(r => !r.Excluido && filter.Matches(r));
    }

    private void ApplyFilter()
    {
        var query = SearchText.Trim();

        // With ShowExcluded on, the grid lists only excluded rows; with it off, it lists only
        // non-excluded rows. The search compares the trimmed text, ignoring case, with several
        // fields and with serie-número joined by a hyphen, so a query such as "F001-12" finds that
        // document.
        var next = _allRows.Where(r =>
            (ShowExcluded ? r.Excluido : !r.Excluido) &&
            (SelectedFilter is null || SelectedFilter.Matches(r)) &&
            (query.Length == 0
             || r.Serie.Contains(query, StringComparison.OrdinalIgnoreCase)
             || r.Numero.Contains(query, StringComparison.OrdinalIgnoreCase)
             || (r.Serie + "-" + r.Numero).Contains(query, StringComparison.OrdinalIgnoreCase)
             || r.DocumentoContraparte.Contains(query, StringComparison.OrdinalIgnoreCase)
             || r.RazonSocial.Contains(query, StringComparison.OrdinalIgnoreCase)
             || r.ObservacionesText.Contains(query, StringComparison.OrdinalIgnoreCase)));

        // The detail row is remembered by key and status before the grid is replaced. It is then
        // looked up first by both values and then by key alone. If the row is no longer visible,
        // SelectedRow becomes null.
        var keepKey = SelectedRow?.Key;
        var keepStatus = SelectedRow?.Status;

        DisplayedRows.ReplaceAll(next);

        // The check state of the "all" box depends on which rows are visible, so it is
        // re-announced after every refilter.
        OnPropertyChanged(nameof(AllSelected));
        if (keepKey is not null)
            SelectedRow = DisplayedRows.FirstOrDefault(r => r.Key == keepKey && r.Status == keepStatus)
                          ?? DisplayedRows.FirstOrDefault(r => r.Key == keepKey);
    }

    /// <summary>
    /// Toda operación contra el servicio corre en un scope propio de DI, con su propio
    /// contexto de base de datos.
    /// </summary>
    private async Task<T> UseServiceAsync<T>(Func<ISunatSireService, Task<T>> action)
    {
        // The scope, along with the service and database context it owns, is disposed only after
        // the awaited action completes. A returned result must therefore not rely on the scope
        // staying alive.
        using var scope = _scopeFactory.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<ISunatSireService>();
        return await action(service);
    }

    private async Task UseServiceAsync(Func<ISunatSireService, Task> action)
    {
        using var scope = _scopeFactory.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<ISunatSireService>();
        await action(service);
    }

    /// <summary>Igual que UseServiceAsync, pero fuera del hilo de la interfaz.</summary>
    private Task<T> RunServiceAsync<T>(Func<ISunatSireService, Task<T>> action) =>
        Task.Run(() => UseServiceAsync<T>(action));

    /// <summary>
    /// Total is the stopwatch's elapsed time at the moment of the call, not a separate measurement.
    /// </summary>
    private static void LogTimings(string operation, SireBook book, string periodo, Stopwatch total, string detail) =>
        Log.Information("SIRE {Operacion} {Libro} {Periodo}: {Total} ms en total ({Detalle})",
            operation, book, periodo, total.ElapsedMilliseconds, detail);

    [RelayCommand]
    private async Task LoadAsync()
    {
        // While the flag is set, any call to ReloadPeriodAsync returns at its guard. The flag is
        // cleared before the explicit reload below, so that reload runs once after the credentials
        // have been read.
        _loading = true;
        try
        {
            await LoadCredentialsAsync();
        }
        finally
        {
            _loading = false;
        }
        await ReloadPeriodAsync();
    }

    private async Task LoadCredentialsAsync()
    {
        try
        {
            var info = await UseServiceAsync(s => s.GetCredentialsAsync());
            Ruc = info.Ruc;
            SolUser = info.SolUser;
            ClientId = info.ClientId;
            ApiBaseUrl = info.ApiBaseUrl;
            SolPasswordPlaceholder = info.HasSolPassword ? "•••••••• (guardada)" : "(sin guardar)";
            ClientSecretPlaceholder = info.HasClientSecret ? "•••••••• (guardado)" : "(sin guardar)";
            CredentialsComplete = info.IsComplete;
            LastTestSucceeded = info.LastTestSucceeded;
            // The summary is shown only when the RUC has exactly 11 characters.
            CredentialsSummary = info.Ruc.Length == 11
                ? " — RUC " + info.Ruc + ", usuario " + info.SolUser
                : string.Empty;
            // The status text is chosen in this order: the last test result if one exists, then
            // the message for complete credentials, then the message for missing data.
            CredentialsStatus = info.LastTestedAt is { } tested
                ? $"Última prueba: {tested.ToLocalTime():dd/MM/yyyy HH:mm} — {info.LastTestMessage}"
                : info.IsComplete
                    ? "Guardadas. Pruébalas en Utilitarios → Integraciones (tarjeta SUNAT)."
                    : "Faltan datos: complétalos en Utilitarios → Integraciones (tarjeta SUNAT).";
        }
        catch (Exception ex)
        {
            // On failure only the status text changes; the bound credential fields keep their
            // previous values.
            Log.Error(ex, "SIRE: no se pudieron leer las credenciales");
            CredentialsStatus = "No se pudieron leer las credenciales SUNAT de esta empresa.";
        }
    }

    private async Task ReloadPeriodAsync()
    {
        // Auto-glosa work stops and the period-dependent texts are re-announced before the guard.
        // This way, headers follow the newly selected period even when the load itself is skipped.
        StopAutoGlosasCore();
        OnPropertyChanged(nameof(PerTributario));
        OnPropertyChanged(nameof(PeriodDisplay));
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(EmptyHint));
        // A reload requested while another is running is dropped, not queued.
        if (_loading || IsBusy || SelectedMonth is null) return;

        IsBusy = true;
        ProgressMessage = "Cargando la propuesta guardada…";
        var clock = Stopwatch.StartNew();
        try
        {
            var saved = await RunServiceAsync(s => s.LoadSavedProposalAsync(Book, PerTributario));
            var tSaved = clock.ElapsedMilliseconds;
            _proposal = saved.Rows;
            // HasProposal depends on the row count, while ProposalDownloaded depends on the
            // service's success flag. The two can differ: a proposal that downloaded with no rows
            // gets the "empty proposal" texts.
            HasProposal = saved.Rows.Count > 0;
            ProposalDownloaded = saved.Succeeded;
            if (!HasProposal)
            {
                // With no rows the grid is cleared, and FenrinoAvailable is false, so HasMissing
                // stays false and nothing is offered to carry over.
                SetRows(new SireComparisonResult { Succeeded = true, FenrinoAvailable = false });
                SetStatus(saved.Message.Length > 0 ? saved.Message : "Todavía no se descargó la propuesta de este periodo.", false);
                return;
            }

            ProgressMessage = "Comparando con FENRINO…";
            var tCompareStart = clock.ElapsedMilliseconds;
            var comparison = await RunServiceAsync(s => s.CompareWithFenrinoAsync(Book, PerTributario, _proposal));
            // Each step's duration comes from differences of one stopwatch. For example, if
            // comparing starts at 120 ms and ends at 450 ms, tCompare is 330.
            var tCompare = clock.ElapsedMilliseconds - tCompareStart;
            var tGridStart = clock.ElapsedMilliseconds;
            SetRows(comparison);
            SetStatus(saved.Message + " " + comparison.Message, false);
            LogTimings("cargar periodo", Book, PerTributario, clock,
                $"propuesta guardada {tSaved} ms ({_proposal.Count} filas); comparar con FENRINO {tCompare} ms: {comparison.Timings}; "
                + $"armar la grilla {clock.ElapsedMilliseconds - tGridStart} ms ({DisplayedRows.Count} filas visibles)");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SIRE: error al cargar el periodo {Periodo}", PerTributario);
            // A failure leaves the previous rows in place and shows the exception message in the
            // status.
            SetStatus("No se pudo cargar el periodo: " + ex.Message, true);
        }
        finally
        {
            // The busy state and progress text are always reset, including after an early return
            // or an exception.
            IsBusy = false;
            ProgressMessage = string.Empty;
        }
    }

    /// <summary>Casilla «todas» de la grilla: solo cuenta y marca las filas que se pueden llevar.</summary>
    public bool? AllSelected
    {
        // Only visible rows that can be carried over are considered, so rows hidden by the filter
        // or the search never affect the box.
        get => RowSelection.State(DisplayedRows.Where(r => r.CanLlevar), r => r.IsSelected);
        set
        {
            // Both null and true mean select; only false clears the rows.
            var select = value != false;
            // The flag stays raised while rows are toggled one by one. A single RefreshSelection
            // then runs once the loop ends.
            _bulkSelect = true;
            try
            {
                foreach (var row in DisplayedRows.Where(r => r.CanLlevar))
                    row.IsSelected = select;
            }
            finally
            {
                _bulkSelect = false;
            }
            RefreshSelection();
        }
    }

    /// <summary>
    /// Adding the book and the period keeps the same row key in another book or month distinct. The
    /// result has the form book|YYYYMM|key.
    /// </summary>
    private string SelectionKey(SireComparisonRow row) => $"{Book}|{PerTributario}|{row.Key}";

    /// <summary>
    /// Reads from _allRows instead of DisplayedRows, so marked rows that the current filter or
    /// search hides are still included.
    /// </summary>
    private List<SireComparisonRow> SelectedMissing() =>
        _allRows.Where(r => r.CanLlevar && r.IsSelected).ToList();

    /// <summary>
    /// Tells apart "nothing marked" from "nothing missing" by checking whether any row in the
    /// period can be carried over at all.
    /// </summary>
    private string NothingSelectedMessage() =>
        _allRows.Any(r => r.CanLlevar)
            ? "No hay comprobantes marcados: marca en la primera columna de la grilla los que quieres llevar a FENRINO."
            : "No hay comprobantes que falten en FENRINO en este periodo.";
}
