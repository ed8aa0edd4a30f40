/*
 * Turns SIRE comparison rows into object arrays laid out column by column under Headers. Build
 * skips rows without a SUNAT record and formats dates, document types and numbers through the
 * private helpers. It writes every amount as an absolute value in the columns from FirstAmount to
 * LastAmount.
 */
using System.Globalization;

namespace Solvedex.Application.Sunat;

public static class FenrinoSireFormatExport
{
    /// <summary>Primera columna del bloque de importes (B.I. A).</summary>
    public const int FirstAmount = 10;
    /// <summary>Última columna del bloque de importes (Total).</summary>
    public const int LastAmount = 21;

    public sealed record Row(SireComparisonRow Source, object[] Values);

    /// <summary>
    /// Build fills values in exactly this order across 29 columns, with B.I. A at index 10 and
    /// Total at index 21.
    /// </summary>
    public static readonly string[] Headers = { "Fecha", "Doc", "Serie", "Número", "R.Fecha", "R.Doc", "R.Número", "Doc", "Número", "Razón Social", "B.I. A", "B.I. B", "B.I. C", "A.no.G.", "I.S.C.", "I.G.V. A 18%", "I.G.V. A 10.5%", "I.G.V. B", "I.G.V. C", "OTROS T.", "IMP.BOLSA", "Total", "M", "T/C", "D. Fecha", "D. Número", "Fecha Ven.", "T.Bien", "Glosa" };

    public const string EmptyDate = "/  /";

    /// <summary>
    /// A missing date is written as the EmptyDate placeholder rather than left blank.
    /// </summary>
    private static string Date(DateTime? d) => d?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? EmptyDate;

    private static string Tipo(string code)
    {
        var c = code.Trim();
        // A single digit is zero-padded, so "1" becomes "01". Other codes pass through trimmed.
        return c.Length == 1 && char.IsDigit(c[0]) ? "0" + c : c;
    }

    private static string Numero(string n)
    {
        var d = n.Trim().TrimStart('0');
        // Leading zeros are dropped, so "000123" gives "123". An all-zero "000" gives "0", and
        // blank input stays empty.
        return d.Length == 0 && n.Trim().Length > 0 ? "0" : d;
    }

    public static List<Row> Build(IReadOnlyList<SireComparisonRow> rows)
    {
        var output = new List<Row>();
        foreach (var row in rows)
        {
            var r = row.Sunat;
            if (r is null) continue;
            var usd = SireComparer.NormalizeCurrency(r.Moneda) == "USD";
            // When any per-destination base or IGV amount is nonzero, the first-destination base
            // and IGV are used instead of the overall totals.
            var hasDetail = r.BaseDg != 0 || r.IgvDg != 0 || r.BaseDgng != 0 || r.IgvDgng != 0 || r.BaseDng != 0 || r.IgvDng != 0;
            var baseBruta = Math.Abs(hasDetail ? r.BaseDg : r.BaseImponible);
            var igvBruto = Math.Abs(hasDetail ? r.IgvDg : r.Igv);
            // For example, base 100 with IGV 10.5 gives 0.105, which lands in the 10.5% column.
            // IGV 18 gives 0.18, which stays in the common column. A zero base gives a rate of 0.
            var tasa = baseBruta > 0 ? igvBruto / baseBruta : 0m;
            // El formato SIRE separa la porción al 10.5% en la columna de leyenda, no en el importe IGV común.
            var es105 = tasa > 0.095m && tasa < 0.115m;

            // The reference reads series-number, so F001 and 00045 give F001-45. It is empty when
            // there is no reference number.
            var documentoRef = r.RefNumero.Trim().Length == 0 ? string.Empty : (r.RefSerie.Trim().Length > 0 ? r.RefSerie.Trim() + "-" : string.Empty) + Numero(r.RefNumero);
            var conDetraccion = SireComparer.IsYes(r.Detraccion);

            // The currency column is D for USD and S otherwise. The exchange rate is printed with
            // three decimals only for USD with a positive rate. The due date falls back to the
            // issue date. Glosa defaults to "Compras" when blank and is cut to 60 characters.
            var values = new object[]
            {
                Date(r.FechaEmision), Tipo(r.TipoCp), r.Serie.Trim().ToUpperInvariant(), Numero(r.Numero), r.RefNumero.Trim().Length > 0 ? Date(r.RefFecha) : EmptyDate, r.RefNumero.Trim().Length > 0 ? Tipo(r.RefTipo) : string.Empty, documentoRef,
                r.TipoDocIdentidad.Trim(), r.NroDocIdentidad.Trim(), r.RazonSocial.Trim(),
                baseBruta,
                Math.Abs(r.BaseDgng), Math.Abs(r.BaseDng), Math.Abs(r.NoGravadoTotal), Math.Abs(r.Isc),
                es105 ? 0m : Math.Abs(igvBruto), es105 ? Math.Abs(igvBruto) : 0m, Math.Abs(r.IgvDgng), Math.Abs(r.IgvDng), Math.Abs(r.OtrosTributos), Math.Abs(r.Icbper), Math.Abs(r.Total),
                usd ? "D" : "S", usd && r.TipoCambio is decimal tc && tc > 0 ? tc.ToString("0.000", CultureInfo.InvariantCulture) : string.Empty,
                EmptyDate, conDetraccion ? "0000" : string.Empty,
                Date(r.FechaVencimiento ?? r.FechaEmision), string.Empty,
                (row.Glosa.Trim().Length > 0 ? row.Glosa.Trim() : "Compras").Length > 60 ? (row.Glosa.Trim().Length > 0 ? row.Glosa.Trim() : "Compras").Substring(0, 60) : (row.Glosa.Trim().Length > 0 ? row.Glosa.Trim() : "Compras")
            };
            output.Add(new Row(row, values));
        }
        return output;
    }
}
