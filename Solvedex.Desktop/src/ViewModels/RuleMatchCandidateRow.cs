/*
 * Wraps one rule-match candidate bank transaction for display, exposing its DTO fields read-only
 * alongside editable selection, result and catalog-code state. It can also split the transaction
 * across several lines: AddSplitLine builds each line from the shared account list. Adding,
 * removing or editing a line's Amount re-raises the derived totals, so SplitLinesMatch reflects
 * the current lines.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Accounting;

namespace Solvedex.Desktop.ViewModels;

public partial class RuleMatchCandidateRow : ObservableObject
{
    private readonly IReadOnlyList<CatalogOption> _allAccounts;

    public RuleMatchCandidateRow(RuleMatchCandidateDto dto, IReadOnlyList<CatalogOption> allAccounts)
    {
        Dto = dto;
        _allAccounts = allAccounts;
    }

    public RuleMatchCandidateDto Dto { get; }
    public Guid BankTransactionId => Dto.BankTransactionId;
    public DateTime TransactionDate => Dto.TransactionDate;
    public string Description => Dto.Description;
    public decimal Debit => Dto.Debit;
    public decimal Credit => Dto.Credit;
    public string Currency => Dto.Currency;

    [ObservableProperty] private bool isSelected;
    [ObservableProperty] private bool isProcessed;
    [ObservableProperty] private string? resultMessage;
    [ObservableProperty] private bool resultIsError;

    [ObservableProperty] private string? flujoEfectivoCode;
    [ObservableProperty] private string? medioPagoCode;

    // Fraccionar la operación en varias líneas contables.
    [ObservableProperty] private bool isSplit;
    public ObservableCollection<DirectExpenseLineInputRow> SplitLines { get; } = [];

    [ObservableProperty] private bool isPopupOpen;

    public decimal SplitLinesTotal => SplitLines.Sum(l => l.Amount);
    /// <summary>
    /// Uses Debit when positive, otherwise Credit; for example, Debit 0 and Credit 150 gives a
    /// target of 150.
    /// </summary>
    public decimal SplitTargetAmount => Debit > 0 ? Debit : Credit;
    public decimal SplitLinesDifference => Math.Round(SplitTargetAmount - SplitLinesTotal, 2);
    /// <summary>
    /// An empty split never matches, even when the target amount is zero.
    /// </summary>
    public bool SplitLinesMatch => SplitLinesDifference == 0 && SplitLines.Count > 0;

    private void RaiseSplitTotals()
    {
        OnPropertyChanged(nameof(SplitLinesTotal));
        OnPropertyChanged(nameof(SplitLinesDifference));
        OnPropertyChanged(nameof(SplitLinesMatch));
    }

    [RelayCommand]
    private void AddSplitLine()
    {
        var line = new DirectExpenseLineInputRow(_allAccounts);
        // Without this subscription, editing a line's Amount after adding it would leave the
        // totals stale.
        line.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(DirectExpenseLineInputRow.Amount))
                RaiseSplitTotals();
        };
        SplitLines.Add(line);
        RaiseSplitTotals();
    }

    [RelayCommand]
    private void RemoveSplitLine(DirectExpenseLineInputRow? line)
    {
        // Totals are re-raised even when the line was not in the collection.
        SplitLines.Remove(line!);
        RaiseSplitTotals();
    }
}
