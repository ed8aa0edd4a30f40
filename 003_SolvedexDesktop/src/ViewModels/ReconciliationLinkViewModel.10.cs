using CommunityToolkit.Mvvm.ComponentModel;
using Solvedex.Application.Accounting;

namespace Solvedex.Desktop.ViewModels;

public partial class ReconciliationLinkViewModel : ObservableObject
{
    /// <summary>
    /// The default text shows that no rule is applied yet; it is display text, not a rule name.
    /// </summary>
    [ObservableProperty]
    private string? directExpenseAppliedRuleName = "No aplicada";
}
