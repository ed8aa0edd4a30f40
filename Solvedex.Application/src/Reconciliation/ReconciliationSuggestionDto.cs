/*
 * One suggested pairing of a bank transaction with an open document. It carries the movement, the
 * document's balance and dates, the date distance figures, and the confidence and reason behind
 * the suggestion.
 */
using Solvedex.Domain.Entities;

namespace Solvedex.Application.Reconciliation;

public class ReconciliationSuggestionDto
{
    public Guid BankTransactionId { get; init; }
    public DateTime TransactionDate { get; init; }
    public string Description { get; init; } = string.Empty;
    public decimal Amount { get; init; }
    public ReconciliationTargetType TargetType { get; init; }
    public Guid DocumentId { get; init; }
    public string PartyName { get; init; } = string.Empty;
    public string PartyCode { get; init; } = string.Empty;
    public string DocumentNumber { get; init; } = string.Empty;
    public decimal DocumentBalance { get; init; }
    public DateTime? DueDate { get; init; }

    // Se lee junto con DaysFromIssue: distancia contra el RANGO (emisión,
    // vencimiento) y días con signo respecto de la emisión.
    public DateTime? IssueDate { get; init; }
    public int? DateDistanceDays { get; init; }
    public int? DaysFromIssue { get; init; }

    public SuggestionConfidence Confidence { get; init; }
    public string MatchReason { get; init; } = string.Empty;

    /// <summary>
    /// Both labels use the same test. AccountPayable gives "Cargo" and "Proveedor", and any other
    /// target type gives "Abono" and "Cliente".
    /// </summary>
    public string DirectionLabel => TargetType != ReconciliationTargetType.AccountPayable ? "Abono" : "Cargo";
    public string PartyTypeLabel => TargetType != ReconciliationTargetType.AccountPayable ? "Cliente" : "Proveedor";
}
