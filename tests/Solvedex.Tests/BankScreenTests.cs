using Solvedex.Domain.Entities;
using Solvedex.Persistence.CompanyDb;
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

        Assert.Equal(2, summary.PendingMovementsCount);
        Assert.Equal([("No vinculado", 2), ("Procesado", 1), ("En cola", 1)],
            summary.MovementStatusBreakdown.Select(b => (b.StatusLabel, b.Count)));
    }
}
