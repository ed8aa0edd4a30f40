/*
 * Records a bank account held by a party, found by party code, with bank, number, optional CCI and
 * currency.
 */
using Solvedex.Domain.Common;

namespace Solvedex.Domain.Entities;

public class PartyBankAccount : AuditableEntity
{
    public Guid Id { get; set; }
    public string PartyCode { get; set; } = string.Empty;
    public string? PartyName { get; set; }
    public string BankName { get; set; } = string.Empty;
    /// <summary>
    /// Free text, not BankAccountType, so nothing checks it against that enum.
    /// </summary>
    public string? AccountType { get; set; }   // Corriente / Ahorros / CTS
    /// <summary>
    /// Defaults to PEN when not given.
    /// </summary>
    public string Currency { get; set; } = "PEN";
    public string AccountNumber { get; set; } = string.Empty;
    public string? Cci { get; set; }
    public string? Notes { get; set; }
}
