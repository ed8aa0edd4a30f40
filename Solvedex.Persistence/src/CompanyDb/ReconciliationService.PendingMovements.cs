/*
 * Lists bank movements still open for reconciliation against receivables or payables, newest
 * first. The database query applies the credit or debit side, the optional bank account, and the
 * status and direct-expense exclusions. Link amounts are then summed per transaction in memory and
 * subtracted from each movement's amount, and movements left with 0.004 or less are dropped. Each
 * remaining movement becomes a candidate with a bank account label, no confidence and an empty
 * match reason, and the list stops at max entries.
 */
using Solvedex.Application.Abstractions;
using Solvedex.Application.Reconciliation;
using Solvedex.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.CompanyDb;

public partial class ReconciliationService : IReconciliationService
{
    public async Task<IReadOnlyList<TransactionCandidateDto>> GetPendingMovementsAsync(
        ReconciliationTargetType targetType,
        Guid? bankAccountId = null,
        int max = 2000,
        CancellationToken cancellationToken = default)
    {
        // The context is created for the current company id and disposed when the method returns,
        // after all queries have run.
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        // Any target other than AccountsReceivable is treated as payables, which use the debit
        // side.
        var isCollection = targetType == ReconciliationTargetType.AccountsReceivable;

        // Candidate transactions: only those that still have remaining > 0.
        var q = db.BankTransactions.AsNoTracking();
        q = isCollection
            ? q.Where(t => t.Credit > 0m)
            : q.Where(t => t.Debit > 0m);

        // With no account id, movements from every bank account are considered.
        if (bankAccountId.HasValue)
            q = q.Where(t => t.BankAccountId == bankAccountId.Value);

        // Exclude mirror movements (other statuses) and also movements classified as gastos directos (manual/rule).
        // These will be reconciled by accounts (gastos directos) instead of CxC/CxP.
        // Movements with a direct-expense account code stay candidates only when their rule is the
        // "No identificado" placeholder.
        q = q.Where(t => t.Status != BankTransactionStatus.MatchedPending
                      && t.Status != BankTransactionStatus.MatchedLocal
                      && (t.DirectExpenseAccountCode == null || t.DirectExpenseAccountCode == ""
                          || t.DirectExpenseRuleName == UnidentifiedRuleName));

        // We compute remaining per tx after loading the allocation totals for these tx ids.
        var txs = await q
            .Select(t => new
            {
                t.Id,
                t.BankAccountId,
                t.TransactionDate,
                t.Description,
                t.Reference,
                t.Debit,
                t.Credit,
                t.Currency,
                t.ManualExchangeRate
            })
            .ToListAsync(cancellationToken);

        // Returning early skips loading the links and bank accounts when nothing can qualify.
        if (txs.Count == 0)
            return Array.Empty<TransactionCandidateDto>();

        // Aggregate already allocated amount per transaction
        var allocTotals = await db.BankReconciliationLinks.AsNoTracking()
            .Select(l => new { l.BankTransactionId, l.Amount })
            .ToListAsync(cancellationToken);

        // Transactions with no links get no entry here, so the lookup below falls back to zero.
        var allocByTx = allocTotals
            .GroupBy(l => l.BankTransactionId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));

        // Bank accounts for display.
        var bankAccounts = await db.BankAccounts.AsNoTracking()
            .Select(a => new { a.Id, a.Alias, a.AccountNumber, a.Currency })
            .ToListAsync(cancellationToken);

        var accById = bankAccounts.ToDictionary(a => a.Id);

        var list = new List<TransactionCandidateDto>();

        // Sorting newest first means the max cut keeps the most recent movements.
        foreach (var t in txs.OrderByDescending(t => t.TransactionDate))
        {
            var amount = isCollection ? t.Credit : t.Debit;
            var alloc = allocByTx.GetValueOrDefault(t.Id);
            var remaining = amount - alloc;

            // The 0.004 tolerance absorbs rounding residue: a credit of 500 with links of 200 and
            // 299.996 leaves 0.004 and is skipped.
            if (remaining <= 0.004m)
                continue;

            // If the account is missing, acc stays null and the label becomes empty instead of
            // failing.
            accById.TryGetValue(t.BankAccountId, out var acc);

            list.Add(new TransactionCandidateDto
            {
                TransactionId = t.Id,
                BankAccountId = t.BankAccountId,
                BankAccountLabel = acc == null ? string.Empty : (string.IsNullOrWhiteSpace(acc.Alias) ? acc.AccountNumber : acc.Alias),
                BankCurrency = t.Currency,
                TransactionDate = t.TransactionDate,
                Description = t.Description ?? string.Empty,
                Reference = t.Reference,
                Amount = amount,
                Remaining = remaining,
                Confidence = SuggestionConfidence.None,
                MatchReason = string.Empty,
                ManualExchangeRate = t.ManualExchangeRate
            });

            // The check follows the add, so a max of zero or less still returns one candidate.
            if (list.Count >= max)
                break;
        }

        return list;
    }
}
