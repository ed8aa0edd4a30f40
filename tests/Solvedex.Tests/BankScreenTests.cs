/*
 * Runs the bank screens' services against a company database on the shared MariaDB server built by
 * FenrinoWorld. The tests cover the dashboard's counts of movements by status, the label a
 * movement shows once linked and then queued for FENRINO, the import of FENRINO origins, and the
 * analysis screen's voucher lines. Each test builds its own world, drives the services in the
 * order the desktop screens call them, and reads the results back through the same services the
 * screens use.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Solvedex.Application.Reconciliation;
using Solvedex.Desktop.ViewModels;
using Solvedex.Domain.Entities;
using Solvedex.Persistence;
using Solvedex.Persistence.Banking;
using Solvedex.Persistence.CompanyDb;
using Solvedex.Persistence.Master;
using Xunit;

namespace Solvedex.Tests;

/// <summary>What the bank screens and the home dashboard read of the company's bank movements on MariaDB.</summary>
[Collection(MariaDbCollection.Name)]
public sealed class BankScreenTests(MariaDbServer server)
{
    [Fact]
    public async Task Dashboard_counts_imported_movements_as_to_process_under_the_grid_labels()
    {
        using var world = await FenrinoWorld.CreateAsync(server);
        var date = new DateTime(2026, 3, 15);
        // Movements are created first, and their statuses are then written straight into the
        // company database: two Imported, one Sent and one Processed.
        var statuses = new[] { BankTransactionStatus.Imported, BankTransactionStatus.Imported, BankTransactionStatus.Sent, BankTransactionStatus.Processed };
        var ids = new List<Guid>();
        foreach (var _ in statuses)
            ids.Add((await world.AddMovementAsync("PAGO PROVEEDOR", 10m, date)).Id);
        await using (var db = await world.Companies.CreateAsync(world.Company.CompanyId))
        {
            for (var i = 0; i < ids.Count; i++)
                (await db.BankTransactions.FindAsync(ids[i]))!.Status = statuses[i];
            await db.SaveChangesAsync();
        }

        var summary = await new DashboardService(world.Companies, world.Company).GetSummaryAsync();

        // Only the two Imported movements count as pending. The breakdown shows Imported as No
        // vinculado, Processed as Procesado and Sent as En cola, in exactly this order.
        Assert.Equal(2, summary.PendingMovementsCount);
        Assert.Equal([("No vinculado", 2), ("Procesado", 1), ("En cola", 1)],
            summary.MovementStatusBreakdown.Select(b => (b.StatusLabel, b.Count)));
    }
    [Fact]
    public async Task Accepted_link_reads_Vinculado_in_the_grid_and_queued_reads_En_cola_in_the_queue_review()
    {
        using var world = await FenrinoWorld.CreateAsync(server);
        await using var master = await server.NewMasterAsync();
        var date = new DateTime(2026, 3, 15);
        var movement = await world.AddMovementAsync("PAGO PROVEEDOR SAC", 590m, date);
        var invoice = new AccountPayable
        {
            Id = Guid.NewGuid(), SupplierCode = "20100000001", SupplierName = "PROVEEDOR SAC", DocumentTypeCode = "01",
            DocumentNumber = "F001-7", IssueDate = date, Amount = 590m, Balance = 590m, ChartAccountCode = "42121",
        };
        await using (var db = await world.Companies.CreateAsync(world.Company.CompanyId))
        {
            db.AccountsPayable.Add(invoice);
            (await db.BankAccounts.SingleAsync()).FenrinoOrigenCode = "21";
            await db.SaveChangesAsync();
        }
        var notifier = new BankTransactionsChangeNotifier();
        var dni = new DniLookupService(world.Companies, world.Company, world.Credentials);
        var reconciliation = new ReconciliationService(world.Companies, world.Company, notifier, world.Integration);
        // No statement importers are passed ([]), because this test only lists transactions.
        var transactions = new BankTransactionService(world.Companies, world.Company, new CompanyAdminService(master, world.Credentials, DatabaseProvider.MariaDb), []);

        // As Movimientos accepts a safe suggestion: the link, then the movement's catalogs.
        await reconciliation.CreateLinkAsync(new CreateReconciliationLinkRequest
        {
            BankTransactionId = movement.Id, TargetType = ReconciliationTargetType.AccountPayable, DocumentId = invoice.Id, Amount = 590m,
        });
        await transactions.SetFlujoEfectivoAndMedioPagoAsync(movement.Id, "1", "003", null);
        Assert.Equal("Vinculado", Assert.Single(await transactions.ListTransactionsAsync(movement.BankAccountId)).StatusLabel);

        // Preparing the journal for the linked movement yields an outbox entry. Afterwards both
        // the grid and that entry's review must read En cola instead of Vinculado.
        var prepared = await new JournalPreparationService(world.Companies, world.Company,
            new AccountingRuleService(world.Companies, world.Company, master), notifier, world.Integration, dni).PrepareAsync(movement.Id);
        var review = await new IntegrationOutboxService(world.Companies, world.Company, reconciliation, world.Integration, notifier, dni)
            .GetReviewAsync(prepared.OutboxId!.Value);

        Assert.Equal("En cola", Assert.Single(await transactions.ListTransactionsAsync(movement.BankAccountId)).StatusLabel);
        Assert.Equal("En cola", Assert.Single(review.SameMovements).Status);
    }

    [Fact]
    public async Task Bancos_Origenes_imports_the_origins_of_mdh_to_not_the_accounts_tagged_in_mdh_plan()
    {
        using var world = await FenrinoWorld.CreateAsync(server);
        // Account 1041 is tagged with origin 21 in mdh_plan, yet the expected list holds just the
        // three origins ordered by code, which the test name places in mdh_to.
        await world.RowsAsync("UPDATE mdh_plan SET ORIGEN = '21' WHERE CUENTA = '1041'");
        var banking = new BankingService(world.Companies, world.Company, world.Integration);

        await banking.ImportFenrinoOrigenesAsync();

        Assert.Equal([("02", "VENTAS"), ("05", "COMPRAS"), ("21", "BANCOS")],
            (await banking.ListFenrinoOrigenesAsync()).Select(o => (o.Code, o.Description)));
    }

    [Fact]
    public async Task Analysis_screen_loads_the_fenrino_lines_after_the_movements_screen_was_built()
    {
        using var world = await FenrinoWorld.CreateAsync(server);
        var movement = await world.AddMovementAsync("PAGO PROVEEDOR SAC", 118m, new DateTime(2026, 3, 15));
        // Three mdh_vou lines on account 1041, all in month 03 and origin 21, fall on three days
        // with different amounts; all three are expected on the analysis screen.
        await world.RowsAsync("INSERT INTO mdh_vou (MTV, MESV, T, VOU, FECHA, CUENTA, DEBE, HABER) VALUES ('M0000001', '03', '21', 50, '2026-03-15', '1041', 0, 118), " +
                              "('M0000002', '03', '21', 51, '2026-03-16', '1041', 0, 20), ('M0000003', '03', '21', 52, '2026-03-17', '1041', 50, 0)");
        await using var services = world.ProgramServices();
        using var company = services.CreateScope();

        // As the main window builds Movimientos bancarios (its view turns the analysis off) and then Análisis bancario.
        company.ServiceProvider.GetRequiredService<BankAccountsViewModel>().LoadsVoucherAnalysis = false;
        var analysis = company.ServiceProvider.GetRequiredService<BankAccountsViewModel>();
        await analysis.LoadCommand.ExecuteAsync(null);
        analysis.SelectedAccountForTransactions = movement.BankAccountId;
        // The lines arrive after the account is selected, with no call to await, so the test polls
        // up to 100 times every 50 ms (about five seconds) before asserting.
        for (var i = 0; i < 100 && analysis.VoucherLines.Count < 3; i++) await Task.Delay(50);

        Assert.Equal(3, analysis.VoucherLines.Count);
    }
}
