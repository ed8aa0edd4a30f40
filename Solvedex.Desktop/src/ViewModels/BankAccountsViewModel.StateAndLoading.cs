/*
 * Holds the bindable state of the bank screens (banks, bank accounts, transactions, voucher lines
 * and account configuration rows) and loads it through the banking service. Each source collection
 * has a Displayed counterpart that refresh methods rebuild from the source and the current filter
 * fields. Every service call runs in its own DI scope, created and disposed per call by
 * UseServiceAsync. Change notices from the notifier are moved to the UI thread and coalesced into
 * one delayed reload of transactions, plus voucher lines when LoadsVoucherAnalysis is set. Load
 * commands set IsBusy, clear ErrorMessage, and on failure log the exception and show a fixed
 * message instead of throwing.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Banking;
using Solvedex.Desktop.Services;
using Solvedex.Domain.Entities;
using Solvedex.Domain.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

public partial class BankAccountsViewModel : ObservableObject
{
    /// <summary>
    /// Full bank list from the last LoadAsync; ConfigBankFilterOptions and every configuration row
    /// edit model are built from this collection, while DisplayedBanks holds only the filtered
    /// subset.
    /// </summary>
    public ObservableCollection<BankDto> Banks { get; } = [];

    public ObservableCollection<BankDto> DisplayedBanks { get; } = [];

    [ObservablePropertyAttribute]
    private string bankSearchText = string.Empty;

    [ObservablePropertyAttribute]
    private string errorMessage = string.Empty;

    [ObservablePropertyAttribute]
    private string statusMessage = string.Empty;

    [ObservablePropertyAttribute]
    private string bankFormName = string.Empty;

    [ObservablePropertyAttribute]
    private string bankFormShortCode = string.Empty;

    [ObservablePropertyAttribute]
    private string bankFormRuc = string.Empty;

    [ObservablePropertyAttribute]
    private string bankFormLegalName = string.Empty;

    public ObservableCollection<BankAccountDto> BankAccounts { get; } = [];

    [ObservablePropertyAttribute]
    private string accountFormNumber = string.Empty;

    [ObservablePropertyAttribute]
    private string accountFormCci = string.Empty;

    [ObservablePropertyAttribute]
    private string accountFormAlias = string.Empty;

    /// <summary>
    /// Starts as "PEN", the first entry of CurrencyOptions.
    /// </summary>
    [ObservablePropertyAttribute]
    private string accountFormCurrency = "PEN";

    [ObservablePropertyAttribute]
    private string accountFormChartAccountCode = string.Empty;

    /// <summary>
    /// Every BankAccountType value, in enum declaration order.
    /// </summary>
    public IReadOnlyList<BankAccountType> AccountTypeOptions { get; } = Enum.GetValues<BankAccountType>();

    public ObservableCollection<BankTransactionDto> Transactions { get; } = [];

    public ObservableCollection<BankTransactionDto> DisplayedTransactions { get; } = [];

    [ObservablePropertyAttribute]
    private string transactionSearchText = string.Empty;

    /// <summary>
    /// The toolkit generator strips the leading underscore, so the generated property is
    /// TransactionDateRangeWarning like the other fields here.
    /// </summary>
    [ObservablePropertyAttribute]
    private string _transactionDateRangeWarning = string.Empty;

    [ObservablePropertyAttribute]
    private string transactionDayFilter = string.Empty;

    [ObservablePropertyAttribute]
    private string transactionStatusFilter = "Todos";

    public string[] TransactionStatusOptions { get; } =
    [
        "Todos",
        "No vinculado",
        "Pendiente",
        "Parcial",
        "Vinculado",
        "Conciliado",
        "No identificado",
        "En cola",
        "Procesado",
        "Error"
    ];

    [ObservablePropertyAttribute]
    private string transactionDebitFilterText = string.Empty;

    [ObservablePropertyAttribute]
    private string transactionCreditFilterText = string.Empty;

    [ObservablePropertyAttribute]
    private string transactionItfFilterText = string.Empty;

    [ObservablePropertyAttribute]
    private string transactionReferenceFilterText = string.Empty;

    [ObservablePropertyAttribute]
    private string transactionBalanceFilterText = string.Empty;

    /// <summary>
    /// Indica si este VM carga también los vouchers de FENRINO al recargar los movimientos.
    /// </summary>
    public bool LoadsVoucherAnalysis { get; set; } = true;

    public ObservableCollection<BankVoucherLineDto> VoucherLines { get; } = [];

    public ObservableCollection<BankVoucherLineDto> DisplayedVoucherLines { get; } = [];

    [ObservablePropertyAttribute]
    private string voucherDocFilterText = string.Empty;

    [ObservablePropertyAttribute]
    private string voucherNumeroFilterText = string.Empty;

    [ObservablePropertyAttribute]
    private string voucherGlosaFilterText = string.Empty;

    [ObservablePropertyAttribute]
    private string voucherRucFilterText = string.Empty;

    [ObservablePropertyAttribute]
    private string voucherRazonSocialFilterText = string.Empty;

    [ObservablePropertyAttribute]
    private string voucherDebeFilterText = string.Empty;

    [ObservablePropertyAttribute]
    private string voucherHaberFilterText = string.Empty;

    public IReadOnlyList<VoucherFilterOption> VoucherRegistroFilterOptions { get; } =
    [
        new VoucherFilterOption("Todos", null),
        new VoucherFilterOption("Solvedex", "Solvedex"),
        new VoucherFilterOption("FENRINO", "FENRINO")
    ];

    public IReadOnlyList<VoucherFilterOption> VoucherMesFilterOptions { get; private set; } =
    [
        new VoucherFilterOption("Todos", null)
    ];

    public IReadOnlyList<VoucherFilterOption> VoucherOrigenFilterOptions { get; private set; } =
    [
        new VoucherFilterOption("Todos", null)
    ];

    [ObservablePropertyAttribute]
    private string voucherDayFilterText = string.Empty;

    [ObservablePropertyAttribute]
    private string voucherYearFilterText = string.Empty;

    public IReadOnlyList<string> VoucherMonthFilterOptions { get; } =
    [
        "Todos",
        "Enero",
        "Febrero",
        "Marzo",
        "Abril",
        "Mayo",
        "Junio",
        "Julio",
        "Agosto",
        "Setiembre",
        "Octubre",
        "Noviembre",
        "Diciembre"
    ];

    [ObservablePropertyAttribute]
    private string voucherFechaFilterText = string.Empty;

    [ObservablePropertyAttribute]
    private string voucherVouFilterText = string.Empty;

    public ObservableCollection<BankAccountConfigRowEditModel> ConfigRows { get; } = [];

    public ObservableCollection<BankAccountConfigRowEditModel> DisplayedConfigRows { get; } = [];

    public ObservableCollection<FenrinoOrigenDto> FenrinoOrigenes { get; } = [];

    public ObservableCollection<string> OrigenSuggestions { get; } = [];

    public string[] CurrencyOptions { get; } = ["PEN", "USD"];

    [ObservablePropertyAttribute]
    private string configSearchText = string.Empty;

    [ObservablePropertyAttribute]
    private string configOrigenFilterText = string.Empty;

    public IReadOnlyList<ConfigTypeOption> ConfigTypeFilterOptions { get; } =
        new List<ConfigTypeOption> { new ConfigTypeOption("Todos", null) }
            .Concat(Enum.GetValues<BankAccountType>()
                .Select(v => new ConfigTypeOption(v.ToString(), v)))
            .ToList();

    public IReadOnlyList<ConfigBankOption> ConfigBankFilterOptions =>
        new List<ConfigBankOption> { new ConfigBankOption("Todos", null) }
            .Concat(Banks.Select(b => new ConfigBankOption(b.Name, b)))
            .ToList();

    public IReadOnlyList<ConfigCurrencyOption> ConfigCurrencyFilterOptions { get; } =
    [
        new ConfigCurrencyOption("Todas", null),
        new ConfigCurrencyOption("PEN", "PEN"),
        new ConfigCurrencyOption("USD", "USD")
    ];

    [ObservablePropertyAttribute]
    private string bulkProgressTitle = string.Empty;
    public BankAccountsViewModel(
        IServiceScopeFactory scopeFactory,
        ICompanyContext companyContext,
        IBankTransactionsChangeNotifier changeNotifier)
    {
        _scopeFactory = scopeFactory;
        _companyContext = companyContext;
        _changeNotifier = changeNotifier;
        _changeNotifier.Changed += OnExternalChange;

        selectedConfigTypeOption = ConfigTypeFilterOptions[0];
        selectedConfigBankOption = ConfigBankFilterOptions[0];
        selectedConfigCurrencyOption = ConfigCurrencyFilterOptions[0];
        selectedVoucherMesOption = VoucherMesFilterOptions[0];
        selectedVoucherOrigenOption = VoucherOrigenFilterOptions[0];
        selectedVoucherRegistroOption = VoucherRegistroFilterOptions[0];
    }

    private void OnExternalChange(Guid? changedBankTransactionId)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // When called off the UI thread, the handler posts itself to the dispatcher and returns,
        // so the flags and collections below are touched only on the UI thread; with no current
        // Application it just runs on the calling thread.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            _ = dispatcher.InvokeAsync(() => OnExternalChange(changedBankTransactionId));
            return;
        }

        if (_suppressExternalReload)
            return;

        // Without a selected account there are no transactions to reload, so the notice is
        // dropped.
        if (SelectedAccountForTransactions is null)
            return;

        // Coalesce: cambios contiguos disparan una sola recarga.
        if (_externalReloadQueued)
            return;
        // The flag stays set until the pending reload finishes its delay, so every notice arriving
        // during ExternalReloadDelay is absorbed; for example, three saves inside the delay cause
        // one reload.
        _externalReloadQueued = true;
        // The reload task is not awaited; the handler returns at once.
        _ = ReloadAfterExternalChangeAsync();
    }

    private async Task ReloadAfterExternalChangeAsync()
    {
        try
        {
            // The flag is cleared in finally, so an interrupted delay cannot leave reloads
            // blocked; clearing it before loading lets a notice that arrives during the load queue
            // one more reload.
            await Task.Delay(ExternalReloadDelay);
        }
        finally
        {
            _externalReloadQueued = false;
        }

        // The account may have been deselected while waiting.
        if (SelectedAccountForTransactions is null)
            return;
        var stopwatch = Stopwatch.StartNew();
        var transactionsTask = LoadTransactionsAsync();
        // Both loads start before the await and run side by side; voucher lines are skipped when
        // LoadsVoucherAnalysis is false.
        var vouchersTask = LoadsVoucherAnalysis ? LoadVoucherLinesAsync() : Task.CompletedTask;
        await Task.WhenAll(transactionsTask, vouchersTask);
        Log.Information("Movimientos: recarga por aviso de cambios en {Ms} ms{Vouchers}",
            stopwatch.ElapsedMilliseconds, LoadsVoucherAnalysis ? " (con vouchers de FENRINO)" : string.Empty);
    }

    public void UnsubscribeFromChanges()
    {
        _changeNotifier.Changed -= OnExternalChange;
    }

    /// <summary>
    /// A screen shown again after it unloaded follows changes again; a second call does not
    /// subscribe twice.
    /// </summary>
    public void SubscribeToChanges()
    {
        _changeNotifier.Changed -= OnExternalChange;
        _changeNotifier.Changed += OnExternalChange;
    }

    /// <summary>
    /// Each permission property asks the company context on every read; nothing in this part raises
    /// a change notification for them.
    /// </summary>
    public bool CanImport => _companyContext.HasPermission("Bancos.Importar");

    public bool CanEliminar => _companyContext.HasPermission("Bancos.Eliminar");

    public bool CanVincular => _companyContext.HasPermission("Bancos.Vincular");

    public bool CanProcesar => _companyContext.HasPermission("Bancos.Procesar");

    public bool CanEditar => _companyContext.HasPermission("Bancos.Editar");

    /// <summary>
    /// True only with the link permission, a selected transaction, and a status that is neither
    /// Processed nor Linked.
    /// </summary>
    public bool CanVincularSelected =>
        CanVincular &&
        SelectedTransaction is not null &&
        SelectedTransaction.Status is not (BankTransactionStatus.Processed or BankTransactionStatus.Linked);

    /// <summary>
    /// A new scope per call means each call gets its own scoped service instance, disposed once the
    /// awaited action completes; the scope must outlive the await, which is why the action is
    /// awaited inside the using.
    /// </summary>
    private async Task<T> UseServiceAsync<T>(Func<IBankingService, Task<T>> action)
    {
        using var scope = _scopeFactory.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IBankingService>();
        return await action(service);
    }

    private async Task UseServiceAsync(Func<IBankingService, Task> action)
    {
        using var scope = _scopeFactory.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IBankingService>();
        await action(service);
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // Banks and accounts load one after the other, each in its own scope; if the bank call
            // fails the accounts stay as they were, and if only the accounts call fails the banks
            // are already replaced.
            var banks = await UseServiceAsync(s => s.ListBanksAsync());
            Banks.Clear();
            foreach (var bank in banks)
                Banks.Add(bank);
            // These computed lists derive from Banks, so bound controls must be told to read them
            // again.
            OnPropertyChanged(nameof(ActiveBanksForSelection));
            OnPropertyChanged(nameof(ConfigBankFilterOptions));
            RefreshDisplayedBanks();

            var accounts = await UseServiceAsync(s => s.ListBankAccountsAsync());
            BankAccounts.Clear();
            foreach (var account in accounts)
                BankAccounts.Add(account);
            OnPropertyChanged(nameof(ActiveBankAccountsForSelection));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al cargar bancos/cuentas bancarias");
            ErrorMessage = "No se pudo cargar la lista de bancos/cuentas.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ReplaceOrigenSuggestions(IEnumerable<FenrinoOrigenDto> origenes)
    {
        FenrinoOrigenes.Clear();
        OrigenSuggestions.Clear();
        foreach (var origen in origenes)
        {
            FenrinoOrigenes.Add(origen);
            // Each suggestion is "Code - Description", for example "21 - Compras"; when the
            // description is blank it is just the code. FenrinoOrigenes and OrigenSuggestions
            // always keep the same order and count.
            OrigenSuggestions.Add(string.IsNullOrWhiteSpace(origen.Description)
                ? origen.Code
                : $"{origen.Code} - {origen.Description}");
        }
    }

    [RelayCommand]
    private async Task LoadConfigRowsAsync()
    {
        IsBusy = true;
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        var clock = Stopwatch.StartNew();
        // Milliseconds since the clock started when each query finished; the lambdas write them
        // from pool threads and they are read only after WhenAll.
        long tOrigenes = 0, tFilas = 0;
        try
        {
            // Las dos consultas son independientes: van en paralelo,
            // cada una con su propio scope de servicio (y por lo tanto su propia DbContext,
            // que no son thread-safe).
            var origenesTask = Task.Run(async () =>
            {
                var result = await UseServiceAsync(s => s.ListFenrinoOrigenesAsync());
                tOrigenes = clock.ElapsedMilliseconds;
                return result;
            });
            var rowsTask = Task.Run(async () =>
            {
                var result = await UseServiceAsync(s => s.ListBankAccountConfigRowsAsync());
                tFilas = clock.ElapsedMilliseconds;
                return result;
            });
            // If either query faults, the exception surfaces here and ApplyConfigRows is skipped,
            // so the previous rows and origins stay on screen.
            await Task.WhenAll(origenesTask, rowsTask);

            var readMs = clock.ElapsedMilliseconds;
            // Both tasks have completed, so Result does not block; the await resumes on the
            // calling context, and the collections are filled there.
            ApplyConfigRows(origenesTask.Result, rowsTask.Result);
            // The last figure is total time minus readMs, i.e. the time spent building the UI
            // lists.
            Log.Information(
                "Configuración de Cuentas (Actualizar): {Rows} filas en {Ms} ms (en paralelo: orígenes {Origenes} ms, cuentas del plan {Filas} ms; armar la lista {Ui} ms)",
                ConfigRows.Count, clock.ElapsedMilliseconds, tOrigenes, tFilas, clock.ElapsedMilliseconds - readMs);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al cargar la configuración de cuentas bancarias");
            ErrorMessage = "No se pudo cargar la configuración de cuentas bancarias.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Vuelca las listas ya traídas de la base en las colecciones de la vista (orígenes +
    /// filas de configuración). Separado de <see cref="LoadConfigRowsAsync"/> para medir por
    /// separado la consulta (en paralelo) y el armado de la lista que observa la UI.
    /// </summary>
    private void ApplyConfigRows(
        IReadOnlyList<FenrinoOrigenDto> origenes,
        IReadOnlyList<BankAccountConfigRowDto> rows)
    {
        // Origins are replaced before rows are rebuilt; each row edit model receives the current
        // Banks collection, so banks should already be loaded.
        ReplaceOrigenSuggestions(origenes);
        ConfigRows.Clear();
        foreach (var row in rows)
            ConfigRows.Add(new BankAccountConfigRowEditModel(row, Banks));
        // Refrescar el filtro después de poblar: con los filtros ya puestos,
        // DisplayedConfigRows seguiría con la lista vieja.
        RefreshDisplayedConfigRows();
    }

    /// <summary>
    /// Rebuilds DisplayedConfigRows from ConfigRows by combining all active filters with AND; text
    /// filters are case-insensitive substring matches skipped when blank, and option filters are
    /// skipped when the option value is null. For example, search "104" with currency "PEN" keeps
    /// only rows whose code or name contains "104" and whose currency is "PEN".
    /// </summary>
    private void RefreshDisplayedConfigRows()
    {
        var filtered = ConfigRows.AsEnumerable();

        if (!string.IsNullOrWhiteSpace(ConfigSearchText))
        {
            filtered = filtered.Where(row =>
                row.ChartAccountCode.Contains(ConfigSearchText, StringComparison.OrdinalIgnoreCase) ||
                row.ChartAccountName.Contains(ConfigSearchText, StringComparison.OrdinalIgnoreCase));
        }

        if (!string.IsNullOrWhiteSpace(ConfigOrigenFilterText))
        {
            filtered = filtered.Where(row =>
                row.OrigenText.Contains(ConfigOrigenFilterText, StringComparison.OrdinalIgnoreCase));
        }

        if (SelectedConfigTypeOption.Value.HasValue)
        {
            filtered = filtered.Where(row => row.AccountType == SelectedConfigTypeOption.Value.Value);
        }

        if (SelectedConfigBankOption.Value is not null)
        {
            // Banks match by Id, so rows with no selected bank never pass a specific bank filter.
            filtered = filtered.Where(row => row.SelectedBank?.Id == SelectedConfigBankOption.Value.Id);
        }

        if (SelectedConfigCurrencyOption.Value is not null)
        {
            filtered = filtered.Where(row => row.Currency == SelectedConfigCurrencyOption.Value);
        }

        // The filter chain is lazy and runs only here, against the filter values current at this
        // moment.
        DisplayedConfigRows.Clear();
        foreach (var row in filtered)
            DisplayedConfigRows.Add(row);
    }
}
