/*
 * Scores open documents against one bank transaction and lazily yields reconciliation suggestions,
 * each with a confidence level and a reason text. Identifiers and words are extracted from the
 * transaction description once, then reused for every candidate. Each candidate gets exactly one
 * primary match kind, chosen by priority: RUC, registered bank account, DNI, name overlap, and
 * finally amount alone. Closeness to the due or issue date can then raise the confidence and
 * extends the reason.
 */
using Solvedex.Application.Abstractions;
using Solvedex.Application.Reconciliation;
using Solvedex.Domain.Entities;
using Solvedex.Persistence.CompanyDb;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.CompanyDb;

/// <summary>
/// Implementación del servicio de conciliación bancaria.
/// </summary>
public partial class ReconciliationService : IReconciliationService
{
    #region Auto-generate / Suggestions logic

    /// <summary>
    /// Evalúa los documentos candidatos frente a un movimiento bancario y genera sugerencias
    /// según RUC, cuenta bancaria registrada, DNI, coincidencia de nombre y monto.
    /// </summary>
    private static IEnumerable<ReconciliationSuggestionDto> ComputeSuggestionMatches(
        Guid bankTransactionId,
        DateTime transactionDate,
        string description,
        decimal remainingAmount,
        ReconciliationTargetType targetType,
        IReadOnlyList<SuggestionCandidate> candidates,
        IReadOnlySet<string>? accountParties)
    {
        // Hash sets make each candidate's code lookup constant-time, and repeated occurrences in
        // the description count once.
        var rucs = RucRegex.Matches(description).Select(m => m.Value).ToHashSet();
        var dnis = DniRegex.Matches(description).Select(m => m.Value).ToHashSet();
        var descriptionWords = TokenizeMeaningfulWords(description);
        // The cutoff is the first day of the month after the transaction. For a mid-month
        // transaction, documents issued on the first of the next month or later are skipped;
        // documents without an issue date are kept.
        var cutoff = new DateTime(transactionDate.Year, transactionDate.Month, 1).AddMonths(1);

        foreach (var candidate in candidates)
        {
            if (candidate.IssueDate is DateTime issueDate && issueDate >= cutoff)
                continue;

            var rucMatch = !string.IsNullOrEmpty(candidate.Code) && rucs.Contains(candidate.Code);
            // A null accountParties set simply disables this match. The code is trimmed here but
            // not for the RUC or DNI lookups.
            var accountMatch = !rucMatch && !string.IsNullOrEmpty(candidate.Code) && accountParties != null
                && accountParties.Contains(candidate.Code.Trim());
            var dniMatch = !rucMatch && !string.IsNullOrEmpty(candidate.Code) && dnis.Contains(candidate.Code);
            // Names shorter than six characters never produce a name match, because their overlap
            // is forced to zero.
            var overlap = candidate.Name.Length < 6
                ? 0
                : CountNameOverlap(TokenizeMeaningfulWords(candidate.Name), descriptionWords);
            var nameMatch = overlap >= 2;
            // With Balance 100.004 and remainingAmount 100.00, both amountClose and amountExact
            // hold. amountExact accepts differences below half a cent.
            var amountClose = Math.Abs(candidate.Balance - remainingAmount) <= SuggestionAmountTolerance;
            var amountExact = Math.Abs(candidate.Balance - remainingAmount) < 0.005m;

            SuggestionConfidence confidence;
            string reason;
            // The if/else chain fixes the priority order. A candidate matching none of these is
            // dropped by the continue below, so no suggestion is emitted for it.
            if (rucMatch)
            {
                confidence = SuggestionConfidence.High;
                reason = amountClose ? "RUC exacto + monto" : "RUC exacto";
            }
            else if (accountMatch)
            {
                confidence = SuggestionConfidence.High;
                reason = amountClose ? "Cuenta bancaria registrada + monto" : "Cuenta bancaria registrada";
            }
            else if (dniMatch)
            {
                confidence = amountExact ? SuggestionConfidence.High : SuggestionConfidence.Medium;
                reason = amountExact ? "DNI + monto exacto" : amountClose ? "DNI + monto" : "DNI";
            }
            else if (nameMatch)
            {
                confidence = amountExact
                    ? SuggestionConfidence.High
                    : amountClose ? SuggestionConfidence.Medium : SuggestionConfidence.Low;
                reason = amountExact
                    ? $"Nombre ({overlap} palabras) + monto exacto"
                    : amountClose
                        ? $"Nombre ({overlap} palabras) + monto"
                        : $"Nombre ({overlap} palabras)";
            }
            else if (amountClose)
            {
                confidence = SuggestionConfidence.Low;
                reason = "Monto similar (±10)";
            }
            else
            {
                continue;
            }

            var dateMatch = SuggestionDateMatch.Evaluate(transactionDate, candidate.IssueDate, candidate.DueDate, SuggestionNearDays);
            // Near dates lift a Medium DNI or name match with a close amount to High. They also
            // lift an amount-only Low to Medium, but only when the amount is exact, and that case
            // replaces the reason text before the date reason is appended.
            if (dateMatch.IsNear)
            {
                if (confidence == SuggestionConfidence.Medium && (dniMatch || nameMatch) && amountClose)
                {
                    confidence = SuggestionConfidence.High;
                }
                else if (confidence == SuggestionConfidence.Low && !nameMatch && amountExact)
                {
                    confidence = SuggestionConfidence.Medium;
                    reason = "Monto exacto";
                }
                reason = reason + " + " + dateMatch.Reason;
            }

            // Amount carries the remaining unreconciled amount, not the full transaction amount.
            // DaysFromIssue is negative when the document was issued after the transaction date.
            yield return new ReconciliationSuggestionDto
            {
                BankTransactionId = bankTransactionId,
                TransactionDate = transactionDate,
                Description = description,
                Amount = remainingAmount,
                TargetType = targetType,
                PartyName = candidate.Name,
                PartyCode = candidate.Code,
                DocumentId = candidate.Id,
                DocumentNumber = candidate.DocumentNumber,
                DocumentBalance = candidate.Balance,
                DueDate = candidate.DueDate,
                IssueDate = candidate.IssueDate,
                DateDistanceDays = dateMatch.DistanceDays,
                DaysFromIssue = candidate.IssueDate is DateTime issued
                    ? (int)(transactionDate.Date - issued.Date).TotalDays
                    : null,
                Confidence = confidence,
                MatchReason = reason,
            };
        }
    }

    #endregion
}
