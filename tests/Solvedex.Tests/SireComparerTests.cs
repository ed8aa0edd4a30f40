/*
 * Tests the comparison between SUNAT's SIRE proposal and the documents registered in FENRINO, for
 * the purchase and sales books. A proposal is parsed from pipe-separated text into rows, and
 * Compare matches them with current and other-month documents by key. Each row gets a status,
 * field differences and observations, and the comparison gets a summary and a message. Moving
 * proposal amounts between columns, rechecking afterwards, detecting the base from the IGV and
 * normalizing stored keys are tested as separate steps.
 */
using Solvedex.Application.Sunat;
using Xunit;

namespace Solvedex.Tests;

public class SireComparerTests
{
    private const string OwnRuc = "20123456789";

    /// <summary>
    /// Defaults give month "03", origin "11" and voucher "1", which appear as "03-11-1". The base
    /// defaults to total minus IGV.
    /// </summary>
    private static FenrinoRegisterDoc Doc(string tipo, string serie, string numero, string rut, decimal total, decimal igv,
        decimal? baseGravada = null, string mesv = "03", DateTime? fecha = null) => new()
    {
        TipoDoc = tipo, Serie = serie, Numero = numero, Rut = rut, Total = total, Igv = igv,
        BaseGravada = baseGravada ?? total - igv, Mesv = mesv, Origen = "11", Voucher = "1", Moneda = "S",
        FechaDoc = fecha ?? new DateTime(2026, 3, 5), TotalFromAccountLine = true,
    };

    /// <summary>
    /// An 11-digit identity number gets type "6" and any other gets "1"; the base is always total
    /// minus IGV.
    /// </summary>
    private static SireProposalRow Row(string tipo, string serie, string numero, string doc, decimal total, decimal igv,
        DateTime? fecha = null) => new()
    {
        TipoCp = tipo, Serie = serie, Numero = numero, NroDocIdentidad = doc, TipoDocIdentidad = doc.Length == 11 ? "6" : "1",
        Total = total, Igv = igv, BaseImponible = total - igv, Moneda = "PEN", FechaEmision = fecha ?? new DateTime(2026, 3, 5),
    };

    [Fact]
    public void Proposal_file_is_parsed_and_compared_with_the_FENRINO_register()
    {
        // The blank line must be skipped. The last row has type "1" and an empty identity-type
        // column, and the parser is expected to give it type "6".
        const string proposal =
            "RUC|Razón social|Periodo|CAR SUNAT|Fecha de emisión|Tipo CP/Doc.|Serie del CDP|Nro CP o Doc. Nro Inicial (Rango)|Tipo Doc Identidad|Nro Doc Identidad|Apellidos Nombres/ Razón Social|BI Gravado DG|IGV / IPM DG|Total CP|Moneda\r\n" +
            "20123456789|MI EMPRESA|202603|C1|05/03/2026|01|F001|123|6|20100070970|PROVEEDOR SA|100.00|18.00|118.00|PEN\r\n" +
            "20123456789|MI EMPRESA|202603|C2|06/03/2026|01|F001|124|6|20100070970|PROVEEDOR SA|200.00|36.00|236.00|PEN\r\n" +
            "\r\n" +
            "20123456789|MI EMPRESA|202603|C3|07/03/2026|1|E001|7||20555555551|OTRO SAC|50.00|9.00|59.00|PEN\r\n";
        // "00000123" must match "123". The second document has a RUT with a leading 0 and a total
        // of 230 against 236. F002-9 appears only in FENRINO.
        var docs = new[]
        {
            Doc("01", "F001", "00000123", "20100070970", 118, 18),
            Doc("01", "F001", "124", "020100070970", 230, 36, fecha: new DateTime(2026, 3, 6)),
            Doc("01", "F002", "9", "20666666661", 500, 90),
        };

        var parsed = SireProposalParser.Parse(proposal, SireBook.Compras);
        var result = SireComparer.Compare(SireBook.Compras, OwnRuc, parsed.Rows, docs, [], "202603");

        Assert.True(parsed.HeaderDetected);
        Assert.Equal((100m, 18m, "6"), (parsed.Rows[0].BaseImponible, parsed.Rows[0].Igv, parsed.Rows[2].TipoDocIdentidad));
        // Asserted order: the difference first, then the row only in SUNAT, the row only in
        // FENRINO, and the match last.
        Assert.Equal(
            [SireMatchStatus.Diferencia, SireMatchStatus.SoloSunat, SireMatchStatus.SoloFenrino, SireMatchStatus.Coincide],
            result.Rows.Select(r => r.Status));
        Assert.StartsWith("Total: SUNAT", result.Rows[0].Detalle);
        // The key is the RUT without its leading zero, then type-series-number with the number
        // unpadded.
        Assert.Equal("20100070970|01-F001-124", result.Rows[0].Key);
        Assert.Equal("03-11-1", result.Rows[3].VoucherFenrino);
        Assert.Equal((1, 1, 1, 1), (result.Summary.Coinciden, result.Summary.ConDiferencia, result.Summary.SoloSunat, result.Summary.SoloFenrino));
        // SUNAT 118 + 236 + 59 = 413; FENRINO 118 + 230 + 500 = 848.
        Assert.Equal((413m, 848m), (result.Summary.TotalSunat, result.Summary.TotalFenrino));
    }

    [Theory]
    [InlineData("01", SireMatchStatus.Diferencia, false)]
    [InlineData("03", SireMatchStatus.Coincide, true)]
    public void In_sales_the_key_ignores_the_client_but_a_different_client_counts_only_on_invoices(
        string tipo, SireMatchStatus expected, bool observed)
    {
        var sunat = Row(tipo, "X001", "5", "20100070970", 118, 18);
        var fenrino = Doc(tipo, "X001", "0005", "20999999991", 118, 18);

        // In sales the key has no client, so the two pair even though their RUCs differ. On an
        // invoice (01) the other client makes a difference; on a receipt (03) it only adds a
        // "Cliente distinto" observation.
        var row = Assert.Single(SireComparer.Compare(SireBook.Ventas, OwnRuc, [sunat], [fenrino]).Rows);

        Assert.Equal(expected, row.Status);
        Assert.Equal($"{tipo}-X001-5", row.Key);
        Assert.Equal(observed, row.Observaciones.Any(o => o.StartsWith("Cliente distinto")));
    }

    [Fact]
    public void Documents_of_other_months_are_reported_apart_and_the_current_month_wins()
    {
        var rows = new[] { Row("01", "F001", "10", "20100070970", 59, 9), Row("01", "F001", "11", "20100070970", 59, 9) };
        var current = new[] { Doc("01", "F001", "11", "20100070970", 59, 9) };
        var history = new[]
        {
            Doc("01", "F001", "10", "20100070970", 59, 9, mesv: "02"),
            Doc("01", "F001", "11", "20100070970", 59, 9, mesv: "01"),
        };

        // F001-10 exists only in month 02 of the history, so it is reported as OtroMes. F001-11 is
        // in both the current month and month 01, and the current month wins.
        var result = SireComparer.Compare(SireBook.Compras, OwnRuc, rows, current, history, "202603");

        var otroMes = result.Rows.Single(r => r.Numero == "10");
        Assert.Equal(SireMatchStatus.OtroMes, otroMes.Status);
        Assert.Equal("02", otroMes.MesFenrino);
        Assert.StartsWith("Registrado en FENRINO en el mes 02", otroMes.Detalle);
        Assert.Equal(SireMatchStatus.Coincide, result.Rows.Single(r => r.Numero == "11").Status);
        Assert.Contains("1 registrados en otro mes", result.Message);
    }

    [Fact]
    public void A_mistyped_number_is_paired_only_when_a_single_candidate_fits()
    {
        // 1234 against 1243 has a single candidate and is paired; its date (8 March against 5
        // March) is flagged. 2000 has two candidates, 2001 and 2002, so it stays unpaired and both
        // documents remain only in FENRINO.
        var rows = new[] { Row("01", "F001", "1234", "20100070970", 59, 9), Row("01", "F001", "2000", "20100070970", 100, 0) };
        var docs = new[]
        {
            Doc("01", "F001", "1243", "20100070970", 59, 9, fecha: new DateTime(2026, 3, 8)),
            Doc("01", "F001", "2001", "20100070970", 100, 0),
            Doc("01", "F001", "2002", "20100070970", 100, 0),
        };

        var result = SireComparer.Compare(SireBook.Compras, OwnRuc, rows, docs);

        var paired = result.Rows.Single(r => r.Numero == "1234");
        Assert.Equal(SireMatchStatus.Diferencia, paired.Status);
        Assert.Equal("F001-1243", paired.NumeroFenrino);
        Assert.Contains(paired.Campos, c => c.Campo == "Fecha de emisión" && c.Difiere);
        Assert.Equal(SireMatchStatus.SoloSunat, result.Rows.Single(r => r.Numero == "2000").Status);
        Assert.Equal(["2001", "2002"], result.Rows.Where(r => r.Status == SireMatchStatus.SoloFenrino).Select(r => r.Numero));
    }

    [Fact]
    public void Without_FENRINO_every_proposal_row_is_shown_as_only_in_SUNAT()
    {
        // Passing null documents means FENRINO is unavailable; every row goes to SoloSunat and the
        // FENRINO total stays 0.
        var result = SireComparer.Compare(SireBook.Compras, OwnRuc, [Row("01", "F001", "1", "20100070970", 118, 18)], null);

        Assert.False(result.FenrinoAvailable);
        Assert.Equal("FENRINO no está conectado.", Assert.Single(result.Rows).Detalle);
        Assert.Equal((1, 0m), (result.Summary.SoloSunat, result.Summary.TotalFenrino));
        Assert.StartsWith("1 comprobantes en la propuesta de SUNAT", result.Message);
    }

    [Fact]
    public void A_voucher_booked_twice_is_a_difference_even_when_the_summed_amounts_agree()
    {
        var docs = new[] { Doc("01", "F001", "7", "20100070970", 59, 9), Doc("01", "F001", "7", "20100070970", 59, 9) };

        // Two bookings of 59 add up to the proposal's 118, but a document booked twice is still a
        // difference.
        var row = Assert.Single(SireComparer.Compare(SireBook.Compras, OwnRuc, [Row("01", "F001", "7", "20100070970", 118, 18)], docs).Rows);

        Assert.Equal(SireMatchStatus.Diferencia, row.Status);
        Assert.Equal(118m, row.TotalFenrino);
        Assert.Equal("Registrado 2 veces en FENRINO", row.Detalle);
    }

    [Fact]
    public void Purchase_observations_flag_receipts_with_IGV_late_credit_and_detraccion_and_notes_subtract()
    {
        // The receipt carries IGV. The older invoice is dated February 2025, 13 months before
        // period 202603, and is flagged for detraction. The credit note refers to document 2 and
        // is the only one in FENRINO.
        var boleta = Row("03", "B001", "1", "20100070970", 118, 18);
        var vieja = Row("01", "F001", "2", "20100070970", 118, 18, fecha: new DateTime(2025, 2, 1));
        vieja.Detraccion = "1";
        var nota = Row("07", "F001", "3", "20100070970", 50, 0);
        nota.RefNumero = "2";
        var docs = new[] { Doc("07", "F001", "3", "20100070970", 50, 0) };

        var result = SireComparer.Compare(SireBook.Compras, OwnRuc, [boleta, vieja, nota], docs, null, "202603");

        Assert.Contains("Boleta de venta con IGV: no da derecho a crédito fiscal", result.Rows.Single(r => r.Numero == "1").Observaciones);
        var late = result.Rows.Single(r => r.Numero == "2");
        Assert.Contains("Emitido hace 13 meses: fuera del plazo de 12 meses para usar el crédito fiscal", late.Observaciones);
        Assert.True(late.SujetaDetraccion);
        Assert.Empty(result.Rows.Single(r => r.Numero == "3").Observaciones);
        // The note's 50 is subtracted, giving −50; the receipt and the old invoice are the two
        // rows with observations.
        Assert.Equal(-50m, result.Summary.TotalFenrino);
        Assert.Equal(2, result.Summary.ConObservaciones);
    }

    [Fact]
    public void Moving_the_proposal_amounts_to_no_gravado_turns_the_difference_into_a_match()
    {
        // FENRINO books 118 with no taxed base or IGV, while the proposal shows a base of 100 plus
        // 18 IGV, so the row starts as a difference.
        var docs = new[] { Doc("01", "F001", "9", "20100070970", 118, 0, baseGravada: 0) };
        var result = SireComparer.Compare(SireBook.Compras, OwnRuc, [Row("01", "F001", "9", "20100070970", 118, 18)], docs);
        var row = Assert.Single(result.Rows);
        Assert.Equal(SireMatchStatus.Diferencia, row.Status);

        // SetMovimientos changes the row's proposal amounts in place. RecheckMovedColumns then
        // updates the row's status and rebuilds the summary.
        row.SetMovimientos(SireColumnMoves.Default(false), false);
        var rechecked = SireComparer.RecheckMovedColumns(result);

        Assert.Equal(SireMatchStatus.Coincide, row.Status);
        Assert.Equal((1, 0), (rechecked.Summary.Coinciden, rechecked.Summary.ConDiferencia));
    }

    [Fact]
    public void Moving_base_and_tax_to_the_dgng_columns_moves_both()
    {
        var docs = new[] { Doc("01", "F001", "9", "20100070970", 118, 18) };
        var row = Assert.Single(SireComparer.Compare(SireBook.Compras, OwnRuc, [Row("01", "F001", "9", "20100070970", 118, 18)], docs).Rows);

        // Each move names a source and a target column. Moving base and IGV together empties the
        // taxed columns: 100 and 18 land in the DGNG columns.
        row.SetMovimientos([new(SireColumnMoves.BaseGravada, SireColumnMoves.BaseDgng), new(SireColumnMoves.Igv, SireColumnMoves.IgvDgng)], false);

        Assert.Equal((0m, 0m, 100m, 18m), (row.Sunat!.BaseImponible, row.Sunat.Igv, row.Sunat.BaseDgng, row.Sunat.IgvDgng));
    }

    /// <summary>
    /// 18 of IGV gives a base of 100 whether the nets come as one 100 or as 60 + 40. An IGV of
    /// 0.001 gives base 0. 7 on 100 fits no rate the method accepts, so no base is returned.
    /// </summary>
    [Theory]
    [InlineData(18, new double[] { 100 }, 100.0)]
    [InlineData(18, new double[] { 60, 40 }, 100.0)]
    [InlineData(0.001, new double[] { 100 }, 0.0)]
    [InlineData(7, new double[] { 100 }, null)]
    public void Base_is_detected_from_the_IGV_only_at_a_known_rate(double igv, double[] netos, double? expected)
    {
        Assert.Equal((decimal?)expected, SireComparer.DetectBase((decimal)igv, netos.Select(n => (decimal)n).ToList()));
    }

    /// <summary>
    /// The leading 0 of the RUT is dropped, the type is padded to two digits, and leading zeros of
    /// the series and the number are dropped. A key without separators comes back unchanged.
    /// </summary>
    [Theory]
    [InlineData("020100070970|1-0001-000123", "20100070970|01-1-123")]
    [InlineData("01-F001-00045", "01-F001-45")]
    [InlineData("F001", "F001")]
    public void Stored_keys_are_brought_to_the_current_normal_form(string stored, string expected)
    {
        Assert.Equal(expected, SireComparer.NormalizeStoredKey(stored));
    }
}
