/*
 * Edits and deletes bank-to-document reconciliation links and assigns, reads, clears and reverts
 * "direct expense" allocations on bank transactions, each public method opening its own
 * company-scoped database context. Link edits check the transaction is not queued, validate the
 * new deductions and reject coverage beyond the document's pending balance before replacing the
 * stored deductions. Direct expense is either one account code or a set of lines that must sum to
 * the transaction amount, and saving one form wipes the other. Deleting a link or clearing a
 * direct expense saves first and then calls RecomputeTransactionStatusAsync to rebuild the
 * transaction status. Each write ends with a change notification, and several also write an audit
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Auditing;
using Solvedex.Application.Banking;
using Solvedex.Application.Reconciliation;
using Solvedex.Domain.Entities;
using Solvedex.Domain.Interfaces;
using Solvedex.Persistence.Routing;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.CompanyDb;

public partial class ReconciliationService : IReconciliationService
{
    /// <summary>
    /// Rule name that marks a direct expense as an unidentified movement; IsUnidentified and the
    /// audit action in SetDirectExpenseAsync compare against it ordinally, so case or spacing
    /// differences do not match.
    /// </summary>
    private const string UnidentifiedRuleName = "No identificado";

    /// <summary>
    /// Replaces a link's notes and, when deductions is non-null, its whole deduction set; a null
    /// list leaves existing deductions untouched, while an empty list deletes them all and skips
    /// the over-payment check.
    /// </summary>
    public async Task UpdateLinkAsync(Guid linkId, string? notes, IReadOnlyList<DeductionRequestDto>? deductions, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        var link = await db.BankReconciliationLinks
            .Include(l => l.Deductions)
            .FirstOrDefaultAsync(l => l.Id == linkId, cancellationToken)
            ?? throw new InvalidOperationException("El vínculo no existe.");

        // Editar solo la nota, sin tocar un asiento ya armado, está bien; pero si la edición
        // implica cambiar las deducciones, el asiento tiene que reescribirse con el nuevo
        // desglose — y eso solo se garantiza si el movimiento todavía no está en la Cola de
        // Integración. El usuario tiene que cancelarlo en la Cola de Integración primero,
        // después edita y lo vuelve a procesar.
        var transaction = await db.BankTransactions.FindAsync(new object[] { link.BankTransactionId }, cancellationToken);
        // A missing transaction does not block the edit here; it only disables the currency
        // comparison further down.
        if (transaction is not null && transaction.Status is BankTransactionStatus.InProcess or BankTransactionStatus.Processed)
            throw new InvalidOperationException("Este movimiento ya está en la Cola de Integración (o ya se envió al sistema contable) — cancélalo en Cola de Integración antes de editar sus deducciones, para que el asiento se vuelva a armar con los cambios.");

        // Notes are assigned before deduction validation, but nothing is saved unless every check
        // below passes.
        link.Notes = notes;
        link.UpdatedAt = DateTime.UtcNow;

        if (deductions is not null)
        {
            // Each deduction contributes a signed amount that depends on the link's target type
            // and IsCredit, so deductionsTotal can be negative and the error message prints a
            // minus sign in that case.
            var deductionsTotal = deductions.Sum(d => LinkDeductionMath.Signed(link.TargetType, d.IsCredit, d.Amount));

            foreach (var d in deductions)
            {
                // Validation runs over the whole list before any delete, so one bad line leaves
                // the stored deductions as they were.
                if (string.IsNullOrWhiteSpace(d.AccountCode))
                    throw new InvalidOperationException("Cada deducción necesita una cuenta contable.");
                if (d.Amount <= 0)
                    throw new InvalidOperationException("El monto de cada deducción debe ser mayor a 0.");
                // An IGV-inclusive deduction needs a positive rate; a null rate or one of zero or
                // less is rejected.
                if (d.IncludesIgv && (d.IgvRate is null or <= 0))
                    throw new InvalidOperationException($"La deducción \"{d.Description ?? d.AccountCode}\" marca IGV incluido pero no tiene una tasa de IGV válida.");
            }

            // Control de sobre-pago: Banco más el desglose no puede pasar el saldo pendiente
            // del documento (descontando lo que ya cubren los demás vínculos).
            {
                // Balance and currency stay null when the referenced document is not found, which
                // skips the over-payment check entirely.
                decimal? documentBalance;
                string? documentCurrency;
                // Customer invoices read their balance from receivables; every other target type
                // reads it from payables.
                if (link.TargetType == ReconciliationTargetType.CustomerInvoice)
                {
                    var ar = await db.AccountsReceivable.FindAsync(new object[] { link.DocumentId }, cancellationToken);
                    documentBalance = ar?.Balance;
                    documentCurrency = ar?.CurrencyCode;
                }
                else
                {
                    var ap = await db.AccountsPayable.FindAsync(new object[] { link.DocumentId }, cancellationToken);
                    documentBalance = ap?.Balance;
                    documentCurrency = ap?.CurrencyCode;
                }
                if (documentBalance.HasValue)
                {
                    // Coverage already taken by the document's other links is subtracted;
                    // excluding this link avoids counting its old amount against itself.
                    var existingConsumed = await PendingLinkCoverage.ForDocumentAsync(db, link.TargetType, link.DocumentId, excludeLinkId: linkId, cancellationToken);
                    // The balance is taken as an absolute value, so payables and receivables
                    // stored with either sign compare the same way. Example: balance -500 with 300
                    // covered elsewhere leaves 200 pending.
                    var documentPendingAmount = Math.Abs(documentBalance.Value) - existingConsumed;

                    // Banco y deducciones son todas en la moneda del movimiento; el documento
                    // pendiente, según su Balance, en la propia.
                    var currencyMismatchEdit = transaction is not null
                        && DocumentCurrency.Differs(documentCurrency, transaction.Currency);

                    // Bank amount plus deductions is in the transaction's currency; when the
                    // currencies differ it is converted to the document's currency with the
                    // transaction's manual exchange rate before comparing.
                    var coverageAmountEdit = currencyMismatchEdit
                        ? DocumentCurrency.ToDocument(link.Amount + deductionsTotal, documentCurrency, transaction!.Currency, transaction.ManualExchangeRate)
                        : link.Amount + deductionsTotal;

                    // Rejects only coverage above the pending amount, with 0.01 of tolerance for
                    // converted amounts and none otherwise. Example: bank 180 plus deductions 30
                    // gives 210 against 200 pending, an excess of 10, which throws.
                    if (deductions.Count > 0 && Math.Round(coverageAmountEdit - documentPendingAmount, 2) > (currencyMismatchEdit ? 0.01m : 0))
                        throw new InvalidOperationException($"Con desglose, el Banco ({link.Amount:N2}) {(deductionsTotal < 0 ? "−" : "+")} el desglose ({Math.Abs(deductionsTotal):N2}) = {coverageAmountEdit:N2} " +
                            $"pasa el saldo pendiente del documento ({documentPendingAmount:N2}). Baja el monto o agrega una línea al otro lado (excedente).");
                }
            }

            // ExecuteDeleteAsync runs its delete immediately in the database, separately from the
            // SaveChangesAsync below, so old deductions are gone before the new rows are added and
            // saved.
            await db.BankReconciliationLinkDeductions
                .Where(d => d.BankReconciliationLinkId == linkId)
                .ExecuteDeleteAsync(cancellationToken);

            foreach (var d in deductions)
            {
                // Each request line becomes a new row with a fresh id; lines are stored as sent,
                // without merging duplicates.
                db.BankReconciliationLinkDeductions.Add(new BankReconciliationLinkDeduction
                {
                    Id = Guid.NewGuid(),
                    BankReconciliationLinkId = linkId,
                    AccountCode = d.AccountCode,
                    Description = d.Description,
                    Amount = d.Amount,
                    IncludesIgv = d.IncludesIgv,
                    IgvRate = d.IncludesIgv ? d.IgvRate : null,
                    IsCredit = d.IsCredit,
                });
            }
        }

        // A single save commits the notes, timestamp and the new deduction rows together.
        await db.SaveChangesAsync(cancellationToken);

        // Listeners are notified by bank transaction id rather than link id, since the transaction
        // owns the link.
        _changeNotifier.NotifyChanged(link.BankTransactionId);
    }


    /// <summary>Elimina un vínculo banco↔documento y recalcula el estado del movimiento bancario
    /// dueño — el documento, en cambio, vuelve a Pendiente por cálculo, nunca se toca.</summary>
    public async Task DeleteLinkAsync(Guid linkId, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        var link = await db.BankReconciliationLinks.FindAsync(new object[] { linkId }, cancellationToken)
            ?? throw new InvalidOperationException("El vínculo no existe.");

        // Id and amount are copied before removal because both are needed afterwards for the
        // recompute and the audit text.
        var bankTransactionId = link.BankTransactionId;
        var removedAmount = link.Amount;
        db.BankReconciliationLinks.Remove(link);
        await db.SaveChangesAsync(cancellationToken);   // persiste la baja antes de recalcular — RecomputeTransactionStatusAsync consulta lo que queda en DB

        await RecomputeTransactionStatusAsync(db, bankTransactionId, cancellationToken);

        // The second save persists the status produced by the recompute; the notification follows
        // it so listeners see the final state.
        await db.SaveChangesAsync(cancellationToken);
        _changeNotifier.NotifyChanged(bankTransactionId);

        // Reloaded without tracking only to describe the movement in the audit entry; if it is
        // gone, the date and description print as blanks.
        var bt = await db.BankTransactions.AsNoTracking().FirstOrDefaultAsync(t => t.Id == bankTransactionId, cancellationToken);
        AuditTrail.Record("Bancos.Desvincular", $"{bt?.TransactionDate:dd/MM/yyyy} {bt?.Description} · vínculo de {removedAmount:N2} ({link.TargetType} {link.DocumentId})", bankTransactionId.ToString());
    }


    /// <summary>
    /// Returns null both when the transaction does not exist and when it has neither a single
    /// account nor any split lines.
    /// </summary>
    public async Task<DirectExpenseDto?> GetDirectExpenseAsync(Guid bankTransactionId, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        var transaction = await db.BankTransactions.FindAsync(new object[] { bankTransactionId }, cancellationToken);
        if (transaction is null)
            return null;

        var lines = await db.BankTransactionDirectExpenseLines
            .Where(l => l.BankTransactionId == bankTransactionId)
            .ToListAsync(cancellationToken);

        if (string.IsNullOrWhiteSpace(transaction.DirectExpenseAccountCode) && lines.Count == 0)
            return null;

        string? singleAccountName = null;
        if (!string.IsNullOrWhiteSpace(transaction.DirectExpenseAccountCode))
        {
            // The single account's name is looked up by code; an unknown code leaves the name null
            // instead of failing.
            var account = await db.ChartOfAccounts.FirstOrDefaultAsync(a => a.Code == transaction.DirectExpenseAccountCode, cancellationToken);
            singleAccountName = account?.Name;
        }

        IReadOnlyList<DirectExpenseLineDto> linesDto = Array.Empty<DirectExpenseLineDto>();
        if (lines.Count > 0)
        {
            // Names for split lines are fetched in one query over the distinct codes rather than
            // one lookup per line.
            var codes = lines.Select(l => l.AccountCode).Distinct().ToList();
            var accounts = await db.ChartOfAccounts
                .Where(a => codes.Contains(a.Code))
                .ToDictionaryAsync(a => a.Code, a => a.Name, cancellationToken);

            // Lines whose code is missing from the chart of accounts still appear, with a null
            // account name.
            linesDto = lines.Select(l => new DirectExpenseLineDto
            {
                AccountCode = l.AccountCode,
                AccountName = accounts.TryGetValue(l.AccountCode, out var n) ? n : null,
                Description = l.Description,
                Amount = l.Amount,
            }).ToList();
        }

        // In split mode the transaction has no single account, so AccountCode comes back as an
        // empty string rather than null.
        return new DirectExpenseDto
        {
            AccountCode = transaction.DirectExpenseAccountCode ?? string.Empty,
            AccountName = singleAccountName,
            PartyCode = transaction.DirectExpensePartyCode,
            PartyName = transaction.DirectExpensePartyName,
            DocumentTypeCode = transaction.DirectExpenseDocumentTypeCode,
            DocumentNumber = transaction.DirectExpenseDocumentNumber,
            RuleName = transaction.DirectExpenseRuleName,
            Lines = linesDto,
        };
    }


    /// <summary>
    /// Rechaza el guardado cuando la verificación del periodo de Fenrino devuelve un aviso
    /// para la fecha del movimiento.
    /// </summary>
    private async Task EnsureFenrinoPeriodAsync(BankTransaction transaction, CancellationToken cancellationToken)
    {
        // Without an integration service configured, no period check is made and the save
        // proceeds.
        if (_integrationService is null) return;

        // Only the transaction's own date is checked; any non-null warning text becomes the
        // exception message.
        var warning = await FenrinoPeriodGuard.CheckConfiguredAsync(_integrationService, new[] { transaction.TransactionDate }, cancellationToken);
        if (warning != null) throw new InvalidOperationException(warning);
    }

    /// <summary>
    /// Assigns the transaction entirely to one account or to a split across several, replacing any
    /// earlier direct expense and moving the status to DirectAllocation.
    /// </summary>
    public async Task SetDirectExpenseAsync(SetDirectExpenseRequest request, CancellationToken cancellationToken = default)
    {
        var hasLines = request.Lines is not null && request.Lines.Count > 0;
        var hasSingleAccount = !string.IsNullOrWhiteSpace(request.AccountCode);

        // Exactly one form is required: a null or empty line list counts as no split, and a blank
        // code counts as no single account.
        if (!hasLines && !hasSingleAccount)
            throw new ArgumentException("Selecciona una cuenta contable, o desglosá el movimiento en varias.");
        if (hasLines && hasSingleAccount)
            throw new ArgumentException("No se puede indicar una cuenta única Y un desglose al mismo tiempo — son excluyentes.");

        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        var transaction = await db.BankTransactions.FindAsync(new object[] { request.BankTransactionId }, cancellationToken)
            ?? throw new InvalidOperationException("El movimiento bancario no existe.");

        if (transaction.Status is BankTransactionStatus.InProcess or BankTransactionStatus.Processed)
            throw new InvalidOperationException("Este movimiento ya está en la Cola de Integración (o ya se envió al sistema contable) — no se puede volver a vincular.");

        // The period check comes after the status check and before anything is changed, so a
        // rejected period leaves the transaction untouched.
        await EnsureFenrinoPeriodAsync(transaction, cancellationToken);

        // Direct expense and document links are exclusive; any existing link blocks the
        // assignment.
        if (await db.BankReconciliationLinks.AnyAsync(l => l.BankTransactionId == request.BankTransactionId, cancellationToken))
            throw new InvalidOperationException("Este movimiento ya tiene documentos vinculados (pestaña Enlace Avanzado/Recomendaciones) — quítalos primero si quieres usar Gasto Directo en su lugar.");

        if (hasLines)
        {
            // The transaction amount is the debit when positive, otherwise the credit.
            var transactionAmount = transaction.Debit > 0 ? transaction.Debit : transaction.Credit;

            decimal linesTotal = 0;
            foreach (var line in request.Lines!)
            {
                if (string.IsNullOrWhiteSpace(line.AccountCode))
                    throw new InvalidOperationException("Cada línea del desglose necesita una cuenta contable.");
                if (line.Amount <= 0)
                    throw new InvalidOperationException("El monto de cada línea del desglose debe ser mayor a 0.");

                // Each line's account must exist and accept postings; codes are looked up one line
                // at a time, and a failure aborts before any row is deleted.
                var account = await db.ChartOfAccounts.FirstOrDefaultAsync(a => a.Code == line.AccountCode, cancellationToken)
                    ?? throw new InvalidOperationException($"La cuenta contable '{line.AccountCode}' no existe en el Plan de Cuentas.");
                if (!account.PermiteMovimientos)
                    throw new InvalidOperationException($"La cuenta '{line.AccountCode} - {account.Name}' es de agrupación y no acepta movimientos directos — elige una cuenta de detalle.");

                linesTotal += line.Amount;
            }

            if (Math.Round(linesTotal - transactionAmount, 2) != 0)
                throw new InvalidOperationException($"El desglose ({linesTotal:N2}) debe calzar EXACTO con el monto del movimiento ({transactionAmount:N2}).");

            // Previous split lines are removed immediately in the database before the new ones are
            // added, so a second call replaces rather than appends.
            await db.BankTransactionDirectExpenseLines
                .Where(l => l.BankTransactionId == request.BankTransactionId)
                .ExecuteDeleteAsync(cancellationToken);

            foreach (var line in request.Lines!)
            {
                db.BankTransactionDirectExpenseLines.Add(new BankTransactionDirectExpenseLine
                {
                    Id = Guid.NewGuid(),
                    BankTransactionId = request.BankTransactionId,
                    AccountCode = line.AccountCode,
                    Description = string.IsNullOrWhiteSpace(line.Description) ? null : line.Description.Trim(),
                    Amount = line.Amount,
                });
            }

            // Clearing the single account keeps the two forms exclusive, which
            // GetDirectExpenseAsync and RevertProcessedAsync depend on to detect which form is in
            // use.
            transaction.DirectExpenseAccountCode = null;
        }
        else
        {
            var account = await db.ChartOfAccounts.FirstOrDefaultAsync(a => a.Code == request.AccountCode, cancellationToken)
                ?? throw new InvalidOperationException($"La cuenta contable '{request.AccountCode}' no existe en el Plan de Cuentas.");
            if (!account.PermiteMovimientos)
                throw new InvalidOperationException($"La cuenta '{request.AccountCode} - {account.Name}' es de agrupación y no acepta movimientos directos — elige una cuenta de detalle.");

            transaction.DirectExpenseAccountCode = request.AccountCode;

            // Switching to a single account deletes any earlier split lines so only one form
            // remains.
            await db.BankTransactionDirectExpenseLines
                .Where(l => l.BankTransactionId == request.BankTransactionId)
                .ExecuteDeleteAsync(cancellationToken);
        }

        // Optional party and document fields are trimmed, with blank input stored as null, so
        // stale values from an earlier assignment are overwritten either way.
        transaction.DirectExpensePartyCode = string.IsNullOrWhiteSpace(request.PartyCode) ? null : request.PartyCode.Trim();
        transaction.DirectExpensePartyName = string.IsNullOrWhiteSpace(request.PartyName) ? null : request.PartyName.Trim();
        transaction.DirectExpenseDocumentTypeCode = string.IsNullOrWhiteSpace(request.DocumentTypeCode) ? null : request.DocumentTypeCode.Trim();
        transaction.DirectExpenseDocumentNumber = string.IsNullOrWhiteSpace(request.DocumentNumber) ? null : request.DocumentNumber.Trim();

        // Qué regla lo identificó.
        transaction.DirectExpenseRuleId = request.RuleId;
        transaction.DirectExpenseRuleName = string.IsNullOrWhiteSpace(request.RuleName) ? null : request.RuleName.Trim();

        // Status and timestamp are set only after all validation has passed.
        transaction.Status = BankTransactionStatus.DirectAllocation;
        transaction.UpdatedAt = DateTime.UtcNow;

        transaction.ClearAnalysis();

        await db.SaveChangesAsync(cancellationToken);

        _changeNotifier.NotifyChanged(request.BankTransactionId);

        // The audit action is chosen from the raw request rule name, untrimmed and compared
        // ordinally against the unidentified constant.
        var isUnidentified = string.Equals(request.RuleName, UnidentifiedRuleName, StringComparison.Ordinal);
        // The rule suffix is left out when the name is blank or is the unidentified marker, since
        // that case already has its own action name.
        var ruleNameForAudit = string.IsNullOrWhiteSpace(request.RuleName) || isUnidentified
            ? string.Empty
            : $" (regla {request.RuleName!.Trim()})";
        // The audit amount uses the credit when positive, otherwise the debit, the reverse order
        // of the check used for the split total.
        AuditTrail.Record(
            isUnidentified ? "Bancos.NoIdentificado" : "Bancos.GastoDirecto",
            $"{transaction.TransactionDate:dd/MM/yyyy} {transaction.Description} · {(transaction.Credit > 0 ? transaction.Credit : transaction.Debit):N2} → " +
            (hasLines ? $"desglose en {request.Lines!.Count} cuentas" : $"cuenta {request.AccountCode!.Trim()}") +
            ruleNameForAudit, request.BankTransactionId.ToString());
    }

    /// <summary>
    /// A transaction counts as unidentified only when its stored rule name equals the constant
    /// exactly.
    /// </summary>
    private static bool IsUnidentified(BankTransaction transaction)
        => string.Equals(transaction.DirectExpenseRuleName, UnidentifiedRuleName, StringComparison.Ordinal);

    /// <summary>
    /// Undoes the fields an unidentified assignment leaves behind, including a default narration,
    /// without touching any narration the user changed.
    /// </summary>
    private static void RemoveUnidentified(BankTransaction transaction)
    {
        // `ManualGlosa` solo se limpia si quedó EXACTAMENTE uno de los textos por defecto;
        // una glosa distinta se asume puesta a propósito y se respeta.
        var clearedManualGlosa = (transaction.ManualGlosa ?? string.Empty).Trim();
        // The expected default narration is rebuilt from the transaction's direction, description,
        // reference and date so it can be compared with what is stored.
        var capturedGlosa = UnidentifiedMovementDefaults.BuildGlosa(transaction.Credit > 0, transaction.Description, transaction.Reference, transaction.TransactionDate);
        // An empty or whitespace-only narration needs no comparison and is left as it is.
        if (clearedManualGlosa.Length > 0)
        {
            if (string.Equals(clearedManualGlosa, capturedGlosa.Trim(), StringComparison.Ordinal)
                || string.Equals(clearedManualGlosa, UnidentifiedMovementDefaults.IncomeGlosa.Trim(), StringComparison.Ordinal)
                || string.Equals(clearedManualGlosa, UnidentifiedMovementDefaults.ExpenseGlosa.Trim(), StringComparison.Ordinal))
                transaction.ManualGlosa = null;
        }

        // All direct-expense fields are reset here so the helper fully undoes the assignment on
        // its own.
        transaction.DirectExpenseAccountCode = null;
        transaction.DirectExpensePartyCode = null;
        transaction.DirectExpensePartyName = null;
        transaction.DirectExpenseDocumentTypeCode = null;
        transaction.DirectExpenseDocumentNumber = null;
        transaction.DirectExpenseRuleId = null;
        transaction.DirectExpenseRuleName = null;
    }

    /// <summary>
    /// Removes a direct expense assignment from a transaction and recomputes its status from what
    /// remains.
    /// </summary>
    public async Task ClearDirectExpenseAsync(Guid bankTransactionId, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        var transaction = await db.BankTransactions.FindAsync(new object[] { bankTransactionId }, cancellationToken)
            ?? throw new InvalidOperationException("El movimiento bancario no existe.");

        // Unidentified assignments also reset a default narration; other assignments keep
        // ManualGlosa as it is.
        if (IsUnidentified(transaction))
            RemoveUnidentified(transaction);

        transaction.DirectExpenseAccountCode = null;
        transaction.DirectExpensePartyCode = null;
        transaction.DirectExpensePartyName = null;
        transaction.DirectExpenseDocumentTypeCode = null;
        transaction.DirectExpenseDocumentNumber = null;
        transaction.DirectExpenseRuleId = null;
        transaction.DirectExpenseRuleName = null;

        // The cleared fields are saved before the lines are deleted and the status recomputed, so
        // the recompute runs against a transaction that no longer carries a direct expense.
        await db.SaveChangesAsync(cancellationToken);

        // Split lines are removed with a direct database delete, outside the change tracker.
        await db.BankTransactionDirectExpenseLines
            .Where(l => l.BankTransactionId == bankTransactionId)
            .ExecuteDeleteAsync(cancellationToken);

        await RecomputeTransactionStatusAsync(db, bankTransactionId, cancellationToken);
        // Persists the status produced by the recompute.
        await db.SaveChangesAsync(cancellationToken);

        _changeNotifier.NotifyChanged(bankTransactionId);
    }


    /// <summary>Saca de la Cola de Integración un movimiento en proceso y le devuelve el
    /// estado que le corresponde: el de Gasto Directo si tiene una cuenta asignada; si no,
    /// según cuánto del monto cubren sus vínculos de documento.</summary>
    public async Task RevertProcessedAsync(Guid bankTransactionId, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        var transaction = await db.BankTransactions.FindAsync(new object[] { bankTransactionId }, cancellationToken);
        // Only queued (InProcess) and processed movements are reverted. A missing movement or any
        // other status returns silently.
        if (transaction is null || transaction.Status is not (BankTransactionStatus.InProcess or BankTransactionStatus.Processed))
            return;

        // Gasto Directo se guarda sin crear ningún vínculo en la tabla de vínculos — por
        // eso esta rama es distinta de la de abajo, que cuenta vínculos de DB.
        if (!string.IsNullOrWhiteSpace(transaction.DirectExpenseAccountCode)
            || await db.BankTransactionDirectExpenseLines.AnyAsync(l => l.BankTransactionId == bankTransactionId, cancellationToken))
        {
            // A transaction with a single account or any split line returns to DirectAllocation
            // regardless of its link amounts.
            transaction.Status = BankTransactionStatus.DirectAllocation;
            transaction.UpdatedAt = DateTime.UtcNow;
            await db.SaveChangesAsync(cancellationToken);
            _changeNotifier.NotifyChanged(bankTransactionId);
            return;
        }

        // Sums the amounts of every link on the transaction; with no links the sum is 0.
        var confirmedTotal = await db.BankReconciliationLinks
            .Where(l => l.BankTransactionId == bankTransactionId)
            .SumAsync(l => l.Amount, cancellationToken);

        // The debit is used when non-zero, otherwise the credit, and the absolute value makes the
        // comparison independent of sign.
        var transactionAmount = Math.Abs(transaction.Debit != 0 ? transaction.Debit : transaction.Credit);

        // Maps coverage to a status. Example: for a 500 movement, links of 0 give Pending, 200
        // give PartiallyReconciled, and 500 or more give DirectAllocation.
        transaction.Status = confirmedTotal <= 0
            ? BankTransactionStatus.Pending
            : confirmedTotal >= transactionAmount
                ? BankTransactionStatus.DirectAllocation
                : BankTransactionStatus.PartiallyReconciled;

        transaction.UpdatedAt = DateTime.UtcNow;

        // Status is saved before notifying so listeners read the restored state.
        await db.SaveChangesAsync(cancellationToken);
        _changeNotifier.NotifyChanged(bankTransactionId);
    }
}
