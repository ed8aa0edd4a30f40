using Solvedex.Domain.Common;

namespace Solvedex.Domain.Entities;

/// <summary>
/// Matching rule that assigns an account code to bank movements whose description contains
/// DescriptionContains; Priority orders competing rules and inactive rules are kept but not
/// applied.
/// </summary>
public class AccountingRule : AuditableEntity
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string DescriptionContains { get; set; } = string.Empty;
    public string AccountCode { get; set; } = string.Empty;
    public int Priority { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// Optional cash-flow and payment-method codes copied onto the movement when the rule applies;
    /// null leaves them unset.
    /// </summary>
    public string? FlujoEfectivoCode { get; set; }
    public string? MedioPagoCode { get; set; }

    /// <summary>If set, this rule is auto-created from a shared template for that bank.</summary>
    public Guid? SharedRuleId { get; set; }
    /// <summary>BankId.ShortCode this rule applies to (e.g. "BCP"). Null = applies to all banks.</summary>
    public string? BankShortCode { get; set; }
    /// <summary>Optional account-type filter. Null = both current and CTS.</summary>
    public BankAccountType? BankAccountTypeFilter { get; set; }
    /// <summary>When true the MasterDetail countdown is grouped into a single Fenrino entry.</summary>
    public bool GroupIntoSingleEntry { get; set; }
}

/// <summary>
/// Persisted record of when a user explicitly deleted a shared rule template for a bank.
/// Prevents the pull service from silently re-creating it on next startup.
/// </summary>
public class SharedRuleTombstone
{
    /// <summary>
    /// Key of the shared template; one tombstone per template is enough to block its re-creation.
    /// </summary>
    public Guid SharedRuleId { get; set; }
    /// <summary>True = deleted, False = unchecked from shared rules.</summary>
    public bool WasDeleted { get; set; }
    /// <summary>
    /// Moment of deletion or unchecking, kept for audit display.
    /// </summary>
    public DateTime At { get; set; }
    /// <summary>Rule name at deletion time (for display in audit).</summary>
    public string? RuleName { get; set; }
}
