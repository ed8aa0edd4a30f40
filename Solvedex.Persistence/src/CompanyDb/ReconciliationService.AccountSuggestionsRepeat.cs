/*
 * Builds reconciliation suggestions for one bank account: it loads the account's transactions
 * newest first and four lookup sets once, then runs a per-transaction builder with those sets and
 * joins its results in transaction order.
 */
using Solvedex.Application.Abstractions;
using Solvedex.Application.Reconciliation;
using Solvedex.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.CompanyDb;

public partial class ReconciliationService : IReconciliationService
{
    public async Task<IReadOnlyList<ReconciliationSuggestionDto>> GetSuggestionsAsync(
       Guid bankAccountId,
       CancellationToken cancellationToken = default)
    {
        // The context is disposed when the method returns; every query is awaited into memory
        // before then.
        await using var db = await CompanyDbContextFactory.CreateAsync();
        var transactions = await db.BankTransactions
            .Where(item => item.BankAccountId == bankAccountId)
            .OrderByDescending(item => item.BookedAt)
            .ToListAsync(cancellationToken);

        // These lookups get no bank account id, so they are read unfiltered and shared by every
        // transaction in the loop.
        var allocatedPositiveByTransaction = await GetPositiveAllocationsByTransactionAsync(db, cancellationToken);
        var enrichedCandidates = await GetEnrichedSuggestionCandidatesAsync(db, cancellationToken);

        var candidateItems = await GetCandidatesAsync(db, cancellationToken);
        var lineOverview = await GetLineOverviewAsync(db, cancellationToken);

        var suggestions = new List<ReconciliationSuggestionDto>();

        foreach (var transaction in transactions)
        {
            var candidates = BuildCandidatesForTransaction(
                transaction,
                candidateItems,
                enrichedCandidates,
                lineOverview,
                allocatedPositiveByTransaction);

            suggestions.AddRange(candidates);
        }

        // If the account has no transactions, this is an empty list.
        return suggestions;
    }
}
