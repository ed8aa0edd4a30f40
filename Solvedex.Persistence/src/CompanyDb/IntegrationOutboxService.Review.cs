/*
 * Builds a read-only review of one outbox entry so a user can decide whether its bank movement
 * still has to be sent to FENRINO. It loads the entry and its bank transaction from the company
 * database. It then reads the FENRINO lines for the bank account's chart account code and asks
 * FenrinoAlreadyPosted for a verdict on the transaction. It also lists same-day, same-amount
 * movements already in Solvedex. The local Review function shares the captured outboxId,
 * transaction, account and movementText, so every result carries the same header fields.
 */
using Solvedex.Application.Abstractions;
using Solvedex.Application.Accounting;
using Solvedex.Application.Banking;
using Solvedex.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace Solvedex.Persistence.CompanyDb;

/// <summary>
/// Lectura/edición puntual de la cola de envíos a FENRINO. La tabla <c>IntegrationOutbox</c>
/// vive en la base de la empresa, no en la maestra.
/// </summary>
public partial class IntegrationOutboxService : IIntegrationOutboxService
{
    /// <summary>
    /// The result's Kind tells the caller what happened: Unknown, MissingAccount, AlreadyPosted,
    /// Ambiguous or NotPosted. No exception escapes except cancellation.
    /// </summary>
    public async Task<OutboxReviewInfo> GetReviewAsync(Guid outboxId, CancellationToken cancellationToken = default)
    {
        // The context is bound to the current company and is disposed when the method returns,
        // including from inside the try block.
        await using var ctx = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        var outbox = await ctx.IntegrationOutboxes.AsNoTracking()
            .FirstOrDefaultAsync(o => o.Id == outboxId, cancellationToken);
        // The transaction is only queried when the outbox row exists, so a missing outbox costs a
        // single query.
        var transaction = outbox is null ? null
            : await ctx.BankTransactions.AsNoTracking()
                .FirstOrDefaultAsync(t => t.Id == outbox.BankTransactionId, cancellationToken);
        // This early return builds its result directly rather than through Review, because Review
        // dereferences transaction, which may be null here.
        if (outbox is null || transaction is null)
        {
            return new OutboxReviewInfo
            {
                Kind = OutboxReviewKind.Unknown,
                OutboxId = outboxId,
                BankAccountId = transaction?.BankAccountId ?? Guid.Empty,
                Message = "La operación o su movimiento ya no existen.",
            };
        }

        // Las líneas de FENRINO se miran desde la cuenta contable que tenga configurada la cuenta
        // bancaria. Sin esa cuenta no hay nada que comparar: se proponen las cuentas que calcen.
        var account = await ctx.BankAccounts.AsNoTracking()
            .FirstOrDefaultAsync(a => a.Id == transaction.BankAccountId, cancellationToken);
        // Either Credit or Debit is used as a positive amount: Credit 0 and Debit 150 gives amount
        // 150, labelled as an expense ("Egreso").
        var amount = transaction.Credit > 0 ? transaction.Credit : transaction.Debit;
        // The Reference segment is appended only when the reference is not blank. The date and
        // number follow the format strings shown.
        var movementText = $"{transaction.TransactionDate:dd/MM/yyyy} · {transaction.Description} · " +
                           $"{(transaction.Credit > 0 ? "Ingreso" : "Egreso")} {amount:N2}" +
                           (string.IsNullOrWhiteSpace(transaction.Reference) ? string.Empty : $" · Op. {transaction.Reference}");

        try
        {
            // Trimming makes a whitespace-only code count as missing, which sends the flow to the
            // account-suggestion branch.
            var accountCode = account?.ChartAccountCode?.Trim();
            if (string.IsNullOrEmpty(accountCode))
            {
                // Se proponen las cuentas de FENRINO cuyas líneas calzan con los movimientos,
                // para que se elija la correcta.
                var suggested = await FenrinoAlreadyPosted.SuggestAccountsAsync(
                    ctx, _integrationConfigurationService, transaction.BankAccountId, cancellationToken);
                return Review(
                    OutboxReviewKind.MissingAccount,
                    $"La cuenta bancaria «{account?.Alias}» no tiene su cuenta contable de FENRINO. " +
                    "Sin ella no se puede comprobar si sus movimientos ya están asentados, así que no se envían. " +
                    (suggested.Count > 0
                        ? "Estas cuentas de FENRINO tienen líneas que calzan con sus movimientos: elige la correcta."
                        : "No se encontró en FENRINO una cuenta 104–107 con líneas que calcen: asígnala en Bancos → Configuración de Cuentas."),
                    null, null, suggested);
            }

            // The first call passes true as its last argument and its result is discarded. Only
            // the second call, made after FindAsync with false, supplies the rows used below.
            await FenrinoAlreadyPosted.BankLinesAsync(
                _integrationConfigurationService, transaction.BankAccountId, accountCode, cancellationToken, true);
            // The verdict covers only this transaction; its Hits and Ambiguous maps are looked up
            // by transaction Id further down.
            var verdict = await FenrinoAlreadyPosted.FindAsync(
                ctx, _integrationConfigurationService, new[] { transaction }, cancellationToken);
            var rows = await FenrinoAlreadyPosted.BankLinesAsync(
                _integrationConfigurationService, transaction.BankAccountId, accountCode, cancellationToken, false);

            // An income (Credit > 0) is compared with the line's Debe and an expense with its
            // Haber. Rows without Fecha are dropped. The date window is inclusive on both ends,
            // spanning DateWindowDays either side of the movement's day.
            var isIncome = transaction.Credit > 0;
            var day = transaction.TransactionDate.Date;
            // The label trims dashes only at the ends, so empty outer parts vanish while empty
            // inner parts stay: Mesv "03", empty T and Vou "12" give "03--12".
            var lines = rows
                .Where(r => (isIncome ? r.Debe : r.Haber) == amount
                            && r.Fecha is { } fecha
                            && fecha.Date >= day.AddDays(-FenrinoAlreadyPosted.DateWindowDays)
                            && fecha.Date <= day.AddDays(FenrinoAlreadyPosted.DateWindowDays))
                .Select(r => new OutboxReviewLine(
                    $"{r.Mesv}-{r.T}-{r.Vou}".Trim('-'),
                    r.Fecha,
                    amount,
                    string.IsNullOrWhiteSpace(r.Numero) ? null : r.Numero.Trim(),
                    r.Glosa,
                    r.IsFromSolvedex))
                .ToList();

            // Los vecinos: lo que ya está en Solvedex el mismo día con el mismo importe. Ayuda a
            // elegir cuando hay varias líneas iguales (voucheres repetidos).
            var next = day.AddDays(1);
            // Both Credit and Debit must match exactly, so only movements with the same direction
            // and amount count. The date range runs from midnight of the day up to, but excluding,
            // midnight of the next.
            var mine = new { transaction.BankAccountId, Credit = transaction.Credit, Debit = transaction.Debit };
            var moves = await ctx.BankTransactions.AsNoTracking()
                .Where(t => t.BankAccountId == mine.BankAccountId && t.TransactionDate >= day && t.TransactionDate < next
                            && t.Credit == mine.Credit && t.Debit == mine.Debit)
                .Select(t => new { t.Id, t.TransactionDate, t.Description, t.Reference, t.Status })
                .ToListAsync(cancellationToken);
            // This transaction itself matches the filter and is sorted to the top by IsThis. A
            // null Reference becomes an empty string.
            var movements = moves
                .Select(t => new OutboxReviewMovement(
                    t.Id, t.TransactionDate, t.Description, t.Reference ?? string.Empty, amount,
                    StatusText(t.Status), t.Id == transaction.Id))
                .OrderByDescending(m => m.IsThis)
                .ToList();

            // Hits is checked before Ambiguous, so a transaction present in both is reported as
            // AlreadyPosted.
            if (verdict.Hits.TryGetValue(transaction.Id, out var hit))
            {
                return Review(OutboxReviewKind.AlreadyPosted,
                    $"Ya está en FENRINO (voucher {hit.Voucher}). No se envía: pulsa «Ya está en FENRINO» para sacarla de la Cola.",
                    lines, movements, null);
            }
            if (verdict.Ambiguous.TryGetValue(transaction.Id, out var doubt))
            {
                return Review(
                    OutboxReviewKind.Ambiguous,
                    $"Hay {doubt.InSolvedex} movimientos iguales en Solvedex y en FENRINO {doubt.InFenrino} línea(s) que calzan: no se sabe cuál ya está. " +
                    "Si este movimiento es el que ya está, elige su línea de FENRINO y pulsa «Ya está en FENRINO». Si no lo está, pulsa «No está: enviar».",
                    lines, movements, null);
            }
            // Only transactions in neither verdict map reach this point.
            return Review(OutboxReviewKind.NotPosted, "No está en FENRINO: se puede enviar.", lines, movements, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is let through by the filter above. Any other failure reading FENRINO
            // becomes an Unknown review, not an exception.
            Log.Warning(ex, "Cola: no se pudo preparar la revisión de {OutboxId}", outboxId);
            // No lines, movements or suggestions are returned here, because the failure may have
            // happened before any of them were read.
            return Review(OutboxReviewKind.Unknown,
                "No se pudo leer FENRINO para revisar este movimiento. Vuelve a intentar en un momento.",
                null, null, null);
        }

        // Null lists become empty collections, so callers never see null in FenrinoLines,
        // SameMovements or AccountSuggestions.
        OutboxReviewInfo Review(OutboxReviewKind kind, string message, IReadOnlyList<OutboxReviewLine>? reviewLines,
            IReadOnlyList<OutboxReviewMovement>? reviewMovements, IReadOnlyList<OutboxAccountSuggestion>? suggestions) => new()
        {
            Kind = kind,
            OutboxId = outboxId,
            BankAccountId = transaction.BankAccountId,
            BankAccountName = account?.Alias ?? string.Empty,
            Message = message,
            MovementText = movementText,
            FenrinoLines = reviewLines ?? [],
            SameMovements = reviewMovements ?? [],
            AccountSuggestions = suggestions ?? [],
        };
    }
}
