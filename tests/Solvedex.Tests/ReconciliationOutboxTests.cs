/*
 * Integration tests that build a fresh FENRINO world and master database on the shared MariaDB
 * server for each test. Services are either joined by hand through Wire or taken from the
 * program's service provider. Each test drives reconciliation, journal preparation, sending,
 * outbox checks or rules through those services, then reads the resulting rows back through a new
 * company context to assert on them. The tests cover how links and direct expenses turn into
 * outbox lines and transaction statuses, and how a voucher deleted in FENRINO is detected and
 * reverted.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Accounting;
using Solvedex.Application.Reconciliation;
using Solvedex.Desktop.ViewModels;
using Solvedex.Domain.Entities;
using Solvedex.Persistence.CompanyDb;
using Solvedex.Persistence.Master;
using Solvedex.Persistence.Utilities;
using Xunit;

namespace Solvedex.Tests;

/// <summary>
/// Links, journal entries, the outbox and the rules panel over the company's database and its FENRINO
/// on the test MariaDB, with the services joined as ServiceRegistration joins them.
/// </summary>
[Collection(MariaDbCollection.Name)]
public sealed class ReconciliationOutboxTests(MariaDbServer server)
{
    /// <summary>
    /// Every movement and invoice uses this one date, so all vouchers fall in the same month of the
    /// voucher key.
    /// </summary>
    private static readonly DateTime March15 = new(2026, 3, 15);

    private sealed record Services(ReconciliationService Reconciliation, JournalPreparationService Journal,
        IntegrationOutboxService Outbox, FenrinoVouWriterService Writer);

    /// <summary>
    /// One notifier instance is shared by every service, and the outbox service gets the same
    /// reconciliation instance that the tests use, so reverts go through the service the test set
    /// up.
    /// </summary>
    private static Services Wire(FenrinoWorld world, MasterDbContext master)
    {
        var notifier = new BankTransactionsChangeNotifier();
        var dni = new DniLookupService(world.Companies, world.Company, world.Credentials);
        var reconciliation = new ReconciliationService(world.Companies, world.Company, notifier, world.Integration);
        return new Services(reconciliation,
            new JournalPreparationService(world.Companies, world.Company, new AccountingRuleService(world.Companies, world.Company, master),
                notifier, world.Integration, dni),
            new IntegrationOutboxService(world.Companies, world.Company, reconciliation, world.Integration, notifier, dni),
            new FenrinoVouWriterService(world.Companies, world.Company, world.Integration,
                new FenrinoBatchWriterService(world.Integration, world.Company), notifier));
    }

    /// <summary>A movement of the FENRINO bank origin 21, as <see cref="FenrinoWorld.AddMovementAsync"/> adds it.</summary>
    private static async Task<BankTransaction> MovementAsync(FenrinoWorld world, string description, decimal debit)
    {
        // The origin code is set on the account in a separate context and saved before the
        // movement is returned, so later preparation and checks read it from the database.
        var movement = await world.AddMovementAsync(description, debit, March15);
        await using var db = await world.Companies.CreateAsync(world.Company.CompanyId);
        (await db.BankAccounts.SingleAsync(a => a.Id == movement.BankAccountId)).FenrinoOrigenCode = "21";
        await db.SaveChangesAsync();
        return movement;
    }

    [Fact]
    public async Task Payment_with_a_retention_becomes_a_balanced_entry_that_settles_the_whole_invoice()
    {
        using var world = await FenrinoWorld.CreateAsync(server);
        await using var master = await server.NewMasterAsync();
        var services = Wire(world, master);
        var movement = await MovementAsync(world, "PAGO PROVEEDOR SAC", 572.30m);
        var invoice = new AccountPayable
        {
            Id = Guid.NewGuid(), SupplierCode = "20100000001", SupplierName = "PROVEEDOR SAC", DocumentTypeCode = "01",
            DocumentNumber = "F001-7", IssueDate = March15, Amount = 590m, Balance = 590m, ChartAccountCode = "42121",
        };
        await using (var db = await world.Companies.CreateAsync(world.Company.CompanyId))
        {
            db.AccountsPayable.Add(invoice);
            await db.SaveChangesAsync();
        }

        await services.Reconciliation.CreateLinkAsync(new CreateReconciliationLinkRequest
        {
            BankTransactionId = movement.Id, TargetType = ReconciliationTargetType.AccountPayable, DocumentId = invoice.Id, Amount = 572.30m,
            Deductions = [new DeductionRequestDto { AccountCode = "40114", Description = "Retención", Amount = 17.70m, IsCredit = true }],
        });
        var prepared = await services.Journal.PrepareAsync(movement.Id);

        Assert.True(prepared.Succeeded, prepared.ErrorMessage);
        await using var check = await world.Companies.CreateAsync(world.Company.CompanyId);
        // SingleAsync also asserts that PrepareAsync created exactly one outbox row.
        var lines = JsonSerializer.Deserialize<List<IntegrationOutboxLine>>((await check.IntegrationOutboxes.SingleAsync()).LinesJson)!;
        // The bank line credits 572.30 and the retention credits 17.70. Together they total 590,
        // which balances the 590 debit to the payable account and settles the whole invoice
        // balance.
        Assert.Equal([("1041", 0m, 572.30m), ("42121", 590m, 0m), ("40114", 0m, 17.70m)], lines.Select(l => (l.AccountCode, l.Debit, l.Credit)));
    }

    [Fact]
    public async Task Editing_a_link_keeps_the_cash_flow_code_chosen_when_the_link_was_created()
    {
        using var world = await FenrinoWorld.CreateAsync(server);
        await using var services = world.ProgramServices();
        var movement = await MovementAsync(world, "PAGO PROVEEDOR SAC", 590m);
        var invoice = new AccountPayable
        {
            Id = Guid.NewGuid(), SupplierCode = "20100000001", SupplierName = "PROVEEDOR SAC", DocumentTypeCode = "01",
            DocumentNumber = "F001-8", IssueDate = March15, Amount = 590m, Balance = 590m, ChartAccountCode = "42121",
        };
        await using (var db = await world.Companies.CreateAsync(world.Company.CompanyId))
        {
            db.AccountsPayable.Add(invoice);
            await db.SaveChangesAsync();
        }
        using var company = services.CreateScope();
        var transaction = await company.ServiceProvider.GetRequiredService<IBankTransactionService>().GetByIdAsync(movement.Id);
        var window = new ReconciliationLinkViewModel(company.ServiceProvider.GetRequiredService<IServiceScopeFactory>(), transaction);
        // As the window does on close: the change handler names WPF's Application, which does not load here.
        window.UnsubscribeFromChanges();
        // The FENRINO catalogue row as LoadCatalogsAsync lists it.
        var flujo = new CatalogOption("011", "PAGO A PROVEEDORES");
        window.FlujoEfectivoOptions.Add(flujo);

        // Part of the invoice linked with its cash-flow code, then the link opened for editing and saved as it is.
        window.SelectedSearchResult = new OpenDocumentSearchResultDto
        {
            TargetType = ReconciliationTargetType.AccountPayable, DocumentId = invoice.Id, DocumentNumber = "F001-8", Balance = 590m,
        };
        // Linking 300 of the 590 balance makes a partial link, so the edit below works on an
        // ordinary open link.
        window.LinkAmount = 300m;
        window.AdvancedFlujoEfectivo = flujo;
        await window.CreateLinkCommand.ExecuteAsync(null);
        window.StartEditLinkCommand.Execute(Assert.Single(window.Links));
        // Saving the opened link without changes must keep the code. The assertion reads
        // FlujoEfectivoCode from the transaction row, not from the window.
        await window.SaveEditLinkCommand.ExecuteAsync(null);

        Assert.Equal("Vínculo actualizado.", window.StatusMessage);
        await using var check = await world.Companies.CreateAsync(world.Company.CompanyId);
        Assert.Equal("011", (await check.BankTransactions.SingleAsync(t => t.Id == movement.Id)).FlujoEfectivoCode);
    }

    [Fact]
    public async Task Entry_whose_voucher_is_gone_from_fenrino_is_reverted_and_can_be_prepared_again()
    {
        using var world = await FenrinoWorld.CreateAsync(server);
        await using var master = await server.NewMasterAsync();
        var services = Wire(world, master);
        var movement = await MovementAsync(world, "COMISION MANTENIMIENTO", 25m);
        await using (var db = await world.Companies.CreateAsync(world.Company.CompanyId))
        {
            db.ChartOfAccounts.Add(new ChartOfAccount { Id = Guid.NewGuid(), Code = "6011", Name = "MERCADERIAS" });
            await db.SaveChangesAsync();
        }
        await services.Reconciliation.SetDirectExpenseAsync(new SetDirectExpenseRequest { BankTransactionId = movement.Id, AccountCode = "6011" });
        var prepared = await services.Journal.PrepareAsync(movement.Id);
        var sent = await services.Writer.SendAsync(prepared.OutboxId!.Value);
        Assert.True(sent.Succeeded, sent.ErrorMessage);
        // A check that cannot read FENRINO lists nothing as deleted.
        await world.RowsAsync("RENAME TABLE mdh_vou TO mdh_vou_away");
        // With the table renamed, the fetch throws, so each check ends as a failure rather than as
        // a missing voucher. That path writes no deleted-in-FENRINO note, and
        // ListDeletedInFenrinoAsync filters on that note.
        await services.Outbox.VerifySentOperationsAsync();
        Assert.Empty(await services.Outbox.ListDeletedInFenrinoAsync(null));
        await world.RowsAsync("RENAME TABLE mdh_vou_away TO mdh_vou");
        // Only the sent voucher's row under origin '21' is deleted, so the next check gets a
        // definite "missing" answer instead of an error.
        await world.RowsAsync($"DELETE FROM mdh_vou WHERE T = '21' AND VOU = {sent.ExternalVou}");

        // This runs in check mode, and Assert.Single proves that exactly one voucher entry was
        // reported for the one sent outbox.
        var missing = Assert.Single(await services.Outbox.FindMissingInFenrinoAsync(null));
        // Apply mode passes goneFromFenrino for a missing voucher, so CancelOutboxAsync accepts
        // the Sent item instead of throwing. The returned 1 counts the entries marked Reverted.
        var reverted = await services.Outbox.RevertMissingInFenrinoAsync([missing.OutboxId]);

        Assert.Equal(1, reverted);
        await using (var db = await world.Companies.CreateAsync(world.Company.CompanyId))
            Assert.Equal(BankTransactionStatus.DirectAllocation, (await db.BankTransactions.SingleAsync()).Status);
        var again = await services.Journal.PrepareAsync(movement.Id);
        Assert.True(again.Succeeded, again.ErrorMessage);
    }

    [Fact]
    public async Task Cancelled_entry_of_a_direct_expense_split_over_accounts_goes_back_to_direct_allocation()
    {
        using var world = await FenrinoWorld.CreateAsync(server);
        await using var master = await server.NewMasterAsync();
        var services = Wire(world, master);
        var movement = await MovementAsync(world, "COMISIONES VARIAS", 40m);
        await using (var db = await world.Companies.CreateAsync(world.Company.CompanyId))
        {
            db.ChartOfAccounts.Add(new ChartOfAccount { Id = Guid.NewGuid(), Code = "6011", Name = "MERCADERIAS" });
            db.ChartOfAccounts.Add(new ChartOfAccount { Id = Guid.NewGuid(), Code = "40111", Name = "IGV" });
            await db.SaveChangesAsync();
        }
        await services.Reconciliation.SetDirectExpenseAsync(new SetDirectExpenseRequest
        {
            BankTransactionId = movement.Id,
            Lines = [new DirectExpenseLineRequestDto { AccountCode = "6011", Amount = 30m }, new DirectExpenseLineRequestDto { AccountCode = "40111", Amount = 10m }],
        });
        var prepared = await services.Journal.PrepareAsync(movement.Id);
        Assert.True(prepared.Succeeded, prepared.ErrorMessage);

        // The item is still pending, not Sent, so CancelOutboxAsync does not throw. It saves the
        // cancellation and then reverts the transaction through reconciliation.
        await services.Outbox.CancelAsync(prepared.OutboxId!.Value);

        await using var check = await world.Companies.CreateAsync(world.Company.CompanyId);
        Assert.Equal(BankTransactionStatus.DirectAllocation, (await check.BankTransactions.SingleAsync()).Status);
    }

    [Fact]
    public async Task Rules_panel_lists_imported_movements_and_suggests_a_rule_for_repeated_ones()
    {
        using var world = await FenrinoWorld.CreateAsync(server);
        await using var master = await server.NewMasterAsync();
        var rules = new AccountingRuleService(world.Companies, world.Company, master);
        var commission = await world.AddMovementAsync("COMISION MANTENIMIENTO CTA", 25m, March15);
        await world.AddMovementAsync("PAGO SERV 00123 LUZ", 80m, March15);
        await world.AddMovementAsync("PAGO SERV 00456 LUZ", 95m, March15);
        await using (var db = await world.Companies.CreateAsync(world.Company.CompanyId))
        {
            // As the statement readers leave an ordinary row: imported, with no ITF amount.
            foreach (var t in db.BankTransactions) (t.Status, t.ItfAmount) = (BankTransactionStatus.Imported, null);
            await db.SaveChangesAsync();
        }

        // The rule matches only descriptions containing COMISION, so the commission movement is
        // its single candidate.
        await rules.SaveAsync(new SaveAccountingRuleRequest { Name = "Comisiones", DescriptionContains = "COMISION", AccountCode = "6391" });
        var group = Assert.Single(await rules.GetUnprocessedMatchesAsync());
        var suggestion = Assert.Single(await rules.GetNewRuleSuggestionsAsync());

        Assert.Equal(commission.Id, Assert.Single(group.Candidates).BankTransactionId);
        // The two PAGO SERV movements differ only in their digits. The suggestion groups them
        // under the text without those digits, with a count of 2.
        Assert.Equal(("PAGO SERV LUZ", 2), (suggestion.Description, suggestion.Count));
    }
}
