/*
 * Tests the sales import, which maps sheet columns by suggested headers, converts each row into a
 * sale against lookups taken from FENRINO, and then builds balanced vouchers. The lookups used
 * here are fixed: known accounts, document types, one document already registered, the last March
 * voucher and one exchange rate. Conversion gives each row a status, messages and a voucher
 * number, plus blocking errors and general warnings. The builder turns sales into voucher lines
 * and parties. The tests also cover offline conversion, where nothing is looked up.
 */
using Solvedex.Application.Utilities.FenrinoWrite;
using Solvedex.Application.Utilities.SalesImport;
using Xunit;

namespace Solvedex.Tests;

public class SalesImportTests
{
    /// <summary>
    /// The order of these headers matches the positions used by Sale; tests overwrite positions 8
    /// (IGV) and 9 (Total).
    /// </summary>
    private static readonly string[] Headers =
        ["Fecha Emisión", "Tipo Doc", "Serie", "Número", "RUC", "Razón Social", "Moneda", "T.C.", "IGV", "Total", "Estado"];

    /// <summary>
    /// Each row becomes a header-to-value dictionary. Row numbers start at 2, so overrides keyed by
    /// number refer to data row n − 1.
    /// </summary>
    private static SalesSourceTable Table(params object?[][] rows) => new()
    {
        Headers = Headers,
        Rows = rows.Select(r => (IReadOnlyDictionary<string, object?>)Headers.Zip(r).ToDictionary(p => p.First, p => p.Second)).ToList(),
        RowNumbers = rows.Select((_, i) => i + 2).ToList(),
    };

    /// <summary>
    /// Every sale uses series F001 and the same 11-digit client RUC; the exchange rate is empty
    /// unless tc is given.
    /// </summary>
    private static object?[] Sale(string fecha, string tipo, string numero, double igv, double total,
        string moneda = "S", string estado = "", object? tc = null)
        => [fecha, tipo, "F001", numero, "20100070970", "CLIENTE SA", moneda, tc, igv, total, estado];

    private static SalesImportTemplate Template() => new() { Mappings = SalesColumnAutoMapper.Suggest(Headers) };

    /// <summary>
    /// Existing documents are keyed "type|series-number". The last March voucher is 40, so new
    /// March vouchers start at 41. The only exchange rate is for 12 March 2026.
    /// </summary>
    private static FenrinoSalesLookups Lookups() => new()
    {
        IsConnected = true,
        Accounts = new(StringComparer.OrdinalIgnoreCase) { "70121", "40111", "12121", "12122" },
        DocumentTypes = new(StringComparer.OrdinalIgnoreCase) { "01", "03", "07" },
        ExistingDocuments = new(StringComparer.OrdinalIgnoreCase) { "01|F001-9" },
        LastVoucherByMonth = new() { [3] = 40 },
        ExchangeRates = new() { [new DateTime(2026, 3, 12)] = 3.7m },
    };

    [Fact]
    public void Sales_sheet_is_mapped_converted_and_built_into_balanced_FENRINO_vouchers()
    {
        var lookups = Lookups();
        // The dollar sale carries no rate of its own, and the second sale gives its type as the
        // word "Factura".
        var table = Table(Sale("12/03/2026", "01", "11", 9, 59, moneda: "USD"), Sale("10/03/2026", "Factura", "10", 18, 118));

        var result = FenrinoSalesConverter.Convert(table, Template(), lookups);
        var built = SalesVoucherBuilder.Build(result.Sales, SalesNetoLayout.Default, lookups.ExchangeRates);

        Assert.Empty(result.BlockingErrors);
        // Sales come back in date order: the 10 March sale takes 41 and the 12 March sale takes
        // 42. A bare number gets the series in front.
        Assert.Equal(["F001-10", "F001-11"], result.Sales.Select(s => s.Numero));
        Assert.Equal([41, 42], result.Sales.Select(s => s.VoucherNumber));
        // The dollar sale takes the 3.7 rate from the lookups with a warning and uses receivable
        // account 12122. The soles voucher below uses 12121.
        Assert.Equal((SaleRowStatus.Warning, 3.7m, "12122"), (result.Sales[1].Status, result.Sales[1].TipoCambio, result.Sales[1].CuentaPorCobrar));
        Assert.Empty(built.Problems);
        var lines = built.Vouchers[0].Lines;
        // The soles sale: 118 is debited to the receivable, 18 is credited to IGV, and the net 118
        // − 18 = 100 is credited to sales.
        Assert.Equal([("12121", 118m, 0m), ("40111", 0m, 18m), ("70121", 0m, 100m)], lines.Select(l => (l.Cuenta, l.Debe, l.Haber)));
        // Month "03" comes from the March date; origin "02" and book "V" are expected on sales
        // vouchers.
        Assert.Equal((100m, "V", "03", "02"), (lines[1].Netos[0], lines[1].Libro, built.Vouchers[0].Mes, built.Vouchers[0].Origen));
        // Both sales share one client, so one party is produced; the 11-digit RUC gets identity
        // type "6".
        Assert.Equal(("20100070970", "6"), (Assert.Single(built.Parties).Rut, built.Parties[0].TipoDocIdentidad));
    }

    [Fact]
    public void Missing_mappings_and_unknown_accounts_block_the_conversion_before_any_row()
    {
        var template = Template();
        template.Mappings.Remove(SalesField.Igv);
        template.CuentaIgv = "99999";

        var result = FenrinoSalesConverter.Convert(Table(Sale("10/03/2026", "01", "10", 18, 118)), template, Lookups());

        // Blocking errors stop the whole sheet, so no row is converted, and both problems are
        // reported in this order.
        Assert.Empty(result.Sales);
        Assert.False(result.CanExport);
        Assert.Equal(["Falta asignar la columna de «IGV».", "La cuenta de IGV (99999) no existe en el plan de cuentas de FENRINO."], result.BlockingErrors);
    }

    [Fact]
    public void Documents_already_in_FENRINO_or_repeated_in_the_sheet_fail_and_take_no_voucher_number()
    {
        // Row number 5 is the fourth data row, F001-12, which is excluded by hand.
        var overrides = new Dictionary<int, SaleOverride> { [5] = new() { Excluded = true } };
        var table = Table(Sale("10/03/2026", "01", "9", 18, 118), Sale("10/03/2026", "01", "10", 18, 118),
            Sale("11/03/2026", "01", "f001-10", 18, 118), Sale("11/03/2026", "01", "12", 18, 118));

        var result = FenrinoSalesConverter.Convert(table, Template(), Lookups(), overrides);

        // Only the row that passes takes a voucher number (41); failed rows get 0. "f001-10" is
        // kept as typed but counts as a repeat of F001-10, regardless of case.
        Assert.Equal(
            [("F001-10", SaleRowStatus.Ok, 41), ("F001-9", SaleRowStatus.Error, 0), ("F001-12", SaleRowStatus.Error, 0), ("f001-10", SaleRowStatus.Error, 0)],
            result.Sales.Select(s => (s.Numero, s.Status, s.VoucherNumber)));
        Assert.Equal("Ya está registrado en FENRINO (origen 02).", result.Sales[1].MessagesText);
        Assert.Equal("Excluida manualmente: no se exporta.", result.Sales[2].MessagesText);
        Assert.Equal("Está repetido en el Excel.", result.Sales[3].MessagesText);
    }

    /// <summary>
    /// Negative amounts are accepted only on credit/debit notes (type 07). A cancelled state or a
    /// zero total loads the row as ANULADO. Dollars "D" on 10 March fail because the only stored
    /// rate is for the 12th.
    /// </summary>
    [Theory]
    [InlineData("01", "S", -18, -118, "", SaleRowStatus.Error, "Tiene importes negativos y no es una nota de crédito/débito.")]
    [InlineData("07", "S", -18, -118, "", SaleRowStatus.Warning, "Nota de crédito/débito sin documento de referencia.")]
    [InlineData("01", "S", 18, 118, "Anulado", SaleRowStatus.Warning, "Estado anulado: se carga como ANULADO.")]
    [InlineData("01", "S", 0, 0, "", SaleRowStatus.Warning, "Total 0: se carga como ANULADO.")]
    [InlineData("01", "D", 18, 118, "", SaleRowStatus.Error, "Falta el tipo de cambio (venta en dólares) y FENRINO no tiene uno registrado para esa fecha.")]
    public void Amount_state_and_currency_rules_of_a_row(string tipo, string moneda, double igv, double total, string estado,
        SaleRowStatus status, string message)
    {
        var sale = Assert.Single(FenrinoSalesConverter.Convert(Table(Sale("10/03/2026", tipo, "10", igv, total, moneda, estado)), Template(), Lookups()).Sales);

        Assert.Equal(status, sale.Status);
        Assert.Contains(message, sale.Messages);
        // Every row loaded as ANULADO must also carry the AnuladoCode in place of the client RUC.
        Assert.Equal(message.Contains("ANULADO"), sale.IsAnulado && sale.Ruc == FenrinoSalesConverter.AnuladoCode);
    }

    [Fact]
    public void Amounts_written_with_the_old_soles_prefix_are_read_whole()
    {
        // In "S/. 1,180.00" the dot after S/ belongs to the prefix and the comma separates
        // thousands, so the expected values are 180 and 1180.
        var row = Sale("10/03/2026", "01", "10", 0, 0);
        (row[8], row[9]) = ("S/. 180.00", "S/. 1,180.00");

        var sale = Assert.Single(FenrinoSalesConverter.Convert(Table(row), Template(), Lookups()).Sales);

        Assert.Equal((SaleRowStatus.Ok, 180m, 1180m), (sale.Status, sale.Igv, sale.Total));
    }

    [Fact]
    public void A_dot_after_a_currency_sign_stays_the_decimal_point()
    {
        var row = Sale("10/03/2026", "01", "10", 0, 118);
        // Here the dot after the sign is the decimal point, giving 0.50.
        row[8] = "$.50";

        var sale = Assert.Single(FenrinoSalesConverter.Convert(Table(row), Template(), Lookups()).Sales);

        Assert.Equal(0.50m, sale.Igv);
    }

    [Fact]
    public void A_credit_note_is_written_with_its_sides_swapped()
    {
        var lookups = Lookups();
        var result = FenrinoSalesConverter.Convert(Table(Sale("10/03/2026", "07", "10", -18, -118)), Template(), lookups);

        // With NotesNegative set, the credit note's debit and credit sides swap, and its IGV and
        // net are stored negative: −18 and −100.
        var lines = Assert.Single(SalesVoucherBuilder.Build(result.Sales, new SalesNetoLayout { NotesNegative = true }).Vouchers).Lines;

        Assert.Equal([("12121", 0m, 118m), ("40111", 18m, 0m), ("70121", 100m, 0m)], lines.Select(l => (l.Cuenta, l.Debe, l.Haber)));
        Assert.Equal((-18m, -100m), (lines[1].Igv, lines[1].Netos[0]));
    }

    [Fact]
    public void Offline_vouchers_are_numbered_per_month_from_the_template_and_years_are_not_mixed()
    {
        var template = Template();
        template.NumeroVoucherInicial = 7;
        // The second row has its own rate of 3.5, so no lookup is needed offline.
        var table = Table(Sale("10/03/2026", "01", "1", 18, 118), Sale("11/03/2026", "01", "2", 18, 118, tc: 3.5),
            Sale("02/04/2026", "01", "3", 18, 118), Sale("31/12/2025", "01", "4", 18, 118));

        var result = FenrinoSalesConverter.Convert(table, template, FenrinoSalesLookups.Offline("Sin red."));

        // Numbers restart at the template's 7 in each month. The expected 7, 7, 8, 7 fits rows
        // ordered by date: December 7, March 7 and 8, April 7.
        Assert.Equal([7, 7, 8, 7], result.Sales.Select(s => s.VoucherNumber));
        Assert.StartsWith("Sin red. No se validan", result.GeneralWarnings[0]);
        // The first warning notes that offline nothing is validated; the second lists the two
        // years found in the sheet.
        Assert.StartsWith("El Excel tiene ventas de más de un año (2025, 2026)", result.GeneralWarnings[1]);
    }
}
