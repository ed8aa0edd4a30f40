/*
 * Imports sample statements for several Peruvian banks through BankTransactionService and checks
 * the rows it stores; the files are built in memory as Excel workbooks, an HTML table saved as
 * .xls, and text-only PDFs. CompanyAsync sets up the company database and the master row whose RUC
 * and name the files carry, AccountAsync adds one bank account per case, and the byte builders
 * produce each file. The cases cover each Excel reader, the year given to day-month dates around a
 * period's start, and the audit returned when a statement is imported again over rows already
 * linked or sent.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Solvedex.Application.Banking;
using Solvedex.Domain.Entities;
using Solvedex.Persistence;
using Solvedex.Persistence.Banking;
using Solvedex.Persistence.Master;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace Solvedex.Tests;

/// <summary>
/// Bank statements imported through BankTransactionService with the readers in ServiceRegistration's
/// order, into a company registered in the master database (its RUC and name check the files).
/// </summary>
[Collection(MariaDbCollection.Name)]
public sealed class BankStatementImportTests(MariaDbServer server)
{
    /// <summary>
    /// The readers are given in a fixed order, and the master company row is added before the
    /// service is built, so readers that check the holder's RUC and name can find them.
    /// </summary>
    private async Task<(FenrinoWorld World, BankTransactionService Service)> CompanyAsync()
    {
        using var world = await FenrinoWorld.CreateAsync(server);
        var master = await server.NewMasterAsync();
        master.Companies.Add(new Company { Id = world.Company.CompanyId, RUC = "20999999991", RazonSocial = "EMPRESA DE PRUEBA SAC" });
        await master.SaveChangesAsync();
        IBankStatementImporter[] importers =
        [
            new BcpPdfStatementImporter(), new BcpExcelStatementImporter(), new BbvaPdfStatementImporter(),
            new BbvaExcelStatementImporter(), new InterbankPdfStatementImporter(), new ScotiabankPdfStatementImporter(),
            new ScotiabankExcelStatementImporter(), new BancoNacionPdfStatementImporter(), new CajaArequipaPdfStatementImporter(),
            new CajaIcaPdfStatementImporter(),
        ];
        var admin = new CompanyAdminService(master, world.Credentials, DatabaseProvider.MariaDb);
        return (world, new BankTransactionService(world.Companies, world.Company, admin, importers));
    }

    /// <summary>
    /// Each call adds a new bank row as well as the account, with the bank's name also used as
    /// short code and alias, so two BCP cases give two BCP banks.
    /// </summary>
    private static async Task<Guid> AccountAsync(FenrinoWorld world, string bank, string number)
    {
        await using var db = await world.Companies.CreateAsync(world.Company.CompanyId);
        var b = new Bank { Id = Guid.NewGuid(), Name = bank, ShortCode = bank };
        var account = new BankAccount { Id = Guid.NewGuid(), BankId = b.Id, AccountNumber = number, Alias = bank };
        db.AddRange(b, account);
        await db.SaveChangesAsync();
        return account.Id;
    }

    /// <summary>
    /// Every cell is written as text, so readers must parse dates such as 16/03/2026 and amounts
    /// such as -150.25 from strings; the sheet name is always Movimientos.
    /// </summary>
    private static byte[] Workbook(IWorkbook book, params string[][] rows)
    {
        var sheet = book.CreateSheet("Movimientos");
        for (var r = 0; r < rows.Length; r++)
        {
            var row = sheet.CreateRow(r);
            for (var c = 0; c < rows[r].Length; c++) row.CreateCell(c).SetCellValue(rows[r][c]);
        }

        using var stream = new MemoryStream();
        book.Write(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Three heading rows, the column row and three movements. Only the first description varies,
    /// so a second import can differ from the first in that one field; operation 0012345 is
    /// expected back as 12345.
    /// </summary>
    private static byte[] BcpStatement(string firstDescription) => Workbook(new XSSFWorkbook(),
        ["Cuenta", "191-1234567-0-11 - EMPRESA DE PRUEBA SAC"], ["Moneda", "Soles"], ["Tipo de cuenta", "Cuenta Corriente"],
        ["Fecha", "Fecha valuta", "Descripción operación", "Monto", "Saldo", "Nº operación"],
        ["16/03/2026", "16/03/2026", firstDescription, "-150.25", "849.75", "0012345"],
        ["17/03/2026", "17/03/2026", "PAGO FACTURA", "-300.00", "549.75", "12346"],
        ["18/03/2026", "18/03/2026", "COMISION", "-7.50", "542.25", "12347"]);

    /// <summary>
    /// Lines go onto one A4 page 20 points apart from y 800 downward, so seven lines run from 800
    /// to 680 and read back top to bottom.
    /// </summary>
    private static byte[] Pdf(params string[] lines)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var page = builder.AddPage(PageSize.A4);
        for (var i = 0; i < lines.Length; i++) page.AddText(lines[i], 10, new PdfPoint(40, 800 - 20 * i), font);
        return builder.Build();
    }

    [Fact]
    public async Task Excel_statement_of_each_bank_is_read_by_its_own_reader_and_stored()
    {
        var (world, service) = await CompanyAsync();
        // An HTML table under an .xls name, whose rows give only day and month (16-03). The
        // expected date, 16 March 2026, matches the year of the Consulta line; the office column
        // 0486 is expected appended to the description, and N° OPER. 0000456 is expected read as
        // 456.
        const string bbva = "<html><body><table><tr><td>EMPRESA DE PRUEBA SAC</td></tr><tr><td>CUENTA CORRIENTE 0011-0100-0200123456</td></tr>" +
                            "<tr><td>MONEDA : SOLES</td><td>RUC 20999999991</td></tr><tr><td>Consulta: 2026/03/20 09:30</td></tr>" +
                            "<tr><th>FECHA OPER.</th><th>FECHA VALOR</th><th>DESCRIPCIÓN</th><th>OFICINA</th><th>N° OPER.</th><th>CARGO/ABONO</th><th>ITF</th><th>SALDO CONTABLE</th></tr>" +
                            "<tr><td>16-03</td><td>16-03</td><td>TRANSF. RECIBIDA</td><td>0486</td><td>0000456</td><td>1,250.00</td><td>0.00</td><td>3,250.00</td></tr></table></body></html>";
        var cases = new (string Bank, string Account, byte[] File, string Name, (DateTime, decimal, string?, string)[] Expected)[]
        {
            ("BCP", "191-1234567-0-11", BcpStatement("PAGO PROVEEDOR"), "bcp.xlsx",
                [(new(2026, 3, 16), -150.25m, "12345", "PAGO PROVEEDOR"), (new(2026, 3, 17), -300m, "12346", "PAGO FACTURA"), (new(2026, 3, 18), -7.5m, "12347", "COMISION")]),
            ("BCP", "191-7654321-0-22", Workbook(new XSSFWorkbook(), ["Fecha", "Descripcion", "Moneda", "Monto", "Numero de Operacion"], ["19/03/2026", "DEPOSITO", "S/", "45.00", "0777"]),
                "bcp-simple.xlsx", [(new(2026, 3, 19), 45m, "777", "DEPOSITO")]),
            ("BBVA", "0011-0100-0200123456", Encoding.UTF8.GetBytes(bbva), "bbva.xls", [(new(2026, 3, 16), 1250m, "456", "TRANSF. RECIBIDA 0486")]),
            ("Scotiabank", "970-0123456", Workbook(new HSSFWorkbook(), ["EMPRESA DE PRUEBA SAC"], ["Cuenta Corriente  970-0123456"], ["Saldo Contable: S/ 5,000.00"],
                ["Fecha", "Movimiento", "Importe", "Referencia"], ["17/03/2026", "PAGO SERVICIO LUZ", "-80.00", "000987"]),
                "scotiabank.xls", [(new(2026, 3, 17), -80m, "987", "PAGO SERVICIO LUZ")]),
        };

        foreach (var c in cases)
        {
            var accountId = await AccountAsync(world, c.Bank, c.Account);

            var result = await service.ImportStatementAsync(accountId, c.File, c.Name);

            Assert.True(result.Succeeded, $"{c.Name}: {result.Message}");
            var stored = await service.ListTransactionsAsync(accountId);
            // Credit minus debit gives one signed amount per row, so charges such as -150.25
            // compare as negative; rows are sorted by date before comparing.
            Assert.Equal(c.Expected, stored.OrderBy(t => t.TransactionDate).Select(t => (t.TransactionDate, t.Credit - t.Debit, t.Reference, t.Description)));
        }
    }

    [Fact]
    public async Task Bcp_pdf_statement_from_december_into_january_dates_the_january_rows_in_the_new_year()
    {
        var (world, service) = await CompanyAsync();
        var accountId = await AccountAsync(world, "BCP", "191-1234567-0-11");
        // The period runs from 15/12/2025 to 14/01/2026, while the rows carry only day and month,
        // so 20-12 must fall in 2025 and 05-01 in 2026.
        var pdf = Pdf("BANCO DE CREDITO DEL PERU", "ESTADO DE CUENTA CORRIENTE", "EMPRESA DE PRUEBA SAC", "CUENTA 191-1234567-0-11",
            "DEL 15/12/2025 AL 14/01/2026", "20-12 20-12 PAGO PROVEEDOR 150.25- 849.75", "05-01 05-01 COMISION 7.50- 842.25");

        var result = await service.ImportStatementAsync(accountId, pdf, "bcp-diciembre-enero.pdf");

        Assert.True(result.Succeeded, result.Message);
        Assert.Equal([new DateTime(2025, 12, 20), new DateTime(2026, 1, 5)],
            (await service.ListTransactionsAsync(accountId)).Select(t => t.TransactionDate).Order());
    }

    [Fact]
    public async Task Pdf_statement_within_one_year_keeps_a_row_dated_before_its_start_in_that_year()
    {
        var (world, service) = await CompanyAsync();
        // In each row one date falls on 27 February, before a March period that starts on the 1st,
        // and it must stay in 2026. The BCP row puts the operation date first and its value date
        // is 27-02; the Scotiabank row puts 27/02 first, and that date is expected as the
        // transaction date.
        var cases = new (string Bank, string Account, byte[] Pdf, DateTime Date, DateTime ValueDate)[]
        {
            ("BCP", "191-1234567-0-11", Pdf("BANCO DE CREDITO DEL PERU", "ESTADO DE CUENTA CORRIENTE", "EMPRESA DE PRUEBA SAC", "CUENTA 191-1234567-0-11",
                "DEL 01/03/2026 AL 31/03/2026", "02-03 27-02 PAGO PROVEEDOR 25.00 125.00"), new(2026, 3, 2), new(2026, 2, 27)),
            ("Scotiabank", "970-0123456", Pdf("SCOTIABANK PERU", "EMPRESA DE PRUEBA SAC", "CUENTA CORRIENTE 970-0123456", "Desde 01-MAR-2026 Hasta 31-MAR-2026",
                "FECHA CARGO ABONO", "27/02 02/03 COMPRA TARJETA FEBRERO 779101 60.00 3,540.00"), new(2026, 2, 27), new(2026, 3, 2)),
        };

        foreach (var c in cases)
        {
            var accountId = await AccountAsync(world, c.Bank, c.Account);

            var result = await service.ImportStatementAsync(accountId, c.Pdf, "marzo.pdf");

            Assert.True(result.Succeeded, $"{c.Bank}: {result.Message}");
            await using var db = await world.Companies.CreateAsync(world.Company.CompanyId);
            var stored = await db.BankTransactions.SingleAsync(t => t.BankAccountId == accountId);
            Assert.Equal((c.Date, c.ValueDate), (stored.TransactionDate, stored.ValueDate));
        }
    }

    [Fact]
    public async Task Reimport_audit_shows_amount_state_links_outbox_and_what_can_be_replaced()
    {
        var (world, service) = await CompanyAsync();
        var accountId = await AccountAsync(world, "BCP", "191-1234567-0-11");
        await service.ImportStatementAsync(accountId, BcpStatement("PAGO PROVEEDOR"), "marzo.xlsx");
        // The second row becomes Linked, with a link of 300 to invoice F001-25, and the third
        // becomes Processed, with a Sent outbox entry carrying voucher 15; the first stays as
        // imported.
        await using (var db = await world.Companies.CreateAsync(world.Company.CompanyId))
        {
            var stored = await db.BankTransactions.Where(t => t.BankAccountId == accountId).OrderBy(t => t.TransactionDate).ToListAsync();
            var invoice = new AccountPayable { Id = Guid.NewGuid(), SupplierCode = "20100000001", DocumentTypeCode = "01", DocumentNumber = "F001-25" };
            stored[1].Status = BankTransactionStatus.Linked;
            stored[2].Status = BankTransactionStatus.Processed;
            db.AddRange(invoice,
                new BankReconciliationLink { Id = Guid.NewGuid(), BankTransactionId = stored[1].Id, TargetType = ReconciliationTargetType.Payable, DocumentId = invoice.Id, Amount = 300m },
                new IntegrationOutbox { Id = Guid.NewGuid(), BankTransactionId = stored[2].Id, Status = IntegrationOutboxStatus.Sent, ExternalVou = 15, IdempotencyKey = "k-12347" });
            await db.SaveChangesAsync();
        }

        // The same file with only the first description changed: all three rows count as
        // duplicates and none is imported again.
        var result = await service.ImportStatementAsync(accountId, BcpStatement("PAGO PROVEEDOR SAC"), "marzo-otra-vez.xlsx");

        Assert.Equal((0, 3), (result.Imported, result.Duplicates));
        // Only the untouched first row can be replaced, and it alone is flagged as differing from
        // the file. The linked row lists F001-25, and the processed row shows its outbox as
        // Enviado with voucher 15.
        Assert.Equal(
            [
                (-150.25m, "Sin procesar", "", null, null, true, true),
                (-300m, "Vinculado", "F001-25", null, null, false, false),
                (-7.5m, "En FENRINO", "", "Enviado", 15, false, false),
            ],
            result.AlreadyInSolvedex.Select(i => (i.Amount, i.StateLabel, i.LinkSummary, i.OutboxStatusLabel, i.ExternalVou, i.CanReplace, i.FileDataDiffers)));
    }
}
