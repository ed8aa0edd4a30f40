/*
 * Sends integration-queue entries through FenrinoVouWriterService, wired with a DniLookupService
 * as the program registers it. Each test queues the same two-line payment through QueueAsync
 * before any send. It then checks the rows in mdh_vou and the state left on the outbox entry.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Solvedex.Application.Accounting;
using Solvedex.Domain.Entities;
using Solvedex.Persistence.CompanyDb;
using Solvedex.Persistence.Utilities;
using Xunit;

namespace Solvedex.Tests;

/// <summary>
/// Sends from the integration queue into FENRINO with the services wired as ServiceRegistration
/// wires them: an entry already typed into FENRINO, a dollar entry's exchange rate, and a movement
/// of another year than the FENRINO database.
/// </summary>
[Collection(MariaDbCollection.Name)]
public sealed class FenrinoOutboxSendTests(MariaDbServer server)
{
    private static readonly DateTime March15 = new(2026, 3, 15);

    /// <summary>
    /// When a currency is given, the movement's currency is changed in the same SaveChanges that
    /// adds the entry.
    /// </summary>
    private static async Task<Guid> QueueAsync(FenrinoWorld world, BankTransaction movement, string? currency = null)
    {
        List<IntegrationOutboxLine> lines =
        [
            new() { AccountCode = "42121", Debit = movement.Debit, Glosa = "PAGO F001-5", MovementTypeCode = "21", PartyCode = "20100000001", DocumentTypeCode = "01", DocumentNumber = "F001-5" },
            new() { AccountCode = "1041", Credit = movement.Debit, Glosa = "PAGO F001-5", MovementTypeCode = "21" },
        ];
        var outbox = new IntegrationOutbox
        {
            Id = Guid.NewGuid(), BankTransactionId = movement.Id, Status = IntegrationOutboxStatus.Pending, Description = movement.Description,
            IdempotencyKey = movement.Id.ToString(), LinesJson = JsonSerializer.Serialize(lines),
        };
        await using var db = await world.Companies.CreateAsync(world.Company.CompanyId);
        db.IntegrationOutboxes.Add(outbox);
        // SingleAsync throws if the movement was not stored.
        if (currency is not null) (await db.BankTransactions.SingleAsync(t => t.Id == movement.Id)).Currency = currency;
        await db.SaveChangesAsync();
        return outbox.Id;
    }

    private static DniLookupService Dni(FenrinoWorld world) => new(world.Companies, world.Company, world.Credentials);

    private static FenrinoVouWriterService Writer(FenrinoWorld world) => new(world.Companies, world.Company, world.Integration,
        new FenrinoBatchWriterService(world.Integration, world.Company), new BankTransactionsChangeNotifier(), Dni(world));

    [Fact]
    public async Task Entry_typed_into_fenrino_by_hand_is_not_sent_again()
    {
        using var world = await FenrinoWorld.CreateAsync(server);
        var movement = await world.AddMovementAsync("PAGO PROVEEDOR SAC", 118m, March15);
        // A voucher, number 50, already holds the same date, accounts and amounts as the queued
        // payment.
        await world.RowsAsync("INSERT INTO mdh_vou (MTV, MESV, T, VOU, FECHA, CUENTA, DEBE, HABER) VALUES " +
                              "('M0000001', '03', '21', 50, '2026-03-15', '42121', 118, 0), ('M0000002', '03', '21', 50, '2026-03-15', '1041', 0, 118)");
        var outboxId = await QueueAsync(world, movement);

        var result = await Writer(world).SendAsync(outboxId);

        Assert.False(result.Succeeded);
        // The send is refused, and the message names the existing voucher as month, type and
        // number.
        Assert.StartsWith("Ya estaba en FENRINO (voucher 03-21-50", result.ErrorMessage);
        // No new voucher number appears in mdh_vou.
        Assert.Equal([50], (await world.RowsAsync("SELECT DISTINCT VOU FROM mdh_vou")).Select(r => (int)r["VOU"]!));
        await using var db = await world.Companies.CreateAsync(world.Company.CompanyId);
        var outbox = await db.IntegrationOutboxes.SingleAsync();
        // The entry is marked Processed and linked to voucher 50 instead of being sent again.
        Assert.Equal((IntegrationOutboxStatus.Processed, 50), (outbox.Status, outbox.ExternalVou));
    }

    [Fact]
    public async Task Dollar_entry_is_written_at_the_sell_rate_the_queue_preview_shows()
    {
        using var world = await FenrinoWorld.CreateAsync(server);
        var movement = await world.AddMovementAsync("PAGO PROVEEDOR USD", 100m, March15);
        // The movement is switched to USD before anything reads it.
        var outboxId = await QueueAsync(world, movement, "USD");
        var notifier = new BankTransactionsChangeNotifier();
        var queue = new IntegrationOutboxService(world.Companies, world.Company,
            new ReconciliationService(world.Companies, world.Company, notifier, world.Integration), world.Integration, notifier, Dni(world));

        // The preview is taken before sending, so the send must reproduce what the queue showed.
        var preview = await queue.GetPreparedLinesAsync(outboxId);
        var result = await Writer(world).SendAsync(outboxId);

        Assert.True(result.Succeeded, result.ErrorMessage);
        // Each previewed line carries the March 15 sell rate, 3.72, and the currency code D for
        // the USD movement.
        Assert.All(preview.Lines, l => Assert.Equal((3.72m, "D"), (l.ExchangeRate, l.Currency)));
        var written = await world.RowsAsync("SELECT TC, MONEDA FROM mdh_vou ORDER BY MTV");
        // The TC and MONEDA written per row must equal the preview, line for line.
        Assert.Equal(preview.Lines.Select(l => (l.ExchangeRate, l.Currency)), written.Select(r => ((decimal)r["TC"]!, (string)r["MONEDA"]!)));
    }

    [Fact]
    public async Task Movement_of_2025_is_not_written_into_the_2026_fenrino_database_without_a_yes()
    {
        using var world = await FenrinoWorld.CreateAsync(server);
        // The movement is dated in 2025 while the FENRINO database is of 2026.
        var movement = await world.AddMovementAsync("PAGO PROVEEDOR SAC", 118m, new DateTime(2025, 12, 30));
        var outboxId = await QueueAsync(world, movement);

        var result = await Writer(world).SendAsync(outboxId);

        Assert.False(result.Succeeded);
        Assert.Contains("es del ejercicio 2026 y la fecha es de 2025", result.ErrorMessage);
        // After the refusal, not a single row is in mdh_vou.
        Assert.Empty(await world.RowsAsync("SELECT MTV FROM mdh_vou"));
    }
}
