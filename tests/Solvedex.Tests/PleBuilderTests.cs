/*
 * Pure unit tests of PleBuilder, with no database. PrepareEntries turns PleSourceLine rows for a
 * year and month into ordered, numbered entries and appends every problem it finds to the caller's
 * PleIssue list. The other methods build pipe-separated book lines from those entries: Periodo and
 * DiarioLines for the journal, MayorLines for the ledger, Caja11Lines and Caja12Lines for cash and
 * bank, plus FileName and BankFromPlanName.
 */
using Solvedex.Application.Sunat;
using Xunit;

namespace Solvedex.Tests;

public class PleBuilderTests
{
    /// <summary>
    /// Defaults give a soles line (moneda "S") of origin 5, voucher 12, month 03, dated 10/03/2026,
    /// with no party or document.
    /// </summary>
    private static PleSourceLine Line(string mtv, string cuenta, decimal debe = 0, decimal haber = 0, string mesv = "03",
        string origen = "5", string voucher = "12", string moneda = "S", decimal tc = 0, DateTime? fecha = null,
        string glosa = "Compra", string rut = "", string tipoDoc = "", string serie = "", string numero = "", string medio = "")
        => new()
        {
            Mesv = mesv, Origen = origen, Voucher = voucher, Mtv = mtv, Cuenta = cuenta, Debe = debe, Haber = haber,
            Moneda = moneda, TipoCambio = tc, Fecha = fecha ?? new DateTime(2026, 3, 10), Glosa = glosa, Rut = rut,
            TipoDoc = tipoDoc, Serie = serie, Numero = numero, MedioPago = medio,
        };

    /// <summary>
    /// An empty set of chart accounts.
    /// </summary>
    private static readonly HashSet<string> NoPlan = [];

    [Fact]
    public void Diario_and_Mayor_books_are_written_the_way_the_PLE_service_calls_the_builder()
    {
        var issues = new List<PleIssue>();
        var source = new[]
        {
            Line("10", "4212", haber: 118),
            Line("1", "6011", debe: 100, glosa: "Compra | mercaderia", rut: "20100070970", tipoDoc: "1", numero: "F001-123"),
            Line("2", "40111", debe: 18, numero: "X-9"),
        };

        // CUO "0305000012" is month 03, origin 5 padded to 05 and voucher 12 padded to 000012.
        var entries = PleBuilder.PrepareEntries(2026, 3, source, new HashSet<string> { "6011", "40111", "4212" }, issues);
        var periodo = PleBuilder.Periodo(2026, 3);
        var diario = PleBuilder.DiarioLines(periodo, entries);

        Assert.Empty(issues);
        // MTVs "10", "1" and "2" are ordered numerically and renumbered M1 to M3. The pipe in the
        // glosa is removed, "F001-123" splits into series F001 and number 123, and soles become
        // PEN.
        Assert.Equal(
        [
            "20260300|0305000012|M1|6011|||PEN|6|20100070970|01|F001|123|10/03/2026||10/03/2026|Compra mercaderia||100.00|0.00||1|",
            "20260300|0305000012|M2|40111|||PEN||||||10/03/2026||10/03/2026|Compra||18.00|0.00||1|",
            "20260300|0305000012|M3|4212|||PEN||||||10/03/2026||10/03/2026|Compra||0.00|118.00||1|",
        ], diario);
        // Ledger lines come out ordered by account code.
        Assert.Equal(["40111", "4212", "6011"], PleBuilder.MayorLines(periodo, entries).Select(l => l.Split('|')[3]));
        // The last argument says whether the book has content; the two expected names differ in
        // that position.
        Assert.Equal("LE2012345678920260300050100001111.txt", PleBuilder.FileName("20123456789", 2026, 3, PleBook.Diario, diario.Count > 0));
        Assert.Equal("LE2012345678920260300010200001011.txt", PleBuilder.FileName("20123456789", 2026, 3, PleBook.CajaCuentaCorriente, false));
    }

    [Fact]
    public void Rounding_gap_is_absorbed_only_in_dollar_vouchers_and_a_dollar_line_without_rate_is_an_error()
    {
        var issues = new List<PleIssue>();
        var source = new[]
        {
            Line("1", "1041", debe: 10.00m, voucher: "1", moneda: "D", tc: 3.5m),
            Line("2", "4212", haber: 4.99m, voucher: "1", moneda: "D", tc: 3.5m),
            Line("3", "4213", haber: 5.00m, voucher: "1", moneda: "D", tc: 3.5m),
            Line("1", "1041", debe: 10.00m, voucher: "2"),
            Line("2", "4212", haber: 9.97m, voucher: "2"),
            Line("1", "1041", debe: 7m, voucher: "3", moneda: "D"),
            Line("2", "4212", haber: 7m, voucher: "3", moneda: "D"),
        };

        // In voucher 1, 10.00 × 3.5 = 35.00 against 4.99 × 3.5 = 17.465, rounded to 17.47, and
        // 5.00 × 3.5 = 17.50, which sum to 34.97.
        var entries = PleBuilder.PrepareEntries(2026, 3, source, NoPlan, issues);

        // Voucher 1: 35.00 against 17.47 + 17.50; the 0.03 goes to the largest Haber line.
        var v1 = entries.Where(e => e.Voucher == "1").ToList();
        Assert.Equal(v1.Sum(e => e.Debe), v1.Sum(e => e.Haber));
        Assert.Equal(17.53m, v1.Single(e => e.Cuenta == "4213").Haber);
        Assert.All(v1, e => Assert.Equal("USD", e.MonedaIso));
        // Issue vouchers are named month-origin-voucher, so "03-5-1" is voucher 1 of origin 5 in
        // March.
        Assert.Contains(issues, i => i.Voucher == "03-5-1" && i.Severity == PleIssueSeverity.Advertencia && i.Message.StartsWith("Descuadre de 0.03"));
        // Voucher 2 (soles) keeps its gap and is reported as unbalanced.
        Assert.Equal(9.97m, entries.Single(e => e.Voucher == "2" && e.Cuenta == "4212").Haber);
        Assert.Contains(issues, i => i.Voucher == "03-5-2" && i.Severity == PleIssueSeverity.Error && i.Message.StartsWith("Asiento descuadrado"));
        // Voucher 3: no exchange rate, amounts kept as they are.
        Assert.Equal(7m, entries.Single(e => e.Voucher == "3" && e.Cuenta == "1041").Debe);
        // The dollar voucher with no rate gives two errors, matching its two lines.
        Assert.Equal(2, issues.Count(i => i.Voucher == "03-5-3" && i.Severity == PleIssueSeverity.Error));
    }

    [Fact]
    public void Negative_amounts_change_column_zero_lines_leave_no_gap_and_mixed_lines_are_errors()
    {
        var issues = new List<PleIssue>();
        var source = new[]
        {
            Line("1", "1011", debe: -50),
            Line("2", "1012"),
            Line("3", "6011", debe: 50),
            Line("4", "6012", debe: 5, haber: 5),
        };

        // The negative debit of 50 moves to the Haber as 50. The all-zero line is dropped, and the
        // remaining three are renumbered M1 to M3 with no gap.
        var entries = PleBuilder.PrepareEntries(2026, 3, source, NoPlan, issues);

        Assert.Equal(["M1", "M2", "M3"], entries.Select(e => e.Correlativo));
        Assert.Equal((0m, 50m), (entries[0].Debe, entries[0].Haber));
        Assert.Contains(issues, i => i.Message.Contains("importe negativo en el Debe"));
        Assert.Contains(issues, i => i.Severity == PleIssueSeverity.Info && i.Message.StartsWith("1 líneas con Debe y Haber en cero"));
        // The line with 5 in both columns is kept and reported as an error.
        Assert.Contains(issues, i => i.Severity == PleIssueSeverity.Error && i.Message.Contains("Debe y Haber a la vez"));
    }

    [Fact]
    public void Period_checks_exempt_opening_vouchers_and_flag_unknown_accounts_and_blank_glosas()
    {
        var issues = new List<PleIssue>();
        var feb = new DateTime(2026, 2, 27);
        var source = new[]
        {
            Line("1", "1011", debe: 10, mesv: "00", fecha: feb),
            Line("2", "5011", haber: 10, mesv: "00", fecha: feb),
            Line("1", "1011", debe: 10, fecha: feb, glosa: " "),
            Line("2", "9999", haber: 10),
        };

        // Month-00 lines are opening lines: they take the A prefix, sort before the M lines and
        // keep CUO month 00. Their February date is not counted as out of period, unlike the March
        // line dated 27/02/2026.
        var entries = PleBuilder.PrepareEntries(2026, 3, source, new HashSet<string> { "1011", "5011" }, issues);

        Assert.Equal(["A1", "A2", "M1", "M2"], entries.Select(e => e.Correlativo));
        Assert.Equal("0005000012", entries[0].Cuo);
        // A blank glosa is replaced with ASIENTO followed by origin-voucher, here 5-12.
        Assert.Equal("ASIENTO 5-12", entries[2].Glosa);
        Assert.Contains(issues, i => i.Message.StartsWith("1 líneas tienen fecha fuera de 03/2026"));
        // 9999 is not in the chart set passed in, so it is an error.
        Assert.Contains(issues, i => i.Severity == PleIssueSeverity.Error && i.Message.StartsWith("La cuenta 9999 "));
        Assert.Contains(issues, i => i.Message.StartsWith("1 líneas sin glosa"));
    }

    [Fact]
    public void Caja_books_split_cash_and_bank_accounts_and_fill_bank_entity_account_and_payment_method()
    {
        var issues = new List<PleIssue>();
        var source = new[]
        {
            Line("1", "10411", debe: 100, rut: "20100070970", medio: "1", tipoDoc: "1", numero: "OP-55"),
            Line("2", "10421", debe: 20),
            Line("3", "1011", haber: 120),
        };
        // Bank accounts are keyed by chart prefix: 10411 takes 1041 over the shorter 104, while
        // 10421 has only 104 to match.
        var entries = PleBuilder.PrepareEntries(2026, 3, source, NoPlan, issues);
        var banks = new Dictionary<string, PleBankAccount>
        {
            ["104"] = new("104", "11", "0011-999", "BBVA"),
            ["1041"] = new("1041", "02", "193-1234567", "BCP"),
            ["1049"] = new("1049", "99", "555", "Banco raro"),
        };
        // Maps a RUC to the party name written in the Caja 1.2 lines.
        var names = new Dictionary<string, string> { ["20100070970"] = "PROVEEDOR SA" };

        // Only the 104 accounts reach Caja 1.2 and only the 1011 line reaches Caja 1.1.
        var caja12 = PleBuilder.Caja12Lines("20260300", entries, banks, names, issues);
        var caja11 = PleBuilder.Caja11Lines("20260300", entries);

        // Payment method "1" is padded to 001, the RUC line carries 6 with the name from names,
        // and OP-55 gives the number 55.
        Assert.Equal("20260300|0305000012|M1|02|193-1234567|10/03/2026|001|Compra|6|20100070970|PROVEEDOR SA|55|100.00|0.00|1|", caja12[0]);
        // 10421 falls under the registered 104 (BBVA); payment method defaults to 999 and the party to VARIOS.
        Assert.Equal("20260300|0305000012|M2|11|0011-999|10/03/2026|999|Compra|0|0|VARIOS|12|20.00|0.00|1|", caja12[1]);
        Assert.Equal(2, caja12.Count);
        Assert.Equal("1011", Assert.Single(caja11).Split('|')[3]);
        // The 1049 entry is registered with entity code 99, and an issue naming «Banco raro» is
        // raised for it.
        Assert.Contains(issues, i => i.Message.Contains("«Banco raro»"));
    }

    [Theory]
    [InlineData("BCP Cta Cte 193-1234567-0-12 S/", "02", "193-1234567-0-12")]
    [InlineData("Banco de la Nación", "18", "104101")]
    [InlineData("Cuenta recaudadora 1234567", "99", "1234567")]
    [InlineData("Caja chica", null, null)]
    public void Bank_data_is_read_from_the_plan_account_name(string name, string? entity, string? number)
    {
        // Reads the entity code and account number from the plan account's name. When the name has
        // no number, the account code 104101 is used, and a name with no bank gives null.
        var bank = PleBuilder.BankFromPlanName("104101", name);

        Assert.Equal(entity, bank?.EntityCode);
        Assert.Equal(number, bank?.AccountNumber);
    }
}
