/*
 * Proposes open receivable or payable documents that could match a bank transaction, and
 * recalculates a transaction's reconciliation status from the sum of its links.
 * GetSuggestionsForTransactionAsync loads the transaction and works out how much of it is still
 * unlinked. It picks receivables for credits or payables for debits, turns open documents into
 * candidates, and subtracts amounts held by pending links before passing them to
 * ComputeSuggestionMatches and ranking the results. The text helpers normalize and tokenize names
 * and descriptions so that accents, the '#' glyph and common filler words do not distort word
 * overlap counts.
 */
using Solvedex.Application.Abstractions;
using Solvedex.Application.Reconciliation;
using Solvedex.Domain.Common;
using Solvedex.Domain.Entities;
using Solvedex.Domain.Interfaces;
using Solvedex.Persistence.Routing;
using Serilog;
using Microsoft.EntityFrameworkCore;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Solvedex.Persistence.CompanyDb;

public partial class ReconciliationService : IReconciliationService
{
    /// <summary>
    /// Sets the status from the summed link amounts on the tracked entity without saving, so the
    /// caller must call SaveChanges for the change to persist. With an amount of 1000, links
    /// summing to 0 give Ingresado, 400 gives Parcial, and 1000 or more gives Conciliado.
    /// </summary>
    private static async Task RecomputeTransactionStatusAsync(CompanyDbContext db, Guid bankTransactionId, CancellationToken cancellationToken)
    {
        var transaction = await db.BankTransactions.FindAsync([bankTransactionId], cancellationToken);
        if (transaction is null) return;
        // These states are left alone, so recomputing never overwrites a posted, voided, ignored
        // or queued transaction.
        if (transaction.Status is BankTransactionStatus.Contabilizado or BankTransactionStatus.Anulado or BankTransactionStatus.Ignorado or BankTransactionStatus.PorConciliar)
            return;

        var reconciled = await db.BankReconciliationLinks
            .Where(l => l.BankTransactionId == bankTransactionId)
            .SumAsync(l => l.Amount, cancellationToken);

        // Debit wins when both sides are non-zero, and the absolute value lets links be compared
        // against a positive amount.
        var amount = Math.Abs(transaction.Debit != 0 ? transaction.Debit : transaction.Credit);
        // A reconciled sum of zero or less returns to Ingresado; reaching or exceeding the amount
        // counts as fully linked, so an over-link still reads as Vinculado.
        var status = reconciled <= 0 ? BankTransactionStatus.Ingresado :
                     reconciled >= amount ? BankTransactionStatus.Conciliado :
                     BankTransactionStatus.Parcial;
        // The analysis is cleared on every recompute, even when the status ends up unchanged.
        transaction.ClearAnalysis();
        // UpdatedAt only moves when the status really changes, so repeated recomputes do not touch
        // the timestamp.
        if (transaction.Status != status)
        {
            transaction.Status = status;
            transaction.UpdatedAt = DateTime.UtcNow;
        }
    }

    // Monto máximo para considerar "pendiente equivalente" (tolerancia contable para redondeos)
    private const decimal SuggestionAmountTolerance = 10m;

    // Palabras que aparecen en muchos nombres y descripciones: no aportan señal para emparejar
    private static readonly HashSet<string> SuggestionNoiseWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "SA", "SAC", "SRL", "EIRL", "SCRL", "SAA",
        "DEPOSITO", "DEPOSITOS", "ABONO", "ABONOS", "TRANSFERENCIA", "TRANSF",
        "PAGO", "PAGOS", "INMEDIATO", "EFECTIVO", "INGRESO", "RETIRO", "OFICINA",
        "CTA", "CUENTA", "VEN", "O", "P", "DE", "DEL", "LA", "EL", "Y"
    };

    /// <summary>
    /// Matches an 11-digit number starting with 10, 15, 17 or 20 that stands alone as a word.
    /// </summary>
    private static readonly Regex RucRegex = new(@"\b(10|15|17|20)\d{9}\b", RegexOptions.Compiled);
    /// <summary>
    /// Matches exactly eight digits bounded as a word, so longer digit runs do not match.
    /// </summary>
    private static readonly Regex DniRegex = new(@"\b\d{8}\b", RegexOptions.Compiled);
    private static readonly Regex WordSplitRegex = new(@"[^\p{L}0-9]+", RegexOptions.Compiled);

    /// <summary>
    /// Empty pieces from the split and words shorter than three characters are dropped, so short
    /// noise words are already excluded by length. For example, "Pago a Comercial Peña S.A.C."
    /// gives {COMERCIAL, PEÑA}.
    /// </summary>
    private static HashSet<string> TokenizeMeaningfulWords(string text)
    {
        return WordSplitRegex.Split(NormalizeForMatching(text))
            .Where(w => w.Length >= 3 && !SuggestionNoiseWords.Contains(w))
            .ToHashSet();
    }

    private static string NormalizeForMatching(string text)
    {
        // quitar acentos y pasar a mayúsculas; el '#' de los extractos se lee como Ñ
        // la Ñ se parte en N + marca por la descomposición; se protege para conservarla como un carácter aparte
        var decomposed = text.ToUpperInvariant().Replace('#', 'Ñ').Replace("Ñ", "\u0001").Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (var c in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        }
        return sb.ToString().Normalize(NormalizationForm.FormC).Replace("\u0001", "Ñ");
    }

    /// <summary>
    /// Counts name words, not description words, so the result never exceeds nameWords.Count. A
    /// description word of four or more characters that is a strict prefix of a name word also
    /// counts, which covers truncated names. For example, name {COMERCIAL, PEÑA} against {COMER,
    /// PEÑA} gives 2.
    /// </summary>
    private static int CountNameOverlap(HashSet<string> nameWords, HashSet<string> descriptionWords)
    {
        return nameWords.Count(n => descriptionWords.Contains(n) ||
            descriptionWords.Any(d => d.Length >= 4 && d.Length < n.Length && n.StartsWith(d, StringComparison.Ordinal)));
    }

    /// <summary>
    /// Los candidatos con el saldo que les queda después de los vínculos pendientes; los que ya quedan
    /// cubiertos (menos de medio céntimo) salen de la lista.
    /// </summary>
    private static async Task<IReadOnlyList<SuggestionCandidate>> WithPendingBalanceAsync(
        CompanyDbContext db, ReconciliationTargetType targetType, IReadOnlyList<SuggestionCandidate> candidates, CancellationToken cancellationToken)
    {
        // Returning early avoids querying pending links when there is nothing to adjust.
        if (candidates.Count == 0)
            return candidates;

        var linked = await PendingLinkCoverage.SumAsync(db, targetType, null, null, cancellationToken);
        // Candidates without a pending link get 0 from GetValueOrDefault and keep their full
        // balance.
        return candidates
            .Select(c => c with { Balance = c.Balance - linked.GetValueOrDefault((targetType, c.Id)) })
            .Where(c => c.Balance > 0.004m)
            .ToList();
    }

    /// <summary>
    /// Documents with no balance or no party name are discarded, since name matching needs a name;
    /// a null party code becomes an empty string.
    /// </summary>
    private static List<SuggestionCandidate> ToCandidates(IReadOnlyList<OpenDocumentSearchResultDto> documents) =>
        documents.Where(d => d.Balance > 0 && !string.IsNullOrEmpty(d.PartyName))
            .Select(d => new SuggestionCandidate(d.DocumentId, d.PartyCode ?? string.Empty, d.PartyName!,
                d.DocumentNumber, d.Balance, d.DueDate, d.IssueDate))
            .ToList();

    /// <summary>
    /// Cachea la lista de candidatos por empresa y sentido de la transacción.
    /// </summary>
    private static class SuggestionCandidateCache
    {
        // corto: incluye el saldo pendiente de cada documento, que cambia al imputar pagos
        private static readonly TimeSpan Ttl = TimeSpan.FromSeconds(60);
        private static readonly object Gate = new();
        /// <summary>
        /// Expired entries are not removed; Get ignores them and Set overwrites them.
        /// </summary>
        private static readonly Dictionary<(Guid Company, ReconciliationTargetType Type), (DateTime CachedAt, List<SuggestionCandidate> Items)> Items = new();

        public static List<SuggestionCandidate>? Get(Guid company, ReconciliationTargetType type)
        {
            // Returns the cached list instance itself, so every caller shares the same list.
            lock (Gate)
                return Items.TryGetValue((company, type), out var entry) && DateTime.UtcNow - entry.CachedAt < Ttl ? entry.Items : null;
        }

        public static void Set(Guid company, ReconciliationTargetType type, List<SuggestionCandidate> items)
        {
            lock (Gate)
                Items[(company, type)] = (DateTime.UtcNow, items);
        }

        public static void Clear()
        {
            lock (Gate) Items.Clear();
        }
    }
    /// <summary>
    /// The with expression in WithPendingBalanceAsync copies this struct with an adjusted Balance.
    /// </summary>
    private readonly record struct SuggestionCandidate(Guid Id, string Code, string Name, string DocumentNumber, decimal Balance, DateTime? DueDate, DateTime? IssueDate);

    public async Task<IReadOnlyList<ReconciliationSuggestionDto>> GetSuggestionsForTransactionAsync(Guid bankTransactionId, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var transaction = await db.BankTransactions.FindAsync([bankTransactionId], cancellationToken);
        if (transaction is null || string.IsNullOrWhiteSpace(transaction.Description))
            return Array.Empty<ReconciliationSuggestionDto>();

        var reconciled = await db.BankReconciliationLinks
            .Where(l => l.BankTransactionId == bankTransactionId)
            .SumAsync(l => l.Amount, cancellationToken);

        // Credit takes precedence here, the reverse of RecomputeTransactionStatusAsync.
        var amount = Math.Abs(transaction.Credit != 0 ? transaction.Credit : transaction.Debit);
        var remainingAmount = amount - reconciled;
        // A fully or over-linked transaction gets no suggestions.
        if (remainingAmount <= 0) return Array.Empty<ReconciliationSuggestionDto>();

        var watch = Stopwatch.StartNew();
        var description = transaction.Description!;

        // partidas cuya cuenta bancaria aparece en la glosa
        var partyAccounts = await PartyBankAccountMatcher.LoadAsync(db, cancellationToken);
        var accountParties = PartyBankAccountMatcher.PartiesInDescription(description, partyAccounts);

        IReadOnlyList<ReconciliationSuggestionDto> matches;
        // The direction of the transaction chooses the side. Credits are matched against
        // receivables, debits against payables, and a transaction with neither yields nothing.
        if (transaction.Credit > 0)
        {
            var (documents, fromCache) = await OpenDocumentCaches.GetDocumentsAsync(db, _companyContext.CompanyId, ReconciliationTargetType.Receivable, cancellationToken);
            var candidates = ToCandidates(documents);
            var pending = await WithPendingBalanceAsync(db, ReconciliationTargetType.Receivable, candidates, cancellationToken);
            // Timing is taken after the reads, so the log separates load time from matching time.
            // The logged count is taken before pending-link filtering.
            var readMs = watch.ElapsedMilliseconds;
            matches = ComputeSuggestionMatches(transaction.Id, transaction.TransactionDate, description, remainingAmount, ReconciliationTargetType.Receivable, pending, accountParties).ToList();
            Log.Information("Sugerencias: {Count} documentos por cobrar ({Source}) leídos en {Read} ms, comparados en {Match} ms",
                candidates.Count, fromCache ? "caché" : "base", readMs, watch.ElapsedMilliseconds - readMs);
        }
        else if (transaction.Debit > 0)
        {
            var (documents, fromCache) = await OpenDocumentCaches.GetDocumentsAsync(db, _companyContext.CompanyId, ReconciliationTargetType.Payable, cancellationToken);
            var candidates = ToCandidates(documents);
            var pending = await WithPendingBalanceAsync(db, ReconciliationTargetType.Payable, candidates, cancellationToken);
            var readMs = watch.ElapsedMilliseconds;
            matches = ComputeSuggestionMatches(transaction.Id, transaction.TransactionDate, description, remainingAmount, ReconciliationTargetType.Payable, pending, accountParties).ToList();
            Log.Information("Sugerencias: {Count} documentos por pagar ({Source}) leídos en {Read} ms, comparados en {Match} ms",
                candidates.Count, fromCache ? "caché" : "base", readMs, watch.ElapsedMilliseconds - readMs);
        }
        else
        {
            matches = Array.Empty<ReconciliationSuggestionDto>();
        }

        // Ties in confidence go to the document balance closest to the remaining amount, then to
        // the nearest date, with unknown distances last. For example, with 500 remaining, balances
        // of 480 and 520 tie at 20, so the date decides.
        return matches
            .OrderByDescending(s => s.Confidence)
            .ThenBy(s => Math.Abs(s.DocumentBalance - remainingAmount))
            .ThenBy(s => s.DateDistanceDays ?? int.MaxValue)
            .ToList();
    }
}
