/*
 * Looks up the chart account code for each given receivable and payable document in the current
 * company's database, returning one map keyed by document id. Receivables are read first, then
 * payables, both through one context that is disposed when the method returns.
 */
using Solvedex.Application.Abstractions;
using Solvedex.Application.Reconciliation;
using Solvedex.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.CompanyDb;

public partial class ReconciliationService : IReconciliationService
{
    public async Task<IReadOnlyDictionary<Guid, string>> GetDocumentAccountCodesAsync(
        IReadOnlyCollection<Guid> receivableIds, IReadOnlyCollection<Guid> payableIds, CancellationToken cancellationToken = default)
    {
        var result = new Dictionary<Guid, string>();
        // With both collections empty, the result is returned before any database context is
        // created.
        if (receivableIds.Count == 0 && payableIds.Count == 0) return result;

        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        if (receivableIds.Count > 0)
        {
            // The ids are copied to a list so Entity Framework can translate Contains into a SQL
            // IN filter.
            var ids = receivableIds.ToList();
            var rows = await db.AccountsReceivable
                .AsNoTracking()
                .Where(a => ids.Contains(a.Id))
                .Select(a => new { a.Id, a.ChartAccountCode })
                .ToListAsync(cancellationToken);
            // A null code is stored as an empty string, while ids with no matching row are left
            // out of the map.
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
            // An id present in both collections ends up with the payable code, because this write
            // replaces the receivable entry.
            foreach (var row in rows) result[row.Id] = row.ChartAccountCode ?? string.Empty;
        }

        return result;
    }

}
