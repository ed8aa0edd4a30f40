using Solvedex.Domain.Common;

namespace Solvedex.Domain.Entities;

/// <summary>
/// Vínculo entre un movimiento bancario y un documento. Permite splits (Perú).
/// </summary>
public class BankReconciliationLink : AuditableEntity
{
    /// <summary>
    /// A movement may be split over several documents, so the sum of Amount over its links can be
    /// less than or equal to the movement amount.
    /// </summary>
    public Guid Id { get; set; }
    public Guid BankTransactionId { get; set; }
    public ReconciliationTargetType TargetType { get; set; }
    /// <summary>
    /// Points to a receivable or a payable depending on TargetType; there is no foreign key to
    /// either table.
    /// </summary>
    public Guid DocumentId { get; set; }
    public decimal Amount { get; set; }
    public string? Notes { get; set; }

    /// <summary>
    /// Extra accounting lines, such as fees or withholdings, charged against this link.
    /// </summary>
    public List<BankReconciliationLinkDeduction> Deductions { get; set; } = new();
}
