/*
 * Finds outbox entries that are Queued or PendingPayment, have no GroupKey and belong to bank
 * transactions already Sent, then moves them to PendingReview with an explanatory message. After
 * saving and disposing the context, it asks the reconciliation service to revert each affected
 * transaction once, then notifies listeners of the change. Any exception, including cancellation,
 * is logged as a warning and not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Solvedex.Application.Abstractions;
using Solvedex.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace Solvedex.Persistence.CompanyDb
{
    public partial class IntegrationOutboxService : IIntegrationOutboxService
    {
        public async Task RepairQueuedLinksAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                List<Guid> affected;
                // The context is scoped to the current company, and the block closes before the
                // revert calls so this context is disposed first.
                await using (var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken))
                {
                    // Asientos en cola de movimientos ya enviados que quedaron armados con los vínculos viejos.
                    var stale = await db.IntegrationOutboxes
                        .Join(db.BankTransactions, o => o.BankTransactionId, t => t.Id, (o, t) => new { o, t })
                        .Where(h => (h.o.Status == IntegrationOutboxStatus.Queued
                                    || h.o.Status == IntegrationOutboxStatus.PendingPayment)
                                    && h.o.GroupKey == null
                                    && h.t.Status == BankTransactionStatus.Sent)
                        .Select(h => h.o)
                        .ToListAsync(cancellationToken);

                    // With nothing stale, no save, revert or change notification happens.
                    if (stale.Count == 0)
                        return;

                    foreach (var o in stale)
                    {
                        Log.Warning("Cola: el movimiento {TransactionId} estaba «En cola» con un asiento viejo marcado {Status} (comprobante {Vou}): se cancela para armarlo de nuevo",
                            o.BankTransactionId, o.Status, o.ExternalVou);
                        o.Status = IntegrationOutboxStatus.PendingReview;
                        o.GroupKey = null;
                        o.ErrorMessage = "Asiento de un vínculo anterior: se canceló para volver a armarlo con los vínculos actuales.";
                        o.UpdatedAt = DateTime.UtcNow;
                    }
                    await db.SaveChangesAsync(cancellationToken);
                    // Distinct keeps a transaction with two stale entries from being reverted
                    // twice.
                    affected = stale.Select(o => o.BankTransactionId).Distinct().ToList();
                }

                // Runs only after the save; if one revert throws, the later ones and the
                // notification are skipped, but the status changes stay saved.
                foreach (var txId in affected)
                    await _reconciliationService.RevertProcessedAsync(txId, cancellationToken);
                _changeNotifier.NotifyChanged();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Cola: no se pudieron reparar los movimientos «En cola» con un asiento viejo");
            }
        }
    }
}
