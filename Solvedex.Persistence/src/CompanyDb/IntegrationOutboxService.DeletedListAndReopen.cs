/*
 * Lists and reopens integration outbox entries for the current company, and each call opens its
 * own database context from the company id. Listing returns pending entries whose error note
 * contains DeletedInFenrinoNote, each paired with its bank transaction's account so the list can
 * be filtered by account. Reopening turns an entry closed as already booked back into a pending
 * one and moves its transaction from SentToErp back to Reconciled. It saves both changes together,
 * then writes an audit entry and notifies listeners.
 */
using Solvedex.Application.Accounting;
using Solvedex.Application.Abstractions;
using Solvedex.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.CompanyDb;

public partial class IntegrationOutboxService : IIntegrationOutboxService
{
    public async Task<IReadOnlyList<IntegrationOutboxDto>> GetAsync(Guid? bankAccountId, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        // This is an inner join, so an outbox row whose bank transaction no longer exists is left
        // out.
        var query = from o in db.IntegrationOutboxes.AsNoTracking()
                    join t in db.BankTransactions.AsNoTracking() on o.BankTransactionId equals t.Id
                    where (o.Status == IntegrationOutboxStatus.Pending) &&
                          (o.ErrorMessage != null && o.ErrorMessage.Contains(DeletedInFenrinoNote))
                    select new { Outbox = o, t.BankAccountId };
        // A null bankAccountId returns matching rows for every account.
        if (bankAccountId.HasValue)
        {
            var accountId = bankAccountId.Value;
            query = query.Where(x => x.BankAccountId == accountId);
        }
        var rows = await query.ToListAsync(cancellationToken);
        // Status falls back to the enum name when StatusLabels has no label for it, and both dates
        // are converted from UTC to local time.
        return rows.Select(x => new IntegrationOutboxDto
        {
            Id = x.Outbox.Id,
            BankTransactionId = x.Outbox.BankTransactionId,
            Status = StatusLabels.GetValueOrDefault(x.Outbox.Status, x.Outbox.Status.ToString()),
            Description = x.Outbox.Description,
            ExternalVou = x.Outbox.ExternalVou,
            ErrorMessage = x.Outbox.ErrorMessage,
            CreatedAt = UtcDates.ToLocal(x.Outbox.CreatedAt),
            SentAt = UtcDates.ToLocal(x.Outbox.SentAt)
        }).ToList();
    }

    public async Task<string?> ReopenDetectedAsync(Guid outboxId, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var outbox = await db.IntegrationOutboxes.FindAsync(new object[] { outboxId }, cancellationToken);
        if (outbox == null) return "La operación ya no existe.";
        // Only an operation that was closed as already booked, with a note starting exactly "Ya
        // estaba en FENRINO" (ordinal), can be reopened; a null note counts as empty and is
        // rejected.
        if (outbox.Status != IntegrationOutboxStatus.Processed ||
            !(outbox.ErrorMessage ?? string.Empty).StartsWith("Ya estaba en FENRINO", StringComparison.Ordinal))
            return "Solo se puede reabrir una operación que Solvedex dio por asentada («Ya estaba en FENRINO»).";

        // The note is kept before it is cleared so the audit text can still quote it.
        var previousNote = outbox.ErrorMessage;
        // Clearing the send results makes the entry look as if it was never sent.
        outbox.Status = IntegrationOutboxStatus.Pending;
        outbox.ErrorMessage = null;
        outbox.ExternalVou = null;
        outbox.SentAt = null;
        outbox.ProcessedAt = null;
        outbox.UpdatedAt = DateTime.UtcNow;

        var tx = await db.BankTransactions.FindAsync(new object[] { outbox.BankTransactionId }, cancellationToken);
        // The transaction is reverted only while it is still SentToErp; a missing row or any other
        // status is left as is.
        if (tx != null && tx.Status == BankTransactionStatus.SentToErp)
        {
            tx.Status = BankTransactionStatus.Reconciled;
            tx.UpdatedAt = DateTime.UtcNow;
        }

        // One save covers both entities, and the audit and notification run only after it
        // succeeds.
        await db.SaveChangesAsync(cancellationToken);
        Application.Auditing.AuditTrail.Record("Integracion.EnviarFenrino",
            $"Cola: el usuario indicó que NO estaba en FENRINO ({previousNote}) · {tx?.TransactionDate:dd/MM/yyyy} {tx?.Description}",
            outbox.BankTransactionId.ToString());
        _changeNotifier.NotifyChanged(outbox.BankTransactionId);
        // Null means success; any returned string is a message for the user.
        return null;
    }
}
