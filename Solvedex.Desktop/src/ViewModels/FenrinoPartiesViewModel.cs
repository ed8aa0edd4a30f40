/*
 * Loads the party catalogue from the external `mdh_pc` table as read-only rows and joins each row,
 * by its trimmed RUT, with the bank accounts, ledger accounts and tax profiles kept in the
 * application's own services. `LoadAsync` reads all sources in parallel, builds the full list
 * `_all`, and `ApplyFilter` projects it into `Rows` for the grid. Several dictionaries keyed by
 * RUT keep per-party state across reloads: lookup results, name and address choices, and check
 * marks. They must be re-applied each time new row objects are built. Checked rows feed the bulk
 * assignment, the paid document lookups and the write-back of corrected names and addresses. Each
 * write-back is followed by a full reload.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Parties;
using Solvedex.Domain.Entities;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Clientes y proveedores que guarda FENRINO (tabla <c>mdh_pc</c>), leídos en modo solo lectura, con
/// sus cuentas bancarias, cuentas contables y datos tributarios registrados en Solvedex.
/// </summary>
public partial class FenrinoPartiesViewModel : ObservableObject
{
    /// <summary>
    /// The four filter labels double as the values of `SelectedTypeFilter`. `ApplyFilter` switches
    /// on them, so renaming one changes both the combo text and the match.
    /// </summary>
    public const string FilterAll = "Todos";
    public const string FilterCustomers = "Clientes";
    public const string FilterSuppliers = "Proveedores";
    public const string FilterOthers = "Otros";

    /// <summary>
    /// Every service call opens its own short-lived scope from this factory. No service instance is
    /// held between calls.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// The raw table last read. It is needed for `RawColumnNames` and to build `RawView` from each
    /// row's `Source`. It is null before the first load and when the integration is off.
    /// </summary>
    private DataTable? _table;
    /// <summary>
    /// The full, unfiltered row list. It is replaced by a new list object on each load, and
    /// `AnnotateSscoAsync` uses that identity to drop stale results.
    /// </summary>
    private List<FenrinoPartyRow> _all = new();
    /// <summary>
    /// Bank accounts grouped by trimmed party code. Keys match `Rut`, which `Get` already trims.
    /// The whole map is replaced on load and patched per party after edits.
    /// </summary>
    private Dictionary<string, List<Solvedex.Application.Parties.PartyBankAccountDto>> _accountsByParty =
        new(StringComparer.Ordinal);

    /// <summary>Resultado de la consulta de RUC/DNI por RUT: se mantiene entre recargas.</summary>
    private readonly Dictionary<string, PartyLookupResult> _lookups = new(StringComparer.Ordinal);

    /// <summary>Qué se eligió aplicar de cada consulta (razón social y dirección).</summary>
    private readonly Dictionary<string, (bool Name, bool Address)> _choices = new(StringComparer.Ordinal);
    /// <summary>
    /// RUTs currently checked. Rows are rebuilt on every load, so this set is what carries the
    /// check marks over to the new row objects.
    /// </summary>
    private readonly HashSet<string> _checkedRuts = new(StringComparer.Ordinal);
    /// <summary>
    /// Set while many rows change `IsChecked` at once, so `Row_PropertyChanged` skips the per-row
    /// recount and a single recount runs at the end.
    /// </summary>
    private bool _suppressRecount;

    /// <summary>Para poder parar a mitad de la consulta: cada consulta es una llamada a una API paga.</summary>
    private CancellationTokenSource? _lookupCancellation;

    /// <summary>
    /// The factory is the only dependency. All state is loaded lazily by the commands.
    /// </summary>
    public FenrinoPartiesViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    /// <summary>
    /// True while a load, a sync or a write is running.
    /// </summary>
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string searchText = string.Empty;
    [ObservableProperty] private string selectedTypeFilter = FilterAll;
    [ObservableProperty] private bool showAllColumns;
    [ObservableProperty] private bool onlyWithAccounts;
    [ObservableProperty] private bool onlySsco;

    /// <summary>Cuántos de los del FENRINO figuran en la relación de SUNAT (Ssco: sin capacidad operativa).</summary>
    [ObservableProperty] private int sscoCount;

    /// <summary>
    /// Tooltip text for the SSCO filter. It stays empty until `AnnotateSscoAsync` has read the
    /// list.
    /// </summary>
    [ObservableProperty] private string sscoFilterHint = string.Empty;
    /// <summary>
    /// The grid source used when all raw columns are shown; null otherwise. `ApplyFilter` rebuilds
    /// it from the filtered rows.
    /// </summary>
    [ObservableProperty] private DataView? rawView;
    [ObservableProperty] private string statusMessage = string.Empty;
    [ObservableProperty] private string errorMessage = string.Empty;
    [ObservableProperty] private int totalCount;
    [ObservableProperty] private int customerCount;
    [ObservableProperty] private int supplierCount;
    [ObservableProperty] private int otherCount;
    /// <summary>
    /// Number of rows left after filtering, as opposed to `TotalCount`, which counts all rows read.
    /// </summary>
    [ObservableProperty] private int shownCount;
    [ObservableProperty] private int accountsTotal;
    [ObservableProperty] private int checkedCount;
    /// <summary>
    /// Rows whose lookup data differs from the external table and is marked to be written. It is
    /// kept up to date by `RecountMarks`.
    /// </summary>
    [ObservableProperty] private int pendingChangesCount;
    [ObservableProperty] private bool isLookingUp;
    [ObservableProperty] private string lookupProgress = string.Empty;
    [ObservableProperty] private bool isWriting;
    /// <summary>
    /// Guards `SyncSolvedexMastersAsync` so a second load does not start a second import while one
    /// is still running.
    /// </summary>
    private bool _syncingMasters;

    /// <summary>
    /// Derived from `CheckedCount`. `OnCheckedCountChanged` raises its change notice by hand,
    /// because the generator only notifies the field it wraps.
    /// </summary>
    public bool HasChecked => CheckedCount > 0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    private FenrinoPartyRow? selectedRow;

    /// <summary>
    /// Raised through the `NotifyPropertyChangedFor` attribute on `selectedRow`.
    /// </summary>
    public bool HasSelection => SelectedRow is not null;

    // --- cuentas bancarias de la contraparte seleccionada (CRUD) ---

    [ObservableProperty] private bool isEditing;
    [ObservableProperty] private string accountError = string.Empty;
    [ObservableProperty] private Guid editId;
    [ObservableProperty] private string editBank = string.Empty;
    [ObservableProperty] private string editCurrency = string.Empty;
    [ObservableProperty] private string editAccountType = string.Empty;
    [ObservableProperty] private string editNumber = string.Empty;
    [ObservableProperty] private string editCci = string.Empty;
    [ObservableProperty] private string editNotes = string.Empty;

    /// <summary>
    /// A `Guid.Empty` id marks a new account. `OnEditIdChanged` raises this title's change notice
    /// whenever the id changes.
    /// </summary>
    public string EditTitle => EditId == Guid.Empty ? "Nueva cuenta" : "Editar cuenta";

    /// <summary>Las filas leídas de FENRINO, ya filtradas por tipo, marcas y lo que se escriba en el buscador.</summary>
    public BulkObservableCollection<FenrinoPartyRow> Rows { get; } = new();

    /// <summary>
    /// The order here is the order shown in the type combo. The first entry is the default of
    /// `selectedTypeFilter`.
    /// </summary>
    public IReadOnlyList<string> TypeFilters { get; } = new[]
        { FilterAll, FilterCustomers, FilterSuppliers, FilterOthers };

    /// <summary>Bancos sugeridos para las cuentas bancarias.</summary>
    public static IReadOnlyList<string> BankOptions { get; } =
    [
        "BCP - Banco de Crédito del Perú", "BBVA", "Interbank", "Scotiabank", "Banco de la Nación",
        "BanBif", "Banco Pichincha", "Banco de Comercio", "Banco GNB", "Citibank", "Mibanco",
        "Banco Falabella", "Banco Ripley", "Alfin Banco", "Caja Arequipa", "Caja Huancayo",
        "Caja Piura", "Caja Cusco", "Caja Trujillo", "Caja Sullana",
    ];

    /// <summary>Tipos de cuenta sugeridos.</summary>
    public static IReadOnlyList<string> AccountTypeOptions { get; } =
    [
        "Corriente", "Ahorros", "Detracciones", "CTS", "Recaudadora", "Otra",
    ];

    /// <summary>Estados de SUNAT que pueden quedar escritos a mano.</summary>
    public static IReadOnlyList<string> SunatStateOptions { get; } =
    [
        "ACTIVO", "SUSPENSION TEMPORAL", "BAJA PROVISIONAL", "BAJA DE OFICIO", "BAJA DEFINITIVA", "BAJA PROV. POR OFICIO",
    ];

    /// <summary>Condiciones de SUNAT que pueden quedar escritas a mano.</summary>
    public static IReadOnlyList<string> SunatConditionOptions { get; } =
    [
        "HABIDO", "NO HABIDO", "NO HALLADO", "PENDIENTE", "NO HALLADO SE MUDO DE DOMICILIO",
        "NO HALLADO NO EXISTE DOMICILIO", "NO HALLADO FALLECIO", "NO HALLADO OTROS MOTIVOS",
    ];

    /// <summary>Carga el plan de cuentas antes de la asignación masiva.</summary>
    public Task EnsureChartForBulkAsync() => EnsureChartAccountsAsync();

    /// <summary>
    /// Graba en Solvedex la cuenta contable y/o los datos tributarios de todas las filas marcadas, sin tocar
    /// FENRINO.
    /// </summary>
    public async Task<PartyBulkResult> ApplyBulkAsync(PartyBulkRequest request,
        IProgress<string>? progress = null)
    {
        // `CheckedRows` reads `_all`, not `Rows`, so checked rows hidden by the current filter are
        // processed too. It is also a copied list, so check changes during the loop do not affect
        // it.
        var rows = CheckedRows;
        // Currency and code are normalised once so every row is compared and saved with the same
        // values. For example, " usd " becomes "USD".
        var currency = (request.Currency ?? string.Empty).Trim().ToUpperInvariant();
        var code = (request.AccountCode ?? string.Empty).Trim();
        var errors = new List<string>();
        var assigned = 0;
        var alreadyHad = 0;
        var profiles = 0;
        // One scope serves the whole loop, and the same service instance saves every row.
        using var scope = _scopeFactory.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IPartyProfileService>();
        var done = 0;
        foreach (var row in rows)
        {
            // The counter is pre-incremented, so the first report reads "1 de N".
            progress?.Report($"{++done} de {rows.Count}: {row.RazonSocial}");
            var rut = row.Rut.Trim();
            // A row with a blank RUT cannot be keyed in the store. It is reported as an error and
            // both the account and tax steps are skipped for it.
            if (rut.Length == 0)
            {
                errors.Add($"{row.RazonSocial}: no tiene RUC/DNI.");
                continue;
            }

            if (request.SetAccount)
            {
                try
                {
                    // `_ledgerByParty` is not updated inside this loop. Only the accounts loaded
                    // before the run are compared, and the map is refreshed after the loop by
                    // `LoadProfilesAsync`.
                    var existing = _ledgerByParty.TryGetValue(rut, out var l) ? l : [];
                    // An account already matching usage, currency and code (trimmed,
                    // case-insensitive) counts as "already had" and nothing is saved. For example,
                    // an existing Compra/PEN/4212 blocks a second Compra/PEN/4212.
                    if (existing.FirstOrDefault(a => a.Usage == request.Usage
                            && string.Equals((a.Currency ?? string.Empty).Trim(), currency, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(a.AccountCode.Trim(), code, StringComparison.OrdinalIgnoreCase)) is not null)
                    {
                        alreadyHad++;
                    }
                    else
                    {
                        // With `ReplaceSameUsage`, an existing account of the same usage and
                        // currency but a different code is reused. Its id and notes go into the
                        // request instead of `Guid.Empty`. For example, existing Compra/PEN/4212
                        // plus request Compra/PEN/4211 yields the old id with code 4211.
                        var keep = request.ReplaceSameUsage
                            ? existing.FirstOrDefault(a => a.Usage == request.Usage
                                && string.Equals((a.Currency ?? string.Empty).Trim(), currency, StringComparison.OrdinalIgnoreCase))
                            : null;
                        await service.SaveAccountAsync(new SavePartyAccountingAccountRequest
                        {
                            Id = keep?.Id ?? Guid.Empty,
                            PartyCode = rut,
                            PartyName = row.RazonSocial,
                            AccountCode = code,
                            Usage = request.Usage,
                            Currency = currency,
                            Notes = keep?.Notes ?? "Asignada con «Masivo»",
                        });
                        // Counted only after the save returned without throwing.
                        assigned++;
                    }
                }
                catch (InvalidOperationException ex)
                {
                    // `InvalidOperationException` carries a message meant for the user, so it is
                    // listed as is and not logged. Any other exception is logged and also listed,
                    // and the loop goes on to the next row in both cases.
                    errors.Add($"{row.RazonSocial} ({rut}): {ex.Message}");
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "Masivo: no se pudo guardar la cuenta contable de {Rut}", rut);
                    errors.Add($"{row.RazonSocial} ({rut}): {ex.Message}");
                }
            }

            // Each request flag is nullable. A null keeps the party's stored value, and when there
            // is no stored profile it falls back to false. For example, `Detraccion` null with a
            // stored true stays true, and the stored code and percent are kept.
            if (request.SetsTax)
            {
                try
                {
                    var existing = _profilesByParty.TryGetValue(rut, out var p) ? p : null;
                    // Here a true, false or null request value decides between forcing, clearing
                    // or keeping the detracción flag.
                    var detraccion = request.Detraccion ?? existing?.IsDetraccionSubject ?? false;
                    var saved = await service.SaveProfileAsync(new SavePartyTaxProfileRequest
                    {
                        PartyCode = rut,
                        PartyName = row.RazonSocial,
                        IsDetraccionSubject = detraccion,
                        // El código y el porcentaje del pedido solo se toman si se marca la detracción.
                        DetraccionCode = request.Detraccion == true ? request.DetraccionCode : existing?.DetraccionCode,
                        DetraccionPercent = request.Detraccion == true ? request.DetraccionPercent : existing?.DetraccionPercent,
                        DetraccionAccountNumber = existing?.DetraccionAccountNumber,
                        IsRetentionAgent = request.RetentionAgent ?? existing?.IsRetentionAgent ?? false,
                        IsPerceptionAgent = request.PerceptionAgent ?? existing?.IsPerceptionAgent ?? false,
                        SunatState = existing?.SunatState,
                        SunatCondition = existing?.SunatCondition,
                        Notes = existing?.Notes,
                    });
                    // The saved profile replaces the cached one at once, although a full reload of
                    // the profiles follows after the loop.
                    _profilesByParty[rut] = saved;
                    profiles++;
                }
                catch (InvalidOperationException ex)
                {
                    errors.Add($"{row.RazonSocial} ({rut}): {ex.Message}");
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "Masivo: no se pudieron guardar los datos tributarios de {Rut}", rut);
                    errors.Add($"{row.RazonSocial} ({rut}): {ex.Message}");
                }
            }
        }

        // After all rows have been processed, the maps are re-read from the store. Then every row
        // summary and the selected row's side panels are rebuilt, so the grid shows the new ledger
        // accounts and tax flags.
        await LoadProfilesAsync();
        foreach (var row in _all)
        {
            RefreshProfileSummary(row);
        }
        OnSelectedRowChangedProfiles(SelectedRow);
        // For example, 3 saved, 2 already present and 1 failure on the account step with no tax
        // step reads "Masivo: 3 cuenta(s) asignada(s) (2 ya la tenían), 0 dato(s) tributario(s)
        // guardado(s), 1 con error."
        StatusMessage = $"Masivo: {assigned} cuenta(s) asignada(s)" +
            (alreadyHad > 0 ? $" ({alreadyHad} ya la tenían)" : string.Empty) +
            $", {profiles} dato(s) tributario(s) guardado(s)" +
            (errors.Count > 0 ? $", {errors.Count} con error." : ".");
        Serilog.Log.Information(
            "Masivo de clientes/proveedores: {Rows} marcados, {Accounts} cuentas, {Skipped} ya tenían, {Profiles} perfiles, {Errors} errores",
            rows.Count, assigned, alreadyHad, profiles, errors.Count);
        // The error list is returned whole so the caller can show every failed row, not only the
        // count.
        return new PartyBulkResult(assigned, alreadyHad, profiles, errors);
    }

    /// <summary>
    /// Convierte el texto del campo «%» de detracción (con coma o punto decimal, con o sin signo %) en
    /// el porcentaje decimal que usa Solvedex. <c>null</c> si está vacío o no es un número válido.
    /// </summary>
    public static decimal? ParseBulkPercent(string? text)
    {
        // The % sign is removed and a comma becomes a point, so "10,5%" parses as 10.5.
        // `AllowDecimalPoint` alone rejects signs and thousands separators: "-5" and "1,000.5"
        // (which becomes "1.000.5") both give null.
        var value = (text ?? string.Empty).Replace("%", string.Empty).Replace(',', '.').Trim();
        return decimal.TryParse(value, System.Globalization.NumberStyles.AllowDecimalPoint,
            System.Globalization.CultureInfo.InvariantCulture, out var invariant)
            ? invariant
            : null;
    }

    /// <summary>
    /// Reads the three sources in parallel, rebuilds the rows, and restores lookups, choices,
    /// checks and the selection by RUT. It does nothing while a lookup run is active, so the rows
    /// being looked up are not swapped for new objects mid-run.
    /// </summary>
    [RelayCommand]
    private async Task LoadAsync()
    {
        if (IsLookingUp)
        {
            return;
        }

        // Starts the automatic account sync from the external system. It is called on every load,
        // and its own name says it runs once.
        FenrinoCuentasSync.AutoSyncOnce(_scopeFactory);
        IsBusy = true;
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        // The selection is remembered by RUT, because the rows are rebuilt below as new objects
        // and the old reference would no longer be in `Rows`.
        var selectedRut = SelectedRow?.Rut;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Each timing is the elapsed time since the start of the load, not the duration of its own
        // step, because all three tasks start together.
        long tCuentas = 0, tPerfiles = 0, tConexion = 0, tLectura = 0;
        try
        {
            // Todo va EN PARALELO, y cada uno desde el instante en que se pide «Traer»: cuentas
            // bancarias, cuentas contables/perfiles tributarios y el catálogo de clientes/proveedores
            // leído de FENRINO.
            using (var scope = _scopeFactory.CreateScope())
            {
                // The integration service is resolved here and used inside the table task, so this
                // scope must stay open until `Task.WhenAll` has finished.
                var integration = scope.ServiceProvider.GetRequiredService<IIntegrationConfigurationService>();

                var accountsTask = Task.Run(async () =>
                {
                    await LoadAccountsAsync();
                    tCuentas = clock.ElapsedMilliseconds;
                });
                var profilesTask = Task.Run(async () =>
                {
                    await LoadProfilesAsync();
                    tPerfiles = clock.ElapsedMilliseconds;
                });
                // Returns null when no connection is available. Otherwise it loads the whole
                // `mdh_pc` table and repairs its text before any row is built from it.
                Task<DataTable?> tableTask = Task.Run(async () =>
                {
                    await using var connection = await integration.OpenFenrinoConnectionAsync();
                    tConexion = clock.ElapsedMilliseconds;
                    // A null connection means the FENRINO integration is not configured or is
                    // disabled. The table task returns null and the grid is emptied below.
                    if (connection is null)
                        return null;
                    using var command = connection.CreateCommand("SELECT * FROM mdh_pc");
                    using var reader = command.ExecuteReader();
                    var t = new DataTable("MDH_PC");
                    t.Load(reader);
                    RepairText(t);
                    return t;
                });

                // All three must finish before the rows are built, because `RefreshAccountSummary`
                // and `RefreshProfileSummary` read the maps that the other two tasks fill.
                await Task.WhenAll(accountsTask, profilesTask, tableTask);

                var table = await tableTask;
                if (table is null)
                {
                    // With no table, every list and count is cleared, so the grid does not keep
                    // rows from an earlier successful load.
                    _table = null;
                    _all = new List<FenrinoPartyRow>();
                    UpdateCounts();
                    ApplyFilter();
                    ErrorMessage = "La integración con FENRINO no está configurada o está deshabilitada. Revísala en Utilitarios → Integraciones.";
                    return;
                }

                // Time at which the table was available. The final log uses the difference from it
                // as the cost of building the list.
                tLectura = clock.ElapsedMilliseconds;
                _table = table;
                // Rows are sorted by name ignoring case in the current culture. Equal names are
                // ordered by RUT with an ordinal compare, so the order is stable between loads.
                _all = table.Rows.Cast<DataRow>().Select(ToRow)
                    .OrderBy(r => r.RazonSocial, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(r => r.Rut, StringComparer.Ordinal)
                    .ToList();
                foreach (var row in _all)
                {
                    RefreshAccountSummary(row);
                    RefreshProfileSummary(row);
                    // A lookup made before this reload is put back on the new row. Its stored
                    // choice, or (true, true) by default, only turns an update on where the data
                    // really differs. For example, a stored (true, false) with a differing address
                    // leaves `UpdateAddress` off.
                    if (_lookups.TryGetValue(row.Rut, out var previous))
                    {
                        row.Lookup = previous;
                        var chosen = _choices.TryGetValue(row.Rut, out var c) ? c : (Name: true, Address: true);
                        row.UpdateName = chosen.Name && row.NameDiffers;
                        row.UpdateAddress = chosen.Address && row.AddressDiffers;
                    }

                    // The check mark and the other restored values are set before the handler is
                    // attached on the next line. That way they neither trigger a recount per row
                    // nor rewrite `_choices`.
                    row.IsChecked = _checkedRuts.Contains(row.Rut);
                    row.PropertyChanged += Row_PropertyChanged;
                }

                // Counts and marks are recomputed once over the whole new list, and the filter
                // then fills `Rows`.
                UpdateCounts();
                RecountMarks();
                ApplyFilter();
                if (selectedRut is not null)
                {
                    // Matching by RUT restores the selection on the rebuilt object. It stays null
                    // if the row is gone or hidden by the filter.
                    SelectedRow = Rows.FirstOrDefault(r => r.Rut == selectedRut);
                }

                StatusMessage = $"Leído de FENRINO a las {DateTime.Now:HH:mm}.";
            }

            // A la par: el cruce con las listas internas de Solvedex (Clientes/Proveedores) y la marca de
            // situación SUNAT — reusan los datos ya listados, así que no los hacen esperar a ellos.
            _ = SyncSolvedexMastersAsync();
            // Both tasks are started without waiting, after the grid is already filled. Their
            // failures are handled inside them.
            _ = AnnotateSscoAsync();

            // Medición: cuándo queda la grilla llena. Se manda al final de la cola del dispatcher, así
            // que el número es el instante en que todo lo que hasta ese momento se había pedido a la UI
            // estaba ya hecho.
            var renderClock = clock;
            // Queued at `ContextIdle`, so the message is logged only after the dispatcher has
            // worked through the higher-priority work already queued, including the grid's
            // rendering.
            System.Windows.Application.Current?.Dispatcher.InvokeAsync(
                () => Serilog.Log.Information("Clientes y proveedores: grilla lista a los {Ms} ms", renderClock.ElapsedMilliseconds),
                System.Windows.Threading.DispatcherPriority.ContextIdle);

            Serilog.Log.Information(
                "Clientes y proveedores: {Filas} filas en {Total} ms (en paralelo, cada una desde el inicio: cuentas {Cuentas} ms, perfiles {Perfiles} ms, abrir FENRINO {Conexion} ms, mdh_pc leída {Lectura} ms; armar la lista {Lista} ms)",
                _all.Count, clock.ElapsedMilliseconds, tCuentas, tPerfiles, tConexion, tLectura, clock.ElapsedMilliseconds - tLectura);
        }
        catch (Exception ex)
        {
            // A failure anywhere in the parallel reads lands here. The previous `_all` and `Rows`
            // are left as they were.
            Serilog.Log.Error(ex, "Error al leer los clientes y proveedores de FENRINO (mdh_pc)");
            ErrorMessage = $"No se pudo leer la tabla de clientes y proveedores de FENRINO: {ex.Message}";
        }
        finally
        {
            // Cleared even on the early return taken when the integration is off.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Marca los del FENRINO que figuran en la relación de SUNAT de Sujetos sin Capacidad Operativa
    /// (Ssco): quedan filtrables y señalados en «Habido / estado». Los comprobantes de un proveedor así
    /// no dan crédito fiscal.
    /// </summary>
    private async Task AnnotateSscoAsync()
    {
        // The list in use when the fetch starts is captured, so it can be checked below whether a
        // newer load replaced `_all` while the fetch was pending.
        var rows = _all;
        var list = await SunatSscoList.GetAsync();

        // A missing list or a newer load ends the method without touching any row, so flags are
        // never written onto rows that are no longer shown.
        if (list is null || !ReferenceEquals(rows, _all))
        {
            return;
        }

        var flagged = 0;
        foreach (var row in rows)
        {
            // Rows are matched on the trimmed RUT. Rows not on the list get null, which clears any
            // flag set by an earlier call.
            row.Ssco = list.TryGetValue(row.Rut.Trim(), out var entry) ? entry : null;
            if (row.Ssco is not null)
            {
                flagged++;
            }
        }

        SscoCount = flagged;
        SscoFilterHint = $"Muestra solo los que figuran en la relación de SUNAT de Sujetos sin Capacidad Operativa " +
            $"({list.Count:N0} contribuyentes; copia del {SunatSscoList.DownloadedAt:dd/MM/yyyy HH:mm}). " +
            "Sus comprobantes no dan derecho a crédito fiscal ni sustentan costo o gasto.";

        // The filter only needs to run again when the SSCO filter is on, because only that filter
        // reads `row.Ssco`.
        if (OnlySsco)
        {
            ApplyFilter();
        }

        if (flagged > 0)
        {
            // The note is appended to the status already shown by the load, and `Trim` removes the
            // leading space when that status is empty.
            StatusMessage = $"{StatusMessage} {flagged} figura(n) en la relación de SUNAT de Sujetos sin Capacidad Operativa (en rojo en «Habido / estado»).".Trim();
        }
    }

    /// <summary>
    /// Cruza el FENRINO contra las listas internas de Solvedex — la tabla Clientes y la tabla Proveedores —
    /// importando lo que haga falta, dentro del mismo «Traer».
    /// </summary>
    private async Task SyncSolvedexMastersAsync()
    {
        // A second call made while an import is still running returns at once. No import is queued
        // for later.
        if (_syncingMasters)
        {
            return;
        }

        _syncingMasters = true;
        try
        {
            // La importación de clientes y proveedores corre fuera del hilo de la UI.
            var sunat = await Task.Run(async () =>
            {
                // Customers are imported first and suppliers second, both in the same scope, on a
                // thread pool thread.
                using var scope = _scopeFactory.CreateScope();
                var customerService = scope.ServiceProvider.GetRequiredService<ICustomerService>();
                var customers = await customerService.ImportFromFenrinoAsync();
                var supplierService = scope.ServiceProvider.GetRequiredService<ISupplierService>();
                var suppliers = await supplierService.ImportFromFenrinoAsync();
                return (customers, suppliers);
            });
            // The import results carry their own success flag and message. A failed import only
            // adds its message to the log, while an exception thrown by the import is handled by
            // the catch below.
            Serilog.Log.Information(
                "Clientes y proveedores: listas de Solvedex sincronizadas — clientes {CNuevos} nuevos / {CAct} actualizados{CError}, proveedores {PNuevos} nuevos / {PAct} actualizados{PError}",
                sunat.customers.Imported, sunat.customers.Updated, sunat.customers.Succeeded ? "" : $" ({sunat.customers.ErrorMessage})",
                sunat.suppliers.Imported, sunat.suppliers.Updated, sunat.suppliers.Succeeded ? "" : $" ({sunat.suppliers.ErrorMessage})");
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Clientes y proveedores: no se pudieron sincronizar las listas internas de Solvedex");
        }
        finally
        {
            _syncingMasters = false;
        }
    }

    /// <summary>
    /// Las cuentas bancarias de cada contraparte, leídas de Solvedex. Un error acá no debe dejar la grilla
    /// vacía: la lista del FENRINO (mdh_pc) sigue valiendo; solo se avisa que las cuentas no se pudieron leer.
    /// </summary>
    private async Task LoadAccountsAsync()
    {
        // Replaces the whole bank account map with the store's current list, grouped by trimmed
        // party code.
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IPartyBankAccountService>();
            var accounts = await service.ListAsync();
            // Several accounts of one party end up in the same list. For example, two accounts
            // with codes "20100047218" and "20100047218 " share one key.
            _accountsByParty = accounts.GroupBy(a => a.PartyCode.Trim(), StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
            // The total counts every account returned, including those of parties that are not in
            // the external table.
            AccountsTotal = accounts.Count;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "No se pudieron leer las cuentas bancarias de clientes/proveedores");
            // On error an empty map is used, so rows show no accounts while the FENRINO list still
            // loads.
            _accountsByParty = new Dictionary<string, List<PartyBankAccountDto>>(StringComparer.Ordinal);
            ErrorMessage = $"No se pudieron leer las cuentas bancarias registradas en Solvedex: {ex.Message}";
        }
    }

    public IServiceScopeFactory ScopeFactory => _scopeFactory;

    /// <summary>
    /// Clears the sync cache, runs the account sync with its progress shown in the status bar, and
    /// then reloads the grid. It returns the summary text followed by one line per error, for the
    /// caller to show.
    /// </summary>
    public async Task<string> TraerCuentasDeFenrinoAsync()
    {
        IsBusy = true;
        try
        {
            FenrinoCuentasSync.ClearCache();
            var progress = new Progress<string>(m => StatusMessage = m);
            var r = await FenrinoCuentasSync.SyncAsync(_scopeFactory, null, progress);
            // After syncing the accounts from FENRINO, the grid is reloaded so the new data
            // appears. The sync text is then set again because LoadAsync overwrites the status.
            await LoadCommand.ExecuteAsync(null);
            StatusMessage = r.Texto;
            // Lo que faltó y por qué, no solo el conteo.
            return r.Texto + (r.Errores.Count > 0 ? "\n\n" + string.Join("\n", r.Errores) : string.Empty);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Las filas visibles en la grilla (con el filtro ya aplicado).</summary>
    public IReadOnlyList<FenrinoPartyRow> VisibleRows => Rows.ToList();

    /// <summary>Las cuentas bancarias de una contraparte, leídas de Solvedex.</summary>
    public IReadOnlyList<PartyBankAccountDto> AccountsOf(string rut)
        => _accountsByParty.TryGetValue(rut, out var list) ? list : Array.Empty<PartyBankAccountDto>();

    /// <summary>Nombres de las columnas reales del catálogo leído de FENRINO — se usan cuando «Ver todas
    /// las columnas» está activado.</summary>
    public IReadOnlyList<string> RawColumnNames => _table?.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList() ?? new List<string>();

    /// <summary>
    /// Corrige cada celda de texto de la tabla leída de FENRINO: decodifica las entidades HTML y repara
    /// los acentos mal codificados. Solo se reescriben las celdas que cambian.
    /// </summary>
    private static void RepairText(DataTable table)
    {
        // Only string columns are repaired, and a table without any returns at once.
        var stringColumns = table.Columns.Cast<DataColumn>().Where(c => c.DataType == typeof(string)).ToList();
        if (stringColumns.Count == 0)
        {
            return;
        }

        // Las columnas pueden venir de solo lectura: se liberan para poder corregir el valor.
        foreach (var column in stringColumns)
        {
            // Columns filled by a reader can be read-only, and assigning a cell below would throw
            // if this flag were left on.
            column.ReadOnly = false;
        }

        foreach (var row in table.Rows.Cast<DataRow>())
        {
            foreach (var column in stringColumns)
            {
                // Null, `DBNull` and empty cells are skipped.
                if (row[column] is not string raw || raw.Length == 0)
                {
                    continue;
                }

                // A cell is only written when the repair changed it, so untouched cells are not
                // marked as modified.
                var fixedText = FixText(raw);
                if (!string.Equals(fixedText, raw, StringComparison.Ordinal))
                {
                    row[column] = fixedText;
                }
            }
        }

        // Accepting the changes makes the repaired text the rows' original values. Rows later
        // copied with `ImportRow` carry them as unchanged.
        table.AcceptChanges();
    }

    /// <summary>
    /// Decodifica las entidades HTML (si el texto parece traerlas) y repara la codificación de los acentos.
    /// </summary>
    internal static string FixText(string text)
    {
        // HTML decoding runs only when an '&' appears and a ';' appears after the first character.
        // For example, "Pe&ntilde;a" becomes "Peña", and "A & B" is left as is. The accent repair
        // runs in every case.
        var prepared = text;
        if (prepared.IndexOf('&') >= 0 && prepared.IndexOf(';') > 0)
        {
            prepared = System.Net.WebUtility.HtmlDecode(prepared);
        }

        return Solvedex.Application.Utilities.TextEncodingRepair.Repair(prepared);
    }

    /// <summary>
    /// Maps one raw row to a grid row. Each field tries its known column names in order and ends
    /// empty when none of them is present. `Source` keeps the raw row for the all-columns view.
    /// </summary>
    private static FenrinoPartyRow ToRow(DataRow row)
    {
        // `Get` normalises numeric `TIPO` values, so "1.00" arrives here as "1" and matches the
        // switch.
        var tipo = Get(row, "TIPO");
        return new FenrinoPartyRow
        {
            TipoCode = tipo,
            TipoText = tipo switch { "1" => "Proveedor", "2" => "Cliente", "" => "—", _ => $"Otro ({tipo})" },
            Rut = Get(row, "RUT"),
            RazonSocial = FirstNonEmpty(Get(row, "RS"), Get(row, "RSOCIAL"), Get(row, "NOMBRE_RS"), JoinName(row)),
            DocType = DocTypeText(Get(row, "TDOCI")),
            Address = FirstNonEmpty(Get(row, "DI"), Get(row, "DIRECCION")),
            Phone = FirstNonEmpty(Get(row, "FONO"), Get(row, "TELEFONO")),
            City = Get(row, "CIUDAD"),
            Code = Get(row, "CODIGO"),
            Source = row,
        };
    }

    /// <summary>
    /// Used when no name column has text. It joins only the parts that are not empty: APE1 "PEREZ",
    /// APE2 empty and NOMBRE "ANA" give "PEREZ ANA".
    /// </summary>
    private static string JoinName(DataRow row)
        => string.Join(" ", new[] { Get(row, "APE1"), Get(row, "APE2"), Get(row, "NOMBRE") }.Where(s => s.Length > 0));

    /// <summary>
    /// Unknown codes are returned unchanged, so a new document type still shows its raw code.
    /// </summary>
    private static string DocTypeText(string code) => code switch
    {
        "" => string.Empty,
        "0" => "0 · Otros",
        "1" => "1 · DNI",
        "4" => "4 · Carné ext.",
        "6" => "6 · RUC",
        "7" => "7 · Pasaporte",
        "A" => "A · Céd. diplomática",
        _ => code,
    };

    /// <summary>
    /// Returns the first non-empty value, or an empty string when every value is empty.
    /// </summary>
    private static string FirstNonEmpty(params string[] values) => values.FirstOrDefault(v => v.Length > 0) ?? string.Empty;

    /// <summary>
    /// A missing column, null or `DBNull` all read as an empty string, so callers only ever test
    /// for length.
    /// </summary>
    private static string Get(DataRow row, string column)
    {
        if (!row.Table.Columns.Contains(column))
        {
            return string.Empty;
        }

        var value = row[column];
        if (value is null || value is DBNull)
        {
            return string.Empty;
        }

        var text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
        // Only `TIPO` is normalised. A whole-number decimal loses its fraction, so "2.000" becomes
        // "2", while "2.5" stays as it was.
        if (column == "TIPO" && decimal.TryParse(text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var number) && number == Math.Truncate(number))
        {
            text = ((long)number).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        return text;
    }

    /// <summary>
    /// Rows with an empty or unexpected `TIPO` fall into `OtherCount`, as the difference from the
    /// total.
    /// </summary>
    private void UpdateCounts()
    {
        TotalCount = _all.Count;
        CustomerCount = _all.Count(r => r.TipoCode == "2");
        SupplierCount = _all.Count(r => r.TipoCode == "1");
        OtherCount = TotalCount - CustomerCount - SupplierCount;
    }

    /// <summary>
    /// Rebuilds the three account texts of one row from `_accountsByParty`. It must run after that
    /// map changes.
    /// </summary>
    private void RefreshAccountSummary(FenrinoPartyRow row)
    {
        var accounts = AccountsOf(row.Rut);
        row.AccountCount = accounts.Count;
        // For example, one BCP account in PEN and one BBVA account in USD give "BCP <PEN text> ·
        // BBVA <USD text>", using each account's `CurrencyText`.
        row.AccountsText = accounts.Count == 0
            ? string.Empty
            : string.Join(" · ", accounts.Select(a => $"{ShortBank(a.BankName)} {a.CurrencyText}"));
        // Número de cuenta y CCI de todas las cuentas, para poder buscar por dígitos.
        row.AccountNumbersText = string.Join(" ", accounts.Select(a => $"{a.AccountNumber} {a.Cci}"));
    }

    /// <summary>Nombre corto de los bancos más conocidos; el resto queda como vino.</summary>
    private static string ShortBank(string bank)
    {
        // Both spellings, with and without accents, are checked. Anything longer than 14
        // characters is cut: "Scotiabank Perú SAA" becomes "Scotiabank Per…".
        if (bank.Contains("Crédito", StringComparison.OrdinalIgnoreCase) || bank.Contains("Credito", StringComparison.OrdinalIgnoreCase))
            return "BCP";
        if (bank.Contains("Nación", StringComparison.OrdinalIgnoreCase) || bank.Contains("Nacion", StringComparison.OrdinalIgnoreCase))
            return "BN";
        return bank.Length <= 14 ? bank : bank[..14] + "…";
    }

    /// <summary>
    /// Rebuilds `Rows` from `_all` by applying, in order, the type filter, the account filter, the
    /// SSCO filter and the search text. It keeps the selection only if that row survives, and
    /// rebuilds or clears the raw view.
    /// </summary>
    private void ApplyFilter()
    {
        // `SearchText` can be set to null through binding, even though it is declared as non-null.
        var text = SearchText?.Trim() ?? string.Empty;
        IEnumerable<FenrinoPartyRow> query = SelectedTypeFilter switch
        {
            FilterCustomers => _all.Where(r => r.TipoCode == "2"),
            FilterSuppliers => _all.Where(r => r.TipoCode == "1"),
            FilterOthers => _all.Where(r => r.TipoCode is not ("1" or "2")),
            _ => _all,
        };
        if (OnlyWithAccounts)
        {
            query = query.Where(r => r.AccountCount > 0);
        }

        if (OnlySsco)
        {
            query = query.Where(r => r.Ssco is not null);
        }

        // Every text test ignores case. Because `&&` binds tighter than `||`, the digit limit
        // gates only the last clause. For example, "0011-0123" gives the digits "00110123", which
        // are matched against the account numbers with their hyphens removed.
        if (text.Length > 0)
        {
            // El número de cuenta puede venir con guiones: si se busca por dígitos (4 o más), se compara
            // sin ellos.
            var digits = new string(text.Where(char.IsDigit).ToArray());
            query = query.Where(r =>
                r.Rut.Contains(text, StringComparison.OrdinalIgnoreCase)
                || r.RazonSocial.Contains(text, StringComparison.OrdinalIgnoreCase)
                || r.Address.Contains(text, StringComparison.OrdinalIgnoreCase)
                || r.Phone.Contains(text, StringComparison.OrdinalIgnoreCase)
                || r.City.Contains(text, StringComparison.OrdinalIgnoreCase)
                || r.Code.Contains(text, StringComparison.OrdinalIgnoreCase)
                || r.AccountsText.Contains(text, StringComparison.OrdinalIgnoreCase)
                || r.LedgerAccountsText.Contains(text, StringComparison.OrdinalIgnoreCase)
                || r.TaxText.Contains(text, StringComparison.OrdinalIgnoreCase)
                || r.ConditionText.Contains(text, StringComparison.OrdinalIgnoreCase)
                || digits.Length >= 4 && r.AccountNumbersText.Replace("-", string.Empty).Contains(digits, StringComparison.Ordinal));
        }

        var currentSelection = SelectedRow;
        var filtered = query.ToList();
        // The whole filtered list goes into `Rows` through a single `ReplaceAll` call.
        Rows.ReplaceAll(filtered);
        ShownCount = filtered.Count;
        // When the selected row is filtered out, `SelectedRow` is not set here. It is left to
        // whatever the grid does once its source changes.
        if (currentSelection is not null && filtered.Contains(currentSelection))
        {
            SelectedRow = currentSelection;
        }
        // The raw view is a schema clone filled with copies of the filtered rows' `Source`, so it
        // shows exactly the same rows as the main grid.
        if (ShowAllColumns && _table is not null)
        {
            var clone = _table.Clone();
            foreach (var row in filtered)
            {
                clone.ImportRow(row.Source);
            }
            RawView = clone.DefaultView;
        }
        else
        {
            RawView = null;
        }
    }

    /// <summary>
    /// Every filter input re-runs the filter as soon as it changes. The search filter runs on each
    /// keystroke.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplyFilter();
    partial void OnSelectedTypeFilterChanged(string value) => ApplyFilter();
    partial void OnShowAllColumnsChanged(bool value) => ApplyFilter();
    partial void OnOnlyWithAccountsChanged(bool value) => ApplyFilter();
    partial void OnOnlySscoChanged(bool value) => ApplyFilter();

    /// <summary>
    /// `HasChecked` is a computed property, so its change is announced by hand.
    /// </summary>
    partial void OnCheckedCountChanged(int value) => OnPropertyChanged(nameof(HasChecked));

    /// <summary>
    /// Changing the selection closes both editors, clears their errors, and refills the bank
    /// account and ledger account panels and the tax form for the new row.
    /// </summary>
    partial void OnSelectedRowChanged(FenrinoPartyRow? value)
    {
        IsEditing = false;
        AccountError = string.Empty;
        SelectedAccounts.Clear();
        OnSelectedRowChangedProfiles(value);
        if (value is null)
        {
            return;
        }

        foreach (var account in AccountsOf(value.Rut))
        {
            SelectedAccounts.Add(account);
        }
    }

    /// <summary>
    /// These two handlers keep the editor titles in step with their ids.
    /// </summary>
    partial void OnEditIdChanged(Guid value) => OnPropertyChanged(nameof(EditTitle));

    /// <summary>
    /// Same rule for the ledger editor: `Guid.Empty` means a new account.
    /// </summary>
    partial void OnEditLedgerIdChanged(Guid value) => OnPropertyChanged(nameof(EditLedgerTitle));

    // --- Cuentas bancarias ---

    public IReadOnlyList<CurrencyOption> CurrencyOptions { get; } =
    [
        new("PEN", "S/ PEN"),
        new("USD", "US$ USD"),
    ];

    /// <summary>Las cuentas de la contraparte seleccionada (para la segunda grilla y el CRUD).</summary>
    public System.Collections.ObjectModel.ObservableCollection<PartyBankAccountDto> SelectedAccounts { get; } = new();

    /// <summary>
    /// Opens the bank account editor with blank fields and the defaults PEN and Corriente. It needs
    /// a selected row.
    /// </summary>
    [RelayCommand]
    private void NewAccount()
    {
        if (SelectedRow is null)
        {
            return;
        }

        EditId = Guid.Empty;
        EditBank = string.Empty;
        EditCurrency = "PEN";
        EditAccountType = "Corriente";
        EditNumber = string.Empty;
        EditCci = string.Empty;
        EditNotes = string.Empty;
        AccountError = string.Empty;
        IsEditing = true;
    }

    /// <summary>
    /// Copies the account into the editor. Null optional fields become empty strings, so the text
    /// boxes never hold null.
    /// </summary>
    [RelayCommand]
    private void EditAccount(PartyBankAccountDto account)
    {
        if (account is null)
        {
            return;
        }

        EditId = account.Id;
        EditBank = account.BankName;
        EditCurrency = account.Currency;
        EditAccountType = account.AccountType ?? string.Empty;
        EditNumber = account.AccountNumber;
        EditCci = account.Cci ?? string.Empty;
        EditNotes = account.Notes ?? string.Empty;
        AccountError = string.Empty;
        IsEditing = true;
    }

    /// <summary>
    /// Closes the editor without saving. The edit fields keep their values until the editor is
    /// opened again.
    /// </summary>
    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;
        AccountError = string.Empty;
    }

    /// <summary>
    /// Saves the editor's account for the selected party. Then only that party's accounts are
    /// re-read, and its summary, the panel and `AccountsTotal` are updated.
    /// </summary>
    [RelayCommand]
    private async Task SaveAccountAsync()
    {
        var row = SelectedRow;
        if (row is null)
        {
            return;
        }

        AccountError = string.Empty;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IPartyBankAccountService>();
            await service.SaveAsync(new SavePartyBankAccountRequest
            {
                Id = EditId,
                PartyCode = row.Rut,
                PartyName = row.RazonSocial,
                BankName = EditBank,
                Currency = EditCurrency,
                AccountType = EditAccountType,
                AccountNumber = EditNumber,
                Cci = EditCci,
                Notes = EditNotes,
            });
            // The same service instance from the same scope is reused for the reload.
            await ReloadAccountsOfAsync(row, service);
            IsEditing = false;
            StatusMessage = $"Cuenta guardada para {row.RazonSocial}.";
        }
        catch (InvalidOperationException ex)
        {
            // Validation messages from the service are shown as is in the editor, which stays open
            // so the user can correct the input.
            AccountError = ex.Message;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "No se pudo guardar la cuenta bancaria de {Rut}", row.Rut);
            AccountError = $"No se pudo guardar la cuenta: {ex.Message}";
        }
    }

    /// <summary>
    /// Graba en FENRINO la razón social y la dirección corregidas de las filas con cambios pendientes
    /// (<see cref="Solvedex.Application.Abstractions.IFenrinoBatchWriterService"/>) y vuelve a leer la lista.
    /// </summary>
    public async Task<Solvedex.Application.Parties.FenrinoPartyUpdateResult> WriteChangesAsync(
        IReadOnlyList<FenrinoPartyRow> rows, bool acknowledgedOpenElsewhere)
    {
        // Only rows with pending changes are sent. Each field is filled only when its update is
        // chosen and the data differs, and null is sent otherwise. `r.Lookup!` assumes that every
        // row with pending changes has a lookup.
        var updates = rows.Where(r => r.HasPendingChanges).Select(r =>
        {
            var lookup = r.Lookup!;
            // The split name parts are sent only when the name is being written and the lookup
            // came from RENIEC.
            var reniec = lookup.Source == "RENIEC";
            var name = r.UpdateName && r.NameDiffers;
            return new Solvedex.Application.Parties.FenrinoPartyUpdate
            {
                Rut = r.Rut,
                RazonSocial = name ? lookup.Name : null,
                Direccion = r.UpdateAddress && r.AddressDiffers ? lookup.Address : null,
                ApellidoPaterno = name && reniec ? lookup.FirstLastName : null,
                ApellidoMaterno = name && reniec ? lookup.SecondLastName : null,
                Nombres = name && reniec ? lookup.FirstName : null,
            };
        }).ToList();
        // An empty batch throws, so the caller can show the message instead of calling the writer
        // with nothing.
        if (updates.Count == 0)
        {
            throw new InvalidOperationException("No hay cambios marcados para grabar.");
        }

        IsWriting = true;
        IsBusy = true;
        try
        {
            Solvedex.Application.Parties.FenrinoPartyUpdateResult result;
            using (var scope = _scopeFactory.CreateScope())
            {
                var writer = scope.ServiceProvider.GetRequiredService<Solvedex.Application.Abstractions.IFenrinoBatchWriterService>();
                result = await writer.UpdatePartiesAsync(updates, acknowledgedOpenElsewhere);
            }

            // `IsWriting` is cleared before the reload. `LoadAsync` sets and then clears `IsBusy`
            // itself, which is why the finally block clears it again.
            IsWriting = false;
            // The list is re-read after writing so the grid shows what FENRINO holds now.
            await LoadAsync();
            // `LoadAsync` catches its own errors, so a failed reload still returns the write
            // result. It also does nothing while a lookup run is active.
            return result;
        }
        finally
        {
            IsWriting = false;
            IsBusy = false;
        }
    }

    /// <summary>
    /// The party's key is removed when it has no accounts left, so `AccountsOf` then returns the
    /// empty array. The total is recomputed over the whole map.
    /// </summary>
    private async Task ReloadAccountsOfAsync(FenrinoPartyRow row, IPartyBankAccountService service)
    {
        var fresh = await service.ListByPartyAsync(row.Rut);
        if (fresh.Count == 0)
            _accountsByParty.Remove(row.Rut);
        else
            _accountsByParty[row.Rut] = fresh.ToList();
        AccountsTotal = _accountsByParty.Values.Sum(l => l.Count);
        RefreshAccountSummary(row);
        SelectedAccounts.Clear();
        foreach (var a in fresh)
        {
            SelectedAccounts.Add(a);
        }
    }

    /// <summary>
    /// Deletes the account, reloads the selected party's accounts and closes the editor if it held
    /// the deleted account. Errors appear in the account panel.
    /// </summary>
    public async Task DeleteAccountAsync(PartyBankAccountDto account)
    {
        var row = SelectedRow;
        if (row is null)
        {
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IPartyBankAccountService>();
            await service.DeleteAsync(account.Id);
            await ReloadAccountsOfAsync(row, service);
            if (EditId == account.Id)
            {
                IsEditing = false;
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "No se pudo borrar la cuenta bancaria {Id}", account.Id);
            AccountError = $"No se pudo borrar la cuenta: {ex.Message}";
        }
    }

    /// <summary>
    /// Tracks the three row properties that affect the shared state. Any other property returns
    /// early, so no recount is done for it.
    /// </summary>
    private void Row_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not FenrinoPartyRow row)
        {
            return;
        }

        switch (e.PropertyName)
        {
            case nameof(FenrinoPartyRow.IsChecked):
                // This keeps `_checkedRuts` in step with the rows, so check marks survive the next
                // reload.
                if (row.IsChecked) _checkedRuts.Add(row.Rut); else _checkedRuts.Remove(row.Rut);
                break;
            case nameof(FenrinoPartyRow.UpdateName):
            case nameof(FenrinoPartyRow.UpdateAddress):
                // A choice is recorded only for rows that have a lookup, because without a lookup
                // there is nothing to choose.
                if (row.HasLookup) _choices[row.Rut] = (row.UpdateName, row.UpdateAddress);
                break;
            // This case only triggers the recount below.
            case nameof(FenrinoPartyRow.HasPendingChanges):
                break;
            default:
                return;
        }

        if (!_suppressRecount)
        {
            RecountMarks();
        }
    }

    /// <summary>Los contadores de la cabecera (es una consulta por cada fila, solo se hace donde hace falta).</summary>
    private void RecountMarks()
    {
        // Each count is a full pass over `_all`, which is why bulk check changes suppress it until
        // the end.
        CheckedCount = _all.Count(r => r.IsChecked);
        PendingChangesCount = _all.Count(r => r.HasPendingChanges);
    }

    /// <summary>Marca o desmarca todo lo que se está viendo (respetando los filtros).</summary>
    public void SetCheckedForVisible(bool value)
    {
        // Each row's handler still updates `_checkedRuts`, and only the recount is deferred.
        // Checked rows outside the current filter are left as they are.
        _suppressRecount = true;
        try
        {
            foreach (var row in Rows)
            {
                row.IsChecked = value;
            }
        }
        finally
        {
            _suppressRecount = false;
        }

        RecountMarks();
    }

    /// <summary>
    /// A new list on each read. It includes rows hidden by the current filter.
    /// </summary>
    public IReadOnlyList<FenrinoPartyRow> CheckedRows => _all.Where(r => r.IsChecked).ToList();

    /// <summary>
    /// Lo que toca: los marcados que tienen un RUC/DNI que se puede consultar. De los que ya tienen una
    /// consulta hecha se salta los que salieron bien (cada cual es un crédito de Decolecta); los que
    /// fallaron sí se vuelven a consultar.
    /// </summary>
    public IReadOnlyList<FenrinoPartyRow> CheckedToLookUp(bool includeAlreadyConsulted) => _all
        .Where(r => r.IsChecked && IsEligible(r.Rut)
            && (includeAlreadyConsulted || r.Lookup is not { Succeeded: true }))
        .ToList();

    /// <summary>Los que tienen datos distintos a los de FENRINO y quedan listos para grabar.</summary>
    public IReadOnlyList<FenrinoPartyRow> RowsWithPendingChanges => _all.Where(r => r.HasPendingChanges).ToList();

    /// <summary>Las únicas consultas que tienen sentido son las de RUC (11) o DNI (8).</summary>
    public static bool IsEligible(string rut)
    {
        // Only the digits are kept. The value is eligible when nothing else is in the trimmed RUT
        // and there are 8 or 11 digits. For example, "20123456789" passes, " 12345678 " passes,
        // and "1234-5678" fails because its trimmed length is 9.
        var digits = new string(rut.Where(char.IsDigit).ToArray());
        return digits.Length == rut.Trim().Length && digits.Length is 8 or 11;
    }

    /// <summary>Si la integración de escritura con FENRINO está encendida y configurada.</summary>
    public bool CanWriteFenrino
    {
        // A new scope is created on each read. Any failure, including an unregistered service,
        // reads as false.
        get
        {
            try
            {
                // The property is evaluated by bindings, so keep this getter free of side effects.
                using var scope = _scopeFactory.CreateScope();
                return scope.ServiceProvider.GetRequiredService<Solvedex.Application.Abstractions.IFenrinoBatchWriterService>().CanWrite;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Looks up the selected row only. An ineligible RUT gets a local "not eligible" result without
    /// calling the service. That result is not stored in `_lookups`, so the next reload drops it.
    /// </summary>
    [RelayCommand]
    private async Task LookupSelectedAsync()
    {
        if (SelectedRow is null)
        {
            return;
        }

        if (!IsEligible(SelectedRow.Rut))
        {
            SelectedRow.Lookup = new PartyLookupResult
            {
                NotEligible = true,
                DocumentNumber = SelectedRow.Rut,
                ErrorMessage = "Solo se consultan RUC (11 dígitos) o DNI (8 dígitos).",
            };
            return;
        }

        await LookupAsync(new[] { SelectedRow });
    }

    /// <summary>
    /// Only signals the token. `LookupAsync` stops at the next check, or in the pending call or
    /// delay.
    /// </summary>
    [RelayCommand]
    private void CancelLookup() => _lookupCancellation?.Cancel();

    /// <summary>
    /// Consulta una a una (cada consulta es un crédito de Decolecta).
    /// </summary>
    public async Task<string> LookupAsync(IReadOnlyList<FenrinoPartyRow> rows)
    {
        // An empty list, or a run already in progress, returns an empty string and starts nothing.
        if (rows.Count == 0 || IsLookingUp)
        {
            return string.Empty;
        }

        IsLookingUp = true;
        ErrorMessage = string.Empty;
        // The source lives in a field so `CancelLookup` can reach it. The finally block disposes
        // it and sets it back to null.
        _lookupCancellation = new CancellationTokenSource();
        var token = _lookupCancellation.Token;
        var ok = 0;
        var failed = 0;
        var done = 0;
        var stoppedByLimit = false;
        var unexpected = false;
        string? firstError = null;

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IDniLookupService>();
            // Checked before the loop, so a disabled service costs no lookup and the rows are not
            // touched.
            if (!await service.IsEnabledAsync(token))
            {
                ErrorMessage = "La consulta Decolecta no está habilitada: actívala en Utilitarios → Integraciones → Consulta DNI (Decolecta).";
                return ErrorMessage;
            }

            foreach (var row in rows)
            {
                // Cancellation is checked before each paid call, so the row in progress always
                // finishes.
                if (token.IsCancellationRequested)
                {
                    break;
                }

                // Progress shows the row's 1-based position and its RUT.
                LookupProgress = $"Consultando {++done} de {rows.Count}: {row.Rut}…";
                var result = await service.LookupPartyAsync(row.Rut, token);
                // On a rate limit, the row gets no result and is counted neither as ok nor as
                // failed. The message is kept only if no error was recorded before, and the loop
                // ends.
                if (result.RateLimitExceeded)
                {
                    // Ninguna de las siguientes se va a poder consultar: se da por terminado ya.
                    stoppedByLimit = true;
                    if (firstError is not null) break;
                    firstError = result.ErrorMessage;
                    break;
                }

                // A fresh result replaces the stored one, and the old choice is dropped so the
                // defaults apply again.
                _lookups[row.Rut] = result;
                _choices.Remove(row.Rut);
                row.Lookup = result;

                // El estado y la condición de SUNAT (solo en consultas de RUC) se guardan en el perfil
                // tributario.
                await SaveSunatStatusAsync(row, result);

                // Defaults: each update is on wherever the data differs. These assignments come
                // after `row.Lookup` is set, so the handler may record them in `_choices`.
                row.UpdateName = row.NameDiffers;
                row.UpdateAddress = row.AddressDiffers;
                // A result that did not succeed is still stored on the row and in `_lookups`. That
                // is why `CheckedToLookUp` can pick it up again later.
                if (result.Succeeded)
                {
                    ++ok;
                }
                else
                {
                    ++failed;
                    firstError ??= result.ErrorMessage;
                }

                // Un respiro entre consultas.
                if (rows.Count > 1)
                {
                    // The delay uses the token, so a cancel during the pause throws
                    // `OperationCanceledException` and ends the run there.
                    await Task.Delay(250, token);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Se paró a pedido: queda lo que se alcanzó a consultar.
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error al consultar Decolecta desde Clientes y Proveedores");
            firstError ??= ex.Message;
            unexpected = true;
        }
        finally
        {
            // Cleanup runs on every exit path: success, cancel, error or a disabled service.
            IsLookingUp = false;
            LookupProgress = string.Empty;
            _lookupCancellation?.Dispose();
            _lookupCancellation = null;
            // The lookups change `HasPendingChanges`, so the header counts are refreshed after the
            // run.
            RecountMarks();
        }

        // For example, 10 rows cancelled after 4 ok and 1 failed give "Consultados: 4 correctos, 1
        // con error. Se detuvo antes de terminar (5 sin consultar)."
        var summary = $"Consultados: {ok} correctos";
        if (failed > 0) summary += $", {failed} con error";
        if (stoppedByLimit) summary += ". Se detuvo: se agotó el límite mensual de consultas de Decolecta";
        else if (ok + failed < rows.Count) summary += $". Se detuvo antes de terminar ({rows.Count - ok - failed} sin consultar)";
        summary += ".";
        // The first error text is appended only after an unexpected exception. Errors from failed
        // lookups are counted but not quoted.
        if (unexpected && firstError is not null)
        {
            summary += " Error: " + firstError;
        }

        if (PendingChangesCount > 0)
        {
            summary += $" {PendingChangesCount} con datos distintos a FENRINO, listos para grabar.";
        }

        // For a single row that failed, the summary is replaced by that row's own error message.
        if (failed > 0 && firstError is not null && rows.Count == 1)
        {
            summary = firstError;
        }

        StatusMessage = summary;
        return summary;
    }

    /// <summary>Verificación previa a la escritura en FENRINO.</summary>
    public async Task<Solvedex.Application.Utilities.FenrinoWrite.FenrinoWritePreflight> PreflightWriteAsync()
    {
        // Asks the writer service for its pre-write check and returns it unchanged.
        using var scope = _scopeFactory.CreateScope();
        var writer = scope.ServiceProvider.GetRequiredService<Solvedex.Application.Abstractions.IFenrinoBatchWriterService>();
        return await writer.PreflightAsync();
    }

    // --- Cuentas contables y datos tributarios de cada contraparte ---

    /// <summary>El plan de cuentas disponible (solo lectura aquí; la gestión es en Contabilidad).</summary>
    public System.Collections.ObjectModel.ObservableCollection<CatalogOption> ChartAccountOptions { get; } = new();

    /// <summary>Las cuentas de la contraparte seleccionada, con su nombre del plan de Solvedex.</summary>
    public System.Collections.ObjectModel.ObservableCollection<PartyAccountingAccountDto> SelectedLedgerAccounts { get; } = new();

    /// <summary>
    /// Pairs each usage value with its display text for the usage combo.
    /// </summary>
    public IReadOnlyList<PartyUsageOption> UsageOptions { get; } =
        PartyAccountUsageOptions.All.Select(u => new PartyUsageOption(u, PartyProfileTexts.Usage(u))).ToList();

    /// <summary>
    /// The empty code shown as "Cualquiera" stands for a ledger account with no fixed currency.
    /// </summary>
    public IReadOnlyList<LedgerCurrencyOption> LedgerCurrencyOptions { get; } =
    [
        new(string.Empty, "Cualquiera"),
        new("PEN", "S/ PEN"),
        new("USD", "US$ USD"),
    ];

    public IReadOnlyList<DetraccionOption> DetraccionOptions => PartyProfileTexts.DetraccionOptions;

    /// <summary>
    /// Tax profiles keyed by trimmed party code. When the store holds duplicates, the first one
    /// returned is kept.
    /// </summary>
    private Dictionary<string, PartyTaxProfileDto> _profilesByParty = new(StringComparer.Ordinal);
    /// <summary>
    /// Ledger accounts grouped by trimmed party code. `ApplyBulkAsync` reads this map to detect
    /// accounts that already exist.
    /// </summary>
    private Dictionary<string, List<PartyAccountingAccountDto>> _ledgerByParty = new(StringComparer.Ordinal);

    /// <summary>Perfiles tributarios y cuentas contables de todas las contrapartes, leídos de Solvedex.</summary>
    private async Task LoadProfilesAsync()
    {
        // Profiles are read first and ledger accounts second. A failure in either empties both
        // maps and shows one error, but leaves the grid's external data intact.
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IPartyProfileService>();
            var profiles = await service.ListProfilesAsync();
            _profilesByParty = profiles.GroupBy(p => p.PartyCode.Trim(), StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            var ledger = await service.ListAccountsAsync();
            _ledgerByParty = ledger.GroupBy(a => a.PartyCode.Trim(), StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "No se pudieron leer las cuentas contables / datos tributarios de clientes y proveedores");
            _profilesByParty = new Dictionary<string, PartyTaxProfileDto>(StringComparer.Ordinal);
            _ledgerByParty = new Dictionary<string, List<PartyAccountingAccountDto>>(StringComparer.Ordinal);
            ErrorMessage = $"No se pudieron leer las cuentas contables y datos tributarios registrados en Solvedex: {ex.Message}";
        }
    }

    /// <summary>
    /// Set only after a successful read. Once true, later calls do not read the chart again.
    /// </summary>
    private bool _chartLoaded;
    /// <summary>
    /// The read in progress, shared by concurrent callers. It is reset to null on failure, so the
    /// next call tries again.
    /// </summary>
    private Task? _chartLoad;

    /// <summary>Una sola lectura del plan de cuentas, compartida por todas las llamadas.</summary>
    private Task EnsureChartAccountsAsync() =>
        _chartLoaded ? Task.CompletedTask : _chartLoad ??= LoadChartAccountsAsync();

    /// <summary>
    /// Fills the chart options with active accounts that allow postings, ordered by code with an
    /// ordinal compare, so "10" sorts before "101" and "101" before "11".
    /// </summary>
    private async Task LoadChartAccountsAsync()
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var accounts = await scope.ServiceProvider.GetRequiredService<IChartOfAccountService>().ListAsync();
            // Las cuentas que solo agrupan no son asignables.
            ChartAccountOptions.Clear();
            foreach (var account in accounts.Where(a => a.IsActive && a.PermiteMovimientos).OrderBy(a => a.Code, StringComparer.Ordinal))
            {
                ChartAccountOptions.Add(new CatalogOption(account.Code, account.Name));
            }

            _chartLoaded = true;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Clientes y Proveedores: no se pudo leer el plan de cuentas");
            // Clearing the cached task lets the next `EnsureChartAccountsAsync` call try the read
            // again instead of reusing the failed one.
            _chartLoad = null;
        }
    }

    /// <summary>
    /// Copies the party's cached profile and ledger accounts onto the row. It must run after either
    /// map changes.
    /// </summary>
    private void RefreshProfileSummary(FenrinoPartyRow row)
    {
        row.TaxProfile = _profilesByParty.TryGetValue(row.Rut, out var p) ? p : null;
        var ledger = _ledgerByParty.TryGetValue(row.Rut, out var l) ? l : null;
        row.LedgerAccountCount = ledger?.Count ?? 0;
        row.LedgerAccountsText = ledger is null ? string.Empty
            : string.Join(" · ", ledger.Select(a => a.ShortText));
    }

    /// <summary>
    /// Resets the ledger editor and both error texts, refills the ledger panel and the tax form,
    /// and starts the chart load without waiting for it.
    /// </summary>
    private void OnSelectedRowChangedProfiles(FenrinoPartyRow? value)
    {
        IsEditingLedger = false;
        LedgerError = string.Empty;
        TaxError = string.Empty;
        SelectedLedgerAccounts.Clear();
        if (value is null)
        {
            return;
        }

        if (_ledgerByParty.TryGetValue(value.Rut, out var ledger))
        {
            foreach (var account in ledger)
            {
                SelectedLedgerAccounts.Add(account);
            }
        }

        FillTaxForm(value.TaxProfile);
        _ = EnsureChartAccountsAsync();
    }

    // --- Cuentas contables (CRUD) ---

    [ObservableProperty] private bool isEditingLedger;
    /// <summary>
    /// Error text for the ledger editor and its panel.
    /// </summary>
    [ObservableProperty] private string ledgerError = string.Empty;
    [ObservableProperty] private Guid editLedgerId;
    [ObservableProperty] private string? editLedgerAccountCode;
    [ObservableProperty] private PartyAccountUsage editLedgerUsage = PartyAccountUsage.Compra;
    [ObservableProperty] private string editLedgerCurrency = string.Empty;
    [ObservableProperty] private string editLedgerCostCenter = string.Empty;
    [ObservableProperty] private string editLedgerNotes = string.Empty;

    /// <summary>
    /// A `Guid.Empty` id means a new ledger account.
    /// </summary>
    public string EditLedgerTitle => EditLedgerId == Guid.Empty ? "Nueva cuenta contable" : "Editar cuenta contable";

    /// <summary>
    /// Waits for the chart, so the code picker has options before the editor opens. The default
    /// usage is Venta for TIPO "2" and Compra for anything else.
    /// </summary>
    [RelayCommand]
    private async Task NewLedgerAccountAsync()
    {
        var row = SelectedRow;
        if (row is null)
        {
            return;
        }

        await EnsureChartAccountsAsync();
        EditLedgerId = Guid.Empty;
        EditLedgerAccountCode = null;
        EditLedgerUsage = row.TipoCode == "2" ? PartyAccountUsage.Venta : PartyAccountUsage.Compra;
        EditLedgerCurrency = string.Empty;
        EditLedgerCostCenter = string.Empty;
        EditLedgerNotes = string.Empty;
        LedgerError = string.Empty;
        IsEditingLedger = true;
    }

    /// <summary>
    /// Also waits for the chart, so the stored code can be found among the options when the editor
    /// opens.
    /// </summary>
    [RelayCommand]
    private async Task EditLedgerAccountAsync(PartyAccountingAccountDto account)
    {
        if (account is null)
        {
            return;
        }

        await EnsureChartAccountsAsync();
        EditLedgerId = account.Id;
        EditLedgerAccountCode = account.AccountCode;
        EditLedgerUsage = account.Usage;
        EditLedgerCurrency = account.Currency ?? string.Empty;
        EditLedgerCostCenter = account.CostCenter ?? string.Empty;
        EditLedgerNotes = account.Notes ?? string.Empty;
        LedgerError = string.Empty;
        IsEditingLedger = true;
    }

    /// <summary>
    /// Closes the ledger editor without saving.
    /// </summary>
    [RelayCommand]
    private void CancelLedgerEdit()
    {
        IsEditingLedger = false;
        LedgerError = string.Empty;
    }

    /// <summary>
    /// Code and cost center are trimmed before saving. Afterwards only the selected party's ledger
    /// accounts are re-read.
    /// </summary>
    [RelayCommand]
    private async Task SaveLedgerAccountAsync()
    {
        var row = SelectedRow;
        if (row is null)
        {
            return;
        }

        LedgerError = string.Empty;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IPartyProfileService>();
            await service.SaveAccountAsync(new SavePartyAccountingAccountRequest
            {
                Id = EditLedgerId,
                PartyCode = row.Rut,
                PartyName = row.RazonSocial,
                AccountCode = (EditLedgerAccountCode ?? string.Empty).Trim(),
                Usage = EditLedgerUsage,
                Currency = EditLedgerCurrency,
                CostCenter = (EditLedgerCostCenter ?? string.Empty).Trim(),
                Notes = EditLedgerNotes,
            });
            await ReloadLedgerOfAsync(row, service);
            IsEditingLedger = false;
            StatusMessage = $"Cuenta contable guardada para {row.RazonSocial}.";
        }
        catch (InvalidOperationException ex)
        {
            // Validation messages from the service are shown as is, and the editor stays open.
            LedgerError = ex.Message;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "No se pudo guardar la cuenta contable de {Rut}", row.Rut);
            LedgerError = $"No se pudo guardar la cuenta contable: {ex.Message}";
        }
    }

    /// <summary>
    /// Deletes the account, reloads the selected party's ledger accounts and closes the editor if
    /// it held the deleted account.
    /// </summary>
    public async Task DeleteLedgerAccountAsync(PartyAccountingAccountDto account)
    {
        var row = SelectedRow;
        if (row is null)
        {
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IPartyProfileService>();
            await service.DeleteAccountAsync(account.Id);
            await ReloadLedgerOfAsync(row, service);
            if (EditLedgerId == account.Id)
            {
                IsEditingLedger = false;
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "No se pudo borrar la cuenta contable {Id}", account.Id);
            LedgerError = $"No se pudo borrar la cuenta contable: {ex.Message}";
        }
    }

    /// <summary>
    /// As with bank accounts, the party's key is removed when nothing is left, so
    /// `LedgerAccountsOf` returns the empty array.
    /// </summary>
    private async Task ReloadLedgerOfAsync(FenrinoPartyRow row, IPartyProfileService service)
    {
        var fresh = await service.ListAccountsByPartyAsync(row.Rut);
        if (fresh.Count == 0)
            _ledgerByParty.Remove(row.Rut);
        else
            _ledgerByParty[row.Rut] = fresh.ToList();
        RefreshProfileSummary(row);
        SelectedLedgerAccounts.Clear();
        foreach (var account in fresh)
        {
            SelectedLedgerAccounts.Add(account);
        }
    }

    // --- Datos tributarios ---

    [ObservableProperty] private bool taxDetraccion;
    /// <summary>
    /// The chosen detracción code. A stored code missing from the option list is wrapped in an
    /// option of its own by `FillTaxForm`.
    /// </summary>
    [ObservableProperty] private DetraccionOption? taxDetraccionOption;
    [ObservableProperty] private string taxDetraccionPercent = string.Empty;
    [ObservableProperty] private string taxDetraccionAccount = string.Empty;
    [ObservableProperty] private bool taxRetention;
    [ObservableProperty] private bool taxPerception;
    [ObservableProperty] private string taxState = string.Empty;
    [ObservableProperty] private string taxCondition = string.Empty;
    [ObservableProperty] private string taxNotes = string.Empty;
    [ObservableProperty] private string taxError = string.Empty;
    [ObservableProperty] private string taxCheckedText = string.Empty;

    /// <summary>
    /// True while the form is being filled from a profile. It keeps `OnTaxDetraccionOptionChanged`
    /// from overwriting the stored percent with the option's default.
    /// </summary>
    private bool _fillingTaxForm;

    /// <summary>
    /// Copies a profile into the form, or clears the form when the profile is null. The flag is
    /// reset in `finally`, so an exception cannot leave it set.
    /// </summary>
    private void FillTaxForm(PartyTaxProfileDto? profile)
    {
        _fillingTaxForm = true;
        try
        {
            TaxDetraccion = profile?.IsDetraccionSubject ?? false;
            var code = profile?.DetraccionCode;
            // A stored code missing from the list gets a stand-alone option with the stored
            // percent, or 0 when none is stored, so the combo can still show it.
            TaxDetraccionOption = code is null
                ? null
                : DetraccionOptions.FirstOrDefault(o => o.Code == code)
                    ?? new DetraccionOption(code, "Código registrado", profile!.DetraccionPercent ?? 0m);
            // Formatted with at most two decimals in invariant culture: 12.000 shows as "12" and
            // 1.5 as "1.5".
            TaxDetraccionPercent = profile?.DetraccionPercent is decimal percent
                ? percent.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
                : string.Empty;
            TaxDetraccionAccount = profile?.DetraccionAccountNumber ?? string.Empty;
            TaxRetention = profile?.IsRetentionAgent ?? false;
            TaxPerception = profile?.IsPerceptionAgent ?? false;
            TaxState = profile?.SunatState ?? string.Empty;
            TaxCondition = profile?.SunatCondition ?? string.Empty;
            TaxNotes = profile?.Notes ?? string.Empty;
            // Shows the lookup time when there is one. Otherwise it says "not looked up" when
            // state and condition are both blank, and "written by hand" when either one has text.
            TaxCheckedText = profile?.SunatCheckedAt is { } checkedAt
                ? $"Estado y condición de la consulta a SUNAT del {checkedAt.ToLocalTime():dd/MM/yyyy HH:mm}."
                : string.IsNullOrWhiteSpace(profile?.SunatCondition) && string.IsNullOrWhiteSpace(profile?.SunatState)
                    ? "Sin consultar: pulsa «Consultar» arriba para traer estado y condición de SUNAT."
                    : "Estado y condición escritos a mano.";
        }
        finally
        {
            _fillingTaxForm = false;
        }
    }

    /// <summary>Al elegir un código de la lista, su porcentaje se rellena solo (se puede cambiar).</summary>
    partial void OnTaxDetraccionOptionChanged(DetraccionOption? value)
    {
        // Only a choice made by the user fills in the percent and turns detracción on. Filling the
        // form or clearing the option does nothing here.
        if (_fillingTaxForm || value is null)
        {
            return;
        }

        TaxDetraccionPercent = value.Percent.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        if (!TaxDetraccion)
        {
            TaxDetraccion = true;
        }
    }

    /// <summary>
    /// Parses the percent the same way as `ParseBulkPercent`. An empty text saves null, and invalid
    /// text shows an error without saving. On success, the row summary and the form are refreshed
    /// from the saved profile.
    /// </summary>
    [RelayCommand]
    private async Task SaveTaxProfileAsync()
    {
        var row = SelectedRow;
        if (row is null)
        {
            return;
        }

        TaxError = string.Empty;
        decimal? percent = null;
        // For example, "4%" becomes "4" and "1,5" becomes "1.5".
        var percentText = (TaxDetraccionPercent ?? string.Empty).Replace("%", string.Empty).Replace(',', '.').Trim();
        if (percentText.Length > 0)
        {
            if (!decimal.TryParse(percentText, System.Globalization.NumberStyles.AllowDecimalPoint,
                    System.Globalization.CultureInfo.InvariantCulture, out var p))
            {
                TaxError = "El porcentaje de detracción no es un número válido.";
                return;
            }

            percent = p;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IPartyProfileService>();
            var saved = await service.SaveProfileAsync(new SavePartyTaxProfileRequest
            {
                PartyCode = row.Rut,
                PartyName = row.RazonSocial,
                IsDetraccionSubject = TaxDetraccion,
                DetraccionCode = TaxDetraccionOption?.Code,
                DetraccionPercent = percent,
                DetraccionAccountNumber = TaxDetraccionAccount,
                IsRetentionAgent = TaxRetention,
                IsPerceptionAgent = TaxPerception,
                SunatState = TaxState,
                SunatCondition = TaxCondition,
                Notes = TaxNotes,
            });
            // The cache is updated from the returned profile, not from the form, so any values the
            // service normalised are what the grid shows.
            _profilesByParty[row.Rut] = saved;
            RefreshProfileSummary(row);
            FillTaxForm(saved);
            StatusMessage = $"Datos tributarios guardados para {row.RazonSocial}.";
        }
        catch (InvalidOperationException ex)
        {
            TaxError = ex.Message;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "No se pudieron guardar los datos tributarios de {Rut}", row.Rut);
            TaxError = $"No se pudieron guardar los datos tributarios: {ex.Message}";
        }
    }

    /// <summary>
    /// Guarda en el perfil tributario el estado y la condición de SUNAT que trae la consulta de
    /// Decolecta ya pagada.
    /// </summary>
    private async Task SaveSunatStatusAsync(FenrinoPartyRow row, PartyLookupResult result)
    {
        // Solo la consulta a SUNAT lleva el estado y la condición del contribuyente: la de RENIEC no.
        if (!result.Succeeded || result.Source == "RENIEC")
        {
            // Failed lookups are also skipped, so a failed lookup never clears a stored state.
            return;
        }

        // The saved profile replaces the cached one. The form is touched only when this row is the
        // selected one, and retention and perception only when the lookup reported them.
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IPartyProfileService>();
            var saved = await service.UpdateFromSunatAsync(row.Rut, row.RazonSocial,
                result.Estado, result.Condicion, result.IsRetentionAgent, result.IsPerceptionAgent);
            _profilesByParty[row.Rut] = saved;
            RefreshProfileSummary(row);
            if (ReferenceEquals(SelectedRow, row))
            {
                // The flag keeps the form updates from being taken as user edits by the change
                // handlers.
                _fillingTaxForm = true;
                try
                {
                    TaxState = saved.SunatState ?? string.Empty;
                    TaxCondition = saved.SunatCondition ?? string.Empty;
                    if (result.IsRetentionAgent is not null) TaxRetention = saved.IsRetentionAgent;
                    if (result.IsPerceptionAgent is not null) TaxPerception = saved.IsPerceptionAgent;
                    TaxCheckedText = saved.SunatCheckedAt is { } checkedAt
                        ? $"Estado y condición de la consulta a SUNAT del {checkedAt.ToLocalTime():dd/MM/yyyy HH:mm}."
                        : TaxCheckedText;
                }
                finally
                {
                    _fillingTaxForm = false;
                }
            }
        }
        catch (Exception ex)
        {
            // Only logged. A failure here must not stop the lookup run that called it.
            Serilog.Log.Warning(ex, "No se pudo guardar el estado SUNAT de {Rut}", row.Rut);
        }
    }

    /// <summary>El perfil tributario de una contraparte (solo lectura), o <c>null</c> si no tiene.</summary>
    public PartyTaxProfileDto? TaxProfileOf(string rut)
        => _profilesByParty.TryGetValue(rut, out var profile) ? profile : null;

    /// <summary>
    /// Returns the stored list for a known RUT and an empty array otherwise, so callers never
    /// receive null.
    /// </summary>
    public IReadOnlyList<PartyAccountingAccountDto> LedgerAccountsOf(string rut)
        => _ledgerByParty.TryGetValue(rut, out var list) ? list : Array.Empty<PartyAccountingAccountDto>();
}
