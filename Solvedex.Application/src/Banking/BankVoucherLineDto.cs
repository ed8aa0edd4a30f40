namespace Solvedex.Application.Banking;

/// <summary>
/// Voucher line prepared for display; Mes and Origen correspond to Mesv and T in the raw row.
/// </summary>
public class BankVoucherLineDto
{
    public string Mes { get; init; } = string.Empty;
    public string Origen { get; init; } = string.Empty;
    public string Vou { get; init; } = string.Empty;
    public string AccountCode { get; init; } = string.Empty;
    public string? AccountName { get; init; }
    public string Moneda { get; init; } = string.Empty;
    public string Doc { get; init; } = string.Empty;
    public string Numero { get; init; } = string.Empty;
    public string Glosa { get; init; } = string.Empty;
    public decimal Debe { get; init; }
    public decimal Haber { get; init; }
    public decimal Tc { get; init; }
    public DateTime? Fecha { get; init; }
    public string? Pre { get; init; }
    public string? Mpago { get; init; }
    public string? Rut { get; init; }
    public string? PartyName { get; init; }

    /// <summary>Indica si la línea fue registrada por Solvedex (prefijo GTA en el mtv de Fenrino) o ya existía desde Fenrino.</summary>
    public bool IsFromSolvedex { get; init; }

    /// <summary>
    /// Source column text; every line not marked as Solvedex is attributed to Fenrino.
    /// </summary>
    public string Registro => IsFromSolvedex ? "Solvedex" : "FENRINO";

    /// <summary>Descripción de <see cref="Pre"/> para mostrar: "Naturaleza -- Código (Descripción)". Se completa en la UI contra el catálogo de Flujos de Efectivo.</summary>
    public string? PreLabel { get; init; }

    /// <summary>Descripción de <see cref="Mpago"/> para mostrar. Se completa en la UI contra el catálogo de Medios de Pago.</summary>
    public string? MpagoLabel { get; init; }
}
