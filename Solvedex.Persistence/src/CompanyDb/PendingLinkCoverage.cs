/*
 * Computes, for each reconciliation target document, how much coverage its links still carry in
 * the document's currency, leaving out links the document has already absorbed. SumAsync loads the
 * matching links with their deductions. It then builds lookup maps for the links' bank
 * transactions and target documents, and from those the set of absorbed link ids. Coverage from
 * every remaining link is converted and added up under its (type, document) key. ForDocumentAsync
 * is the single-document form, and every id list is queried in chunks of ChunkSize.
 */
using Solvedex.Application.Reconciliation;
using Solvedex.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.CompanyDb;

/// <summary>
/// In-flight coverage per target document: the value, converted into the
/// document's currency, held by reconciliation links whose authoritative
/// echo on the document hasn't arrived yet. These are pending, unabsorbed
/// links.
///
/// While the echo is missing, <c>SaldoAberto</c> still excludes the
/// incorporated amount. Every belief about the document that folds a
/// recorded link must add this back, or it reads as double-deduction.
///
/// Two rules are load-bearing:
///  - Absorbed means the document's LastSyncedAt is STRICTLY newer than
///    the latest send of the link's transaction. With date-precision
///    timestamps, a same-day echo therefore still counts as in flight.
///  - Only transactions with Status == Processed (sent to FENRINO) can be absorbed. A transaction
///    not sent yet has no published balance, so its links always count as
///    pending.
/// </summary>
internal static class PendingLinkCoverage
{
    /// <summary>
    /// Passes a one-element id list, so only this document's links are read. GetValueOrDefault
    /// yields 0 when the document has no link or all of its links were absorbed; excludeLinkId
    /// leaves one link out of the total.
    /// </summary>
    public static async Task<decimal> ForDocumentAsync(
        CompanyDbContext db,
        ReconciliationTargetType targetType,
        Guid documentId,
        Guid? excludeLinkId,
        CancellationToken cancellationToken) =>
        (await SumAsync(db, targetType, new[] { documentId }, excludeLinkId, cancellationToken))
            .GetValueOrDefault((targetType, documentId));

    /// <summary>
    /// A null targetType reads links of both types, and null documentIds reads every link without
    /// an id filter. An empty collection runs no link query and returns an empty dictionary. Only
    /// documents with at least one unabsorbed link get a key.
    /// </summary>
    public static async Task<Dictionary<(ReconciliationTargetType Type, Guid DocumentId), decimal>> SumAsync(
        CompanyDbContext db,
        ReconciliationTargetType? targetType,
        IReadOnlyCollection<Guid>? documentIds,
        Guid? excludeLinkId,
        CancellationToken cancellationToken)
    {
        var links = new List<BankReconciliationLink>();
        if (documentIds is null)
        {
            links.AddRange(await LinksQuery(db, targetType, excludeLinkId).ToListAsync(cancellationToken));
        }
        else
        {
            // Chunked to bound the IN-parameter count.
            foreach (var idChunk in documentIds.Distinct().Chunk(ChunkSize))
            {
                var ids = idChunk.ToList();
                // The ids were deduplicated first, so the chunks are disjoint and no link is
                // appended twice, which would double its coverage.
                links.AddRange(await LinksQuery(db, targetType, excludeLinkId)
                    .Where(l => ids.Contains(l.DocumentId))
                    .ToListAsync(cancellationToken));
            }
        }

        var result = new Dictionary<(ReconciliationTargetType, Guid), decimal>();
        // With no links, the transaction, document and outbox lookups are skipped entirely.
        if (links.Count == 0)
        {
            return result;
        }

        // Absorption needs both the transaction map and the document map, so these two lookups
        // must complete before AbsorbedLinkIdsAsync runs.
        var transactions = await TransactionInfoAsync(
            db,
            links,
            cancellationToken);
        var documents = await DocumentInfoAsync(
            db,
            links,
            cancellationToken);
        var absorbedLinkIds = await AbsorbedLinkIdsAsync(
            db,
            links,
            transactions,
            documents,
            cancellationToken);

        foreach (var link in links)
        {
            // An absorbed link contributes nothing, not even a zero entry, so a document whose
            // links are all absorbed has no key in the result.
            if (absorbedLinkIds.Contains(link.Id))
            {
                continue;
            }

            var coverageKey = (link.TargetType, link.DocumentId);
            // If the link's transaction row or document row was not found, this coverage is added
            // as LinkDeductionMath returns it, without currency conversion.
            var coverage = LinkDeductionMath.DocumentCoverage(link);
            if (transactions.TryGetValue(link.BankTransactionId, out var tx)
                && documents.TryGetValue(coverageKey, out var document))
            {
                // Converted into the document's currency so it compares
                // directly against the document's balance.
                coverage = DocumentCurrency.ToDocument(
                    coverage,
                    document.CurrencyCode,
                    tx.Currency,
                    tx.ManualExchangeRate);
            }

            // Sums per document. For example, pending links of 40 and 60 on the same receivable
            // produce one entry of 100.
            result[coverageKey] = result.GetValueOrDefault(coverageKey) + coverage;
        }

        return result;
    }

    /// <summary>
    /// IsSent is true only for status Processed. LastChange is UpdatedAt, or CreatedAt when
    /// UpdatedAt is null, and serves as the fallback send time.
    /// </summary>
    private sealed record TxInfo(string? Currency, decimal? ManualExchangeRate, bool IsSent, DateTime LastChange);

    private sealed record DocInfo(string? CurrencyCode, DateTime? LastSyncedAt);

    private const int ChunkSize = 200;

    /// <summary>
    /// Each filter is applied only when its argument is given; Deductions are loaded with every
    /// link, and rows are untracked.
    /// </summary>
    private static IQueryable<BankReconciliationLink> LinksQuery(
        CompanyDbContext db,
        ReconciliationTargetType? targetType,
        Guid? excludeLinkId)
    {
        var query = db.BankReconciliationLinks.AsNoTracking().Include(l => l.Deductions).AsQueryable();
        if (targetType is { } type)
        {
            query = query.Where(l => l.TargetType == type);
        }

        if (excludeLinkId is { } excluded)
        {
            query = query.Where(l => l.Id != excluded);
        }

        return query;
    }

    private static async Task<Dictionary<Guid, TxInfo>> TransactionInfoAsync(
        CompanyDbContext db,
        List<BankReconciliationLink> links,
        CancellationToken cancellationToken)
    {
        var transactions = new Dictionary<Guid, TxInfo>();
        foreach (var idChunk in links.Select(l => l.BankTransactionId).Distinct().Chunk(ChunkSize))
        {
            var ids = idChunk.ToList(); // captured var, never the span
            // Projects only the columns TxInfo needs. A transaction id missing from the table gets
            // no map entry, so its links are never absorbed and stay unconverted.
            var rows = await db.BankTransactions.AsNoTracking()
                .Where(t => ids.Contains(t.Id))
                .Select(t => new
                {
                    t.Id,
                    t.Currency,
                    t.ManualExchangeRate,
                    t.Status,
                    t.UpdatedAt,
                    t.CreatedAt
                })
                .ToListAsync(cancellationToken);
            foreach (var row in rows)
            {
                transactions[row.Id] = new TxInfo(
                    row.Currency,
                    row.ManualExchangeRate,
                    IsSent: row.Status == BankTransactionStatus.Processed,
                    LastChange: row.UpdatedAt ?? row.CreatedAt);
            }
        }

        return transactions;
    }

    private static async Task<Dictionary<(ReconciliationTargetType Type, Guid Id), DocInfo>> DocumentInfoAsync(
        CompanyDbContext db,
        List<BankReconciliationLink> links,
        CancellationToken cancellationToken)
    {
        var documents = new Dictionary<(ReconciliationTargetType Type, Guid Id), DocInfo>();
        // Receivables and payables live in separate tables, so ids are grouped by type. Any type
        // other than AccountReceivable is read from AccountsPayable and keyed as AccountPayable.
        foreach (var typeGroup in links.GroupBy(l => l.TargetType))
        {
            foreach (var idChunk in typeGroup.Select(l => l.DocumentId).Distinct().Chunk(ChunkSize))
            {
                var ids = idChunk.ToList(); // captured var, never the span
                if (typeGroup.Key == ReconciliationTargetType.AccountReceivable)
                {
                    var rows = await db.AccountsReceivable.AsNoTracking()
                        .Where(a => ids.Contains(a.Id))
                        .Select(a => new { a.Id, a.CurrencyCode, a.LastSyncedAt })
                        .ToListAsync(cancellationToken);
                    foreach (var row in rows)
                    {
                        documents[(ReconciliationTargetType.AccountReceivable, row.Id)] = new DocInfo(row.CurrencyCode, row.LastSyncedAt);
                    }
                }
                else
                {
                    var rows = await db.AccountsPayable.AsNoTracking()
                        .Where(a => ids.Contains(a.Id))
                        .Select(a => new { a.Id, a.CurrencyCode, a.LastSyncedAt })
                        .ToListAsync(cancellationToken);
                    foreach (var row in rows)
                    {
                        documents[(ReconciliationTargetType.AccountPayable, row.Id)] = new DocInfo(row.CurrencyCode, row.LastSyncedAt);
                    }
                }
            }
        }

        return documents;
    }

    private static async Task<HashSet<Guid>> AbsorbedLinkIdsAsync(
        CompanyDbContext db,
        List<BankReconciliationLink> links,
        Dictionary<Guid, TxInfo> transactions,
        Dictionary<(ReconciliationTargetType Type, Guid Id), DocInfo> documents,
        CancellationToken cancellationToken)
    {
        var absorbed = new HashSet<Guid>();
        // Only Processed transactions can be absorbed. When none of the links' transactions is
        // Processed, every link counts as pending and no outbox query runs.
        var txIds = transactions.Where(t => t.Value.IsSent).Select(t => t.Key).ToList();
        if (txIds.Count == 0)
        {
            return absorbed;
        }

        var lastOutboxByTransaction = new Dictionary<Guid, DateTime>();
        foreach (var idChunk in txIds.Chunk(ChunkSize))
        {
            var ids = idChunk.ToList(); // captured var, never the span
            // Outbox rows that have not been sent (SentAt null) are ignored.
            var outboxRows = await db.IntegrationOutboxes.AsNoTracking()
                .Where(o => ids.Contains(o.BankTransactionId) && o.SentAt != null)
                .Select(o => new { o.BankTransactionId, o.SentAt })
                .ToListAsync(cancellationToken);
            foreach (var grouped in outboxRows.GroupBy(o => o.BankTransactionId))
            {
                // The latest send wins, so a re-send after the document's sync makes the link
                // pending again. For example, sends at 10:00 and 14:00 with a sync at 12:00 give
                // lastSentAt 14:00; since 12:00 > 14:00 is false, the link stays pending.
                lastOutboxByTransaction[grouped.Key] = grouped.Max(o => o.SentAt!.Value);
            }
        }

        // Sent transactions without a sent outbox row: the transaction's
        // last change stands in for the send time.
        foreach (var txId in txIds)
        {
            if (!lastOutboxByTransaction.ContainsKey(txId))
            {
                // Every Processed transaction ends up in this map, so the loop below skips only
                // links whose transaction is not Processed or was not found.
                lastOutboxByTransaction[txId] = transactions[txId].LastChange;
            }
        }

        foreach (var link in links)
        {
            if (!lastOutboxByTransaction.TryGetValue(link.BankTransactionId, out var lastSentAt))
            {
                continue; // the link's transaction isn't sent yet
            }

            // A document that was not found, or has never synced (LastSyncedAt null), cannot have
            // absorbed anything, so its links stay pending.
            if (!documents.TryGetValue((link.TargetType, link.DocumentId), out var document)
                || document.LastSyncedAt is not { } syncedAt)
            {
                continue;
            }

            // The comparison is strict: equal timestamps, as with a same-day echo at date
            // precision, leave the link pending.
            if (syncedAt > lastSentAt)
            {
                absorbed.Add(link.Id);
            }
        }

        return absorbed;
    }
}
