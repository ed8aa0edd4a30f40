/*
 * Shows detraction deposit certificates for one SIRE book (purchases or sales) and one tax period,
 * comparing FENRINO documents with what SUNAT reports. Changing the year, month or book starts
 * LoadAsync, which fetches the comparison through a fresh service scope. SetRows then recomputes
 * the headline counters, and ApplyFilter rebuilds DisplayedRows from the chosen filter and search
 * text. DownloadAsync and RegisterSolAsync do nothing until the view assigns the SOL window
 * delegates. _loading and _reloadPending make overlapping loads run one after another instead of
 * in parallel.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Sunat;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Constancias de depósito de detracción cruzadas con lo que ya hay en FENRINO y con lo que informa SUNAT.
/// </summary>
public partial class SunatDetraccionesViewModel : ObservableObject
{
    /// <summary>
    /// Services are resolved from a new scope for each operation, and that scope is disposed when
    /// the operation ends.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// _loading is true while a load is in flight. _reloadPending records that a selection changed
    /// meanwhile, so exactly one more load runs when the current one ends, however many changes
    /// arrived.
    /// </summary>
    private bool _loading;
    private bool _reloadPending;

    [ObservableProperty] private int selectedYear;
    [ObservableProperty] private SireMonthOption selectedMonth;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Book)), NotifyPropertyChangedFor(nameof(CounterpartHeader))]
    private bool isCompras = true;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsIdle))]
    private bool isBusy;

    /// <summary>Mensaje de estado; en rojo cuando es un error. <c>StatusIsError</c> lo marca para el color.</summary>
    [ObservableProperty] private string statusMessage = string.Empty;
    [ObservableProperty] private bool statusIsError;

    [ObservableProperty] private bool hasRows;
    /// <summary>Título y detalle de la pantalla vacía: una cosa es que FENRINO no tenga nada y otra que no se pudo leer.</summary>
    [ObservableProperty] private string emptyTitle = "Sin datos";
    [ObservableProperty] private string emptyHint = string.Empty;
    [ObservableProperty] private int countTotal;
    [ObservableProperty] private int countConConstancia;
    [ObservableProperty] private int countSinConstancia;
    [ObservableProperty] private int countRevisar;
    [ObservableProperty] private decimal totalConConstancia;

    /// <summary>
    /// Every row from the last comparison, including SUNAT-only deposits. DisplayedRows is always
    /// rebuilt from this list and never edited on its own.
    /// </summary>
    private List<FenrinoDetraccionDoc> _allRows = [];

    public IReadOnlyList<SireMonthOption> Months { get; } = Enumerable
        .Range(1, 12)
        .Select(m =>
        {
            // Month names come from the es-PE culture with the first letter upper-cased, so 3
            // gives "Marzo". An empty name falls back to the two-digit number.
            string name = CultureInfo.GetCultureInfo("es-PE").DateTimeFormat.GetMonthName(m);
            return new SireMonthOption(m, name.Length == 0
                ? m.ToString("00", CultureInfo.InvariantCulture)
                : char.ToUpper(name[0], CultureInfo.GetCultureInfo("es-PE")) + name[1..]);
        })
        .ToList();

    public SunatDetraccionesViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;

        // The default period is the month before today, so in January it picks December of the
        // previous year, which the Years list below still contains.
        DateTime previousMonth = DateTime.Today.AddMonths(-1);
        // The year list holds the current year and the four before it, newest first.
        Years = Enumerable.Range(0, 5).Select(i => DateTime.Today.Year - i).ToList();
        // Assigning the generated backing fields instead of the properties skips the change
        // handlers, so constructing the view model does not start a load.
        selectedYear = previousMonth.Year;
        selectedMonth = Months[previousMonth.Month - 1];

        Filters =
        [
            new DetraccionFilter("Todos", _ => true),
            new DetraccionFilter("Con constancia", static r => r.HasConstancia),
            new DetraccionFilter("Sin constancia", static r => !r.HasConstancia),
            new DetraccionFilter("Revisar (> S/ 700 sin constancia)", static r => r.NeedsReview),
            new DetraccionFilter("SUNAT: coinciden", static r => r.Status == DetraccionMatchStatus.Coincide),
            new DetraccionFilter("SUNAT: con diferencia", static r => r.Status == DetraccionMatchStatus.ConDiferencia),
            new DetraccionFilter("SUNAT: faltan en FENRINO", static r => r.Status == DetraccionMatchStatus.FaltanEnFenrino),
            new DetraccionFilter("SUNAT: no están en SUNAT", static r => r.Status == DetraccionMatchStatus.NoEstaEnSunat),
            new DetraccionFilter("SUNAT: todo lo que no cuadra", static r => r.Status is DetraccionMatchStatus.ConDiferencia or DetraccionMatchStatus.FaltanEnFenrino or DetraccionMatchStatus.NoEstaEnSunat),
        ];
        // The backing field is set here for the same reason, so ApplyFilter does not run while
        // _allRows is still empty.
        selectedFilter = Filters[0];
    }

    public IReadOnlyList<int> Years { get; }
    public SireBook Book => IsCompras ? SireBook.RegistroCompras : SireBook.RegistroVentas;
    /// <summary>
    /// A four-digit year followed by a two-digit month, so month 3 ends in "03". This string is the
    /// period key passed to every service call.
    /// </summary>
    public string PerTributario => $"{SelectedYear:0000}{SelectedMonth.Number:00}";
    public string PeriodDisplay => $"{SelectedMonth.Name} {SelectedYear}";
    /// <summary>Proveedor o cliente, según el libro que se esté mirando.</summary>
    public string CounterpartHeader => IsCompras ? "Proveedor" : "Cliente";

    public bool IsIdle => !IsBusy;
    public ObservableCollection<FenrinoDetraccionDoc> DisplayedRows { get; } = [];

    /// <summary>
    /// These handlers start LoadAsync without awaiting it. Exceptions are caught inside LoadAsync,
    /// and its reentry guard turns rapid changes into a single follow-up load.
    /// </summary>
    partial void OnSelectedYearChanged(int value) => LoadAsync();
    partial void OnSelectedMonthChanged(SireMonthOption value) => LoadAsync();
    partial void OnIsComprasChanged(bool value) => LoadAsync();

    /// <summary>Qué parte del libro mostrar: todas las constancias o un grupo de estado.</summary>
    [ObservableProperty] private DetraccionFilter selectedFilter;

    public IReadOnlyList<DetraccionFilter> Filters { get; }

    [ObservableProperty] private bool sunatLoaded;

    // Totales por estado del cruce, para los indicadores de arriba.
    [ObservableProperty] private int countCoincide;
    [ObservableProperty] private int countObservados;

    /// <summary>
    /// Filter and search changes only re-filter the rows already in memory and never call the
    /// service.
    /// </summary>
    partial void OnSelectedFilterChanged(DetraccionFilter value) => ApplyFilter();

    /// <summary>Búsqueda de texto sobre el listado (RUC, razón social, constancia).</summary>
    [ObservableProperty] private string searchText = string.Empty;

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    [RelayCommand]
    private async Task LoadAsync()
    {
        // Without a month there is no period key to build, so nothing loads.
        if (SelectedMonth is null)
        {
            return;
        }

        // A second call during a load only sets the flag. For example, changing the year and then
        // the month mid-load produces one extra load that uses both new values, not two loads.
        if (_loading)
        {
            _reloadPending = true;
            return;
        }

        _loading = true;
        IsBusy = true;

        try
        {
            // The comparison uses the Book and PerTributario values read when the call starts.
            DetraccionListResult result = await UseServiceAsync(s => s.CompareAsync(Book, PerTributario));
            SetRows(result);
            // The empty-state texts tell a period with no documents apart from a read failure,
            // whose message becomes the hint.
            EmptyTitle = result.Succeeded
                ? $"FENRINO no tiene {(IsCompras ? "compras" : "ventas")} en {PeriodDisplay}"
                : "No se pudo leer FENRINO";
            EmptyHint = result.Succeeded
                ? "Revisa que la base de FENRINO conectada sea del ejercicio elegido."
                : result.Message;
            StatusMessage = result.Message;
            StatusIsError = !result.Succeeded;
        }
        catch (Exception ex)
        {
            // On an exception the previous rows and empty-state texts stay as they were, and only
            // the status line changes.
            Log.Error(ex, "Detracciones: error al cargar {Periodo}", PerTributario);
            StatusMessage = $"No se pudo cargar: {ex.Message}";
            StatusIsError = true;
        }
        finally
        {
            IsBusy = false;
            // _loading is cleared before the pending check so the recursive call below is not
            // itself deferred.
            _loading = false;

            if (_reloadPending)
            {
                _reloadPending = false;
                await LoadAsync();
            }
        }
    }

    private void SetRows(DetraccionListResult result)
    {
        // Rows are copied into a list so the counters and the later filtering enumerate the result
        // only once.
        _allRows = result.Rows.ToList();

        // Los depósitos que solo están en SUNAT no cuentan como comprobantes: aparecen solo en los filtros de estado.
        List<FenrinoDetraccionDoc> comprobantes = _allRows.Where(static r => !r.OnlyInSunat).ToList();

        CountTotal = comprobantes.Count;
        CountConConstancia = comprobantes.Count(static r => r.HasConstancia);
        // Derived by subtraction, so every FENRINO row is either with or without a certificate,
        // e.g. 40 total and 31 with gives 9 without.
        CountSinConstancia = CountTotal - CountConConstancia;
        CountRevisar = comprobantes.Count(static r => r.NeedsReview);
        TotalConConstancia = comprobantes.Where(static r => r.HasConstancia).Sum(static r => r.Total);

        SunatLoaded = result.SunatLoaded;
        // Unlike the counters above, the SUNAT match counters include SUNAT-only rows, because
        // those carry a match status too.
        CountCoincide = _allRows.Count(static r => r.Status == DetraccionMatchStatus.Coincide);
        CountObservados = _allRows.Count(static r => r.Status is DetraccionMatchStatus.ConDiferencia
            or DetraccionMatchStatus.FaltanEnFenrino or DetraccionMatchStatus.NoEstaEnSunat);

        // ApplyFilter runs last so the grid shows the new rows with the current filter and search.
        ApplyFilter();
    }

    /// <summary>
    /// Consulta SOL para el período, guarda lo capturado y vuelve a cruzar el libro con SUNAT.
    /// </summary>
    [RelayCommand]
    private async Task DownloadAsync()
    {
        // The IsBusy check stops a download from starting during a load. Without the delegate
        // there is no SOL window to open.
        if (RequestSolFetchAsync is null || IsBusy)
        {
            return;
        }

        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            ISunatSireService sunat = scope.ServiceProvider.GetRequiredService<ISunatSireService>();
            (string ruc, string user, string password) = await sunat.GetSolLoginPrefillAsync();
            // The RUC must be exactly 11 characters and the SOL user non-empty before any window
            // opens. The password is not checked here.
            if (ruc.Length != 11 || user.Length == 0)
            {
                StatusMessage = "Faltan el RUC o el usuario SOL: configúralos en Utilitarios → Integraciones, tarjeta SUNAT.";
                StatusIsError = true;
                return;
            }

            string period = PerTributario;
            (int RucsConsultados, string Folder)? captured = await RequestSolFetchAsync(ruc, user, password, period);
            // A null result means the SOL window was cancelled, so nothing is saved and the
            // current rows remain.
            if (captured is null)
            {
                StatusMessage = "Descarga cancelada: no se consultó nada en SUNAT.";
                StatusIsError = true;
                return;
            }

            // Busy is set only after the SOL window returns, so the screen stays usable while that
            // window is open.
            IsBusy = true;

            ISunatDetraccionesService detracciones = scope.ServiceProvider.GetRequiredService<ISunatDetraccionesService>();
            // The captured responses are saved first and the comparison runs afterwards in the
            // same scope, so the rows shown include the new SUNAT data.
            SunatOperationResult saved = await detracciones.SaveSunatResponseAsync(period, captured.Value.RucsConsultados, captured.Value.Folder);

            DetraccionListResult result = await detracciones.CompareAsync(Book, period);
            SetRows(result);
            EmptyTitle = result.Succeeded
                ? $"Sin {(IsCompras ? "compras" : "ventas")} ni depósitos en {PeriodDisplay}"
                : "No se pudo leer FENRINO";
            EmptyHint = result.Succeeded ? string.Empty : result.Message;
            // The status follows the save result. On success both messages are joined and trimmed;
            // on failure only the save message shows, although the rows are still refreshed from
            // the comparison.
            StatusMessage = saved.Succeeded ? $"{saved.Message} {result.Message}".Trim() : saved.Message;
            StatusIsError = !saved.Succeeded;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Detracciones: error al descargar de SUNAT");
            StatusMessage = $"No se pudo bajar de SUNAT: {ex.Message}";
            StatusIsError = true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Abre una ventana de SOL que guarda las respuestas de SUNAT en una carpeta nueva. Si no se guardó ninguna, la
    /// carpeta se borra.
    /// </summary>
    [RelayCommand]
    private async Task RegisterSolAsync()
    {
        // Unlike DownloadAsync, this command neither checks nor sets IsBusy.
        if (RequestSolCaptureAsync is null)
        {
            return;
        }

        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            ISunatSireService sunat = scope.ServiceProvider.GetRequiredService<ISunatSireService>();
            ISunatDetraccionesService detracciones = scope.ServiceProvider.GetRequiredService<ISunatDetraccionesService>();

            (string ruc, string user, string password) = await sunat.GetSolLoginPrefillAsync();
            if (ruc.Length != 11 || user.Length == 0)
            {
                StatusMessage = "Faltan el RUC o el usuario SOL: configúralos en Utilitarios → Integraciones, tarjeta SUNAT.";
                StatusIsError = true;
                return;
            }

            // The capture folder is created before the window opens, so it exists even when
            // nothing is captured; the else branch below cleans it up.
            string folder = await detracciones.CreateCaptureFolderAsync();
            int guardadas = await RequestSolCaptureAsync(ruc, user, password, folder);

            // A positive count opens the folder in the shell so the saved responses can be
            // inspected.
            if (guardadas > 0)
            {
                StatusMessage = $"Se guardaron {guardadas} respuestas de SUNAT en la carpeta de registro. " +
                    "Con esto se arma la descarga automática de constancias.";
                StatusIsError = false;
                OpenPath(folder);
            }
            else
            {
                StatusMessage = "No se guardó ninguna respuesta de SUNAT (¿se cerró la ventana antes de consultar?).";
                StatusIsError = true;
                TryDeleteEmpty(folder);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Detracciones: error en el registro de SOL");
            StatusMessage = $"No se pudo abrir SOL: {ex.Message}";
            StatusIsError = true;
        }
    }

    [RelayCommand]
    private async Task OpenFolderAsync()
    {
        try
        {
            // The base folder path comes from the service, and OpenPath skips it silently if it
            // does not exist.
            string folder = await UseServiceAsync(s => s.GetBaseFolderAsync());
            OpenPath(folder);
        }
        catch (Exception ex)
        {
            StatusMessage = $"No se pudo abrir la carpeta: {ex.Message}";
            StatusIsError = true;
        }
    }

    /// <summary>
    /// For example, the purchases book gives "Detracciones_Compras_" followed by the period key and
    /// ".xlsx".
    /// </summary>
    public string SuggestedExportFileName => $"Detracciones_{(IsCompras ? "Compras" : "Ventas")}_{PerTributario}.xlsx";

    public async Task ExportAsync(string filePath)
    {
        try
        {
            // UseServiceAsync needs a result type, so the export returns a placeholder true.
            await UseServiceAsync(async s =>
            {
                // Only DisplayedRows is exported, so the spreadsheet holds exactly what the
                // current filter and search show. The rows are copied to a list before the service
                // runs.
                await s.ExportAsync(Book, PerTributario, DisplayedRows.ToList(), filePath);
                return true;
            });
            StatusMessage = $"Excel guardado: {Path.GetFileName(filePath)}";
            StatusIsError = false;
            OpenPath(filePath);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Detracciones: error al exportar");
            StatusMessage = $"No se pudo exportar: {ex.Message}";
            StatusIsError = true;
        }
    }

    /// <summary>
    /// El filtro de estado se combina con la búsqueda de texto; los indicadores de arriba no cambian.
    /// </summary>
    private void ApplyFilter()
    {
        // Search text made only of whitespace counts as empty and applies no text match.
        string query = SearchText.Trim();
        IEnumerable<FenrinoDetraccionDoc> filtered = _allRows.Where(SelectedFilter.Predicate);

        if (query.Length > 0)
        {
            // The text match is ordinal and case-insensitive across six fields, and a match in any
            // one of them keeps the row.
            filtered = filtered.Where(r =>
                r.DocumentoDisplay.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                r.Rut.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                r.RazonSocial.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                r.Constancia.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                r.SunatConstancia.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                r.VoucherDisplay.Contains(query, StringComparison.OrdinalIgnoreCase));
        }

        // DisplayedRows keeps the same instance, so bindings stay attached while it is cleared and
        // refilled row by row.
        DisplayedRows.Clear();
        foreach (FenrinoDetraccionDoc row in filtered)
        {
            DisplayedRows.Add(row);
        }

        // HasRows counts all rows, not the filtered ones, so a filter that matches nothing shows
        // an empty grid rather than the empty-state screen.
        HasRows = _allRows.Count > 0;
    }

    /// <summary>Ventana de registro SOL: (ruc, usuario, clave, carpeta) → cuántas respuestas se guardaron.</summary>
    public Func<string, string, string, string, Task<int>>? RequestSolCaptureAsync { get; set; }

    /// <summary>Consulta directa al SOL: (ruc, usuario, clave, período) → lo capturado, o null si se canceló.</summary>
    public Func<string, string, string, string, Task<(int RucsConsultados, string Folder)?>>? RequestSolFetchAsync { get; set; }

    /// <summary>
    /// The scope is disposed only after the awaited action completes, so the service stays usable
    /// for the whole operation.
    /// </summary>
    private async Task<T> UseServiceAsync<T>(Func<ISunatDetraccionesService, Task<T>> action)
    {
        using IServiceScope scope = _scopeFactory.CreateScope();
        return await action(scope.ServiceProvider.GetRequiredService<ISunatDetraccionesService>());
    }

    private void OpenPath(string path)
    {
        try
        {
            // Paths that do not exist are ignored rather than passed to the shell.
            if (File.Exists(path) || Directory.Exists(path))
            {
                // UseShellExecute lets the operating system choose the handler, so a folder opens
                // in the file browser and an .xlsx file opens in its associated program.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            // A failure to open a path is only logged as a warning, and the status message set by
            // the caller stays as it is.
            Log.Warning(ex, "Detracciones: no se pudo abrir {Path}", path);
        }
    }

    private static void TryDeleteEmpty(string folder)
    {
        try
        {
            // The folder is deleted only if every top-level file is named indice.txt. An empty
            // folder also qualifies, because All returns true when there are no files. Subfolders
            // are not checked, and the recursive delete removes them as well.
            if (Directory.Exists(folder) && Directory.EnumerateFiles(folder).All(f => Path.GetFileName(f) == "indice.txt"))
            {
                Directory.Delete(folder, true);
            }
        }
        catch (IOException)
        {
            // Queda la carpeta vacía; no afecta al registro.
        }
        catch (UnauthorizedAccessException)
        {
            // Idem.
        }
    }
}
