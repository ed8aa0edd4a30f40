/*
 * Maps a party code to an accounting account code for one usage, with optional currency, cost
 * center and notes.
 */
using Solvedex.Domain.Common;

namespace Solvedex.Domain.Entities;

public class PartyAccountingAccount : AuditableEntity
{
    public Guid Id { get; set; }
    public string PartyCode { get; set; } = string.Empty;
    public string? PartyName { get; set; }
    public string AccountCode { get; set; } = string.Empty;        // CTAF_COd (7 chars)
    /// <summary>
    /// Unset, this is PorPagar, because that member is 0.
    /// </summary>
    public PartyAccountUsage Usage { get; set; }
    public string? Currency { get; set; }                         // MONE_COd
    public string? CostCenter { get; set; }
    public string? Notes { get; set; }
}
