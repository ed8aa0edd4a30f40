namespace Solvedex.Application.Parties;

/// <summary>
/// Datos para guardar o editar una cuenta bancaria de un tercero.
/// Si Id es vacío se crea nueva; si tiene valor se actualiza.
/// </summary>
public sealed class SavePartyBankAccountRequest
{
    /// <summary>
    /// Guid.Empty means create; any other value updates the existing account.
    /// </summary>
    public Guid Id { get; init; }

    public string PartyCode { get; init; } = string.Empty;

    public string? PartyName { get; init; }

    public string BankName { get; init; } = string.Empty;

    /// <summary>
    /// Currency defaults to PEN when the caller does not set it.
    /// </summary>
    public string Currency { get; init; } = "PEN";

    public string AccountNumber { get; init; } = string.Empty;

    public string? AccountType { get; init; }

    public string? Cci { get; init; }

    public string? Notes { get; init; }
}
