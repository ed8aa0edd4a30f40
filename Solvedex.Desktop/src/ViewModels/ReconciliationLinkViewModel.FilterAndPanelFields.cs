/*
 * Declares the bindable state for the advanced filters, recommendation filters, direct-expense
 * entry, direct marking and side panel of the reconciliation link view. Each [ObservableProperty]
 * field becomes a source-generated public property that raises change notifications when it is
 * set, so bound controls refresh.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Solvedex.Application.Accounting;

namespace Solvedex.Desktop.ViewModels;

public partial class ReconciliationLinkViewModel : ObservableObject
{
    /// <summary>
    /// A field initialised with null! starts as null at runtime despite its non-nullable type, so
    /// readers should not assume a string is present until something assigns it.
    /// </summary>
    [ObservableProperty]
    private string advancedPartyFilter = null!;

    [ObservableProperty]
    private string advancedDocTypeFilter = null!;

    [ObservableProperty]
    private string advancedDocNumberFilter = null!;

    [ObservableProperty]
    private string advancedBalanceFilter = null!;

    [ObservableProperty]
    private string advancedGlosa = null!;

    /// <summary>
    /// Index fields such as this one start at 0 until something sets them.
    /// </summary>
    [ObservableProperty]
    private int recommendationDateFieldIndex;

    [ObservableProperty]
    private string recommendationDayFilterText = null!;

    [ObservableProperty]
    private int recommendationMonthFilterIndex;

    [ObservableProperty]
    private string recommendationYearFilterText = null!;

    [ObservableProperty]
    private bool recommendationNearOnly;

    [ObservableProperty]
    private string recommendationNearDaysText = null!;

    [ObservableProperty]
    private string directExpenseAccountCode = null!;

    [ObservableProperty]
    private string? directExpenseAccountName;

    [ObservableProperty]
    private string directExpensePartyCode = null!;

    [ObservableProperty]
    private string directExpensePartyName = null!;

    [ObservableProperty]
    private string directExpenseDocumentTypeCode = null!;

    [ObservableProperty]
    private string directExpenseDocumentNumber = null!;

    /// <summary>
    /// Starts with a fixed text rather than null, even though the type allows null.
    /// </summary>
    [ObservableProperty]
    private string? directExpenseAppliedRuleName = "No aplicada";

    [ObservableProperty]
    private AccountingRuleDto? suggestedRule;

    [ObservableProperty]
    private bool isDirectExpenseSplit;

    /// <summary>
    /// Starts as an empty array rather than null, so it can be enumerated before anything is
    /// marked.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<Guid> directMarkedIds = Array.Empty<Guid>();

    [ObservableProperty]
    private int directMarkedCount;

    [ObservableProperty]
    private decimal directMarkedTotal;

    [ObservableProperty]
    private decimal directBankAmount;

    [ObservableProperty]
    private decimal directMarkedDifference;

    [ObservableProperty]
    private string directMarkStatus = "Marca un egreso contable y trae un ingreso/banco para calzar.";

    [ObservableProperty]
    private bool canLinkDirectMarked;

    [ObservableProperty]
    private string directAdjustmentsCheckText = null!;

    [ObservableProperty]
    private bool directAdjustmentsFit;

    /// <summary>
    /// Setting this also raises a change notification for HasBestMatch, so bindings on both
    /// properties refresh together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasBestMatch))]
    private PanelDocumentRow? bestMatch;

    [ObservableProperty]
    private string panelSearchText = null!;

    [ObservableProperty]
    private bool isPanelExpenseMode;

    [ObservableProperty]
    private bool showEntryDetails;
}
