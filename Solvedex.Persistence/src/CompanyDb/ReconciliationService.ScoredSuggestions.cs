/*
 * Ranks recent financial transactions as reconciliation matches for a receivable, a payable or a
 * bank statement item. SuggestAsync loads the target record and fetches up to 800 of the newest
 * transactions through BuildTransactionCandidatesAsync. It keeps only transactions whose amount
 * lies within 0.05 of the target. Each survivor is scored by ComputeScore, which sums amount
 * closeness, shared description tokens, date proximity and a matching-digits bonus from
 * LooksLikeSimilarReference. Results are then sorted and truncated to the requested maximum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Reconciliation;
using Solvedex.Domain.Entities;

namespace Solvedex.Persistence.CompanyDb;

public partial class ReconciliationService(CompanyDbContext db) : IReconciliationService
{
    public async Task<IReadOnlyList<ReconciliationSuggestionDto>> SuggestAsync(
        Guid documentId,
        ReconciliationTargetType targetType,
        Guid? bankAccountId,
        int max,
        CancellationToken cancellationToken)
    {
        // A separate company context is created for each call and is disposed when the method
        // returns, since it is declared with await using.
        await using var companyDb = await db.CreateCompanyDbContextAsync();

        // Target types outside the three handled cases fall through to the default branch and
        // return an empty list.
        switch (targetType)
        {
            case ReconciliationTargetType.Receivable:
            {
                // A missing or soft-removed document yields an empty list instead of an exception.
                var doc = await companyDb.AccountReceivables.AsNoTracking().FirstOrDefaultAsync(x => x.Id == documentId && !x.Removed, cancellationToken);
                if (doc == null) return Array.Empty<ReconciliationSuggestionDto>();

                var candidates = await BuildTransactionCandidatesAsync(companyDb, bankAccountId, maxCount: 800, cancellationToken);

                var results = new List<ReconciliationSuggestionDto>();
                // Receivables match only incoming money, so only transactions with a positive
                // amount are considered.
                foreach (var c in candidates.Where(c => c.Amount > 0))
                {
                    var diff = Math.Abs(c.Amount - doc.TotalValue);
                    // The 0.05 tolerance absorbs rounding differences: a 150.00 document keeps a
                    // 150.04 transaction but skips one of 150.06.
                    if (diff > 0.05m) continue;

                    var score = ComputeScore(doc.Description, null, doc.IssueDate, doc.DueDate, doc.TotalValue, c.Description, null, c.Date, c.Amount);
                    results.Add(new ReconciliationSuggestionDto(
                        c.FinancialTransactionId,
                        c.Date,
                        c.AccountName,
                        c.Description,
                        c.Amount,
                        score,
                        BuildReason(doc.Description, doc.IssueDate, doc.DueDate, doc.TotalValue, c.Description, c.Date, c.Amount)));
                }

                // Ties on score favour the transaction with the smaller absolute amount, and only
                // the first max entries are returned.
                return results.OrderByDescending(x => x.Score).ThenBy(x => Math.Abs(x.Amount)).Take(max).ToList();
            }

            case ReconciliationTargetType.Payable:
            {
                var doc = await companyDb.AccountPayables.AsNoTracking().FirstOrDefaultAsync(x => x.Id == documentId && !x.Removed, cancellationToken);
                if (doc == null) return Array.Empty<ReconciliationSuggestionDto>();

                var candidates = await BuildTransactionCandidatesAsync(companyDb, bankAccountId, maxCount: 800, cancellationToken);

                var results = new List<ReconciliationSuggestionDto>();
                // Payables match only outgoing money, so only negative transactions are kept, and
                // their magnitude is compared with the positive document total.
                foreach (var c in candidates.Where(c => c.Amount < 0))
                {
                    var absAmount = Math.Abs(c.Amount);
                    var diff = Math.Abs(absAmount - doc.TotalValue);
                    if (diff > 0.05m) continue;

                    // The total is negated so that it carries the same sign as the negative
                    // transaction, which makes the amount difference in ComputeScore small for a
                    // true match.
                    var score = ComputeScore(doc.Description, null, doc.IssueDate, doc.DueDate, -doc.TotalValue, c.Description, null, c.Date, c.Amount);
                    results.Add(new ReconciliationSuggestionDto(
                        c.FinancialTransactionId,
                        c.Date,
                        c.AccountName,
                        c.Description,
                        c.Amount,
                        score,
                        BuildReason(doc.Description, doc.IssueDate, doc.DueDate, -doc.TotalValue, c.Description, c.Date, c.Amount)));
                }

                return results.OrderByDescending(x => x.Score).ThenBy(x => Math.Abs(x.Amount)).Take(max).ToList();
            }

            case ReconciliationTargetType.BankStatementItem:
            {
                var item = await companyDb.BankStatementItems.AsNoTracking().FirstOrDefaultAsync(x => x.Id == documentId && !x.Removed, cancellationToken);
                if (item == null) return Array.Empty<ReconciliationSuggestionDto>();

                // Bank statement items ignore the bankAccountId argument and search transactions
                // from every account.
                var candidates = await BuildTransactionCandidatesAsync(companyDb, null, maxCount: 800, cancellationToken);

                var results = new List<ReconciliationSuggestionDto>();
                // No sign filter applies here, because the item amount is signed like the
                // transaction amount and the tolerance check separates the two directions.
                foreach (var c in candidates)
                {
                    var diff = Math.Abs(c.Amount - item.Amount);
                    if (diff > 0.05m) continue;

                    // With no due date passed, date proximity is measured from the statement
                    // item's own date.
                    var score = ComputeScore(item.Description, null, item.Date, null, item.Amount, c.Description, null, c.Date, c.Amount);
                    results.Add(new ReconciliationSuggestionDto(
                        c.FinancialTransactionId,
                        c.Date,
                        c.AccountName,
                        c.Description,
                        c.Amount,
                        score,
                        BuildReason(item.Description, item.Date, null, item.Amount, c.Description, c.Date, c.Amount)));
                }

                return results.OrderByDescending(x => x.Score).ThenBy(x => Math.Abs(x.Amount)).Take(max).ToList();
            }

            default:
                return Array.Empty<ReconciliationSuggestionDto>();
        }
    }

    /// <summary>
    /// Returns at most maxCount of the newest non-removed transactions, optionally limited to one
    /// account, each paired with the description of its account.
    /// </summary>
    private static async Task<List<(Guid FinancialTransactionId, Guid AccountId, DateTime Date, string? AccountName, string? Description, decimal Amount, decimal Provisioned, string Source)>> BuildTransactionCandidatesAsync(
        CompanyDbContext db,
        Guid? bankAccountId,
        int maxCount,
        CancellationToken cancellationToken)
    {
        var txQuery = db.FinancialTransactions.AsNoTracking().Where(x => !x.Removed);
        if (bankAccountId.HasValue)
        {
            txQuery = txQuery.Where(x => x.AccountId == bankAccountId.Value);
        }

        var recent = await txQuery
            .OrderByDescending(x => x.Date)
            .Take(maxCount)
            .Select(x => new
            {
                x.Id,
                x.AccountId,
                x.Date,
                x.Description,
                x.ActualValue,
                x.ProvisionedValue
            })
            .ToListAsync(cancellationToken);

        // All non-removed account records are loaded to build the name lookup, whatever the number
        // of transactions.
        var accCounts = await db.AccountCounts
            .AsNoTracking()
            .Where(x => !x.Removed)
            .Select(x => new { x.Id, x.Description })
            .ToListAsync(cancellationToken);
        // Grouping by Id before ToDictionary avoids a duplicate-key exception and keeps the first
        // description for each Id.
        var accCountNameById = accCounts.GroupBy(x => x.Id).ToDictionary(g => g.Key, g => g.First().Description);

        var candidates = recent.Select(x => (
            FinancialTransactionId: x.Id,
            AccountId: x.AccountId,
            Date: x.Date,
            AccountName: accCountNameById.GetValueOrDefault(x.AccountId),
            Description: x.Description,
            Amount: x.ActualValue,
            Provisioned: x.ProvisionedValue,
            Source: "FinancialTransaction")).ToList();

        return candidates;
    }

    /// <summary>
    /// Builds a score from four parts: up to 30 for amount closeness, up to 30 for shared tokens,
    /// up to 20 for date proximity, and 15 for matching trailing digits.
    /// </summary>
    private static decimal ComputeScore(
        string? leftDescription,
        string? leftReference,
        DateTime leftDate,
        DateTime? dueDateOrNull,
        decimal leftAmount,
        string? rightDescription,
        string? rightReference,
        DateTime rightDate,
        decimal rightAmount)
    {
        // A blank description falls back to the reference value on the same side.
        var leftValue = string.IsNullOrWhiteSpace(leftDescription) ? leftReference : leftDescription;
        var rightValue = string.IsNullOrWhiteSpace(rightDescription) ? rightReference : rightDescription;

        var left = Normalize(leftValue);
        var right = Normalize(rightValue);

        var leftTokens = left.Length == 0 ? Array.Empty<string>() : left.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var rightTokens = right.Length == 0 ? Array.Empty<string>() : right.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Intersect yields distinct tokens, so a word repeated on both sides counts only once.
        var shared = leftTokens.Intersect(rightTokens).ToArray();

        var amountDiff = Math.Abs(leftAmount - rightAmount);
        // A due date, when present, takes priority over the issue or statement date as the anchor
        // for date proximity.
        var referenceDate = dueDateOrNull ?? leftDate;
        var dateDiffDays = Math.Abs((rightDate.Date - referenceDate.Date).TotalDays);

        decimal score = 0;
        // The difference is relative to the left amount, floored at 1: for 100 against 100.03,
        // 0.03/100*30 is 0.009, giving 29.991.
        score += Math.Max(0, 30 - (amountDiff / Math.Max(1m, Math.Abs(leftAmount))) * 30);
        score += Math.Min(30, shared.Length * 10);
        // Each day apart costs a third of a point, so a 6-day gap scores 18 and a gap of 60 days
        // or more scores 0.
        score += Math.Max(0, 20 - (decimal)(dateDiffDays / 3.0));

        if (LooksLikeSimilarReference(left, right))
        {
            score += 15;
        }

        // Example: 29.991 + 20 for two shared tokens + 18 + 15 gives 82.991, rounded to 82.99.
        return Math.Round(Math.Clamp(score, 0, 100), 2);
    }

    /// <summary>
    /// Compares the last four digits of all digits found in each normalized string: "NF 10457" and
    /// "PIX 990457" both end in 0457 and match.
    /// </summary>
    private static bool LooksLikeSimilarReference(string left, string right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
        var leftDigits = new string(left.Where(char.IsDigit).ToArray());
        var rightDigits = new string(right.Where(char.IsDigit).ToArray());
        // Fewer than four digits on either side counts as no match.
        if (leftDigits.Length < 4 || rightDigits.Length < 4) return false;
        return leftDigits[^4..] == rightDigits[^4..];
    }
}
