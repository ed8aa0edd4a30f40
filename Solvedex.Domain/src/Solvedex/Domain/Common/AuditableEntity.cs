/*
 * Base for audited entities; CreatedAt is required, update fields stay nullable.
 */
namespace Solvedex.Domain.Common;

public abstract class AuditableEntity
{
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public string? UpdatedBy { get; set; }
}
