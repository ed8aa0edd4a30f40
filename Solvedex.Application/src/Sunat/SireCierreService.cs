/*
 * Builds the close-of-period checks for SIRE sales and purchase proposal rows. ResumenIgv totals
 * IGV for each side and gives the net result. Every amount goes through Signed, which converts
 * dollar rows to soles with the row's exchange rate and negates type "07" documents. The remaining
 * checks test one row at a time: the bancarización threshold, the detracción flag, the document
 * key and the taxpayer's status. SireCierreItem turns a row into display text.
 */
using System.Globalization;

namespace Solvedex.Application.Sunat;

public sealed record SireIgvResumen(bool TieneVentas, bool TieneCompras, decimal IgvVentas, decimal IgvCompras, int ComprobantesVentas, int ComprobantesCompras)
{
    /// <summary>
    /// A positive value means sales IGV exceeds purchase IGV, for example 180 - 120 = 60.
    /// </summary>
    public decimal Resultado => IgvVentas - IgvCompras;
}

public sealed record SireCierreItem(SireProposalRow Row, string Documento, string Contraparte, string Ruc, decimal Total, string Moneda)
{
    /// <summary>
    /// The total is stored as an absolute value. The currency label is "US$" only when the
    /// normalized currency is "USD", otherwise "S/".
    /// </summary>
    public static SireCierreItem From(SireProposalRow r) => new(
        r,
        r.TipoCp + " " + FenrinoAppExport.DocumentNumber(r.Serie, r.Numero),
        r.RazonSocial.Trim(),
        r.NroDocIdentidad.Trim(),
        Math.Abs(r.Total),
        SireComparer.NormalizeCurrency(r.Moneda) == "USD" ? "US$" : "S/");

    /// <summary>
    /// Invariant N2 formatting gives, for example, "S/ 1,234.50" for a total of 1234.5.
    /// </summary>
    public string TotalText => Moneda + " " + Total.ToString("N2", CultureInfo.InvariantCulture);
}

public static class SireCierreChecks
{
    public const decimal BancarizacionSoles = 2000m;
    public const decimal BancarizacionDolares = 500m;

    public static SireIgvResumen ResumenIgv(IReadOnlyList<SireProposalRow> ventas, IReadOnlyList<SireProposalRow> compras)
    {
        var igvVentas = 0m;
        var igvCompras = 0m;
        var comprobantesVentas = 0;
        var comprobantesCompras = 0;

        // A null list is treated as empty. Annulled sales are skipped, and they add neither IGV
        // nor a count.
        foreach (var r in ventas ?? Array.Empty<SireProposalRow>())
        {
            if (SireComparer.IsAnnulled(SireBook.Ventas, r.EstadoComprobante)) continue;
            igvVentas += Signed(r, Math.Abs(r.Igv));
            comprobantesVentas++;
        }

        foreach (var r in compras ?? Array.Empty<SireProposalRow>())
        {
            // Purchase rows of type "03" are left out of both the amount and the count.
            if (r.TipoCp == "03") continue;
            // If any of BaseDg, IgvDg, IgvDgng or IgvDng is nonzero, only IgvDg is used. For
            // example, Igv 18 with IgvDg 10 adds 10.
            var amount = r.BaseDg != 0 || r.IgvDg != 0 || r.IgvDgng != 0 || r.IgvDng != 0 ? Math.Abs(r.IgvDg) : Math.Abs(r.Igv);
            igvCompras += Signed(r, amount);
            comprobantesCompras++;
        }

        // The Tiene flags only show that a list is non-empty, even when every row was skipped.
        // Rounding to two decimals happens once, on the totals.
        return new SireIgvResumen(
            ventas is { Count: > 0 },
            compras is { Count: > 0 },
            Math.Round(igvVentas, 2),
            Math.Round(igvCompras, 2),
            comprobantesVentas,
            comprobantesCompras);
    }

    /// <summary>
    /// For example, USD 100 at rate 3.75 gives 375, and a type "07" row gives -375. When the rate
    /// is null or not positive, the amount is left unconverted.
    /// </summary>
    private static decimal Signed(SireProposalRow r, decimal amount)
    {
        var sol = SireComparer.NormalizeCurrency(r.Moneda) == "USD" && r.TipoCambio is > 0
            ? amount * r.TipoCambio!.Value
            : amount;
        return r.TipoCp == "07" ? -sol : sol;
    }

    public static bool NeedsBancarizacion(SireProposalRow r)
    {
        if (r.TipoCp == "07") return false; // La bancarización no aplica a notas de crédito.
        var total = Math.Abs(r.Total);
        // Both thresholds are inclusive and apply to the absolute total: exactly 500 dollars needs
        // bancarización, while 1999.99 soles does not.
        return SireComparer.NormalizeCurrency(r.Moneda) == "USD" ? total >= BancarizacionDolares : total >= BancarizacionSoles;
    }

    public static bool SujetaDetraccion(SireProposalRow r) => SireComparer.IsYes(r.Detraccion);

    /// <summary>Clave de un comprobante: RUC, serie y número normalizados.</summary>
    public static string DocKey(string ruc, string serie, string numero)
        => $"{ruc.Trim()}|{serie.Trim().ToUpperInvariant()}|{SireProposalParser.NormalizeNumero(numero.Trim())}";

    /// <summary>
    /// Proveedor no activo o no habido en la consulta de contribuyentes: el crédito fiscal de ese comprobante
    /// está en riesgo.
    /// </summary>
    public static bool IsRiskyTaxpayer(string? estado, string? condicion)
    {
        // A null or empty estado or condicion does not count as risky. A value other than ACTIVO
        // or HABIDO in either field is enough, and case is ignored.
        if (!string.IsNullOrEmpty(estado)
            && !estado.Equals("ACTIVO", StringComparison.OrdinalIgnoreCase)) return true;
        return !string.IsNullOrEmpty(condicion)
            && !condicion.Equals("HABIDO", StringComparison.OrdinalIgnoreCase);
    }
}
