/*
 * Holds one editable adjustment row; edits to account code, amount or credit flag invoke the
 * action passed to the constructor, while description edits do not.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Solvedex.Desktop.ViewModels;

public partial class MatchAdjustmentRow : ObservableObject
{
    private readonly Action _changed;

    [ObservableProperty]
    private string accountCode = string.Empty;

    [ObservableProperty]
    private string description = string.Empty;

    [ObservableProperty]
    private decimal amount;

    [ObservableProperty]
    private bool isCredit;

    /// <summary>
    /// The callback must be non-null, since every tracked property change calls it directly.
    /// </summary>
    public MatchAdjustmentRow(Action changed)
    {
        _changed = changed;
    }

    partial void OnAccountCodeChanged(string value) => _changed();
    partial void OnAmountChanged(decimal value) => _changed();
    partial void OnIsCreditChanged(bool value) => _changed();
}
