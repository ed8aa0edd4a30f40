/*
 * Exercises the company's services inside a FenrinoWorld: a company database and a FENRINO
 * database on the MariaDB fixture. The world also supplies the company context factory
 * (Companies), the current company, integration settings and credentials. Each test builds its own
 * world and seeds rows, either through a company DbContext or with raw SQL via RowsAsync. It then
 * calls one service and reads back through a fresh context or SQL to see what was stored. Most
 * tests construct services by hand. One resolves them from ProgramServices inside a scope, the
 * same wiring the program uses.
 */
using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Accounting;
using Solvedex.Application.Auditing;
using Solvedex.Application.Integrations;
using Solvedex.Application.Parties;
using Solvedex.Application.Utilities.FenrinoWrite;
using Solvedex.Application.Utilities.SalesImport;
using Solvedex.Domain.Entities;
using Solvedex.DniLookup.StandIn;
using Solvedex.Persistence.CompanyDb;
using Solvedex.Persistence.Services;
using Solvedex.Persistence.Utilities;
using Xunit;

namespace Solvedex.Tests;

/// <summary>
/// The company's services over its database and its FENRINO on the test MariaDB: accounting rules,
/// party profiles, the supplier import from FENRINO, exchange rates, the outbox sent into FENRINO, the sales sheet, and the DNI/RUC
/// lookup against the Decolecta stand-in.
/// </summary>
[Collection(MariaDbCollection.Name)]
public sealed class CompanyServiceTests(MariaDbServer server)
{
    /// <summary>
    /// The movements are dated on this day, and it is also the date expected for the FENRINO
    /// exchange-rate fallback.
    /// </summary>
    private static readonly DateTime March15 = new(2026, 3, 15);

    [Fact]
    public async Task Saved_rule_matches_a_pending_bank_movement_by_its_text()
    {
        using var world = await FenrinoWorld.CreateAsync(server);
        await using var master = await server.NewMasterAsync();
        var rules = new AccountingRuleService(world.Companies, world.Company, master);
        var movement = await world.AddMovementAsync("COMISION MANTENIMIENTO CTA 0042", 25m, March15);

        // The name is empty and the pattern is padded and lowercase. The rule's expected name
        // "mantenimiento" shows the trimmed pattern becomes the name. Its match against the
        // uppercase movement text shows matching ignores case.
        var saved = await rules.SaveAsync(new SaveAccountingRuleRequest { Name = "", DescriptionContains = " mantenimiento ", AccountCode = "6391" });
        // Exactly one group is expected: the saved rule with the one pending movement as its only
        // candidate.
        var group = Assert.Single(await rules.GetUnprocessedMatchesAsync());

        Assert.True(saved.Succeeded);
        Assert.Equal(("mantenimiento", "6391"), (group.Rule.Name, group.Rule.AccountCode));
        Assert.Equal(movement.Id, Assert.Single(group.Candidates).BankTransactionId);
        // The per-transaction lookup must pick the same rule as the grouped view.
        Assert.Equal("6391", (await rules.MatchRuleForTransactionAsync(movement.Id))?.AccountCode);
    }

    [Fact]
    public async Task Supplier_import_from_fenrino_adds_new_ones_and_keeps_a_name_the_user_set()
    {
        using var world = await FenrinoWorld.CreateAsync(server);
        // Three codes have TIPO '1' and one has TIPO '2'. The last does not appear among the
        // suppliers afterwards.
        await world.RowsAsync("INSERT INTO mdh_pc (RUT, RS, TIPO) VALUES ('20100000001', 'NUEVO SAC', '1'), " +
                              "('20100000002', 'FENRINO SAC', '1'), ('20100000003', 'FENRINO DOS SAC', '1'), ('20100000004', 'CLIENTE SAC', '2')");
        await using (var db = await world.Companies.CreateAsync(world.Company.CompanyId))
        {
            // One supplier has a plain stale name, and the next is flagged NameEditedManually.
            db.Suppliers.Add(new Supplier { Id = Guid.NewGuid(), Code = "20100000002", Name = "VIEJO SAC" });
            db.Suppliers.Add(new Supplier { Id = Guid.NewGuid(), Code = "20100000003", Name = "PUESTO A MANO", NameEditedManually = true });
            await db.SaveChangesAsync();
        }

        var result = await new SupplierService(world.Companies, world.Company, world.Integration).ImportFromFenrinoAsync();

        // One is imported (20100000001) and one updated (20100000002 renamed). 20100000003 is left
        // alone because its name was set by hand, and 20100000004 is never added.
        Assert.Equal((true, 1, 1), (result.Succeeded, result.Imported, result.Updated));
        await using var check = await world.Companies.CreateAsync(world.Company.CompanyId);
        var names = await check.Suppliers.OrderBy(s => s.Code).Select(s => s.Code + " " + s.Name).ToListAsync();
        Assert.Equal(["20100000001 NUEVO SAC", "20100000002 FENRINO SAC", "20100000003 PUESTO A MANO"], names);
    }

    [Fact]
    public async Task Payables_file_with_a_known_supplier_code_in_other_case_updates_its_document()
    {
        using var world = await FenrinoWorld.CreateAsync(server);
        await using (var db = await world.Companies.CreateAsync(world.Company.CompanyId))
        {
            var supplier = new Supplier { Id = Guid.NewGuid(), Code = "prov01", Name = "PROVEEDOR SAC" };
            db.Suppliers.Add(supplier);
            db.AccountsPayable.Add(new AccountPayable { Id = Guid.NewGuid(), SupplierId = supplier.Id, SupplierCode = "prov01", SupplierName = "PROVEEDOR SAC", ChartAccountCode = "42121", DocumentTypeCode = "01", DocumentNumber = "F001-25", Balance = 118m });
            await db.SaveChangesAsync();
        }
        // The file is semicolon-separated and Latin-1 encoded, so the accented header survives. It
        // carries the code in uppercase while the stored supplier has it in lowercase.
        const string csv = ";Cuenta;Código;Razón Social;Doc;Número;F.Venc.;Saldo;Glosa;T;Vou.;F.Vou.;F.Doc.;Vend.Cob.;Zona;Mes\n" +
                           ";42121;PROV01;PROVEEDOR SAC;01;F001-25;15/04/2026;80.00;COMPRA;;0001;15/03/2026;15/03/2026;;;03\n";

        var result = await new AccountPayableService(world.Companies, world.Company, world.Integration)
            .ImportFromFileAsync(System.Text.Encoding.Latin1.GetBytes(csv), "cxp.csv");

        // Zero imported and one updated: the case-insensitive code match reuses the stored
        // supplier and document. No second supplier appears, and the balance goes from 118 to 80.
        Assert.Equal((true, 0, 1), (result.Succeeded, result.Imported, result.Updated));
        await using var check = await world.Companies.CreateAsync(world.Company.CompanyId);
        Assert.Equal(1, await check.Suppliers.CountAsync());
        Assert.Equal(80m, Assert.Single(await check.AccountsPayable.ToListAsync()).Balance);
    }

    [Fact]
    public async Task Receivables_and_payables_files_import_over_stored_parties_and_documents_differing_only_in_case()
    {
        using var world = await FenrinoWorld.CreateAsync(server);
        await using (var db = await world.Companies.CreateAsync(world.Company.CompanyId))
        {
            // Each code twice, in both cases, with its own copy of the document, as the import stored them before the mend.
            foreach (var code in new[] { "EXT-D01", "ext-d01" })
            {
                var customer = new Customer { Id = Guid.NewGuid(), Code = code, Name = "CLIENTE SAC" };
                db.Customers.Add(customer);
                db.AccountsReceivable.Add(new AccountReceivable { Id = Guid.NewGuid(), CustomerId = customer.Id, CustomerCode = code, CustomerName = "CLIENTE SAC", ChartAccountCode = "12121", DocumentTypeCode = "01", DocumentNumber = "F001-25", Balance = 118m });
            }
            foreach (var code in new[] { "EXT-Q01", "ext-q01" })
            {
                var supplier = new Supplier { Id = Guid.NewGuid(), Code = code, Name = "PROVEEDOR SAC" };
                db.Suppliers.Add(supplier);
                db.AccountsPayable.Add(new AccountPayable { Id = Guid.NewGuid(), SupplierId = supplier.Id, SupplierCode = code, SupplierName = "PROVEEDOR SAC", ChartAccountCode = "42121", DocumentTypeCode = "01", DocumentNumber = "F001-25", Balance = 118m });
            }
            await db.SaveChangesAsync();
        }
        // This local function shadows System.IO.File inside this method. It builds a one-row file
        // that varies only the account and party code.
        static byte[] File(string account, string code) => System.Text.Encoding.Latin1.GetBytes(
            ";Cuenta;Código;Razón Social;Doc;Número;F.Venc.;Saldo;Glosa;T;Vou.;F.Vou.;F.Doc.;Vend.Cob.;Zona;Mes\n" +
            $";{account};{code};EMPRESA SAC;01;F001-25;15/04/2026;80.00;DOCUMENTO;;0001;15/03/2026;15/03/2026;;;03\n");
        // The services come from the program's own registration, so the imports run as they would
        // in the application.
        await using var services = world.ProgramServices();
        using var company = services.CreateScope();

        var cxc = await company.ServiceProvider.GetRequiredService<IAccountReceivableService>().ImportFromFileAsync(File("12121", "ext-d01"), "cxc.csv");
        var cxp = await company.ServiceProvider.GetRequiredService<IAccountPayableService>().ImportFromFileAsync(File("42121", "EXT-Q01"), "cxp.csv");

        // Both imports must succeed with zero imported and one updated, even though two stored
        // parties and two documents match the code when case is ignored.
        Assert.Equal(((true, 0, 1), (true, 0, 1)), ((cxc.Succeeded, cxc.Imported, cxc.Updated), (cxp.Succeeded, cxp.Imported, cxp.Updated)));
    }

    [Fact]
    public async Task Party_account_and_tax_profile_are_saved_and_a_sunat_check_keeps_the_name()
    {
        using var world = await FenrinoWorld.CreateAsync(server);
        await using (var db = await world.Companies.CreateAsync(world.Company.CompanyId))
        {
            db.ChartOfAccounts.Add(new ChartOfAccount { Id = Guid.NewGuid(), Code = "42121", Name = "FACTURAS POR PAGAR" });
            await db.SaveChangesAsync();
        }
        var parties = new PartyProfileService(world.Companies, world.Company);

        // The code is padded and the currency is a single space. The account is later found by the
        // trimmed code, with a null currency and its name taken from the chart of accounts.
        await parties.SaveAccountAsync(new SavePartyAccountingAccountRequest { PartyCode = " 20100000001 ", AccountCode = "42121", Usage = PartyAccountUsage.PorPagar, Currency = " " });
        await parties.SaveProfileAsync(new SavePartyTaxProfileRequest { PartyCode = "20100000001", PartyName = "PROVEEDOR SAC", IsDetraccionSubject = true, DetraccionCode = "037", DetraccionPercent = 12m });
        // A SUNAT check carries another name. The expected profile keeps PROVEEDOR SAC but takes
        // the state, condition and retention flag, while perception stays false.
        await parties.UpdateFromSunatAsync("20100000001", "OTRO NOMBRE", "ACTIVO", "HABIDO", true, null);

        var account = Assert.Single(await parties.ListAccountsByPartyAsync("20100000001"));
        Assert.Equal(("42121", "FACTURAS POR PAGAR", null), (account.AccountCode, account.AccountName, account.Currency));
        var profile = await parties.GetProfileAsync("20100000001");
        Assert.Equal(("PROVEEDOR SAC", "037", 12m, "ACTIVO", "HABIDO", true, false),
            (profile.PartyName, profile.DetraccionCode, profile.DetraccionPercent, profile.SunatState, profile.SunatCondition, profile.IsRetentionAgent, profile.IsPerceptionAgent));
        // An unknown party yields an empty profile with Guid.Empty as its Id, not null.
        Assert.Equal(Guid.Empty, (await parties.GetProfileAsync("20100000002")).Id);
    }

    [Fact]
    public async Task Sell_rate_of_a_day_without_one_is_the_latest_earlier_rate_in_fenrino()
    {
        using var world = await FenrinoWorld.CreateAsync(server);
        // The rate service needs a DniLookupService; no lookup is configured in this world, so the
        // rate must come from FENRINO.
        var rates = new ExchangeRateService(world.Companies, world.Company, world.Integration,
            new DniLookupService(world.Companies, world.Company, world.Credentials));

        // March 17 at 9:30 has no rate of its own. The service falls back to the latest earlier
        // one, 3.72 dated March 15, and reports that date without a time.
        var rate = await rates.GetSellRateAsync(new DateTime(2026, 3, 17, 9, 30, 0));

        Assert.Equal((3.72m, March15, FenrinoExchangeRates.SourceFenrino), (rate.Rate, rate.RateDate, rate.Source));
    }

    [Fact]
    public async Task Sell_rate_of_a_day_whose_fenrino_row_carries_a_time_is_that_days_rate()
    {
        using var world = await FenrinoWorld.CreateAsync(server);
        // Turning FECHA into DATETIME and storing 08:00 makes the row's timestamp differ from
        // midnight. Asking for March 16 must still return that day's TV of 3.76, so the match is
        // by day.
        await world.RowsAsync("ALTER TABLE mdh_tc MODIFY FECHA DATETIME NOT NULL; " +
                              "INSERT INTO mdh_tc (FECHA, TC, TV) VALUES ('2026-03-16 08:00:00', 3.74, 3.76)");
        var rates = new ExchangeRateService(world.Companies, world.Company, world.Integration,
            new DniLookupService(world.Companies, world.Company, world.Credentials));

        var rate = await rates.GetSellRateAsync(new DateTime(2026, 3, 16));

        Assert.Equal((3.76m, new DateTime(2026, 3, 16), FenrinoExchangeRates.SourceFenrino), (rate.Rate, rate.RateDate, rate.Source));
    }

    [Fact]
    public async Task Saving_the_exchange_rate_setting_is_recorded_in_the_audit_log()
    {
        using var world = await FenrinoWorld.CreateAsync(server);
        var recorded = new List<(string Action, string Detail)>();
        // AuditTrail.Sink is static, so it is reset in finally for other tests. The lock guards
        // the list if the sink is called from more than one thread.
        AuditTrail.Sink = (action, detail, _) => { lock (recorded) recorded.Add((action, detail)); };
        try
        {
            await new CompanySettingsService(world.Companies, world.Company).SaveExchangeRateAsync(false);
        }
        finally
        {
            AuditTrail.Sink = null;
        }

        // Saving false is logged as the tipo de cambio setting with the detail NINGUNO.
        Assert.Contains((AuditActions.ConfigTipoCambio, "Tipo de cambio: NINGUNO"), recorded);
    }

    [Fact]
    public async Task Outbox_entry_is_sent_into_fenrino_and_keeps_its_voucher_and_line_numbers()
    {
        using var world = await FenrinoWorld.CreateAsync(server);
        var movement = await world.AddMovementAsync("PAGO PROVEEDOR SAC", 118m, March15);
        // Two lines balance the 118 payment: the payable debited with party and document, and 1041
        // credited.
        List<IntegrationOutboxLine> lines =
        [
            new() { AccountCode = "42121", Debit = 118m, Glosa = "PAGO F001-5", MovementTypeCode = "21", PartyCode = "20100000001", DocumentTypeCode = "01", DocumentNumber = "F001-5" },
            new() { AccountCode = "1041", Credit = 118m, Glosa = "PAGO F001-5", MovementTypeCode = "21" },
        ];
        // The movement's id serves as the idempotency key, and the lines travel serialized as
        // JSON.
        var outbox = new IntegrationOutbox
        {
            Id = Guid.NewGuid(), BankTransactionId = movement.Id, Status = IntegrationOutboxStatus.Pending, Description = movement.Description,
            IdempotencyKey = movement.Id.ToString(), LinesJson = JsonSerializer.Serialize(lines),
        };
        await using (var db = await world.Companies.CreateAsync(world.Company.CompanyId))
        {
            db.IntegrationOutboxes.Add(outbox);
            await db.SaveChangesAsync();
        }
        var writer = new FenrinoVouWriterService(world.Companies, world.Company, world.Integration,
            new FenrinoBatchWriterService(world.Integration, world.Company), new BankTransactionsChangeNotifier());

        var result = await writer.SendAsync(outbox.Id);

        Assert.True(result.Succeeded, result.ErrorMessage);
        // With no earlier voucher for this type and month, the first number given is 1.
        Assert.Equal(1, result.ExternalVou);
        // Type '21' comes from the lines, and month '03' from the movement's March date.
        var written = await world.RowsAsync("SELECT MTV, CUENTA, DEBE, HABER, RUT, FECHA FROM mdh_vou WHERE T = '21' AND MESV = '03' AND VOU = 1 ORDER BY MTV");
        Assert.Equal([("42121", 118m, 0m), ("1041", 0m, 118m)], written.Select(r => ((string)r["CUENTA"]!, (decimal)r["DEBE"]!, (decimal)r["HABER"]!)));
        Assert.Equal(March15, written[0]["FECHA"]);
        await using (var db = await world.Companies.CreateAsync(world.Company.CompanyId))
        {
            var sent = await db.IntegrationOutboxes.SingleAsync();
            Assert.Equal((IntegrationOutboxStatus.Sent, 1), (sent.Status, sent.ExternalVou));
            // The MTV given to each written row is stored back into the outbox lines in the same
            // order.
            Assert.Equal(written.Select(r => (string?)r["MTV"]), JsonSerializer.Deserialize<List<IntegrationOutboxLine>>(sent.LinesJson)!.Select(l => l.Mtv));
            // Sending also moves the bank movement to SentToErp.
            Assert.Equal(BankTransactionStatus.SentToErp, (await db.BankTransactions.SingleAsync()).Status);
        }
    }

    [Fact]
    public async Task Sales_sheet_is_read_written_into_fenrino_and_its_template_saved()
    {
        using var world = await FenrinoWorld.CreateAsync(server);
        var file = Path.Combine(Path.GetTempPath(), $"ventas-{Guid.NewGuid():N}.xlsx");
        using (var book = new XLWorkbook())
        {
            var sheet = book.AddWorksheet("Marzo");
            // Wrapping the row array in an enumerable makes InsertData spread the values across
            // columns, one header row here and one data row next.
            sheet.Cell(1, 1).InsertData(new[] { new object[] { "Fecha Emisión", "Tipo Doc", "Serie", "Número", "RUC", "Razón Social", "Moneda", "IGV", "Total" } }.AsEnumerable());
            sheet.Cell(2, 1).InsertData(new[] { new object[] { new DateTime(2026, 3, 10), "01", "F001", 25, "20100070970", "CLIENTE SA", "S", 18, 118 } }.AsEnumerable());
            book.SaveAs(file);
        }
        var sales = new FenrinoSalesImportService(world.Integration);
        var batch = new FenrinoBatchWriterService(world.Integration, world.Company);

        var source = await sales.ReadSourceAsync(file);
        // The template's mappings are suggested from the sheet's headers alone, with no manual
        // setup.
        var template = new SalesImportTemplate { Name = "Cliente SA", Mappings = SalesColumnAutoMapper.Suggest(source.Headers) };
        var lookups = await sales.LoadLookupsAsync(template.Origen);
        var converted = FenrinoSalesConverter.Convert(source, template, lookups);
        // The vouchers follow the sales layout detected in the FENRINO database and the exchange
        // rates loaded with the lookups.
        var built = SalesVoucherBuilder.Build(converted.Sales, (await batch.DetectSalesLayoutAsync()).Layout, lookups.ExchangeRates);
        var result = await batch.WriteAsync(new FenrinoWriteRequest { Vouchers = built.Vouchers, Parties = built.Parties, DuplicateRule = FenrinoDuplicateRule.SkipAndCount }, "tester");
        await sales.SaveTemplateAsync(template);
        File.Delete(file);

        Assert.Equal(("Marzo", 1), (source.SheetName, source.Rows.Count));
        Assert.True(lookups.IsConnected, lookups.ConnectionMessage);
        Assert.Equal(1, Assert.Single(result.Written).Vou);
        var written = await world.RowsAsync("SELECT CUENTA, DEBE, HABER, NUMERO, RUT FROM mdh_vou WHERE T = '02' AND MESV = '03' AND VOU = 1 ORDER BY MTV");
        // A total of 118 with IGV 18 gives a debit of 118 and credits of 18 and 100, the total
        // less the IGV.
        Assert.Equal([("12121", 118m, 0m), ("40111", 0m, 18m), ("70121", 0m, 100m)], written.Select(r => ((string)r["CUENTA"]!, (decimal)r["DEBE"]!, (decimal)r["HABER"]!)));
        // Serie and número are joined as F001-25 on every line, and every line carries the
        // customer's RUC.
        Assert.All(written, r => Assert.Equal(("F001-25", "20100070970"), ((string)r["NUMERO"]!, (string)r["RUT"]!)));
        // The customer from the sheet is written as a party into mdh_pc.
        Assert.Equal("CLIENTE SA", (await world.RowsAsync("SELECT RS FROM mdh_pc WHERE RUT = '20100070970'"))[0]["RS"]);
        Assert.Equal(["Cliente SA"], (await sales.ListTemplatesAsync()).Select(t => t.Name));
    }

    [Fact]
    public async Task Dni_ruc_and_exchange_rate_are_looked_up_with_the_company_token()
    {
        using var world = await FenrinoWorld.CreateAsync(server);
        // DecolectaStandIn answers for token-1 with one known DNI, one RUC and one day's buy and
        // sell rates.
        using var decolecta = new DecolectaStandIn("token-1",
            new Dictionary<string, Person> { ["45678912"] = new("ANA MARIA", "QUISPE", "HUAMAN") },
            new Dictionary<string, Taxpayer> { ["20100070970"] = new("CLIENTE SA", "ACTIVO", "HABIDO", "AV. LIMA 123", true) },
            new Dictionary<DateOnly, Rate> { [new(2026, 3, 16)] = new(3.701m, 3.712m) });
        var dni = new DniLookupService(world.Companies, world.Company, world.Credentials, decolecta.BaseUrl);
        // Before the integration is saved and enabled, the lookup reports itself disabled.
        Assert.False(await dni.IsEnabledAsync());
        // The credential saved here matches the token DecolectaStandIn was built with.
        await world.Integration.SaveAsync(new SaveIntegrationConfigurationRequest
        {
            SystemKey = IntegrationSystemKey.DniLookup, IsEnabled = true, ApiEndpoint = DniLookupService.DefaultBaseUrl, Credential = "token-1",
        });

        var person = await dni.ResolveAsync("45678912");
        var company = await dni.LookupPartyAsync("20100070970");
        var rate = await dni.GetSunatExchangeRateAsync(new DateTime(2026, 3, 16));
        var unknown = await dni.ResolveRucAsync("20999999991");

        // The full name is composed as both surnames followed by the given names.
        Assert.Equal((true, "QUISPE HUAMAN ANA MARIA"), (person.Succeeded, person.FullName));
        Assert.Equal(("CLIENTE SA", "ACTIVO", "HABIDO", "AV. LIMA 123", true), (company.Name, company.Estado, company.Condicion, company.Address, company.IsRetentionAgent));
        Assert.Equal((3.701m, 3.712m), (rate.Buy, rate.Sell));
        // A RUC absent from the tables fails with this message rather than throwing.
        Assert.Equal((false, "Decolecta no encontró ese documento."), (unknown.Succeeded, unknown.ErrorMessage));
    }
}
