using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Solvedex.Application.Banking;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Filtering;
using Solvedex.Domain.Entities;
using Solvedex.Domain.Interfaces;

namespace Solvedex.Desktop.ViewModels;

public partial class BankAccountsViewModel : ObservableObject
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ICompanyContext _companyContext;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private int selectedTabIndex;

    // ---- Bancos (catálogo) ----
    /// <summary>Lista que alimenta el DataGrid: Banks filtrados según BankSearchText</summary>
    private void RefreshDisplayedBanks()
    {
        var query = Banks.AsEnumerable();
        // Bank search matches the name or the short code; a bank without a short code matches by
        // name only.
        if (!string.IsNullOrWhiteSpace(BankSearchText))
        {
            query = query.Where(b => b.Name.Contains(BankSearchText, StringComparison.OrdinalIgnoreCase)
                || (b.ShortCode?.Contains(BankSearchText, StringComparison.OrdinalIgnoreCase) ?? false));
        }
        // DisplayedBanks is cleared and refilled in place so the bound grid keeps the same
        // collection instance.
        DisplayedBanks.Clear();
        foreach (var bank in query)
        {
            DisplayedBanks.Add(bank);
        }
    }
    [ObservableProperty] private BankDto? selectedBank;

    /// <summary>Id del banco en edición; null = formulario en modo «Nuevo»</summary>
    [ObservableProperty] private Guid? bankFormEditingId;

    // ---- Cuentas bancarias ----
    [ObservableProperty] private BankAccountDto? selectedBankAccount;

    [ObservableProperty] private Guid? accountFormBankId;
    [ObservableProperty] private BankAccountType accountFormType = BankAccountType.Corriente;
    /// <summary>Id de la cuenta en edición; null = formulario en modo «Nueva»</summary>
    [ObservableProperty] private Guid? accountFormEditingId;

    /// <summary>Bancos activos — fuente del combo del formulario de cuentas</summary>
    public IEnumerable<BankDto> ActiveBanksForSelection =>
        Banks.Where(b => b.IsActive);

    /// <summary>Cuentas activas — fuente del combo de movimientos en «Movimientos banco»</summary>
    public IEnumerable<BankAccountDto> ActiveBankAccountsForSelection =>
        BankAccounts.Where(a => a.IsActive);

    // ---- Movimientos bancarios ----
    [ObservableProperty] private Guid? selectedAccountForTransactions;
    [ObservableProperty] private BankTransactionDto? selectedTransaction;
    [ObservableProperty] private DateTime? transactionDateFrom;
    [ObservableProperty] private DateTime? transactionDateTo;

    // ---- Resumen del período (calculado sobre lo que muestra el grid - DisplayedTransactions) ----
    [ObservableProperty] private decimal summaryTotalIngresos;
    [ObservableProperty] private decimal summaryTotalEgresos;
    [ObservableProperty] private decimal summaryTotalItf;
    [ObservableProperty] private decimal summaryNetoPeriodo;
    [ObservableProperty] private int summaryMovementCount;
    /// <summary>Saldo anterior a la operación del movimiento más antiguo mostrado — null si no hay base</summary>
    [ObservableProperty] private decimal? summarySaldoInicial;
    /// <summary>Saldo del movimiento más reciente mostrado — null si no hay movimientos</summary>
    [ObservableProperty] private decimal? summarySaldoFinal;
    [ObservableProperty] private int summaryToLinkCount;
    [ObservableProperty] private decimal summaryToLinkAmount;
    [ObservableProperty] private int summaryLinkedCount;
    [ObservableProperty] private decimal summaryLinkedAmount;

    [RelayCommand]
    private void ClearTransactionDateFrom()
    {
        TransactionDateFrom = null;
    }

    [RelayCommand]
    private void ClearTransactionDateTo()
    {
        TransactionDateTo = null;
    }

    /// <summary>Lista que alimenta el DataGrid: Transactions filtrados según el texto de búsqueda (descripción),
    /// los filtros por columna y el rango de fechas (ambos extremos inclusivos, comparados solo por día — no por
    /// hora)</summary>
    private void RefreshDisplayedTransactions()
    {
        var query = Transactions.AsEnumerable();
        if (!string.IsNullOrWhiteSpace(TransactionSearchText))
        {
            query = query.Where(t => t.Description.Contains(TransactionSearchText, StringComparison.OrdinalIgnoreCase));
        }
        // Only the day part is compared, so a To date includes movements at any hour of that day.
        DateTime? effectiveFrom = TransactionDateFrom?.Date;
        DateTime? effectiveTo = TransactionDateTo?.Date;
        if (effectiveFrom.HasValue && effectiveTo.HasValue)
        {
            var fromValue = effectiveFrom.Value;
            var toValue = effectiveTo.Value;
            // Reversed dates are swapped rather than yielding an empty list, and the warning tells
            // the user which range is actually shown. Any other case clears the warning so an old
            // message does not linger.
            if (fromValue > toValue)
            {
                (effectiveFrom, effectiveTo) = (toValue, fromValue);
                TransactionDateRangeWarning = FormattableString.Invariant($"«Desde» es posterior a «Hasta»: se muestra del {toValue:dd/MM/yyyy} al {fromValue:dd/MM/yyyy}.");
            }
            else
            {
                TransactionDateRangeWarning = string.Empty;
            }
        }
        else
        {
            TransactionDateRangeWarning = string.Empty;
        }
        if (effectiveFrom.HasValue)
        {
            // The value is copied into a local so the deferred Where does not read the property
            // again when the query is enumerated.
            var fromDate = effectiveFrom.Value;
            query = query.Where(t => t.TransactionDate.Date >= fromDate);
        }
        if (effectiveTo.HasValue)
        {
            var toDate = effectiveTo.Value;
            query = query.Where(t => t.TransactionDate.Date <= toDate);
        }

        if (!string.IsNullOrWhiteSpace(TransactionDayFilter))
        {
            query = query.Where(t => DateFilter.Matches(t.TransactionDate, TransactionDayFilter));
        }
        if (TransactionStatusFilter == "No identificado")
        {
            query = query.Where(t => t.HasUnidentifiedRule);
        }
        else if (TransactionStatusFilter != "Todos")
        {
            query = query.Where(t => t.StatusLabel == TransactionStatusFilter);
        }
        if (!string.IsNullOrWhiteSpace(TransactionDebitFilterText))
        {
            query = query.Where(t => AmountFilter.Matches(t.Debit, TransactionDebitFilterText));
        }
        if (!string.IsNullOrWhiteSpace(TransactionCreditFilterText))
        {
            query = query.Where(t => AmountFilter.Matches(t.Credit, TransactionCreditFilterText));
        }
        if (!string.IsNullOrWhiteSpace(TransactionReferenceFilterText))
        {
            // The reference filter is trimmed, and a null reference is treated as empty so it only
            // matches when the filter is empty.
            var filterValue = TransactionReferenceFilterText.Trim();
            query = query.Where(t => (t.Reference ?? string.Empty).Contains(filterValue, StringComparison.OrdinalIgnoreCase));
        }
        if (!string.IsNullOrWhiteSpace(TransactionItfFilterText))
        {
            // A missing ITF or balance is filtered as 0.
            query = query.Where(t => AmountFilter.Matches(t.ItfAmount ?? 0, TransactionItfFilterText));
        }
        if (!string.IsNullOrWhiteSpace(TransactionBalanceFilterText))
        {
            query = query.Where(t => AmountFilter.Matches(t.Balance ?? 0, TransactionBalanceFilterText));
        }

        if (ShowOnlySafeSuggestions)
        {
            query = query.Where(t => t.ShowAcceptAction);
        }
        if (ShowOnlyAnalyzed)
        {
            query = query.Where(t => t.IsAnalyzed);
        }
        // The selection is kept by Id across the rebuild. Clearing the collection can reset the
        // selected item, so the Id is read first. If the selected movement is filtered out, the
        // selection becomes null.
        var selectedId = SelectedTransaction?.Id;
        DisplayedTransactions.Clear();
        foreach (var tx in query)
        {
            DisplayedTransactions.Add(tx);
        }
        if (selectedId.HasValue)
        {
            var selectedKeyId = selectedId.Value;
            SelectedTransaction = DisplayedTransactions.FirstOrDefault(t => t.Id == selectedKeyId);
        }
        // Totals always follow the filtered grid, so every filter change also changes the period
        // summary.
        RecomputeSummary();
    }

    /// <summary>Movimiento «por vincular»: estados que todavía esperan operación contable</summary>
    private static bool IsToLink(BankTransactionStatus status) =>
        status is BankTransactionStatus.Pendiente or BankTransactionStatus.Identificado or BankTransactionStatus.RechazadoDuplicado;

    /// <summary>
    /// A movement's amount is its debit when positive, otherwise its credit; a row with both set
    /// counts only the debit.
    /// </summary>
    private static decimal MovementAmount(BankTransactionDto t) => t.Debit > 0 ? t.Debit : t.Credit;

    /// <summary>Recalcula el resumen del período a partir de lo que está visible hoy en la grilla (Displayed...)</summary>
    private void RecomputeSummary()
    {
        SummaryMovementCount = DisplayedTransactions.Count;
        SummaryTotalIngresos = DisplayedTransactions.Sum(t => t.Credit);
        var itfByAmounts = DisplayedTransactions.Sum(t => t.ItfAmount ?? 0);
        var itfByDescription = DisplayedTransactions
            .Where(t => ItfDescriptionRegex.IsMatch(t.Description))
            .Sum(t => t.Debit);
        // ITF counts both the separate ItfAmount and the debit of any movement whose description
        // matches the ITF pattern. Expenses add only ItfAmount on top of all debits, because
        // description-matched ITF rows are already inside the debit sum; adding them again would
        // count them twice.
        SummaryTotalItf = itfByAmounts + itfByDescription;
        SummaryTotalEgresos = DisplayedTransactions.Sum(t => t.Debit) + itfByAmounts;
        SummaryNetoPeriodo = SummaryTotalIngresos - SummaryTotalEgresos;

        // To-link and linked split the shown rows exactly, so their counts always add up to
        // SummaryMovementCount.
        var toLink = DisplayedTransactions.Where(t => IsToLink(t.Status)).ToList();
        SummaryToLinkCount = toLink.Count;
        SummaryToLinkAmount = toLink.Sum(MovementAmount);
        SummaryLinkedCount = DisplayedTransactions.Count - toLink.Count;
        SummaryLinkedAmount = DisplayedTransactions.Where(t => !IsToLink(t.Status)).Sum(MovementAmount);

        // The closing balance may be null even with rows shown, when the newest movement carries
        // no balance.
        SummarySaldoFinal = DisplayedTransactions.Count > 0 ? DisplayedTransactions[0].Balance : null;
        // The list is newest first, so [0] is the closing balance and [^1] the oldest movement.
        // Opening balance undoes the oldest movement: e.g. balance 1,000 after a debit of 200 with
        // ITF 0.50 gives 1,000 - 0 + 200 + 0.50 = 1,200.50. If the oldest movement has no balance,
        // the opening balance stays null even when a closing balance exists.
        if (DisplayedTransactions.Count > 0
            && DisplayedTransactions[^1] is { Balance: var lastBalance } lastMovement
            && lastBalance.HasValue)
        {
            // Ordenado más nuevo primero (lo mismo que muestra el grid): el primero de la lista visible es el MÁS
            // RECIENTE, y el último de la lista es el MÁS ANTIGUO del período. El saldo inicial del período no es
            // el saldo del más antiguo (eso ya es su propio saldo, después de su operación) — hay que «deshacer»
            // esa misma operación sobre su propio saldo para llegar al saldo de apertura. Se revierte también el
            // ITF si lo tiene (débito directo/ITF es un cobro EXTRA, no parte del principal).
            SummarySaldoInicial = lastBalance.Value - lastMovement.Credit + lastMovement.Debit + (lastMovement.ItfAmount ?? 0);
        }
        else
        {
            SummarySaldoInicial = null;
        }
    }

    /// <summary>Mes seleccionado en el combo del mes del voucher (0 = vacío, sin filtro de mes)</summary>
    [ObservableProperty] private int voucherMonthFilterIndex;

    [ObservableProperty] private VoucherFilterOption? selectedVoucherMesOption;
    [ObservableProperty] private VoucherFilterOption? selectedVoucherOrigenOption;
    [ObservableProperty] private VoucherFilterOption? selectedVoucherRegistroOption;

    /// <summary>Mensaje del grid de comprobantes Fenrino cuando no hay líneas</summary>
    public string VoucherLinesEmptyMessage
    {
        get
        {
            if (!SelectedAccountForTransactions.HasValue)
            {
                return "Selecciona una cuenta bancaria arriba.";
            }
            // When an error message is set, the empty-grid text is blanked so it does not compete
            // with the error.
            if (!string.IsNullOrEmpty(ErrorMessage))
            {
                return string.Empty;
            }
            return "No se encontraron movimientos en Fenrino para esta cuenta (o la integración con Fenrino no está habilitada en Configuración → Integraciones).";
        }
    }

    /// <summary>True cuando hay algún filtro de fecha activo</summary>
    public bool HasVoucherDateFilter =>
        VoucherDayFilterText.Trim().Length > 0
        || VoucherMonthFilterIndex > 0
        || VoucherYearFilterText.Trim().Length > 0;

    private readonly IBankTransactionsChangeNotifier _changeNotifier;
    private bool _externalReloadQueued;
    private bool _suppressExternalReload;

    // ---- Vinculaciones ----
    [ObservableProperty] private ConfigTypeOption? selectedConfigTypeOption;
    [ObservableProperty] private ConfigBankOption? selectedConfigBankOption;
    [ObservableProperty] private ConfigCurrencyOption? selectedConfigCurrencyOption;

    [ObservableProperty] private int safeSuggestionCount;
    [ObservableProperty] private int readyToSendCount;
    [ObservableProperty] private bool showOnlySafeSuggestions;
    [ObservableProperty] private bool suggestionsLoading;

    /// <summary>
    /// A change in the maximum also changes IsBulkRunning, so both dependents are notified.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBulkRunning), nameof(BulkProgressCounter))]
    private int bulkProgressMaximum;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BulkProgressCounter))]
    private int bulkProgressValue;

    private int _fenrinoDetailsVersion;
    private int _suggestionsVersion;

    [ObservableProperty] private int analyzedCount;
    [ObservableProperty] private bool showOnlyAnalyzed;

    /// <summary>
    /// The analyze command re-evaluates whether it can run whenever the analysis starts or ends.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AnalyzeMovementsCommand))]
    private bool analysisRunning;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnidentifiedMarks), nameof(ShowUnidentifiedButton))]
    private int unidentifiedMarkedCount;
}
