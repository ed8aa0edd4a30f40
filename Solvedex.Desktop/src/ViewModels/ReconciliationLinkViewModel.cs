/*
 * Holds the observable state of the dialog that links one bank transaction to an open receivable
 * or payable document, along with state for the voucher, direct-expense, consolidated-panel and
 * SIRE modes. Each [ObservableProperty] field makes the CommunityToolkit source generator emit a
 * public property that raises change notifications, and the view binds to those generated names.
 * The transaction's side decides the target: a nonzero Debit restricts linking to payables,
 * otherwise to receivables, and the title, subtitle, headings and party labels all follow from
 * that choice. The class is partial, so its generated properties and other members merge into this
 * one type.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Accounting;
using Solvedex.Application.Banking;
using Solvedex.Application.Reconciliation;
using Solvedex.Desktop.Services;
using Solvedex.Domain.Entities;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Data;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// ViewModel del diálogo "Vincular a Cuenta por Cobrar / Cuenta por Pagar".
/// </summary>
public partial class ReconciliationLinkViewModel : ObservableObject
{
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Nullable, so any use has to tolerate a dialog built without a notifier.
    /// </summary>
    private readonly IBankTransactionsChangeNotifier? _changeNotifier;

    /// <summary>
    /// Each field marked [ObservableProperty] becomes a property with a PascalCase name
    /// (selectedTabIndex → SelectedTabIndex) that raises PropertyChanged only when the new value
    /// differs from the stored one.
    /// </summary>
    [ObservableProperty] private int selectedTabIndex;
    [ObservableProperty] private OpenDocumentSearchResultDto? selectedSearchResult;
    [ObservableProperty] private decimal linkAmount;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string? currentStatusLabel;
    [ObservableProperty] private string? accountingAccountLabel;

    // --- Vinculación avanzada ---
    [ObservableProperty] private CatalogOption? advancedFlujoEfectivo;
    [ObservableProperty] private CatalogOption? advancedMedioPago;

    [ObservableProperty] private OpenDocumentSearchResultDto? selectedVouCandidate;

    [ObservableProperty] private decimal vouLinkAmountSoles;
    [ObservableProperty] private CatalogOption? selectedFlujoEfectivo;
    [ObservableProperty] private CatalogOption? selectedMedioPago;
    [ObservableProperty] private decimal? officialExchangeRate;
    /// <summary>
    /// Plain fields like this one have no generated property, so the view is never notified when
    /// they change.
    /// </summary>
    private bool _officialRateRequested;
    [ObservableProperty] private decimal vouDocumentAmount;
    private bool _syncingVouForeign;
    private bool _deferVouEnrichment;
    /// <summary>
    /// Setting either filter flag also raises PropertyChanged for CandidatesHint, so the hint text
    /// is re-read whenever the filter changes.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CandidatesHint))] private bool showAllPending;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CandidatesHint))] private bool includeLaterPeriods;

    // ─── Editar vinculación existente ───
    [ObservableProperty] private ReconciliationLinkDto? selectedLinkForEdit;
    [ObservableProperty] private CatalogOption? editLinkFlujoEfectivo;
    [ObservableProperty] private CatalogOption? editLinkMedioPago;

    [ObservableProperty] private int recommendationDateFieldIndex;
    [ObservableProperty] private int recommendationMonthFilterIndex;
    [ObservableProperty] private bool recommendationNearOnly;

    [ObservableProperty] private string? directExpenseAccountName;
    [ObservableProperty] private string? directExpenseAppliedRuleName;
    [ObservableProperty] private AccountingRuleDto? suggestedRule;
    private Guid? _acceptedRuleId;
    private string? _acceptedRuleName;
    private string? _acceptedRuleFlujoEfectivoCode;
    private string? _acceptedRuleMedioPagoCode;
    private bool _isApplyingRuleSuggestion;
    [ObservableProperty] private bool isDirectExpenseSplit;
    /// <summary>
    /// Holds a task whose result pairs a DirectExpenseDto with an optional AccountingRuleDto.
    /// Awaiting the same task more than once returns the same result without repeating the work.
    /// </summary>
    private Task<(DirectExpenseDto Expense, AccountingRuleDto? Rule)>? _directExpensePrefetch;
    private bool _directMarksHooked;
    [ObservableProperty] private int directMarkedCount;
    [ObservableProperty] private decimal directMarkedTotal;
    [ObservableProperty] private decimal directBankAmount;
    [ObservableProperty] private decimal directMarkedDifference;
    [ObservableProperty] private bool canLinkDirectMarked;
    private bool _directAdjustmentsHooked;
    [ObservableProperty] private bool directAdjustmentsFit;

    // ─── Panel consolidado "Vincular esta transacción" ───
    private bool _panelInitialized;
    private bool _suspendPanelRefresh;
    /// <summary>
    /// Changing BestMatch also notifies HasBestMatch. HasBestMatch is computed and has no backing
    /// field, so without this notification the view would not see it switch between true and false.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasBestMatch))] private PanelDocumentRow? bestMatch;
    public bool HasBestMatch => BestMatch is not null;
    [ObservableProperty] private bool isPanelExpenseMode;
    [ObservableProperty] private bool showEntryDetails;
    [ObservableProperty] private bool panelLinkSucceeded;
    [ObservableProperty] private decimal panelBankAmount;
    [ObservableProperty] private decimal panelDocumentsTotal;
    [ObservableProperty] private decimal panelAdjustmentsAdded;
    [ObservableProperty] private decimal panelAdjustmentsSubtracted;
    [ObservableProperty] private decimal panelDifference;
    [ObservableProperty] private bool panelIsExact;
    [ObservableProperty] private int panelCheckedCount;
    [ObservableProperty] private bool panelIsBalanced;
    [ObservableProperty] private decimal panelPreviewDebe;
    [ObservableProperty] private decimal panelPreviewHaber;
    /// <summary>
    /// A WPF ListCollectionView can filter and sort the list it wraps without changing that list.
    /// </summary>
    private ListCollectionView? _panelExpenseAccounts;
    private int _panelExpenseMatches;
    [ObservableProperty] private decimal panelExchangeRate;
    private bool _syncingQuickAdjustments;

    /// <summary>
    /// A CancellationTokenSource cannot be reused once it has been cancelled, so cancelling pending
    /// work needs a new source each time.
    /// </summary>
    private CancellationTokenSource? _partyAnticipoCts;
    /// <summary>
    /// Setting PartyAnticipoAccount also notifies ShowPartyAnticipoSuggestion and
    /// PartyAnticipoText, which keeps both derived values in step with the account.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowPartyAnticipoSuggestion))]
    [NotifyPropertyChangedFor(nameof(PartyAnticipoText))]
    private Solvedex.Application.Parties.PartyAccountingAccountDto? partyAnticipoAccount;

    [ObservableProperty] private bool includeSire;
    [ObservableProperty] private bool soloSire;
    [ObservableProperty] private bool isSireLoading;

    /// <summary>
    /// Has three states: null means not yet determined, which is distinct from false.
    /// </summary>
    private bool? _canUseSire;
    private bool _sirePrefsLoaded;

    private int _sireVersion;
    /// <summary>
    /// Starts as an empty list, so it is never null before anything is loaded.
    /// </summary>
    private List<PanelSireRow> _sireAll = new();

    [ObservableProperty] private int sireSelectedCount;

    private bool _vouPreviewActive;
    private CancellationTokenSource? _vouPreviewCts;
    [ObservableProperty] private bool isVouPreviewBusy;
    [ObservableProperty] private bool vouPreviewUnbalanced;

    /// <summary>
    /// This is a get-only auto-property, so it can only be assigned at construction. Every
    /// direction-dependent property below reads its Debit and Credit.
    /// </summary>
    public BankTransactionDto Transaction { get; }
    public System.Guid? PreSelectedDocumentId { get; }

    /// <summary>
    /// True only when a result is selected and the amount is strictly positive. A LinkAmount of
    /// zero or less keeps it false.
    /// </summary>
    public bool CanCreateLink => SelectedSearchResult is not null && LinkAmount > 0m;

    /// <summary>
    /// Returns Debit when it is nonzero, otherwise Credit. For example, Debit 150 and Credit 0
    /// gives 150; Debit 0 and Credit 80 gives 80; both zero gives 0. The value is not made
    /// absolute, so a negative Debit is returned as it is.
    /// </summary>
    public decimal TransactionAbsoluteAmount => Transaction.Debit != 0m ? Transaction.Debit : Transaction.Credit;

    /// <summary>
    /// Only a nonzero Debit selects payables, which matches the "Cargo (egreso)" subtitle. Every
    /// other case maps to receivables, including a transaction where Debit and Credit are both
    /// zero.
    /// </summary>
    public ReconciliationTargetType RestrictedTargetType => Transaction.Debit != 0m
        ? ReconciliationTargetType.AccountPayable
        : ReconciliationTargetType.AccountReceivable;

    /// <summary>Texto del subtítulo de cabecera: tipo del movimiento.</summary>
    public string WindowSubtitle => RestrictedTargetType == ReconciliationTargetType.AccountPayable
        ? "Cargo (egreso)"
        : "Abono (ingreso)";

    /// <summary>Verdadero si el movimiento es un abono (cuentas por cobrar).</summary>
    public bool IsAbono => RestrictedTargetType == ReconciliationTargetType.AccountReceivable;

    /// <summary>Rótulo de la contraparte: cliente o proveedor.</summary>
    public string PartyLabel => RestrictedTargetType == ReconciliationTargetType.AccountReceivable
        ? "Cliente"
        : "Proveedor";

    /// <summary>Rótulo del documento pendiente: "Cobrar" o "Pagar".</summary>
    private string DocumentKindLabel => RestrictedTargetType == ReconciliationTargetType.AccountReceivable ? "Cobrar" : "Pagar";

    /// <summary>Título de la ventana de vinculación.</summary>
    public string WindowTitle => $"Solvedex ERP — Vincular a Cuenta por {DocumentKindLabel}";

    /// <summary>Encabezado visible de la vinculación (usa labels "Cobrar"/"Pagar" según el tipo).</summary>
    public string HeadingText => $"Vincular movimiento a Cuenta por {DocumentKindLabel}";

    /// <summary>Título de la sección de "clientes pendientes" o "proveedores pendientes".</summary>
    public string PendingListHeading => RestrictedTargetType == ReconciliationTargetType.AccountReceivable
        ? "Clientes pendientes"
        : "Proveedores pendientes";

    /// <summary>
    /// Also a get-only auto-property, so it is fixed once the dialog is constructed.
    /// </summary>
    public BankAccountDto BankAccount { get; }

    // Mensaje de vínculos de cuenta por cobrar/pagar cuando ninguna de las
    // contrapartes mostradas (clientes/proveedores distintos) tiene asientos.
    private const string NoVouLinesForAnyPartyReason =
        "La base de FENRINO conectada no tiene asientos de ninguno de los clientes/proveedores de esta lista. La lista de pendientes sale de la " +
        "copia de Cuentas por Cobrar/Pagar que Solvedex guardó al traer los datos de FENRINO: revisa en Utilitarios → Integraciones que sea la base " +
        "correcta (año y empresa) y vuelve a traer Cuentas por Cobrar/Pagar desde FENRINO.";
}
