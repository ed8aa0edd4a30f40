/*
 * Holds one bank account registered for a party as read-only data. It also derives a currency
 * symbol for display.
 */
namespace Solvedex.Application.Parties;

/// <summary>
/// Cuenta bancaria registrada de un tercero (cliente o proveedor).
/// </summary>
public sealed class PartyBankAccountDto
{
    public Guid Id { get; init; }

    public string PartyCode { get; init; } = string.Empty;

    public string? PartyName { get; init; }

    public string BankName { get; init; } = string.Empty;

    public string Currency { get; init; } = "PEN";

    public string AccountNumber { get; init; } = string.Empty;

    public string? AccountType { get; init; }

    public string? Cci { get; init; }

    public string? Notes { get; init; }

    /// <summary>
    /// Only the exact code "USD" gives "US$". Any other value, including the default "PEN" or a
    /// lowercase "usd", gives "S/".
    /// </summary>
    public string CurrencyText => Currency == "USD" ? "US$" : "S/";
}
