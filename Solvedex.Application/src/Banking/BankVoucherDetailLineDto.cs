/*
 * Init-only data holder for one voucher detail line, with no logic of its own.
 */
namespace Solvedex.Application.Banking;

public class BankVoucherDetailLineDto
{
    /// <summary>
    /// Text fields other than AccountName, Rut and PartyName default to empty rather than null;
    /// those three may be null.
    /// </summary>
    public string AccountCode { get; init; } = string.Empty;
    public string? AccountName { get; init; }
    public string Moneda { get; init; } = string.Empty;
    public string Doc { get; init; } = string.Empty;
    public string Numero { get; init; } = string.Empty;
    public string Glosa { get; init; } = string.Empty;
    /// <summary>
    /// Debe, Haber and Tc default to zero when not set.
    /// </summary>
    public decimal Debe { get; init; }
    public decimal Haber { get; init; }
    public decimal Tc { get; init; }
    public string? Rut { get; init; }
    public string? PartyName { get; init; }
}
