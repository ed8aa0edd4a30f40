namespace Solvedex.Application.Banking;

/// <summary>
/// One voucher line as read from Fenrino, with Fenrino's own field names.
/// </summary>
public class FenrinoVoucherRawRow
{
    public const string SolvedexMtvPrefix = "GTA";

    public string Mesv { get; init; } = string.Empty;
    public string T { get; init; } = string.Empty;
    public string Vou { get; init; } = string.Empty;
    public string Cuenta { get; init; } = string.Empty;
    public string Moneda { get; init; } = string.Empty;
    public decimal Debe { get; init; }
    public decimal Haber { get; init; }
    public decimal Tc { get; init; }
    public string Doc { get; init; } = string.Empty;
    public string Numero { get; init; } = string.Empty;
    public DateTime? Fecha { get; init; }
    public string Glosa { get; init; } = string.Empty;
    public string Mtv { get; init; } = string.Empty;
    public string Auser { get; init; } = string.Empty;
    public string Mesc { get; init; } = string.Empty;
    public string? Pre { get; init; }
    public string? Mpago { get; init; }
    public string? Rut { get; init; }

    /// <summary>
    /// Case-insensitive prefix check, so both "gta" and "GTA" mark a line that Solvedex wrote.
    /// </summary>
    public bool IsFromSolvedex => Mtv.StartsWith(SolvedexMtvPrefix, StringComparison.OrdinalIgnoreCase);
}
