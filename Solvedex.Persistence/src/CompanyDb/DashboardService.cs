/*
 * Builds one dashboard summary for the current company from that company's database. It covers
 * pending and recent bank movements, queued outbox entries, open receivable and payable balances
 * with overdue detail, active rule count and a per-status movement breakdown. GetSummaryAsync runs
 * each query on a single context opened for the company and loads open receivables and payables
 * into memory. It then derives totals, overdue lists, top-five rankings and aging buckets from
 * those lists, with BuildAgingBuckets sorting (balance, days overdue) pairs into four fixed
 * ranges.
 */
using Solvedex.Application.Abstractions;
using Solvedex.Application.Banking;
using Solvedex.Application.Dashboard;
using Solvedex.Domain.Entities;
using Solvedex.Domain.Interfaces;
using Solvedex.Persistence.Routing;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.CompanyDb;

/// <summary>
/// Keeps no state beyond the two injected dependencies; each call opens and disposes its own
/// database context.
/// </summary>
public class DashboardService : IDashboardService
{
    private readonly ICompanyDbContextFactory _dbFactory;
    private readonly ICompanyContext _companyContext;

    public DashboardService(ICompanyDbContextFactory dbFactory, ICompanyContext companyContext)
    {
        _dbFactory = dbFactory;
        _companyContext = companyContext;
    }

    public async Task<DashboardSummaryDto> GetSummaryAsync(CancellationToken cancellationToken = default)
    {
        // The factory resolves the database from the company id read at call time, and await using
        // disposes the context when the method returns.
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        // UTC date with the time stripped, so a document due today is not overdue while one due
        // yesterday counts as 1 day overdue.
        var today = DateTime.UtcNow.Date;

        // Estado de movimientos bancarios: por procesar son los que aún no tienen vínculo, los
        // recién importados y los que volvieron a pendiente.
        var pendingMovementsCount = await db.BankTransactions.CountAsync(
            t => t.Status == BankTransactionStatus.Imported || t.Status == BankTransactionStatus.Pending, cancellationToken);

        // Movimientos recientes
        var recentMovements = await db.BankTransactions
            .OrderByDescending(t => t.TransactionDate)
            .Take(8)
            .Join(db.BankAccounts, t => t.BankAccountId, a => a.Id, (t, a) => new DashboardMovementDto
            {
                TransactionDate = t.TransactionDate,
                Description = t.Description,
                Debit = t.Debit,
                Credit = t.Credit,
                BankAccountLabel = a.Alias,
                // Como en la grilla: un vinculado con la regla «No identificado» se lee así.
                StatusLabel = (t.Status == BankTransactionStatus.Linked || t.Status == BankTransactionStatus.Reconciled)
                    && t.DirectExpenseRuleName == UnidentifiedMovementDefaults.RuleName ? UnidentifiedMovementDefaults.RuleName : t.Status.ToString()
            })
            .ToListAsync(cancellationToken);

        // Counts only outbox entries still in the Queued status.
        var queuedForSendCount = await db.IntegrationOutboxes.CountAsync(o => o.Status == IntegrationOutboxStatus.Queued, cancellationToken);

        // Cuentas a cobrar
        var receivables = await db.AccountsReceivable
            .Where(r => r.Balance > 0)
            .Select(r => new { r.CustomerName, r.DocumentNumber, r.DueDate, r.Balance })
            .ToListAsync(cancellationToken);

        // Documents without a due date still add to this total, but they never enter the overdue
        // list or the aging buckets.
        var totalReceivableBalance = receivables.Sum(r => r.Balance);

        // Due dates are compared by date part only, so any time of day stored on the due date has
        // no effect on whether a document is overdue.
        var overdueReceivables = receivables
            .Where(r => r.DueDate.HasValue && r.DueDate.Value.Date < today)
            .ToList();

        // Cuentas a pagar
        var payables = await db.AccountsPayable
            .Where(p => p.Balance > 0)
            .Select(p => new { p.SupplierName, p.DocumentNumber, p.DueDate, p.Balance })
            .ToListAsync(cancellationToken);

        var totalPayableBalance = payables.Sum(p => p.Balance);

        // Uses the same strict before-today cutoff as receivables, so both sides of the dashboard
        // agree on what is overdue.
        var overduePayables = payables
            .Where(p => p.DueDate.HasValue && p.DueDate.Value.Date < today)
            .ToList();

        // Reglas contables
        var activeRulesCount = await db.AccountingRules.CountAsync(r => r.IsActive, cancellationToken);

        // Desglose de movimientos bancarios por estado
        var rawStatusGroups = await db.BankTransactions
            .GroupBy(t => t.Status)
            .Select(g => new { Status = g.Key, Count = g.Count() })
            .ToListAsync(cancellationToken);

        // One slice per stored state, under the label the movements grid gives it.
        var movementStatusBreakdown = rawStatusGroups
            .OrderBy(s => s.Status)
            .Select(s => new StatusBreakdownItemDto { StatusLabel = BankTransactionDto.LabelOf(s.Status), Count = s.Count })
            .ToList();

        // Overdue counts and amounts sum only the overdue subset, not the totals above. The top
        // lists rank by whole days overdue and keep the first five. DueDate! cannot fail here
        // because the overdue lists only hold items with a due date. Example: a document due three
        // days ago gets DaysOverdue 3.
        return new DashboardSummaryDto
        {
            PendingMovementsCount = pendingMovementsCount,
            QueuedForSendCount = queuedForSendCount,
            TotalReceivableBalance = totalReceivableBalance,
            TotalPayableBalance = totalPayableBalance,
            OverdueReceivablesCount = overdueReceivables.Count,
            OverdueReceivablesAmount = overdueReceivables.Sum(r => r.Balance),
            OverduePayablesCount = overduePayables.Count,
            OverduePayablesAmount = overduePayables.Sum(p => p.Balance),
            ActiveRulesCount = activeRulesCount,
            RecentMovements = recentMovements,
            TopOverdueReceivables = overdueReceivables
                .OrderByDescending(r => (today - r.DueDate!.Value.Date).Days)
                .Take(5)
                .Select(r => new DashboardOverdueDocumentDto
                {
                    PartyName = r.CustomerName,
                    DocumentNumber = r.DocumentNumber,
                    DueDate = r.DueDate,
                    Balance = r.Balance,
                    DaysOverdue = (today - r.DueDate!.Value.Date).Days
                }).ToList(),
            TopOverduePayables = overduePayables
                .OrderByDescending(p => (today - p.DueDate!.Value.Date).Days)
                .Take(5)
                .Select(p => new DashboardOverdueDocumentDto
                {
                    PartyName = p.SupplierName,
                    DocumentNumber = p.DocumentNumber,
                    DueDate = p.DueDate,
                    Balance = p.Balance,
                    DaysOverdue = (today - p.DueDate!.Value.Date).Days
                }).ToList(),
            MovementStatusBreakdown = movementStatusBreakdown,
            ReceivableAging = BuildAgingBuckets(overdueReceivables
                .Select(r => (r.Balance, (today - r.DueDate!.Value.Date).Days))),
            PayableAging = BuildAgingBuckets(overduePayables
                .Select(p => (p.Balance, (today - p.DueDate!.Value.Date).Days)))
        };
    }

    /// <summary>
    /// Always returns four buckets in a fixed order, with zero amounts when the input is empty, so
    /// the result has the same shape for any data.
    /// </summary>
    private static List<AgingBucketDto> BuildAgingBuckets(IEnumerable<(decimal Balance, int DaysOverdue)> items)
    {
        decimal b0 = 0, b1 = 0, b2 = 0, b3 = 0;

        foreach (var (balance, days) in items)
        {
            // Each upper bound is inclusive: 30 days lands in the first bucket, 31 in the second,
            // 90 in the third and 91 in the last. Callers pass only overdue items, which are at
            // least 1 day late, so the first bucket in practice covers 1 to 30 days. Example: 100
            // at 45 days and 50 at 91 days give 0, 100, 0, 50.
            if (days <= 30) b0 += balance;
            else if (days <= 60) b1 += balance;
            else if (days <= 90) b2 += balance;
            else b3 += balance;
        }

        return
        [
            new() { BucketLabel = "0-30 días",  Amount = b0 },
            new() { BucketLabel = "31-60 días", Amount = b1 },
            new() { BucketLabel = "61-90 días", Amount = b2 },
            new() { BucketLabel = "90+ días",   Amount = b3 }
        ];
    }
}
