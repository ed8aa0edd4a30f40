/*
 * Checks that PLE diario lines are grouped into vouchers by Cuo, with the subdiario taken from the
 * part before the dash, and converted against an origin template and FENRINO lookups. Each test
 * builds lines with L and wraps them with Source. It then calls VouImportConverter: ListSubdiarios
 * summarises the source, Convert produces per-voucher rows with status and messages, and ToWrite
 * takes that result plus the same lookups to yield the vouchers and new parties to send.
 * Assertions cover numbering, error reasons, month choice and IGV base splitting.
 */
using Solvedex.Application.Utilities.VouImport;
using Xunit;

namespace Solvedex.Tests;

public class VouImportTests
{
    /// <summary>
    /// Date given to every dated line; its month 03 agrees with the Periodo "20260300" set in L.
    /// </summary>
    private static readonly DateTime Day = new(2026, 3, 10);

    /// <summary>
    /// Identity type "6" is set only when a ruc is passed, and series "F001" only when a numero is
    /// passed, so numero "123" is expected back as "F001-123". Passing dated false leaves
    /// FechaContable null.
    /// </summary>
    private static PleDiarioLine L(string cuo, string seq, string cuenta, decimal debe = 0, decimal haber = 0, string ruc = "",
        string comprobante = "", string numero = "", string glosa = "", string glosaRef = "", bool dated = true) => new()
    {
        Periodo = "20260300", Cuo = cuo, Secuencia = seq, Cuenta = cuenta, Debe = debe, Haber = haber,
        FechaContable = dated ? Day : null, NumeroDocIdentidad = ruc, TipoDocIdentidad = ruc.Length > 0 ? "6" : "",
        TipoComprobante = comprobante, Serie = numero.Length > 0 ? "F001" : "", Numero = numero, Glosa = glosa, GlosaReferencial = glosaRef,
    };

    private static PleDiarioSource Source(params PleDiarioLine[] lines)
    {
        var source = new PleDiarioSource();
        source.Lines.AddRange(lines);
        return source;
    }

    /// <summary>
    /// Subdiario 7 has no entry, which makes its vouchers unmapped in the second test. The
    /// lowercase Libro "c" is expected back as "C" on the IGV line.
    /// </summary>
    private static VouImportTemplate Template() => new()
    {
        Origins = new(StringComparer.OrdinalIgnoreCase)
        {
            ["9"] = new() { Origen = "5" },
            ["2"] = new() { Origen = "11", Libro = "c" },
            ["3"] = new() { Origen = "12", Libro = "V" },
        },
    };

    /// <summary>
    /// Account 6099 is absent, so a voucher using it fails. LastVoucher holds 20 for origin 05,
    /// month 03, so the next voucher there is numbered 21. Only 20100070970 has a known name, so
    /// any other ruc is reported as a new party.
    /// </summary>
    private static FenrinoVouLookups Lookups() => new()
    {
        IsConnected = true,
        Accounts = new(StringComparer.OrdinalIgnoreCase) { "6011", "40111", "4212", "2011", "6111", "1212", "7011" },
        DocumentTypes = new(StringComparer.OrdinalIgnoreCase) { "01" },
        PartyNames = new(StringComparer.OrdinalIgnoreCase) { ["20100070970"] = "PROVEEDOR SA" },
        LastVoucher = new() { [("05", "03")] = 20 },
    };

    [Fact]
    public void PLE_diario_is_converted_into_numbered_FENRINO_vouchers_with_their_register_and_new_parties()
    {
        // Voucher 2-7 carries IGV 36 on a 200 base. Voucher 9-1 books -118 as debe, expected as
        // haber 118, and its two M800x lines are the two skipped destination lines named in the
        // general warning.
        var source = Source(
            L("2-7", "M1", "6011", debe: 200, ruc: "20555555551", glosa: "SERVICIO", glosaRef: "OTRO SAC"),
            L("2-7", "M2", "40111", debe: 36),
            L("2-7", "M3", "4212", haber: 236),
            L("9-1", "M1", "6011", debe: 100, ruc: "20100070970", comprobante: "1", numero: "123", glosa: "COMPRA DE MERCADERIA"),
            L("9-1", "M2", "40111", debe: 18),
            L("9-1", "M3", "4212", debe: -118),
            L("9-1", "M8001", "2011", debe: 100),
            L("9-1", "M8002", "6111", haber: 100));
        var lookups = Lookups();

        var subdiarios = VouImportConverter.ListSubdiarios(source);
        var result = VouImportConverter.Convert(source, Template(), lookups);
        var (vouchers, parties) = VouImportConverter.ToWrite(result, lookups);

        // Subdiario 9 reports 5 lines, so ListSubdiarios counts the destination lines that Convert
        // later skips.
        Assert.Equal([("2", 1, 3, 1), ("9", 1, 5, 1)], subdiarios.Select(s => (s.Subdiario, s.Vouchers, s.Lines, s.IgvLines)));
        Assert.Equal(["Se omitieron 2 líneas de asientos de destino (FENRINO genera los suyos)."], result.GeneralWarnings);
        // Origin 11 has no LastVoucher entry, so its numbering starts at 1.
        Assert.Equal([("05", "03", 21, VouRowStatus.Ok), ("11", "03", 1, VouRowStatus.Warning)],
            result.Vouchers.Select(v => (v.Origen, v.Mes, v.VoucherNumber, v.Status)));
        var compra = result.Vouchers[0].Lines;
        Assert.Equal([("6011", 100m, 0m), ("40111", 18m, 0m), ("4212", 0m, 118m)], compra.Select(l => (l.Cuenta, l.Debe, l.Haber)));
        Assert.Equal(("01", "F001-123", "PROVEEDOR SA"), (compra[0].Doc, compra[0].Numero, compra[0].RazonSocial));
        Assert.All(compra, l => Assert.Equal(("20100070970", "6", "COMPRA DE MERCADERIA"), (l.Ruc, l.TipoDocIdentidad, l.Glosa)));
        var igv = result.Vouchers[1].Lines[1];
        // The taxed base is 200 because 36 is 18 % of 200.
        Assert.Equal(("C", 36m, 200m), (igv.Libro, igv.Igv, igv.Netos[0]));
        Assert.Equal(2, vouchers.Count);
        // The new party's name comes from the line's glosaRef "OTRO SAC".
        Assert.Equal(("20555555551", "OTRO SAC", 1), (Assert.Single(parties).Rut, parties[0].RazonSocial, parties[0].Tipo));
    }

    [Fact]
    public void Unbalanced_unmapped_unknown_excluded_and_already_sent_vouchers_fail_and_take_no_number()
    {
        // Each pair tests one failure. 9-1 is off by 0.01, 7-1 has no origin, 9-2 uses an unknown
        // account, 9-3 is excluded and 9-4 was already sent. Only 9-5 is valid.
        var source = Source(
            L("9-1", "M1", "6011", debe: 10), L("9-1", "M2", "4212", haber: 9.99m),
            L("7-1", "M1", "6011", debe: 10), L("7-1", "M2", "4212", haber: 10),
            L("9-2", "M1", "6099", debe: 10), L("9-2", "M2", "4212", haber: 10),
            L("9-3", "M1", "6011", debe: 10), L("9-3", "M2", "4212", haber: 10),
            L("9-4", "M1", "6011", debe: 10), L("9-4", "M2", "4212", haber: 10),
            L("9-5", "M1", "6011", debe: 10), L("9-5", "M2", "4212", haber: 10));

        // The fourth argument lists Cuo values to exclude, and the fifth maps a Cuo to the voucher
        // id it was already sent as.
        var result = VouImportConverter.Convert(source, Template(), Lookups(), new HashSet<string> { "9-3" },
            new Dictionary<string, string> { ["9-4"] = "05-03-0021" });

        Assert.Equal(
        [
            ("7-1", "El subdiario 7 no tiene origen de FENRINO asignado."),
            ("9-1", "No cuadra: Debe 10.00 ≠ Haber 9.99."),
            ("9-2", "Cuenta(s) que no existen en el plan de FENRINO: 6099."),
            ("9-3", "Excluido manualmente: no se exporta ni se envía."),
            ("9-4", "Ya se envió a FENRINO (05-03-0021)."),
        ], result.Vouchers.Where(v => v.Status == VouRowStatus.Error).Select(v => (v.Cuo, v.MessagesText)));
        // Failed vouchers take no number, so the only valid one still gets 21.
        Assert.Equal(21, result.Vouchers.Single(v => v.Status != VouRowStatus.Error).VoucherNumber);
        Assert.Contains("Subdiarios sin origen de FENRINO: 7. Asígnalos en el paso «Orígenes»; mientras tanto esos asientos quedan con error.", result.GeneralWarnings);
        // ToWrite keeps only non-error vouchers.
        Assert.Single(VouImportConverter.ToWrite(result, Lookups()).Item1);
    }

    /// <summary>
    /// A1 gives month 00 and C1 gives 13 even though the line has a date. An undated M1 line ends
    /// with month 03 but in Error.
    /// </summary>
    [Theory]
    [InlineData("A1", true, "00", VouRowStatus.Ok)]
    [InlineData("C1", true, "13", VouRowStatus.Ok)]
    [InlineData("M1", false, "03", VouRowStatus.Error)]
    public void The_month_comes_from_opening_and_closing_sequences_else_the_date_or_the_period(string seq, bool dated, string mes, VouRowStatus status)
    {
        var source = Source(L("9-1", seq, "6011", debe: 10, dated: dated), L("9-1", seq, "4212", haber: 10, dated: dated));

        var voucher = Assert.Single(VouImportConverter.Convert(source, Template(), Lookups()).Vouchers);

        Assert.Equal((mes, status), (voucher.Mes, voucher.Status));
    }

    [Fact]
    public void An_IGV_below_the_rate_splits_purchases_into_taxed_and_NETO6_but_fails_a_sale()
    {
        // In the purchase, IGV 36 at 18 % covers 200 of the 264 base, leaving 64 as NETO6 in
        // Netos[5]. The sale has the same figures and is expected to fail.
        var source = Source(
            L("2-1", "M1", "6011", debe: 264), L("2-1", "M2", "40111", debe: 36), L("2-1", "M3", "4212", haber: 300),
            L("3-1", "M1", "1212", debe: 300), L("3-1", "M2", "40111", haber: 36), L("3-1", "M3", "7011", haber: 264));

        var result = VouImportConverter.Convert(source, Template(), Lookups());

        var compra = result.Vouchers.Single(v => v.Cuo == "2-1");
        Assert.Equal((200m, 64m), (compra.Lines[1].Netos[0], compra.Lines[1].Netos[5]));
        Assert.Equal("El IGV no es el 18 % de toda la base: 200.00 gravado y 64.00 no gravado (NETO6). Revísalo en FENRINO.", compra.MessagesText);
        var venta = result.Vouchers.Single(v => v.Cuo == "3-1");
        Assert.Equal(VouRowStatus.Error, venta.Status);
        Assert.StartsWith("Venta con 64.00 no gravado", venta.MessagesText);
    }
}
