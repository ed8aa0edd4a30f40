/*
 * Loads the SUNAT-versus-FENRINO comparison of fee receipts for one tax period, keeps the full row
 * list in _allRows and publishes a filtered, searched subset in DisplayedRows for the grid. Each
 * load or download runs the same steps in order: read the exclusion file, compare, attach row
 * handlers and recount, propose an expense account for each row that can be carried, then let the
 * user's stored «Datos» override that proposal. Checkmarks and exclusions are tracked by
 * ExclusionKey, so they carry over reloads, and exclusions are also written as JSON in the
 * honorarios area folder. Carrying receipts to FENRINO, opening SOL and confirming are handed to
 * the host through one event and two delegates. Services come from a fresh DI scope for each
 * operation.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Sunat;
using Solvedex.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Comparar RECIBOS POR HONORARIOS con FENRINO: traer los recibos de SUNAT y
/// mostrar cuáles faltan o no coinciden con lo registrado.
/// </summary>
public partial class SunatHonorariosViewModel : ObservableObject
{
    /// <summary>
    /// Each operation creates its own DI scope from this factory, so scoped services live only as
    /// long as that operation.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// _loading is true while LoadAsync runs. A second call during that time only sets
    /// _reloadPending, and LoadAsync runs once more after the first finishes, so any number of
    /// calls during one load collapse into a single reload.
    /// </summary>
    private bool _loading;
    private bool _reloadPending;

    public SunatHonorariosViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;

        // The first filter has a null status, which ApplyFilter reads as no status filter at all.
        Filters =
        [
            new HonorarioStatusFilter("Todos", null),
            new HonorarioStatusFilter("Coinciden", HonorarioMatchStatus.Matches),
            new HonorarioStatusFilter("Con diferencias", HonorarioMatchStatus.DifferenceFound),
            new HonorarioStatusFilter("Faltan en FENRINO", HonorarioMatchStatus.MissingInFenrino),
            new HonorarioStatusFilter("No están en SUNAT", HonorarioMatchStatus.MissingInSunat),
            new HonorarioStatusFilter("Anulados en SUNAT", HonorarioMatchStatus.CanceledInSunat)
        ];

        // The default period is the previous month, so in January it becomes December of the
        // previous year. Years lists the current year and the four before it.
        var today = DateTime.Today;
        var defaultPeriod = today.AddMonths(-1);
        Years = Enumerable.Range(0, 5).Select(i => today.Year - i).ToList();
        // The backing fields are set directly rather than through the generated properties, so no
        // change notification fires and OnSelectedYearChanged and OnSelectedMonthChanged do not
        // start a load from the constructor.
        selectedYear = defaultPeriod.Year;
        selectedMonth = Months[defaultPeriod.Month - 1];
        selectedFilter = Filters[0];
    }

    public IReadOnlyList<HonorarioStatusFilter> Filters { get; }

    /// <summary>
    /// Month names come from the es-PE culture with the first letter upper-cased, so «marzo»
    /// becomes «Marzo»; an empty name falls back to the two-digit number, such as «03». This
    /// initializer runs before the constructor body, which is why the constructor can index Months.
    /// </summary>
    public IReadOnlyList<SireMonthOption> Months { get; } =
        Enumerable.Range(1, 12).Select(m =>
        {
            var name = System.Globalization.CultureInfo.GetCultureInfo("es-PE").DateTimeFormat.GetMonthName(m);
            return new SireMonthOption(m, string.IsNullOrEmpty(name)
                ? m.ToString("00", System.Globalization.CultureInfo.InvariantCulture)
                : char.ToUpper(name[0], System.Globalization.CultureInfo.GetCultureInfo("es-PE")) + name[1..]);
        }).ToList();

    /// <summary>
    /// Changing the filter, the search text or ShowExcluded only refilters, while changing the year
    /// or the month reloads the whole period.
    /// </summary>
    [ObservableProperty] private HonorarioStatusFilter selectedFilter;
    [ObservableProperty] private int countCoinciden;
    [ObservableProperty] private int countDiferencias;
    [ObservableProperty] private int countSoloSunat;
    [ObservableProperty] private int countSoloFenrino;
    [ObservableProperty] private bool hasSunat;
    [ObservableProperty] private int selectedYear;
    [ObservableProperty] private SireMonthOption selectedMonth;
    /// <summary>
    /// IsIdle is derived from IsBusy, so NotifyPropertyChangedFor raises both together for bindings
    /// that use either one.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsIdle))] private bool isBusy;
    [ObservableProperty] private string statusMessage = string.Empty;
    [ObservableProperty] private bool statusIsError;
    [ObservableProperty] private bool hasRows;
    [ObservableProperty] private bool hasPresupuesto;
    /// <summary>
    /// _presupuestoCatalog records whether the last successful catalogue read returned any entry. A
    /// later failed read leaves it unchanged.
    /// </summary>
    private bool _presupuestoCatalog;
    [ObservableProperty] private string emptyTitle = "Sin datos";
    [ObservableProperty] private string emptyHint = string.Empty;
    [ObservableProperty] private int countRecibos;
    [ObservableProperty] private decimal totalMonto;
    [ObservableProperty] private decimal totalRetencion;
    [ObservableProperty] private decimal totalNeto;
    [ObservableProperty] private string searchText = string.Empty;
    [ObservableProperty] private bool showExcluded;
    [ObservableProperty] private int countExcluded;
    [ObservableProperty] private bool hasExcluded;
    /// <summary>
    /// _excluded holds the ExclusionKey of each row the user hid, compared case-insensitively.
    /// LoadExcludedAsync replaces it from the file on every load.
    /// </summary>
    private HashSet<string> _excluded = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// _allRows is the whole comparison for the period. DisplayedRows is rebuilt from it by
    /// ApplyFilter, and it is the list the grid, the header checkbox and the export work on.
    /// </summary>
    private List<HonorarioComparisonRow> _allRows = [];
    public ObservableCollection<HonorarioComparisonRow> DisplayedRows { get; } = [];
    /// <summary>
    /// _checked remembers checked rows by ExclusionKey across reloads. SetRows re-applies a mark
    /// only to rows that can still be carried.
    /// </summary>
    private readonly HashSet<string> _checked = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// _bulkCheck is set while the header checkbox changes many rows, so that Row_PropertyChanged
    /// leaves RefreshChecked to run once at the end.
    /// </summary>
    private bool _bulkCheck;
    [ObservableProperty] private int llevarCount;
    [ObservableProperty] private string llevarText = "Llevar a FENRINO";
    /// <summary>
    /// _gridOptionsLoaded becomes true only after a successful options load, so a failed load is
    /// tried again the next time ApplyStoredDatosAsync runs.
    /// </summary>
    private bool _gridOptionsLoaded;
    /// <summary>
    /// _datos holds the stored «Datos» per ExclusionKey, as last read by ApplyStoredDatosAsync.
    /// </summary>
    private Dictionary<string, HonorarioDatos> _datos = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// These option lists start empty and are filled once by LoadGridOptionsAsync. Their setters
    /// are private and raise no notification, so that method raises PropertyChanged for each list
    /// itself.
    /// </summary>
    public IReadOnlyList<CatalogOption> GridAccountOptions { get; private set; } = Array.Empty<CatalogOption>();
    public IReadOnlyList<CatalogOption> GridCostCenterOptions { get; private set; } = Array.Empty<CatalogOption>();
    public IReadOnlyList<CatalogOption> GridPresupuestoOptions { get; private set; } = Array.Empty<CatalogOption>();

    public IReadOnlyList<int> Years { get; }
    /// <summary>
    /// PerTributario is the four-digit year followed by the two-digit month, so month 7 is written
    /// as 07 after the year. It keys the comparison, the stored SUNAT response and the export file
    /// name.
    /// </summary>
    public string PerTributario => $"{SelectedYear:0000}{SelectedMonth.Number:00}";
    public string PeriodDisplay => $"{SelectedMonth.Name} {SelectedYear}";
    public bool IsIdle => !IsBusy;

    /// <summary>Archivo con los recibos que el usuario saca de la vista.</summary>
    private async Task<string> ExcludedFilePathAsync() =>
        Path.Combine(
            await UseServiceAsync(s => s.GetAreaFolderAsync("honorarios")),
            "excluidos.json");

    /// <summary>
    /// On any read or parse failure the warning is logged and the previous _excluded set is kept. A
    /// missing file gives an empty set, and a file holding JSON null also gives an empty set
    /// through the ?? fallback.
    /// </summary>
    private async Task LoadExcludedAsync()
    {
        try
        {
            var path = await ExcludedFilePathAsync();
            _excluded = File.Exists(path)
                ? (JsonSerializer.Deserialize<List<string>>(await File.ReadAllTextAsync(path)) ?? [])
                    .ToHashSet(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Honorarios: no se pudieron leer los recibos excluidos");
        }
    }

    /// <summary>
    /// Saca o vuelve a incluir las filas dadas en la vista y lo guarda en el
    /// archivo de excluidos.
    /// </summary>
    public async Task SetExcludedAsync(IReadOnlyList<HonorarioComparisonRow> rows, bool excluded)
    {
        // Only rows that have a receipt number and whose state actually changes are touched, so
        // excluding an already excluded row does nothing. If none remain, neither the file nor the
        // status changes.
        var targets = rows.Where(r => r.Recibo.Length > 0 && r.Excluido != excluded).ToList();
        if (targets.Count == 0)
            return;

        try
        {
            // The in-memory set and the row flags change first. The whole set is then written,
            // sorted ordinally, so the order in the file does not depend on hash order.
            foreach (var row in targets)
            {
                if (excluded)
                    _excluded.Add(row.ExclusionKey);
                else
                    _excluded.Remove(row.ExclusionKey);
                row.Excluido = excluded;
            }

            await File.WriteAllTextAsync(
                await ExcludedFilePathAsync(),
                JsonSerializer.Serialize(_excluded.Order(StringComparer.Ordinal).ToList()));

            // When the last excluded row comes back, the «Ver excluidos» view is switched off,
            // because it would otherwise show an empty list. Recount then refreshes the totals and
            // refilters the grid.
            if (!excluded && CountExcludedRows() == 0)
                ShowExcluded = false;
            Recount();

            StatusMessage = excluded
                ? $"{targets.Count} recibo(s) excluido(s): no se verán ni se llevarán a FENRINO. «Ver excluidos» para volver a incluirlos."
                : $"{targets.Count} recibo(s) vuelven a la lista.";
            StatusIsError = false;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Honorarios: no se pudieron guardar los excluidos");
            StatusMessage = "No se pudo guardar: " + ex.Message;
            StatusIsError = true;
        }
    }

    /// <summary>
    /// Counts over _allRows, so excluded rows are included even when the current filter hides them.
    /// </summary>
    private int CountExcludedRows() => _allRows.Count(r => r.Excluido);

    [RelayCommand]
    private async Task LoadAsync()
    {
        // Without a selected month there is no period to load.
        if (SelectedMonth is null)
            return;
        if (_loading)
        {
            _reloadPending = true;
            return;
        }

        _loading = true;
        IsBusy = true;
        try
        {
            // Exclusions are read again before SetRows, because SetRows sets Excluido from
            // _excluded and Recount sums only the rows left visible.
            await LoadExcludedAsync();
            FenrinoCuentasSync.AutoSyncOnce(_scopeFactory);
            var result = await UseServiceAsync(s => s.CompareAsync(PerTributario));
            // The order matters. SetRows must replace _allRows before the proposal runs, the
            // stored «Datos» must come after the proposal so the user's choices win, and the
            // budget flag checks the Presupuesto values those steps fill.
            SetRows(result);
            await FillProposedAccountsAsync();
            await ApplyStoredDatosAsync();
            await RefreshPresupuestoFlagAsync();
        }
        catch (Exception ex)
        {
            // A failure in any step keeps whatever rows were already set and shows the exception
            // message in the status bar.
            Log.Error(ex, "Honorarios: error al cargar {Periodo}", PerTributario);
            StatusMessage = "No se pudo cargar: " + ex.Message;
            StatusIsError = true;
        }
        finally
        {
            // IsBusy and _loading are cleared in finally, so a failed load still lets the next one
            // run.
            IsBusy = false;
            _loading = false;
        }

        // The pending reload runs only after the flags are cleared, so it takes the normal path
        // and uses the period selected while the first load was running.
        if (_reloadPending)
        {
            _reloadPending = false;
            await LoadAsync();
        }
    }

    /// <summary>
    /// Cuenta y C. costo propuestos a cada fila que se va a llevar: la ficha
    /// del prestador, si no la cuenta de su último recibo en FENRINO, si no la
    /// cuenta general de honorarios.
    /// </summary>
    private async Task FillProposedAccountsAsync()
    {
        // Only rows that can still be carried get a proposed account. The other rows keep whatever
        // the comparison put in Cuenta.
        var targets = _allRows.Where(r => r.CanLlevar).ToList();
        // Rows that cannot be carried show the account already posted in FENRINO, together with
        // their voucher.
        foreach (var row in _allRows.Where(r => !r.CanLlevar && r.Cuenta.Length > 0))
            row.CuentaToolTip = "Cuenta del gasto en el asiento de FENRINO (voucher " + row.Voucher + ").";
        if (targets.Count == 0)
            return;

        try
        {
            // One scope serves both the FENRINO defaults and the party profiles. If
            // GetLlevarDefaultsAsync fails, the outer catch logs a warning and no row gets a
            // proposal.
            using var scope = _scopeFactory.CreateScope();
            var defaults = await scope.ServiceProvider.GetRequiredService<ISunatHonorariosService>()
                .GetLlevarDefaultsAsync(PerTributario);

            // La ficha del prestador manda.
            var fichas = new Dictionary<string, List<Solvedex.Application.Parties.PartyAccountingAccountDto>>(
                StringComparer.OrdinalIgnoreCase);
            // If the profiles cannot be read, the map stays empty and every row falls back to the
            // FENRINO defaults instead of failing the whole proposal.
            try
            {
                var accounts = await scope.ServiceProvider
                    .GetRequiredService<Solvedex.Application.Abstractions.IPartyProfileService>()
                    .ListAccountsAsync();
                fichas = accounts.GroupBy(a => a.PartyCode.Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Honorarios: no se pudieron leer las cuentas de Clientes y Proveedores");
            }

            foreach (var row in targets)
            {
                // The RUC and the party codes are both trimmed and compared case-insensitively, so
                // a code stored with trailing spaces still matches.
                var ruc = row.Ruc.Trim();
                var @ficha = fichas.TryGetValue(ruc, out var list)
                    ? Solvedex.Application.Parties.PartyProfileTexts.Pick(
                        list, Solvedex.Domain.Entities.PartyAccountUsage.Expense, "PEN")
                    : null;
                // Priority for each row: first its profile entry, picked for Expense usage in PEN;
                // then the account of the provider's last FENRINO receipt, with its cost centre or
                // an empty one; then the general honorarios account, which leaves CentroCosto as
                // it was. For example, a RUC with no profile but an entry in GastoByRut takes that
                // account and its CentroCostoByRut value.
                if (@ficha is not null)
                {
                    row.Cuenta = @ficha.AccountCode.Trim();
                    row.CentroCosto = @ficha.CostCenter?.Trim() ?? string.Empty;
                    row.CuentaToolTip =
                        "Propuesta al llevar a FENRINO: cuenta de gasto de la ficha del prestador (Clientes y Proveedores).";
                }
                else if (defaults.GastoByRut.TryGetValue(ruc, out var cuenta) && cuenta.Length > 0)
                {
                    row.Cuenta = cuenta;
                    row.CentroCosto = defaults.CentroCostoByRut.TryGetValue(ruc, out var cc) ? cc : string.Empty;
                    row.CuentaToolTip =
                        "Propuesta al llevar a FENRINO: la cuenta de su último recibo en FENRINO.";
                }
                else
                {
                    row.Cuenta = defaults.CuentaGasto;
                    row.CuentaToolTip = "Propuesta al llevar a FENRINO: la cuenta general de honorarios.";
                }
                // CuentaEsPropuesta marks the value as a proposal only when some account was
                // found, so an empty general account leaves it false.
                row.CuentaEsPropuesta = row.Cuenta.Length > 0;
            }

            // Refilters so that the grid shows the new account values.
            ApplyFilter();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Honorarios: no se pudo proponer la cuenta de los que faltan en FENRINO");
        }
    }

    /// <summary>Avisa en la cinta si este punto de venta tiene presupuesto en FENRINO.</summary>
    private async Task RefreshPresupuestoFlagAsync()
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var catalog = await scope.ServiceProvider
                .GetRequiredService<Solvedex.Application.Abstractions.IFenrinoPresupuestoService>().GetCatalogAsync();
            _presupuestoCatalog = catalog.Count > 0;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Honorarios: no se pudo leer el catálogo de presupuesto");
        }
        // The budget column shows if FENRINO has a budget catalogue, or if any row already has a
        // budget. A failed catalogue read keeps the previous flag.
        HasPresupuesto = _presupuestoCatalog
            || _allRows.Any(r => r.Presupuesto.Length > 0);
    }

    /// <summary>
    /// Replaces the whole row list with the new comparison and resets everything derived from it.
    /// This method does not touch Cuenta or the stored «Datos», so callers run the proposal and
    /// ApplyStoredDatosAsync after it.
    /// </summary>
    private void SetRows(HonorarioComparisonResult result)
    {
        _allRows = result.Rows.ToList();
        // Excluidos antes de contar: la cinta y los totales salen solo de lo
        // que queda a la vista.
        foreach (var row in _allRows)
            row.Excluido = _excluded.Contains(row.ExclusionKey);
        // Marcas de la sesión anterior que ya no aplican salen solas: si ese
        // recibo ya no falta en FENRINO, no queda marcado.
        foreach (var row in _allRows)
        {
            // IsSelected is assigned before the handlers are attached, so restoring the mark does
            // not go through Row_PropertyChanged and leaves _checked as it was.
            row.IsSelected = row.CanLlevar && _checked.Contains(row.ExclusionKey);
            row.PropertyChanged += Row_PropertyChanged;
            row.EditedByUser += Row_EditedByUser;
        }
        // With no excluded rows, the excluded-only view is turned off so the grid does not open
        // empty.
        if (CountExcludedRows() == 0)
            ShowExcluded = false;
        HasSunat = result.HasSunat;
        Recount();
        // The empty-state texts depend on whether a SUNAT response exists for the period. With
        // one, both sides are empty; without one, the user is told to download.
        EmptyTitle = result.HasSunat
            ? "Sin recibos por honorarios en " + PeriodDisplay + ": ni SUNAT ni FENRINO tienen"
            : "FENRINO no tiene recibos por honorarios en " + PeriodDisplay;
        EmptyHint = result.HasSunat
            ? "SUNAT no tiene recibos recibidos ese mes y el libro de honorarios de FENRINO está vacío."
            : "Pulsa «Descargar de SUNAT» para traer los recibos recibidos del mes y compararlos con FENRINO.";
        // The status text comes from the comparison itself. A failed comparison still sets its
        // rows and shows its message as an error.
        StatusMessage = result.Message.Trim();
        StatusIsError = !result.Succeeded;
    }

    private void Recount()
    {
        var visibles = _allRows.Where(r => !r.Excluido).ToList();
        // Receipts cancelled in SUNAT are left out of the count and of the totals but still count
        // as visible rows. Amounts take the SUNAT value first, then FENRINO, then zero. For
        // example, a row with SUNAT gross 1,000 and retention 80 adds 920 to TotalNeto.
        CountRecibos = visibles.Count(r => r.Status != HonorarioMatchStatus.CanceledInSunat);
        TotalMonto = visibles
            .Where(r => r.Status != HonorarioMatchStatus.CanceledInSunat)
            .Sum(r => r.BrutoSunat ?? r.BrutoFenrino ?? 0m);
        TotalRetencion = visibles
            .Where(r => r.Status != HonorarioMatchStatus.CanceledInSunat)
            .Sum(r => r.RetencionSunat ?? r.RetencionFenrino ?? 0m);
        TotalNeto = TotalMonto - TotalRetencion;
        // The per-status counters also skip excluded rows. LlevarCount below counts over all rows
        // and has no Excluido filter of its own.
        CountCoinciden = visibles.Count(r => r.Status == HonorarioMatchStatus.Matches);
        CountDiferencias = visibles.Count(r => r.Status == HonorarioMatchStatus.DifferenceFound);
        CountSoloSunat = visibles.Count(r => r.Status == HonorarioMatchStatus.MissingInFenrino);
        CountSoloFenrino = visibles.Count(r => r.Status == HonorarioMatchStatus.MissingInSunat);
        CountExcluded = CountExcludedRows();
        HasExcluded = CountExcluded > 0;
        LlevarCount = _allRows.Count(r => r.CanLlevar);
        // ApplyFilter runs before RefreshChecked, so the header checkbox state is computed from
        // the refreshed DisplayedRows.
        ApplyFilter();
        RefreshChecked();
    }

    /// <summary>Los que están marcados y siguen en FENRINO por llevar, en su orden.</summary>
    private List<HonorarioComparisonRow> CheckedRows() =>
        _allRows.Where(r => r.CanLlevar && r.IsSelected).ToList();

    /// <summary>
    /// Keeps _checked in step with each row's checkmark by ExclusionKey, so marks survive a reload
    /// of the same period. All other property changes are ignored.
    /// </summary>
    private void Row_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(HonorarioComparisonRow.IsSelected)
            || sender is not HonorarioComparisonRow row)
            return;
        if (row.IsSelected)
            _checked.Add(row.ExclusionKey);
        else
            _checked.Remove(row.ExclusionKey);
        // Durante una marca masiva se recalcula al final, no por cada fila.
        if (!_bulkCheck)
            RefreshChecked();
    }

    /// <summary>
    /// Casilla del encabezado: nulo si las filas marcables están mezcladas. El
    /// click la deja marcar todas (o desmarcar si ya estaban todas).
    /// </summary>
    public bool? AllChecked
    {
        // Only displayed rows that can be carried count. None of them, or none checked, gives
        // false; all checked gives true; a mix gives null. For example, with three markable rows
        // shown and one checked, the header shows the mixed state.
        get
        {
            var marcables = DisplayedRows.Where(r => r.CanLlevar).ToList();
            if (marcables.Count == 0 || marcables.All(r => !r.IsSelected))
                return false;
            return marcables.All(r => r.IsSelected) ? true : null;
        }
        set
        {
            // Any value other than true, null included, unchecks every markable displayed row.
            // Rows hidden by the filter or the search keep their marks.
            var marcar = value == true;
            _bulkCheck = true;
            try
            {
                foreach (var row in DisplayedRows.Where(r => r.CanLlevar))
                    row.IsSelected = marcar;
            }
            finally
            {
                // The flag is reset in finally, so an exception from a row setter cannot leave
                // per-row refreshes turned off.
                _bulkCheck = false;
            }
            RefreshChecked();
        }
    }

    private void RefreshChecked()
    {
        // The button text carries the checked count, for example «Llevar a FENRINO (3)» with three
        // checked rows. The header checkbox is then told to read its state again.
        var n = CheckedRows().Count;
        LlevarText = n == 0 ? "Llevar a FENRINO" : $"Llevar a FENRINO ({n})";
        OnPropertyChanged(nameof(AllChecked));
    }

    /// <summary>
    /// El host recibe los recibos a llevar y abre la pantalla de CONFIRMAR antes:
    /// nada se escribe sobre FENRINO sin revisión.
    /// </summary>
    public event Func<IReadOnlyList<HonorarioComparisonRow>, Task>? LlevarRequested;

    [RelayCommand]
    private async Task LlevarAsync()
    {
        // Without a host handler nothing happens. Otherwise the checks run in order: no missing
        // receipts at all, then nothing checked, and only then are the checked rows handed to the
        // host.
        if (LlevarRequested is null)
            return;
        if (LlevarCount == 0)
        {
            // The hint depends on whether a SUNAT response exists, since without one no receipt
            // can show up as missing in FENRINO.
            StatusMessage = HasSunat
                ? "No hay recibos que falten en FENRINO este mes."
                : "Primero pulsa «Descargar de SUNAT» para ver qué recibos faltan en FENRINO.";
            StatusIsError = false;
            return;
        }
        // Solo lo marcado; si no hay ninguno, se pide marcar.
        var chosen = CheckedRows();
        if (chosen.Count == 0)
        {
            StatusMessage = $"Marca en la primera columna los recibos que quieres llevar ({LlevarCount} faltan en FENRINO). " +
                "La casilla del encabezado marca todos los que se ven.";
            StatusIsError = false;
            return;
        }
        await LlevarRequested(chosen);
    }

    /// <summary>Pantalla de confirmación para llevar los recibos dados a FENRINO.</summary>
    public HonorarioLlevarViewModel CreateLlevarViewModel(IReadOnlyList<HonorarioComparisonRow> rows) =>
        new(_scopeFactory, PerTributario, PeriodDisplay, rows.Where(r => r.CanLlevar).ToList());

    /// <summary>Tras llevar: recargar para que la comparación refleje lo escrito.</summary>
    public async Task AfterLlevarAsync(HonorarioLlevarViewModel llevar)
    {
        // Reloads only when the confirmation screen reports that it wrote something. Otherwise the
        // current rows and marks stay as they are.
        if (llevar.Wrote)
            await LoadAsync();
    }

    /// <summary>
    /// Abre SOL para el periodo elegido, trae la respuesta de SUNAT, la guarda
    /// y vuelve a comparar con FENRINO.
    /// </summary>
    [RelayCommand]
    private async Task DownloadAsync()
    {
        // Needs the host's fetch delegate, and does not start while IsBusy is set.
        if (RequestSolFetchAsync is null || IsBusy)
            return;

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<ISunatSireService>();
            var (ruc, user, password) = await service.GetSolLoginPrefillAsync();
            // The stored SOL login must have an 11-character RUC and a non-empty user before any
            // window opens. The password is passed on as stored.
            if (ruc.Length != 11 || user.Length == 0)
            {
                StatusMessage = "Faltan el RUC o el usuario SOL: configúralos en Utilitarios → Integraciones, tarjeta SUNAT.";
                StatusIsError = true;
                return;
            }

            // The host opens SOL and runs the query body built for the period and today's date. A
            // null result means the user cancelled.
            var fetched = await RequestSolFetchAsync(ruc, user, password,
                SunatRheRequests.BodyForPeriod(PerTributario, DateTime.Today));
            if (fetched is null)
            {
                StatusMessage = "Descarga cancelada: no se consultó nada en SUNAT.";
                StatusIsError = true;
                return;
            }

            // IsBusy is set only after the SOL window returns. The two values of the response are
            // then stored for the period as they came back.
            IsBusy = true;
            var honorariosService = scope.ServiceProvider.GetRequiredService<ISunatHonorariosService>();
            var saved = await honorariosService.SaveSunatResponseAsync(
                PerTributario, fetched.Value.Item1, fetched.Value.Item2);
            // These are the same steps as LoadAsync, run inside this method's scope. The budget
            // catalogue is not read again here; ApplyFilter recomputes HasPresupuesto from the
            // cached flag and the new rows.
            await LoadExcludedAsync();
            var comparison = await honorariosService.CompareAsync(PerTributario);
            SetRows(comparison);
            await FillProposedAccountsAsync();
            await ApplyStoredDatosAsync();
            // The status joins the save message and the comparison message, but the error flag
            // follows only the save result.
            StatusMessage = (saved.Message + " " + comparison.Message).Trim();
            StatusIsError = !saved.Succeeded;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Honorarios: error al descargar de SUNAT");
            StatusMessage = "No se pudo bajar de SUNAT: " + ex.Message;
            StatusIsError = true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// (RUC, usuario, clave, carpeta destino) → cantidad de respuestas
    /// capturadas. El host abre SOL y guarda las respuestas de SUNAT en la
    /// carpeta dada.
    /// </summary>
    public Func<string, string, string, string, Task<int>>? RequestSolCaptureAsync { get; set; }

    /// <summary>
    /// (RUC, usuario, clave, cuerpo de la consulta) → respuesta de SUNAT, o
    /// nulo si se canceló.
    /// </summary>
    public Func<string, string, string, string, Task<(int, string)?>>? RequestSolFetchAsync { get; set; }

    [RelayCommand]
    private async Task RegisterSolAsync()
    {
        // Opens SOL through the host to capture raw SUNAT responses into a new capture folder
        // under honorarios. It neither saves a comparison nor reloads rows.
        if (RequestSolCaptureAsync is null)
            return;

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<ISunatSireService>();
            var honorariosService = scope.ServiceProvider.GetRequiredService<ISunatHonorariosService>();
            var (ruc, user, password) = await service.GetSolLoginPrefillAsync();
            if (ruc.Length != 11 || user.Length == 0)
            {
                StatusMessage = "Faltan el RUC o el usuario SOL: configúralos en Utilitarios → Integraciones, tarjeta SUNAT.";
                StatusIsError = true;
                return;
            }

            var folder = await honorariosService.CreateCaptureFolderAsync("honorarios");
            var captured = await RequestSolCaptureAsync(ruc, user, password, folder);
            // Zero captured responses is reported as an error, for example when the window closes
            // before any query is made.
            StatusMessage = captured > 0
                ? $"Se guardaron {captured} respuestas de SUNAT en la carpeta de registro. " +
                  "Con esto se arma la descarga automática."
                : "No se guardó ninguna respuesta de SUNAT (¿se cerró la ventana antes de consultar?).";
            StatusIsError = captured == 0;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Honorarios: error en el registro de SOL");
            StatusMessage = "No se pudo abrir SOL: " + ex.Message;
            StatusIsError = true;
        }
    }

    [RelayCommand]
    private async Task OpenFolderAsync()
    {
        try
        {
            // Shell execution opens the honorarios area folder with the system's default handler.
            Process.Start(new ProcessStartInfo(await UseServiceAsync(s => s.GetAreaFolderAsync("honorarios"))) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            StatusMessage = "No se pudo abrir la carpeta: " + ex.Message;
            StatusIsError = true;
        }
    }

    public string SuggestedExportFileName => $"Honorarios_{PerTributario}.xlsx";

    public async Task ExportAsync(string filePath)
    {
        try
        {
            // The export takes DisplayedRows, so the file holds only what the current filter,
            // search and excluded view show. The lambda returns true only because UseServiceAsync
            // needs a result.
            await UseServiceAsync(async s =>
            {
                await s.ExportAsync(PerTributario, DisplayedRows.ToList(), filePath);
                return true;
            });
            StatusMessage = "Excel guardado: " + Path.GetFileName(filePath);
            StatusIsError = false;
            // After saving, the file is opened with its default application through the shell.
            Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Honorarios: error al exportar");
            StatusMessage = "No se pudo exportar: " + ex.Message;
            StatusIsError = true;
        }
    }

    partial void OnSelectedFilterChanged(HonorarioStatusFilter value) => ApplyFilter();
    /// <summary>
    /// A year or month change starts a load without awaiting it. LoadAsync catches its own failures
    /// and queues one more load if another is already running.
    /// </summary>
    partial void OnSelectedYearChanged(int value) => _ = LoadAsync();
    partial void OnSelectedMonthChanged(SireMonthOption value) => _ = LoadAsync();
    partial void OnSearchTextChanged(string value) => ApplyFilter();
    partial void OnShowExcludedChanged(bool value) => ApplyFilter();

    private void ApplyFilter()
    {
        // ShowExcluded switches between two separate views: only excluded rows, or only the rest.
        // The status filter and the search text then narrow whichever view is active.
        var text = SearchText.Trim();
        IEnumerable<HonorarioComparisonRow> visible = _allRows
            .Where(r => ShowExcluded ? r.Excluido : !r.Excluido);
        if (SelectedFilter?.Status is { } status)
            visible = visible.Where(r => r.Status == status);
        // Search is a case-insensitive substring match on receipt number, RUC, name or voucher, so
        // «2060» matches any RUC that contains those digits.
        if (text.Length > 0)
            visible = visible.Where(r =>
                r.Recibo.Contains(text, StringComparison.OrdinalIgnoreCase)
                || r.Ruc.Contains(text, StringComparison.OrdinalIgnoreCase)
                || r.Nombre.Contains(text, StringComparison.OrdinalIgnoreCase)
                || r.Voucher.Contains(text, StringComparison.OrdinalIgnoreCase));
        DisplayedRows.Clear();
        foreach (var row in visible)
            DisplayedRows.Add(row);
        // The header checkbox is re-evaluated because its state depends on DisplayedRows.
        OnPropertyChanged(nameof(AllChecked));
        // HasRows reflects the whole period rather than the filtered view, so a search with no
        // hits still counts as having rows.
        HasRows = _allRows.Count > 0;
        HasPresupuesto = _presupuestoCatalog || _allRows.Any(r => r.Presupuesto.Length > 0);
    }

    /// <summary>
    /// Each call gets a new scope, disposed once the action's task completes, so no service
    /// instance is shared between operations.
    /// </summary>
    private async Task<T> UseServiceAsync<T>(Func<ISunatHonorariosService, Task<T>> action)
    {
        using var scope = _scopeFactory.CreateScope();
        return await action(scope.ServiceProvider.GetRequiredService<ISunatHonorariosService>());
    }

    /// <summary>
    /// Los que la grilla llevaría: los marcados, o —si no hay ninguno marcado—
    /// los dados. Solo los que faltan en FENRINO.
    /// </summary>
    public IReadOnlyList<HonorarioComparisonRow> DatosTargets(IReadOnlyList<HonorarioComparisonRow>? chosen = null)
    {
        // Checked rows take precedence over the given ones: with two rows checked and five passed
        // in, the two are returned. A null argument with nothing checked gives an empty list, and
        // rows that can no longer be carried are dropped in both cases.
        var marcados = CheckedRows();
        return (marcados.Count > 0 ? marcados : chosen ?? Array.Empty<HonorarioComparisonRow>())
            .Where(r => r.CanLlevar).ToList();
    }

    private async Task LoadGridOptionsAsync()
    {
        // After one successful load the lists stay as they are, even when the period changes.
        if (_gridOptionsLoaded)
            return;
        try
        {
            // LoadDatosOptionsAsync does not catch a chart-of-accounts failure, so it lands in the
            // catch here and leaves the flag false.
            var options = await LoadDatosOptionsAsync();
            GridAccountOptions = options.Cuentas;
            GridCostCenterOptions = options.CentrosCosto;
            GridPresupuestoOptions = options.Presupuestos;
            _gridOptionsLoaded = true;
            OnPropertyChanged(nameof(GridAccountOptions));
            OnPropertyChanged(nameof(GridCostCenterOptions));
            OnPropertyChanged(nameof(GridPresupuestoOptions));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Honorarios: no se pudieron leer las listas de cuentas, C. costo y presupuesto");
        }
    }

    /// <summary>
    /// Lo que elige el usuario dentro de la grilla queda guardado como «Datos»
    /// y se usa al llevar a FENRINO. `field` indica cuál columna tocó, para
    /// guardar solo ESA: llenar el C. costo o el presupuesto no borra la
    /// cuenta que ya estaba.
    /// </summary>
    private async void Row_EditedByUser(HonorarioComparisonRow row, string field)
    {
        // Edits on rows that cannot be carried are not stored.
        if (!row.CanLlevar)
            return;

        // Only the edited field is filled and the others are null. The field name is compared with
        // «Cuenta» and «CentroCosto», and any other name is treated as the budget.
        var current = field switch
        {
            "Cuenta" => new HonorarioDatos(row.Cuenta, null, null, null),
            "CentroCosto" => new HonorarioDatos(null, row.CentroCosto, null, null),
            _ => new HonorarioDatos(null, null, row.Presupuesto, null),
        };
        try
        {
            await HonorarioDatosStore.SaveAsync(_scopeFactory, new Dictionary<string, HonorarioDatos>
            {
                [row.ExclusionKey] = current
            });
            // Choosing an account replaces the proposal's tooltip, and clearing it leaves the
            // tooltip empty.
            if (field == nameof(HonorarioComparisonRow.Cuenta))
                row.CuentaToolTip = row.Cuenta.Length > 0
                    ? "Elegida en la grilla."
                    : string.Empty;
            // The status names the value just stored, or says that it was cleared.
            var detalle = field switch
            {
                "Cuenta" => row.Cuenta.Length > 0 ? "cuenta " + row.Cuenta : "cuenta propuesta (la elegida se quitó)",
                "CentroCosto" => row.CentroCosto.Length > 0 ? "C. costo " + row.CentroCosto : "sin C. costo",
                _ => row.Presupuesto.Length > 0 ? "presupuesto " + row.Presupuesto : "sin presupuesto",
            };
            StatusMessage = $"Recibo {row.Recibo}: {detalle}. Se usa al llevarlo a FENRINO.";
            StatusIsError = false;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Honorarios: no se pudo guardar lo elegido en la grilla");
            StatusMessage = "No se pudo guardar: " + ex.Message;
            StatusIsError = true;
        }
    }

    /// <summary>
    /// La cuenta, el C. costo, el presupuesto y el pago con caja guardados por
    /// el usuario SOBREESCRIBEN la propuesta en las filas que se van a llevar.
    /// </summary>
    private async Task ApplyStoredDatosAsync()
    {
        LoadGridOptionsAsync();
        // Stored «Datos» are read again on every call, so choices saved from the «Datos» window or
        // in an earlier run are picked up.
        _datos = await HonorarioDatosStore.LoadAsync(_scopeFactory);
        foreach (var row in _allRows.Where(r => r.CanLlevar))
        {
            // A row without stored data keeps its proposal, but any cash payment it had before is
            // dropped.
            if (!_datos.TryGetValue(row.ExclusionKey, out var datos))
            {
                // Sin datos guardados no queda pago con caja de antes.
                row.PagoCaja = null;
                continue;
            }
            // A blank stored account keeps the proposed one. A stored account replaces it and
            // clears CuentaEsPropuesta.
            if (!string.IsNullOrWhiteSpace(datos.Cuenta))
            {
                row.Cuenta = datos.Cuenta.Trim();
                row.CuentaToolTip = "Elegida por ti («Datos» o la grilla).";
                row.CuentaEsPropuesta = false;
            }
            // For cost centre and budget, null means «not set» and leaves the row's value alone,
            // while an empty string clears it.
            if (datos.CentroCosto is not null)
                row.CentroCosto = datos.CentroCosto;
            if (datos.Presupuesto is not null)
                row.Presupuesto = datos.Presupuesto;
            // A stored payment counts only when its Grupo is non-empty, so the blank payment that
            // ApplyDatosAsync writes to remove a cash payment becomes null here.
            row.PagoCaja = datos.PagoCaja is { Grupo.Length: >0 } ? datos.PagoCaja : null;
        }
        ApplyFilter();
    }

    /// <summary>
    /// Catálogos de la ventana «Datos»: el plan de cuentas, los C. costo de
    /// FENRINO, el presupuesto y el pago con caja (orígenes y cuentas 10*).
    /// Los de FENRINO fallan aparte y quedan vacíos.
    /// </summary>
    public async Task<HonorarioDatosOptions> LoadDatosOptionsAsync()
    {
        // Only active accounts that allow postings are offered, sorted by code ordinally. This
        // read is not inside a try, so its failure reaches the caller; the FENRINO and budget
        // reads below fail on their own and leave their lists empty.
        using var scope = _scopeFactory.CreateScope();
        List<CatalogOption> cuentas;
        var accounts = await scope.ServiceProvider
            .GetRequiredService<Solvedex.Application.Abstractions.IChartOfAccountService>().ListAsync();
        cuentas = accounts.Where(a => a.IsActive && a.PermiteMovimientos)
            .OrderBy(a => a.Code, StringComparer.Ordinal)
            .Select(a => new CatalogOption(a.Code, a.Name)).ToList();

        IReadOnlyList<CatalogOption> cc = Array.Empty<CatalogOption>();
        IReadOnlyList<CatalogOption> origenes = Array.Empty<CatalogOption>();
        IReadOnlyList<CatalogOption> cajas = Array.Empty<CatalogOption>();
        try
        {
            // Cost centres, origins and accounts come from the FENRINO defaults for the Compras
            // book of the selected period.
            var defaults = await scope.ServiceProvider.GetRequiredService<ISunatSireService>()
                .GetFenrinoDefaultsAsync(SireBook.Compras, PerTributario);
            cc = defaults.CentrosCosto.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => new CatalogOption(kv.Key, kv.Value)).ToList();

            origenes = defaults.Origenes.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => new CatalogOption(kv.Key, kv.Value)).ToList();
            // The cash accounts are FENRINO accounts whose trimmed code starts with "10".
            cajas = defaults.Accounts
                .Where(kv => kv.Key.Trim().StartsWith("10", StringComparison.Ordinal))
                .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => new CatalogOption(kv.Key.Trim(), kv.Value)).ToList();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Honorarios: no se pudieron leer de FENRINO los C. costo, orígenes y cajas");
        }

        IReadOnlyList<CatalogOption> pre = Array.Empty<CatalogOption>();
        try
        {
            var catalog = await scope.ServiceProvider
                .GetRequiredService<Solvedex.Application.Abstractions.IFenrinoPresupuestoService>().GetCatalogAsync();
            // Budget entries with a null name get an empty label.
            pre = catalog.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => new CatalogOption(kv.Key, kv.Value ?? string.Empty)).ToList();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Honorarios: no se pudo leer el presupuesto de FENRINO");
        }

        return new HonorarioDatosOptions(cuentas, cc, pre, origenes, cajas);
    }

    /// <summary>
    /// Neto a pagar de los recibos dados (lo que el prestador recibe, no el
    /// bruto): es lo que la caja repartida sobre la cuenta 10* tiene que
    /// cuadrar.
    /// </summary>
    public static decimal TotalNetoPago(IReadOnlyList<HonorarioComparisonRow> rows) =>
        Math.Round(rows.Sum(r => r.NetoSunat ?? 0m), 2);

    /// <summary>
    /// Aplica «Datos» a los elegidos y los guarda para que sobreviva a la
    /// refrescada y a las corridas siguientes. Devuelve el resumen que ve el
    /// usuario. El pago con caja valida que el desglose cuadre con el total
    /// ANTES de guardar: si no, el asiento se descuadraría.
    /// </summary>
    public async Task<string> ApplyDatosAsync(
        IReadOnlyList<HonorarioComparisonRow> rows, HonorarioDatosRequest request)
    {
        // Only rows still missing in FENRINO are touched. With none, a message is returned and
        // nothing is stored.
        var targets = rows.Where(r => r.CanLlevar).ToList();
        if (targets.Count == 0)
            return "No hay recibos que falten en FENRINO entre los elegidos.";

        SirePagoCaja? pago = null;
        if (request.PagoCaja is { } desglose)
        {
            // A cash payment is rejected when any target is in dollars, and its breakdown must
            // match the rounded net within half a cent. For example, nets of 920.00 and 460.50 sum
            // to 1380.50, so a breakdown of 1380.50 passes and 1380.51 throws. These exceptions
            // are not caught here and reach the caller before anything is stored.
            if (targets.Any(r => SireComparer.NormalizeCurrency(r.MonedaSunat) == "USD"))
                throw new InvalidOperationException(
                    "Hay recibos en dólares: el pago con caja de honorarios es solo en soles.");
            var total = TotalNetoPago(targets);
            if (Math.Abs(desglose.Total - total) > 0.005m)
                throw new InvalidOperationException(
                    $"El desglose suma {desglose.Total:N2} y el neto de los {targets.Count} recibo(s) es {total:N2}: deben ser iguales.");
            // Grupo nuevo por guardado.
            pago = desglose with { Grupo = Guid.NewGuid().ToString("N"), Moneda = "PEN" };
        }
        // Quitar la caja: se guarda un pago en blanco.
        var quitar = new SirePagoCaja(string.Empty, string.Empty, string.Empty, Array.Empty<SirePagoCajaLinea>());

        // Every target gets the same data. Cost centre follows the account: with no account in the
        // request it stays null and is left alone; with an account it becomes the given value, or
        // an empty string that clears it. The payment is the new one, else the blank one when
        // removal was asked for, else null to keep what is stored.
        var datos = targets.ToDictionary(
            r => r.ExclusionKey,
            _ => new HonorarioDatos(
                request.Cuenta,
                request.Cuenta is null ? null : request.CentroCosto ?? string.Empty,
                request.Presupuesto,
                pago ?? (request.QuitarPagoCaja ? quitar : null)),
            StringComparer.OrdinalIgnoreCase);
        // All targets are saved in one call, before any provider profile is updated.
        await HonorarioDatosStore.SaveAsync(_scopeFactory, datos);

        var partes = new List<string>();
        if (request.Cuenta is { Length: > 0 } cuenta)
        {
            partes.Add("cuenta " + cuenta + (request.CentroCosto is { Length: > 0 } cc ? " (C. costo " + cc + ")" : string.Empty));
            // Profiles are updated only when an account was given and the request asks for it. The
            // message reports how many providers were saved.
            if (request.GuardarEnFicha)
            {
                var guardadas = await SaveFichasAsync(targets, cuenta, request.CentroCosto);
                if (guardadas > 0)
                    partes.Add($"guardada en la ficha de {guardadas} prestador(es)");
            }
        }
        if (request.Presupuesto is { } presupuesto)
            partes.Add(presupuesto.Length > 0 ? "presupuesto " + presupuesto : "sin presupuesto");
        // The summary lists each cash line as its account followed by the amount with two
        // decimals.
        if (pago is not null)
            partes.Add($"pago con caja por {pago.Total:N2} en el origen {pago.Origen} ({string.Join(", ", pago.Lineas.Select(l => $"{l.Cuenta} {l.Importe:N2}"))})");
        else if (request.QuitarPagoCaja)
            partes.Add("sin pago con caja");

        // The rows are refreshed from the store rather than set directly, so the grid shows
        // exactly what was saved.
        await ApplyStoredDatosAsync();
        var message = $"{targets.Count} recibo(s): {string.Join(", ", partes)}. Se usa al llevarlos a FENRINO.";
        StatusMessage = message;
        StatusIsError = false;
        return message;
    }

    /// <summary>
    /// Guarda la cuenta de gasto en la ficha de cada prestador: la siguiente
    /// vez es la primera propuesta. Cada prestador falla por separado.
    /// </summary>
    private async Task<int> SaveFichasAsync(IReadOnlyList<HonorarioComparisonRow> rows, string cuenta, string? centroCosto)
    {
        // Returns the number of providers whose profile was saved. If the profile list cannot be
        // read, nothing is saved and the result is 0.
        var saved = 0;
        using var scope = _scopeFactory.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<Solvedex.Application.Abstractions.IPartyProfileService>();
        Dictionary<string, List<Solvedex.Application.Parties.PartyAccountingAccountDto>> fichas;
        try
        {
            var accounts = await service.ListAccountsAsync();
            fichas = accounts.GroupBy(a => a.PartyCode.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Honorarios: no se pudieron leer las fichas de los prestadores");
            return 0;
        }

        // Rows are grouped by trimmed RUC, so each provider is saved once however many receipts it
        // has. The name is taken from its first row.
        foreach (var group in rows.GroupBy(r => r.Ruc.Trim(), StringComparer.OrdinalIgnoreCase))
        {
            var @ficha = fichas.TryGetValue(group.Key, out var list)
                ? Solvedex.Application.Parties.PartyProfileTexts.Pick(list, Solvedex.Domain.Entities.PartyAccountUsage.Expense, "PEN")
                : null;
            try
            {
                // When an Expense/PEN profile entry exists its Id is passed, otherwise Guid.Empty.
                // Currency is sent as null, and an empty cost centre is also sent as null.
                await service.SaveAccountAsync(new Solvedex.Application.Parties.SavePartyAccountingAccountRequest
                {
                    Id = @ficha?.Id ?? Guid.Empty,
                    PartyCode = group.Key,
                    PartyName = group.First().Nombre,
                    AccountCode = cuenta,
                    Usage = Solvedex.Domain.Entities.PartyAccountUsage.Expense,
                    Currency = null,
                    CostCenter = centroCosto is { Length: > 0 } ? centroCosto : null,
                    Notes = "Recibos por honorarios",
                });
                // A failure for one provider is logged, and the loop moves on to the next.
                saved++;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Honorarios: no se pudo guardar la cuenta en la ficha de {Ruc}", group.Key);
            }
        }
        return saved;
    }
}
