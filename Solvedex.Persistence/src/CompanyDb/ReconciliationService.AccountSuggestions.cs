/*
 * Builds reconciliation suggestions for one bank account. It loads the account's open bank
 * transactions and the amount already linked to each. It then loads receivables with an open
 * balance only if some transaction is a credit, and payables only if some transaction is a debit.
 * For each transaction, ComputeSuggestionMatches compares its remaining amount against candidates
 * of the matching direction, using the parties named in its description.
 */
using System.Collections.Generic;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Reconciliation;
using Solvedex.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.CompanyDb;

public partial class ReconciliationService : IReconciliationService
{
    public async Task<IReadOnlyList<ReconciliationSuggestionDto>> GetSuggestionsAsync(
        Guid bankAccountId, CancellationToken cancellationToken = default)
    {
        // The context is created for the current company and is disposed when the method returns.
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        // Transactions in Pending, PartiallyReconciled or Imported status are treated as still
        // open.
        var unreconciled = await db.BankTransactions
            .Where(t => t.BankAccountId == bankAccountId
                     && (t.Status == BankTransactionStatus.Pending
                      || t.Status == BankTransactionStatus.PartiallyReconciled
                      || t.Status == BankTransactionStatus.Imported))
            .ToListAsync(cancellationToken);

        // Returning early skips every later query when nothing is open.
        if (unreconciled.Count == 0)
            return Array.Empty<ReconciliationSuggestionDto>();

        var txIds = unreconciled.Select(t => t.Id).ToList();
        // Link amounts are summed per transaction. Transactions with no links are absent from the
        // dictionary and count as zero below.
        var allocated = await db.BankReconciliationLinks
            .Where(l => txIds.Contains(l.BankTransactionId))
            .GroupBy(l => l.BankTransactionId)
            .Select(g => new { BankTransactionId = g.Key, Total = g.Sum(l => l.Amount) })
            .ToDictionaryAsync(g => g.BankTransactionId, g => g.Total, cancellationToken);

        // These flags let the method skip loading receivables or payables when no transaction
        // needs them.
        var hasCredits = unreconciled.Any(t => t.Credit > 0m);
        var hasDebits = unreconciled.Any(t => t.Debit > 0m);

        // ── Cargar pendientes ────────────────────────────────────────────────
        var receivables = hasCredits
            ? await db.AccountsReceivable
                .Where(r => r.Balance > 0m && r.CustomerName != string.Empty)
                .Select(r => new SuggestionCandidate(r.Id, r.CustomerCode, r.CustomerName, r.DocumentNumber, r.Balance, r.DueDate, r.IssueDate))
                .ToListAsync(cancellationToken)
            : new List<SuggestionCandidate>();

        // Only payables with a positive balance and a non-empty supplier name become candidates.
        var payables = hasDebits
            ? await db.AccountsPayable
                .Where(p => p.Balance > 0m && p.SupplierName != string.Empty)
                .Select(p => new SuggestionCandidate(p.Id, p.SupplierCode, p.SupplierName, p.DocumentNumber, p.Balance, p.DueDate, p.IssueDate))
                .ToListAsync(cancellationToken)
            : new List<SuggestionCandidate>();

        // Disminuir importe pendiente por contrapartida
        var arWithRemaining = await WithPendingBalanceAsync(db, ReconciliationTargetType.AccountReceivable, receivables, cancellationToken);
        var apWithRemaining = await WithPendingBalanceAsync(db, ReconciliationTargetType.AccountPayable, payables, cancellationToken);
        var suggestions = new List<ReconciliationSuggestionDto>();
        // Party bank account data is loaded once and reused for every transaction.
        var accounts = await PartyBankAccountMatcher.LoadAsync(db, cancellationToken);

        foreach (var tx in unreconciled)
        {
            // A transaction without a description gets no suggestions.
            if (string.IsNullOrWhiteSpace(tx.Description)) continue;

            var txParties = PartyBankAccountMatcher.PartiesInDescription(tx.Description, accounts);
            var done = allocated.GetValueOrDefault(tx.Id, 0m);
            // The credit is used when it is nonzero, otherwise the debit. For example, a credit of
            // 1000 with 400 already linked leaves 600. At 1000 or more linked, the transaction is
            // skipped.
            var remaining = Math.Abs(tx.Credit != 0m ? tx.Credit : tx.Debit) - done;
            if (remaining <= 0m) continue;

            // Credits are matched against receivables and debits against payables. A transaction
            // with both amounts at zero gets nothing.
            if (tx.Credit > 0m)
                suggestions.AddRange(ComputeSuggestionMatches(
                    tx.Id, tx.TransactionDate, tx.Description, remaining,
                    ReconciliationTargetType.AccountReceivable, arWithRemaining, txParties));

            else if (tx.Debit > 0m)
                suggestions.AddRange(ComputeSuggestionMatches(
                    tx.Id, tx.TransactionDate, tx.Description, remaining,
                    ReconciliationTargetType.AccountPayable, apWithRemaining, txParties));
        }

        // Suggestions are ordered by highest confidence first, with ties broken by newest
        // transaction.
        return suggestions
            .OrderByDescending(s => s.Confidence)
            .ThenByDescending(s => s.TransactionDate)
            .ToList();
    }
}
