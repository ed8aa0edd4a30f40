using Solvedex.Domain.Entities;

namespace Solvedex.Application.Sunat;

// Estado de una fila del cuadre: el comprobante de SUNAT frente a los asientos de retención/percepción de FENRINO.
public enum IgvAgentMatchStatus
{
    // Está en los dos lados y cuadra (mismo comprobante, mismo importe).
    Coincide,

    // Está en los dos lados pero el importe no cuadra.
    Diferencia,

    // SUNAT lo tiene y no se encontró asiento en FENRINO ese periodo (con ese número ni por RUC e importe).
    SoloSunat,

    // Está en FENRINO y SUNAT no tiene un comprobante electrónico que lo respalde (puede ser físico o de otro mes).
    SoloFenrino,

    // En SUNAT figura como revertido (anulado): no da crédito.
    Revertido,

    // Está en FENRINO y aún no se bajó lo de SUNAT para ese mes.
    SinDatosSunat,

    // El comprobante que revierte a otro en SUNAT.
    Reversion,

    Matched = Coincide,
    AmountMismatch = Diferencia,
    MissingInFenrino = SoloSunat,
    OrphanInFenrino = SoloFenrino,
    Ok = Coincide,
    Mismatch = Diferencia,
    MissingInSolvedex = SoloSunat,
    MissingInSunat = SoloFenrino,
    OnlyInFenrino = SoloFenrino,
    SisconCaidoEnSunat = Revertido,
    Reversada = Revertido
}

public sealed class IgvAgentComparisonRow
{
    public IgvAgentMatchStatus Status { get; init; }
    public string Origen { get; init; } = string.Empty;       // "Recibido"·"Emitido" (SUNAT) / "Cargo"·"Abono" (FENRINO)
    public string Comprobante { get; init; } = string.Empty;
    public DateTime? Fecha { get; init; }
    public string Ruc { get; init; } = string.Empty;
    public string RazonSocial { get; init; } = string.Empty;
    public string Regimen { get; init; } = string.Empty;      // "3 %" / "6 %" (SUNAT)
    public decimal? MontoSunat { get; init; }
    public decimal? MontoFenrino { get; init; }
    public string Voucher { get; init; } = string.Empty;
    public string Cuenta { get; init; } = string.Empty;
    public string CentroCosto { get; init; } = string.Empty;
    public string Presupuesto { get; init; } = string.Empty;
    public string Glosa { get; init; } = string.Empty;
    public string Detalle { get; init; } = string.Empty;      // explicación corta de la fila

    public string StatusText => Status switch
    {
        IgvAgentMatchStatus.Coincide => "Coincide",
        IgvAgentMatchStatus.Diferencia => "Diferencia",
        IgvAgentMatchStatus.SoloSunat => "Falta en FENRINO",
        IgvAgentMatchStatus.SoloFenrino => "No está en SUNAT",
        IgvAgentMatchStatus.Revertido => "Revertido en SUNAT",
        _ => "Solo FENRINO"
    };
}

public sealed class IgvAgentComparisonResult
{
    public bool Succeeded { get; init; }
    public string Message { get; init; } = string.Empty;
    public IReadOnlyList<IgvAgentComparisonRow> Rows { get; init; } = Array.Empty<IgvAgentComparisonRow>();
    public bool HasSunat { get; init; }
    public DateTime? SunatDownloadedAt { get; init; }
}

// Cruce SUNAT (agentes emitido + recibido) vs FENRINO (asientos del mes).
// Emparejamiento: por RUC + número de comprobante; y, agotadas las coincidencias por número, por RUC + importe
// (un comprobante puede haberse registrado con otro número que el de SUNAT). Tolerancia del importe:
// 5 céntimos.
public static class IgvAgentComparer
{
    private const decimal Tolerance = 0.05m;

    public static IReadOnlyList<IgvAgentComparisonRow> Compare(IReadOnlyList<SunatAgentCpe>? sunat, IReadOnlyList<FenrinoIgvAgentLine> fenrino,
        IReadOnlyDictionary<string, string> names)
    {
        var rows = new List<IgvAgentComparisonRow>();
        // The pool is a copy, so the caller's list is never changed. Each FENRINO line is removed
        // once it is matched, so it can pair with at most one SUNAT voucher.
        var pool = fenrino.ToList();

        // Vouchers are processed in date, serie and number order, and the amount fallback takes
        // the first pool line that fits. That order decides which line a voucher gets when several
        // share a RUC and amount.
        if (sunat is not null)
            foreach (var cpe in sunat.OrderBy(static c => c.FechaEmision).ThenBy(static c => c.Serie).ThenBy(static c => c.Numero))
            {
                var origen = cpe.Direction == AgentCpeDirection.Recibido ? "Recibido" : "Emitido";
                var name = Name(cpe.Contraparte, names);

                // A received voucher is matched against the Debe column and an issued one against
                // Haber.
                decimal AmountOf(FenrinoIgvAgentLine l) => cpe.Direction == AgentCpeDirection.Recibido ? l.Debe : l.Haber;

                // Reverted vouchers never consume a FENRINO line. Any entry recorded for them ends
                // up as SoloFenrino.
                if (cpe.IsRevertido)
                {
                    rows.Add(new IgvAgentComparisonRow
                    {
                        Status = IgvAgentMatchStatus.Revertido,
                        Origen = origen,
                        Comprobante = cpe.ComprobanteDisplay,
                        Fecha = cpe.FechaEmision,
                        Ruc = cpe.Contraparte,
                        RazonSocial = name,
                        Regimen = cpe.RegimenDisplay,
                        MontoSunat = cpe.Monto,
                        Detalle = "SUNAT lo tiene como revertido: no da crédito."
                    });

                    continue;
                }

                FenrinoIgvAgentLine? byNumber = pool.FirstOrDefault(l =>
                    l.Rut == cpe.Contraparte && string.Equals(l.Serie, cpe.Serie, StringComparison.OrdinalIgnoreCase)
                    && SireProposalParser.NormalizeNumero(l.Numero) == cpe.Numero);

                // The RUC+amount search runs only when nothing matched by number. A line matched
                // this way always falls within the tolerance, so it can only be Coincide.
                var match = byNumber ?? pool.FirstOrDefault(l =>
                    l.Rut == cpe.Contraparte && Math.Abs(AmountOf(l) - cpe.Monto) <= Tolerance);

                if (match is null)
                {
                    rows.Add(new IgvAgentComparisonRow
                    {
                        Status = IgvAgentMatchStatus.SoloSunat,
                        Origen = origen,
                        Comprobante = cpe.ComprobanteDisplay,
                        Fecha = cpe.FechaEmision,
                        Ruc = cpe.Contraparte,
                        RazonSocial = name,
                        Regimen = cpe.RegimenDisplay,
                        MontoSunat = cpe.Monto,
                        Detalle = "SUNAT lo tiene y no se encontró en FENRINO ese mes (ni por número ni por RUC e importe)."
                    });

                    continue;
                }

                pool.Remove(match);
                var monto = AmountOf(match);
                // With a 0.05 tolerance, 100.00 against 100.04 is Coincide and 100.00 against
                // 100.06 is Diferencia. The check compares raw amounts, so a line in dollars is
                // not converted first.
                var cuadra = Math.Abs(monto - cpe.Monto) <= Tolerance;
                var notes = cuadra
                    ? (byNumber is null ? "Cruzado por RUC e importe (en FENRINO con otro número)." : string.Empty)
                    : $"Importe distinto: SUNAT {cpe.Monto:N2}, FENRINO {monto:N2}"
                      + (match.Moneda == "D" ? " (en FENRINO está en dólares)." : ".");

                rows.Add(new IgvAgentComparisonRow
                {
                    Status = cuadra ? IgvAgentMatchStatus.Coincide : IgvAgentMatchStatus.Diferencia,
                    Origen = origen,
                    Comprobante = cpe.ComprobanteDisplay,
                    Fecha = cpe.FechaEmision,
                    Ruc = cpe.Contraparte,
                    RazonSocial = match.RazonSocial.Length > 0 ? match.RazonSocial : name,
                    Regimen = cpe.RegimenDisplay,
                    MontoSunat = cpe.Monto,
                    MontoFenrino = monto,
                    Voucher = match.VoucherDisplay,
                    Cuenta = match.Cuenta,
                    CentroCosto = match.CentroCosto,
                    Presupuesto = match.Presupuesto,
                    Glosa = match.Glosa,
                    Detalle = notes
                });
            }

        foreach (var line in pool)
        {
            rows.Add(new IgvAgentComparisonRow
            {
                Status = sunat is null ? IgvAgentMatchStatus.SinDatosSunat : IgvAgentMatchStatus.SoloFenrino,
                Origen = line.IsCargo ? "Cargo" : "Abono",
                Comprobante = line.DocumentoDisplay,
                Fecha = line.Fecha,
                Ruc = line.Rut,
                RazonSocial = line.RazonSocial,
                MontoFenrino = line.IsCargo ? line.Debe : line.Haber,
                Voucher = line.VoucherDisplay,
                Cuenta = line.Cuenta,
                CentroCosto = line.CentroCosto,
                Presupuesto = line.Presupuesto,
                Glosa = line.Glosa,
                Detalle = sunat is null
                    ? "Aún no se bajó lo de SUNAT para este mes."
                    : line.IsCargo
                        ? "Está en FENRINO y SUNAT no tiene un comprobante electrónico que lo respalde (puede ser físico o de otro mes)."
                        : "Abono (aplicación contra el IGV o retención practicada): revisar."
            });
        }

        return rows;
    }

    /// <summary>
    /// An unknown RUC yields an empty name, never an exception.
    /// </summary>
    private static string Name(string ruc, IReadOnlyDictionary<string, string> names)
        => names.TryGetValue(ruc, out var name) ? name : string.Empty;
}
