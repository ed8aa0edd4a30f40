/*
 * Ranks the bank movements that could settle one receivable or payable document. It reads the
 * document's party code, party name, number, currency and balance, then subtracts what pending
 * links already cover, and stops early when less than half a cent is left. Receivables look at
 * credit movements and payables at debit movements. These are filtered by account, status and
 * direct-expense assignment, and each movement's own remainder is reduced by all existing
 * reconciliation links. Each movement earns points for amount, party code, document number and
 * shared name words. Movements with no points are dropped, and the rest are sorted and cut to max.
 */
using Solvedex.Application.Abstractions;
using Solvedex.Application.Reconciliation;
using Solvedex.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.CompanyDb;

public partial class ReconciliationService : IReconciliationService
{
    /// <summary>
    /// An empty list comes back when the document is missing, when it is already covered, or when
    /// no movement qualifies. Every qualifying movement is scored in memory, and max limits only
    /// the final result.
    /// </summary>
    public async Task<IReadOnlyList<TransactionCandidateDto>> GetTransactionCandidatesForDocumentAsync(
        ReconciliationTargetType targetType, Guid documentId,
        Guid? bankAccountId = null, int max = 50, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(
            _companyContext.CompanyId, cancellationToken);

        // Datos del documento que se quiere cobrar/pagar.
        string documentNumber;
        string partyName;
        string partyCode;
        string currency;
        decimal balance;

        // Both branches fill the same five locals, so the rest of the method does not depend on
        // which kind of document was asked for.
        if (targetType == ReconciliationTargetType.AccountReceivable)
        {
            var doc = await db.AccountsReceivable.AsNoTracking()
                .FirstOrDefaultAsync(a => a.Id == documentId, cancellationToken);
            if (doc is null) return [];
            partyCode = doc.CustomerCode;
            partyName = doc.CustomerName;
            documentNumber = doc.DocumentNumber;
            currency = doc.CurrencyCode;
            balance = doc.Balance;
        }
        else
        {
            var doc = await db.AccountsPayable.AsNoTracking()
                .FirstOrDefaultAsync(a => a.Id == documentId, cancellationToken);
            if (doc is null) return [];
            partyCode = doc.SupplierCode;
            partyName = doc.SupplierName;
            documentNumber = doc.DocumentNumber;
            currency = doc.CurrencyCode;
            balance = doc.Balance;
        }

        // The sign of the balance is dropped. For example, a balance of -120.00 with 20.00 in
        // pending links leaves 100.00 to match.
        var targetMagnitude = Math.Abs(balance);
        var pendingLinked = await PendingLinkCoverage.ForDocumentAsync(
            db, targetType, documentId, null, cancellationToken);
        var targetRemaining = targetMagnitude - pendingLinked;
        // The 0.004 threshold treats any sub-cent remainder as settled, so rounding residue does
        // not produce suggestions.
        if (targetRemaining <= 0.004m) return [];

        // Movimientos disponibles: cobro -> créditos; pago -> débitos.
        var movementsQuery = db.BankTransactions.AsNoTracking();
        movementsQuery = targetType == ReconciliationTargetType.AccountReceivable
            ? movementsQuery.Where(t => t.Credit > 0)
            : movementsQuery.Where(t => t.Debit > 0);

        // When bankAccountId is null, movements from every account are searched.
        if (bankAccountId is { } accountFilter)
            movementsQuery = movementsQuery.Where(t => t.BankAccountId == accountFilter);

        // Los movimientos ya imputados a una cuenta de gasto directo no se sugieren,
        // salvo los de la regla "No identificado".
        movementsQuery = movementsQuery.Where(t =>
            t.Status != BankTransactionStatus.Ignored &&
            t.Status != BankTransactionStatus.Duplicate &&
            (t.DirectExpenseAccountCode == null || t.DirectExpenseAccountCode == ""
             || t.DirectExpenseRuleName == UnidentifiedRuleName));

        var movements = await movementsQuery
            .Select(t => new
            {
                t.Id,
                t.BankAccountId,
                t.TransactionDate,
                t.Description,
                t.Reference,
                t.Debit,
                t.Credit,
                t.Currency
            })
            .ToListAsync(cancellationToken);

        if (movements.Count == 0) return [];

        // Lo ya enlazado a cualquier destino descuenta del restante: así la misma
        // cola sirve para enlazar varios documentos a una línea y para totales ya cubiertos.
        var linkedByMovement = (await db.BankReconciliationLinks.AsNoTracking()
                .Select(l => new { l.BankTransactionId, l.Amount })
                .ToListAsync(cancellationToken))
            .GroupBy(l => l.BankTransactionId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));

        // Accounts are indexed by id only to build each candidate's label.
        var accounts = await db.BankAccounts.AsNoTracking()
            .Select(a => new
            {
                a.Id,
                a.Alias,
                a.AccountNumber,
                a.Currency
            })
            .ToListAsync(cancellationToken);
        var accountsById = accounts.ToDictionary(a => a.Id);

        // The party code is matched verbatim against the normalized description, and only codes of
        // 8 or more characters can score.
        var partyCodeTrim = (partyCode ?? string.Empty).Trim();
        var nameTokens = TokenizeMeaningfulWords(partyName ?? string.Empty);

        // Número del documento normalizado para buscarlo dentro de la descripción del
        // banco (las referencias suelen escribirse sin guiones ni ceros a la izquierda).
        var docNumberUpper = (documentNumber ?? string.Empty).Trim().ToUpperInvariant();
        // This keeps the trailing run of digits and strips its leading zeros. F001-00012345 gives
        // 12345, while F001-000123 gives 123, which is under 4 characters and so is never searched
        // by digits.
        var docNumberDigits = new string(docNumberUpper
            .Reverse().TakeWhile(char.IsDigit).Reverse().ToArray()).TrimStart('0');

        // Score and DiffTarget are kept next to each row only to order the results.
        var scored = new List<(TransactionCandidateDto Row, int Score, decimal DiffTarget)>();

        foreach (var t in movements)
        {
            // The amount used is the side filtered earlier: the credit for receivables, the debit
            // for payables.
            var movementAmount = targetType == ReconciliationTargetType.AccountReceivable ? t.Credit : t.Debit;
            var remaining = movementAmount -
                            (linkedByMovement.TryGetValue(t.Id, out var taken) ? taken : 0m);
            // For example, a 500.00 credit that already has 500.00 linked to other targets is
            // skipped.
            if (remaining <= 0.004m) continue; // totalmente enlazado

            var currencyDiffers = DocumentCurrency.Differs(currency, t.Currency);
            var description = t.Description ?? string.Empty;
            var descNormalized = NormalizeForMatching(description);
            var score = 0;
            var reasons = new List<string>();

            // Con monedas distintas los importes no son comparables: no puntúan
            // y quedan al final entre los de igual puntuación.
            var diffTarget = currencyDiffers ? decimal.MaxValue : Math.Abs(remaining - targetRemaining);

            // A gap under half a cent gives 3 points, and a gap within 10% of the document's
            // remainder gives 1. With a remainder of 1,000 and a movement of 950, the gap is 50,
            // which is at most 100, so the match counts as similar.
            if (!currencyDiffers)
            {
                if (diffTarget < 0.005m) { score += 3; reasons.Add("importe igual al pendiente"); }
                else if (targetRemaining > 0 && diffTarget <= targetRemaining * 0.10m) { score += 1; reasons.Add("importe parecido"); }
            }

            // RUC / DNI del cliente-proveedor presente en la descripción.
            if (partyCodeTrim.Length >= 8 &&
                descNormalized.Contains(partyCodeTrim, StringComparison.Ordinal))
            { score += 3; reasons.Add("RUC/DNI en la descripción"); }

            // Número del documento dentro de la descripción del banco.
            var descUpper = description.ToUpperInvariant();
            // The whole number can match as a substring, or its digit core can match as a
            // standalone number. The lookarounds keep 12345 from matching inside 912345. Matching
            // either way gives 3 points, once.
            if ((docNumberUpper.Length >= 4 && descUpper.Contains(docNumberUpper, StringComparison.Ordinal)) ||
                (docNumberDigits.Length >= 4 &&
                 System.Text.RegularExpressions.Regex.IsMatch(descUpper,
                     @"(?<!\d)" + System.Text.RegularExpressions.Regex.Escape(docNumberDigits) + @"(?!\d)")))
            { score += 3; reasons.Add("número del documento en la descripción"); }

            // Palabras comunes con el nombre del cliente-proveedor.
            var nameOverlap = nameTokens.Count == 0
                ? 0
                : CountNameOverlap(nameTokens, TokenizeMeaningfulWords(description));
            // Two or more shared words give 2 points, and exactly one gives 1.
            if (nameOverlap >= 2) { score += 2; reasons.Add($"nombre ({nameOverlap} palabras)"); }
            else if (nameOverlap == 1) { score += 1; reasons.Add("nombre (1 palabra)"); }

            // A currency mismatch never adds points, so a movement in another currency survives
            // only through a party code, number or name match.
            if (score == 0)
                continue; // Sin motivo alguno para sugerirlo: se descarta.

            if (currencyDiffers)
                reasons.Add("cuenta en otra moneda");

            // When the account id is not found, bankAccount stays null and the label is empty.
            // Otherwise the alias is used, falling back to the account number when the alias is
            // blank.
            accountsById.TryGetValue(t.BankAccountId, out var bankAccount);

            // The confidence bands are 5 or more for High, 3 to 4 for Medium and 1 to 2 for Low.
            // For example, an exact amount (3) plus one name word (1) scores 4, which is Medium.
            scored.Add((
                new TransactionCandidateDto
                {
                    TransactionId = t.Id,
                    BankAccountId = t.BankAccountId,
                    BankAccountLabel = bankAccount is null
                        ? string.Empty
                        : string.IsNullOrWhiteSpace(bankAccount.Alias)
                            ? bankAccount.AccountNumber
                            : bankAccount.Alias,
                    BankCurrency = t.Currency,
                    TransactionDate = t.TransactionDate,
                    Description = description,
                    Reference = t.Reference,
                    Amount = movementAmount,
                    Remaining = remaining,
                    Confidence = score >= 5 ? SuggestionConfidence.High
                        : score >= 3 ? SuggestionConfidence.Medium
                        : SuggestionConfidence.Low,
                    MatchReason = string.Join(" + ", reasons),
                    CurrencyDiffers = currencyDiffers
                },
                score,
                diffTarget));
        }

        // Ties on score go to the smallest amount gap, so other-currency rows, whose gap is
        // decimal.MaxValue, come last. Remaining ties go to the most recent date.
        return scored
            .OrderByDescending(r => r.Score)
            .ThenBy(r => r.DiffTarget)
            .ThenByDescending(r => r.Row.TransactionDate)
            .Take(max)
            .Select(r => r.Row)
            .ToList();
    }
}
