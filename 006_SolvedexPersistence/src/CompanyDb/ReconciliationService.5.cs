using Solvedex.Application.Abstractions;
using Solvedex.Application.Reconciliation;
using Solvedex.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.CompanyDb;

public partial class ReconciliationService : IReconciliationService
{
    public async Task<IReadOnlyDictionary<Guid, string>> GetReceivableChartAccountCodesAsync(
        IReadOnlyCollection<Guid> receivableIds, IReadOnlyCollection<Guid> payableIds, CancellationToken cancellationToken)
    {
        var result = new Dictionary<Guid, string>();
        // Returns before opening a company database when there is nothing to look up.
        if (receivableIds.Count == 0 && payableIds.Count == 0) return result;

        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        if (receivableIds.Count > 0)
        {
            // Copied to a List so the provider can translate Contains into an IN list.
            var ids = receivableIds.ToList();
            var rows = await db.AccountsReceivable
                .AsNoTracking()
                .Where(a => ids.Contains(a.Id))
                .Select(a => new { a.Id, a.ChartAccountCode })
                .ToListAsync(cancellationToken);
            // Ids with no matching row are absent from the result, while a row whose code is null
            // maps to an empty string, so callers can tell "not found" from "no code".
            foreach (var row in rows) result[row.Id] = row.ChartAccountCode ?? string.Empty;
        }

        if (payableIds.Count > 0)
        {
            var ids = payableIds.ToList();
            var rows = await db.AccountsPayable
                .AsNoTracking()
                .Where(a => ids.Contains(a.Id))
                .Select(a => new { a.Id, a.ChartAccountCode })
                .ToListAsync(cancellationToken);
            // Payable ids are written after receivable ids, so if the same Guid appears in both
            // collections the payable's code wins.
            foreach (var row in rows) result[row.Id] = row.ChartAccountCode ?? string.Empty;
        }

        return result;
    }

    public async Task<IReadOnlyDictionary<Guid, string>> GetReceivableCurrencyCodesAsync(
        IReadOnlyCollection<Guid> receivableIds, IReadOnlyCollection<Guid> payableIds, CancellationToken cancellationToken)
    {
        var result = new Dictionary<Guid, string>();
        if (receivableIds.Count == 0 && payableIds.Count == 0) return result;

        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        if (receivableIds.Count > 0)
        {
            var ids = receivableIds.ToList();
            var rows = await db.AccountsReceivable
                .AsNoTracking()
                .Where(a => ids.Contains(a.Id))
                .Select(a => new { a.Id, a.CurrencyCode })
                .ToListAsync(cancellationToken);
            foreach (var row in rows) result[row.Id] = row.CurrencyCode ?? string.Empty;
        }

        if (payableIds.Count > 0)
        {
            var ids = payableIds.ToList();
            var rows = await db.AccountsPayable
                .AsNoTracking()
                .Where(a => ids.Contains(a.Id))
                .Select(a => new { a.Id, a.CurrencyCode })
                .ToListAsync(cancellationToken);
            // As with account codes, a payable entry overwrites a receivable entry with the same
            // id, and a null currency becomes an empty string.
            foreach (var row in rows) result[row.Id] = row.CurrencyCode ?? string.Empty;
        }

        return result;
    }

    public async Task<IReadOnlyList<ReconciliationLinkDto>> GetExistingLinksAsync(
        Guid bankTransactionId, CancellationToken cancellationToken)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        var links = await db.BankReconciliationLinks
            .AsNoTracking()
            .Where(l => l.BankTransactionId == bankTransactionId)
            .OrderBy(l => l.CreatedAt)
            .ToListAsync(cancellationToken);

        // No links means no lookups, so the database is not queried again.
        if (links.Count == 0) return [];

        // A link may set several of these ids at once or none; each list holds only the ids
        // present, deduplicated so the IN clauses below stay short.
        var receivableIds = links.Where(l => l.AccountReceivableId.HasValue).Select(l => l.AccountReceivableId!.Value).Distinct().ToList();
        var payableIds = links.Where(l => l.AccountPayableId.HasValue).Select(l => l.AccountPayableId!.Value).Distinct().ToList();
        var financialDocumentIds = links.Where(l => l.FinancialDocumentId.HasValue).Select(l => l.FinancialDocumentId!.Value).Distinct().ToList();
        var accountingEntryIds = links.Where(l => l.AccountingEntryId.HasValue).Select(l => l.AccountingEntryId!.Value).Distinct().ToList();

        // Each lookup is skipped when its id list is empty, giving an empty dictionary instead of
        // a query with an empty IN list.
        var receivables = receivableIds.Count == 0
            ? new Dictionary<Guid, AccountReceivable>()
            : await db.AccountsReceivable.AsNoTracking().Where(a => receivableIds.Contains(a.Id)).ToDictionaryAsync(a => a.Id, cancellationToken);
        var payables = payableIds.Count == 0
            ? new Dictionary<Guid, AccountPayable>()
            : await db.AccountsPayable.AsNoTracking().Where(a => payableIds.Contains(a.Id)).ToDictionaryAsync(a => a.Id, cancellationToken);
        var financialDocuments = financialDocumentIds.Count == 0
            ? new Dictionary<Guid, FinancialDocument>()
            : (await db.FinancialDocuments.AsNoTracking().Where(d => financialDocumentIds.Contains(d.Id)).ToListAsync(cancellationToken)).ToDictionary(d => d.Id);
        // Only the entry number is loaded, since that is all the mapping needs from an accounting
        // entry.
        var accountingEntryNumbers = accountingEntryIds.Count == 0
            ? new Dictionary<Guid, string>()
            : (await db.AccountingEntries.AsNoTracking().Where(e => accountingEntryIds.Contains(e.Id))
                .Select(e => new { e.Id, e.EntryNumber }).ToListAsync(cancellationToken))
                .ToDictionary(e => e.Id, e => e.EntryNumber);

        // Output keeps the CreatedAt order of the links, with one result per link.
        return links.Select(l => MapLink(l, receivables, payables, financialDocuments, accountingEntryNumbers)).ToList();
    }
}
