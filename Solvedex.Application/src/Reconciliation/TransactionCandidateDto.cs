/*
 * A bank transaction offered as a candidate to link against a document. It carries display text
 * for currency, reference and confidence, plus a check state that raises PropertyChanged for a
 * bound view.
 */
using System.ComponentModel;

namespace Solvedex.Application.Reconciliation;

public class TransactionCandidateDto : INotifyPropertyChanged
{
    public Guid TransactionId { get; init; }
    public Guid BankAccountId { get; init; }
    public string BankAccountLabel { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to "PEN". CurrencyLabel shows US$ only for "USD", trimmed and in any case.
    /// </summary>
    public string BankCurrency { get; init; } = "PEN";
    public DateTime TransactionDate { get; init; }
    public string Description { get; init; } = string.Empty;
    public string? Reference { get; init; }
    public decimal Amount { get; init; }
    public decimal Remaining { get; init; }
    public SuggestionConfidence Confidence { get; init; }
    public string MatchReason { get; init; } = string.Empty;

    private bool _isCheckedForLink;
    public bool IsCheckedForLink
    {
        get => _isCheckedForLink;
        set
        {
            // Returns early when the value is unchanged, so PropertyChanged fires only on real
            // changes.
            if (_isCheckedForLink == value)
            {
                return;
            }

            _isCheckedForLink = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCheckedForLink)));
        }
    }

    // Indica si la moneda del movimiento difiere de la del documento.
    public bool CurrencyDiffers { get; init; }
    public decimal? ManualExchangeRate { get; init; }
    public string CurrencyLabel => DocumentCurrency.IsDollarBank(BankCurrency) ? "US$" : "S/";

    // Una línea puede estar a medio cruzar: entonces se indica el importe total.
    public string RemainingNote => Amount - Remaining > 0.004m
        ? $"por vincular de {CurrencyLabel} {Amount:N2}"
        : "por vincular";

    /// <summary>
    /// Starts with a separator so it can be appended straight after other text. A blank reference
    /// yields an empty string.
    /// </summary>
    public string ReferenceText => string.IsNullOrWhiteSpace(Reference) ? string.Empty : " · Op. " + Reference.Trim();
    /// <summary>
    /// Media and Alta are mapped; any other value reads as "Baja".
    /// </summary>
    public string ConfidenceText => Confidence switch
    {
        SuggestionConfidence.Media => "Media",
        SuggestionConfidence.Alta => "Alta",
        _ => "Baja"
    };

    public event PropertyChangedEventHandler? PropertyChanged;
}
