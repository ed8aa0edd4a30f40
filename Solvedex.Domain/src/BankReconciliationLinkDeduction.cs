/*
 * Holds one deduction taken from a reconciliation link's amount, with its account, amount, debit
 * or credit side and optional IGV rate.
 */
namespace Solvedex.Domain.Entities;

public class BankReconciliationLinkDeduction
{
    public Guid Id { get; set; }
    public Guid BankReconciliationLinkId { get; set; }
    public string? Description { get; set; }
    public string AccountCode { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public bool IncludesIgv { get; set; }
    public bool IsCredit { get; set; }
    public decimal? IgvRate { get; set; }
}
