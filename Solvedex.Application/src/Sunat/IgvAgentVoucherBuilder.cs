using System;
using System.Collections.Generic;
using System.Linq;
using Solvedex.Application.Utilities.FenrinoWrite;

namespace Solvedex.Application.Sunat;

/// <summary>
/// Arma el voucher de una retención o percepción de IGV del agente de retención/percepción.
///
/// Mecánica: DEBE la cuenta de IGV por el monto retenido/percibido; HABER la cuenta por cobrar o por pagar de la
/// factura. Glosa libre. Cuentas en soles.
///
/// Los CÓDIGOS de documento de la línea de IGV (20 retención / 40 percepción) son valores fijos SUNAT (catálogo 02).
/// El código de la factura sale del documento.
/// </summary>
public static class IgvAgentVoucherBuilder
{
    /// <summary>Código SUNAT de "Comprobante de Retención del IGV" (catálogo 02) — fijo.</summary>
    public const string DocRetencion = "20";

    /// <summary>Código SUNAT de "Comprobante de Percepción de IGV" (catálogo 02) — fijo.</summary>
    public const string DocPercepcion = "40";

    /// <summary>
    /// Rates applied to the invoice amount when ranking; the order only matters for readability,
    /// since ranking takes the minimum over all of them.
    /// </summary>
    private static readonly decimal[] RetencionTasas = { 0.03m, 0.06m };

    private static readonly decimal[] PercepcionTasas = { 0.02m, 0.01m, 0.005m };

    /// <summary>Facturas ordenadas por mejor coincidencia del monto con la tasa de <paramref name="kind"/>: 3% y 6%
    /// para la retención; 2%, 1% y 0,5% para la percepción. Cuadra = la diferencia es &lt;= 1 sol. Devuelve también la
    /// primera si es la única que cuadra (o null si no).</summary>
    public static (List<IgvAgentTargetDoc> Ordered, IgvAgentTargetDoc? Exact) Rank(IgvAgentKind kind, decimal monto, IEnumerable<IgvAgentTargetDoc> docs)
    {
        var tasas = kind == IgvAgentKind.Retencion
            ? RetencionTasas
            : PercepcionTasas;
        // Filters dollar invoices and credit notes, then keeps retención invoices with an open
        // balance; percepción also accepts a zero balance if the invoice has a positive amount.
        var ordered = docs
            .Where(d => !d.IsDollar)
            // Una NC (07) no es comprobante a retener: una retención nunca va sobre una nota de crédito.
            .Where(d => d.DocumentTypeCode.Trim() != "07")
            .Where(d => kind == IgvAgentKind.Retencion
                ? d.Balance > 0.004m
                : Math.Abs(d.Balance) > 0.004m || (d.Amount ?? 0m) > 0m)
            .OrderBy(d => tasas.Min(t => Math.Abs((d.Amount ?? Math.Abs(d.Balance)) * t - monto)))
            .ThenByDescending(d => d.IssueDate ?? DateTime.MinValue)
            .ToList();
        // Exact is set only when the best invoice is within 1 sol and no other invoice is; two
        // candidates within tolerance give null so the user must choose.
        var first = ordered.FirstOrDefault();
        var exact = first != null
                    && tasas.Min(t => Math.Abs((first.Amount ?? Math.Abs(first.Balance)) * t - monto)) <= 1m
                    && ordered.Count(d => tasas.Min(t => Math.Abs((d.Amount ?? Math.Abs(d.Balance)) * t - monto)) <= 1m) == 1
                    ? first : null;
        return (ordered, exact);
    }

    /// <summary>Cuenta del IGV del agente: la que <b>la empresa ya usa</b> (cuenta más usada con ese prefijo entre
    /// <paramref name="cuentasUsadas"/>), o la más corta del prefijo que aparezca en el plan; el prefijo pelado si el
    /// plan está vacío o si solo tiene el prefijo. Null si el plan no tiene ninguna del prefijo.</summary>
    public static string? CuentaIgv(IgvAgentKind kind, IEnumerable<string> cuentasUsadas, IReadOnlyDictionary<string, string> plan)
    {
        var prefix = kind.FenrinoAccountPrefix();
        // The most frequent used account with the prefix wins; ties keep the first group
        // encountered. Only when none is used does the plan fallback apply.
        return cuentasUsadas
                   .Where(c => c.StartsWith(prefix, StringComparison.Ordinal))
                   .GroupBy(c => c)
                   .OrderByDescending(g => g.Count())
                   .Select(g => g.Key)
                   .FirstOrDefault()
               ?? (plan.Count == 0
                   ? prefix
                   : plan.Keys
                         .Where(k => k.StartsWith(prefix, StringComparison.Ordinal) && k.Length > prefix.Length)
                         .OrderBy(k => k.Length)
                         .ThenBy(k => k, StringComparer.Ordinal)
                         .FirstOrDefault()
                     ?? (plan.ContainsKey(prefix) ? prefix : null));
    }

    /// <summary>Arma el voucher a partir de los datos ya confirmados por el usuario. <paramref name="monto"/> en
    /// VALOR ABSOLUTO (lo ingresado/derivado).</summary>
    public static (FenrinoVoucherToWrite? Voucher, string? Error) Build(
        IgvAgentKind kind,
        string periodo,
        string origen,
        string? cuentaIgv,
        string rucAgente,
        string comprobante,
        DateTime? fecha,
        decimal monto,
        IgvAgentTargetDoc? doc,
        string cuentaContraparte)
    {
        // Checks run in this order so the first failing input determines the message shown to the
        // user.
        if (monto <= 0m) return (null, "Sin importe");
        if (doc == null) return (null, kind == IgvAgentKind.Retencion ? "Elige la factura retenida" : "Elige la factura del proveedor");
        if (doc.IsDollar) return (null, "La factura está en dólares: regístralo en FENRINO");
        if (string.IsNullOrWhiteSpace(origen)) return (null, "Elige el origen");
        if (string.IsNullOrWhiteSpace(cuentaIgv)) return (null, "No se encontró la cuenta " + kind.FenrinoAccountPrefix() + " en el plan de FENRINO");
        // The invoice's own account takes precedence over the counterpart passed in; both empty
        // leaves no HABER account.
        var cuentaContra = (string.IsNullOrWhiteSpace(doc.ChartAccountCode) ? cuentaContraparte ?? string.Empty : doc.ChartAccountCode).Trim();
        if (cuentaContra.Length == 0) return (null, "Falta la cuenta por cobrar o por pagar de la factura");
        // El HABER va contra la factura: una NC (07) no, y una retención que exceda el saldo de la factura no se
        // puede liquidar.
        if (doc.DocumentTypeCode.Trim() == "07") return (null, "Es una nota de crédito: elige la factura");
        // Half a cent of tolerance absorbs rounding, so balance 29.996 still covers a retención of
        // 30.
        if (kind == IgvAgentKind.Retencion && doc.Balance + 0.005m < monto) return (null, $"La factura tiene saldo por cobrar {doc.Balance:N2}, menor que la retención");

        // A six-character period keeps only its last two characters as the month; any other length
        // is passed through unchanged.
        var mesPeriodo = periodo.Length == 6 ? periodo[4..] : periodo;
        var fechaVou = fecha?.Date ?? DateTime.Today;
        var tipoDoc = kind == IgvAgentKind.Retencion ? DocRetencion : DocPercepcion;
        var label = kind == IgvAgentKind.Retencion ? "Retención" : "Percepción";
        var glosa = $"{label} IGV {comprobante} {doc.DocumentNumber}".Trim();
        // Glosa is cut to 60 characters after trimming.
        if (glosa.Length > 60) glosa = glosa[..60];
        // Both lines use the same rounded amount so the voucher always balances.
        var montoR = Math.Round(monto, 2, MidpointRounding.AwayFromZero);

        var voucher = new FenrinoVoucherToWrite
        {
            Key = $"{label} {rucAgente} {comprobante}",
            Origen = origen.Trim(),
            Mes = mesPeriodo,
            Fecha = fechaVou,
            Lines =
            {
                new FenrinoLineToWrite
                {
                    // The null-forgiving operator is backed by the whitespace check on cuentaIgv
                    // above.
                    Cuenta = cuentaIgv!, Debe = montoR, Glosa = glosa,
                    Doc = tipoDoc, Numero = comprobante, FechaDoc = fechaVou, FechaVencimiento = fechaVou,
                    Rut = rucAgente
                },
                new FenrinoLineToWrite
                {
                    Cuenta = cuentaContra, Haber = montoR, Glosa = glosa,
                    Doc = doc.DocumentTypeCode.Trim().Length > 0 ? doc.DocumentTypeCode.Trim() : "01",
                    Numero = doc.DocumentNumber.Trim(),
                    FechaDoc = doc.IssueDate ?? fechaVou,
                    FechaVencimiento = doc.DueDate ?? doc.IssueDate ?? fechaVou,
                    Rut = rucAgente
                }
            }
        };
        return (voucher, null);
    }
}
