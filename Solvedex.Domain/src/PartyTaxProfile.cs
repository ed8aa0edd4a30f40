/*
 * Keeps a party's tax status: detraction subject with code, percent and account, retention and
 * perception agent flags, and SUNAT state and condition with check time.
 */
using Solvedex.Domain.Common;

namespace Solvedex.Domain.Entities;

public class PartyTaxProfile : AuditableEntity
{
    public Guid Id { get; set; }
    public string PartyCode { get; set; } = string.Empty;
    public string? PartyName { get; set; }
    public bool IsDetraccionSubject { get; set; }
    public string? DetraccionCode { get; set; }                 // TDTRA_Cod
    /// <summary>
    /// Nullable, and no range is enforced here.
    /// </summary>
    public decimal? DetraccionPercent { get; set; }
    public string? DetraccionAccountNumber { get; set; }        // prov_ctd
    public bool IsRetentionAgent { get; set; }
    public bool IsPerceptionAgent { get; set; }
    public string? SunatState { get; set; }
    public string? SunatCondition { get; set; }
    public DateTime? SunatCheckedAt { get; set; }
    public string? Notes { get; set; }
}
