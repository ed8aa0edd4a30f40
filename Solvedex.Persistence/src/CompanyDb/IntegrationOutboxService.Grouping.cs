/*
 * Loads the requested outbox rows, reads the bank account and transaction date of each row's bank
 * transaction, and buckets the rows by account and calendar month. Buckets of two or more rows get
 * a new shared GroupKey, and a lone row has its GroupKey cleared. One save on the context that
 * loaded the rows stores these edits. Each bucket is returned with its ids and its month's last
 * day.
 */
using Solvedex.Application.Abstractions;
using Solvedex.Application.Accounting;
using Solvedex.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Solvedex.Persistence.CompanyDb;

public partial class IntegrationOutboxService : IIntegrationOutboxService
{
    public async Task<IReadOnlyList<OutboxGroup>> GroupAsync(
        IReadOnlyList<Guid> outboxIds, CancellationToken cancellationToken = default)
    {
        // An empty request returns early, before any database context is opened.
        if (outboxIds.Count == 0) return [];

        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        // === PASO 1: cargar los outbox que pidieron ===
        var allIds = outboxIds.Distinct().ToList();

        // Traemos en lotes para no saturar la consulta
        var allOutboxes = new List<IntegrationOutbox>();
        // Batches keep each IN list at 100 ids or fewer, so 250 ids become queries of 100, 100 and
        // 50. These rows stay tracked so the GroupKey edits below are saved.
        foreach (var chunkIds in allIds.Chunk(100))
        {
            var chunkIdsList = chunkIds.ToList();
            var chunkOutboxes = await db.IntegrationOutboxes
                .Where(o => chunkIdsList.Contains(o.Id))
                .ToListAsync(cancellationToken);
            allOutboxes.AddRange(chunkOutboxes);
        }

        // === PASO 2: pedir fechas de BankTransaction en lotes ===
        var movements = new Dictionary<Guid, (Guid BankAccountId, DateTime TransactionDate)>();
        var btIds = allOutboxes.Select(o => o.BankTransactionId).Distinct();
        foreach (var chunk in btIds.Chunk(100))
        {
            var chunkIds = chunk.ToList();
            // Only dates and accounts are read here, so tracking is turned off.
            var batch = await db.BankTransactions.AsNoTracking()
                .Where(t => chunkIds.Contains(t.Id))
                .Select(t => new { t.Id, t.BankAccountId, t.TransactionDate })
                .ToListAsync(cancellationToken);

            foreach (var t in batch)
                movements[t.Id] = (t.BankAccountId, t.TransactionDate);
        }

        // === PASO 3: agrupar por (BankAccountId, Año, Mes) ===
        var results = new List<OutboxGroup>();

        // An outbox whose bank transaction isn't found is left out of the results and keeps its
        // GroupKey.
        foreach (var group in allOutboxes
                     .Where(o => movements.ContainsKey(o.BankTransactionId))
                     .GroupBy(o => (
                         BankAccountId: movements[o.BankTransactionId].BankAccountId,
                         year: movements[o.BankTransactionId].TransactionDate.Year,
                         month: movements[o.BankTransactionId].TransactionDate.Month)))
        {
            var groupOutboxes = group.ToList();
            // Day is the month's length, so February of a leap year gives day 29.
            var monthEnd = new DateTime(group.Key.year, group.Key.month,
                DateTime.DaysInMonth(group.Key.year, group.Key.month));

            if (groupOutboxes.Count < 2)
            {
                // Solo 1: se queda huérfano (GroupKey = null)
                foreach (var m in groupOutboxes) m.GroupKey = null;
                results.Add(new OutboxGroup(null, groupOutboxes.Select(m => m.Id).ToList(), monthEnd));
            }
            else
            {
                // 2+ del mismo grupo: comparte nuevo GroupKey
                var newKey = Guid.NewGuid();
                foreach (var m in groupOutboxes)
                {
                    m.GroupKey = newKey;
                    m.UpdatedAt = DateTime.UtcNow;
                }
                results.Add(new OutboxGroup(newKey, groupOutboxes.Select(m => m.Id).ToList(), monthEnd));
            }
        }

        // One save writes every bucket's changes together.
        await db.SaveChangesAsync(cancellationToken);
        return results;
    }

}
