using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Solvedex.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.CompanyDb;

/// <summary>
/// Helper compartido para calcular y reparar el estado real de una
/// transacción bancaria, dados sus lazy-link records. Se usa tanto en
/// <see cref="BankReconciliationLinkRepository"/> como en la importación Excel
/// de Galicia (que crea transacciones directamente y que no debe quedar atrapada
/// en estados muertos si todavía no hay links reales).
/// </summary>
internal static class BankTransactionRealStatus
{
    /// <summary>
    /// Calcula el estado real recorriendo los lazy-link records + direct
    /// expense lines de la transacción y comparando contra |Debit| o Credit
    /// (según corresponda). Si nadie respalda la transacción devuelve
    /// <see cref="BankTransactionStatus.Pending"/>.
    /// </summary>
    public static async Task<BankTransactionStatus> ComputeAsync(
        CompanyDbContext db,
        BankTransaction transaction,
        CancellationToken cancellationToken)
    {
        // A free-text direct expense account code counts as full backing on its own, without
        // querying the lines table.
        var hasDirectLine = !string.IsNullOrWhiteSpace(transaction.DirectExpenseAccountCode)
            || await db.BankTransactionDirectExpenseLines
                .AnyAsync(l => l.BankTransactionId == transaction.Id, cancellationToken);
        if (hasDirectLine)
        {
            return BankTransactionStatus.Reconciled;
        }

        // The nullable cast makes SumAsync return null instead of throwing when there are no
        // links; null becomes 0, which yields Pending.
        var reconciledAmount = await db.BankReconciliationLinks
            .Where(l => l.BankTransactionId == transaction.Id)
            .SumAsync(l => (decimal?)l.Amount, cancellationToken) ?? 0m;

        // Debit takes precedence whenever it is nonzero; the sign is dropped so a negative debit
        // compares by magnitude, e.g. Debit -150 gives bankAmount 150.
        var signedFallback = transaction.Debit != 0m ? transaction.Debit : transaction.Credit;
        var bankAmount = Math.Abs(signedFallback);

        // A zero or net-negative link total is treated as unbacked, even when bankAmount is also
        // 0.
        if (reconciledAmount <= 0m)
        {
            return BankTransactionStatus.Pending;
        }
        // Over-matching counts as fully reconciled; with bankAmount 0 any positive link total
        // lands here.
        if (reconciledAmount >= bankAmount)
        {
            return BankTransactionStatus.Reconciled;
        }
        return BankTransactionStatus.PartiallyReconciled;
    }

    /// <summary>
    /// Toma una lista de IDs y, para los que estén en estado
    /// Reconciled/PartiallyReconciled pero no tengan links ni gasto directo,
    /// los vuelve a Pending. Devuelve cuántos cambió.
    /// </summary>
    public static async Task<int> RepairOrphansAsync(
        CompanyDbContext db,
        IReadOnlyCollection<Guid> ids,
        CancellationToken cancellationToken)
    {
        // An empty input skips every query and reports no changes.
        if (ids.Count == 0) return 0;

        var changed = 0;
        // Chunks of 200 bound the size of the IN list each Contains query builds; 450 IDs run as
        // 200, 200 and 50.
        foreach (var chunk in ids.Chunk(200))
        {
            var idList = chunk.ToList();

            var withLinks = (await db.BankReconciliationLinks
                    .Where(l => idList.Contains(l.BankTransactionId))
                    .Select(l => l.BankTransactionId)
                    .Distinct()
                    .ToListAsync(cancellationToken))
                .ToHashSet();

            var withLines = (await db.BankTransactionDirectExpenseLines
                    .Where(l => idList.Contains(l.BankTransactionId))
                    .Select(l => l.BankTransactionId)
                    .Distinct()
                    .ToListAsync(cancellationToken))
                .ToHashSet();

            // An orphan has neither links nor direct expense lines; duplicate IDs pass through
            // both checks unchanged.
            var orphans = idList
                .Where(id => !withLinks.Contains(id) && !withLines.Contains(id))
                .ToList();
            if (orphans.Count == 0) continue;

            // Only Reconciled or PartiallyReconciled rows are loaded, so Pending or other states
            // are never touched and IDs with no row are ignored.
            var transactions = await db.BankTransactions
                .Where(t => orphans.Contains(t.Id)
                    && (t.Status == BankTransactionStatus.Reconciled
                        || t.Status == BankTransactionStatus.PartiallyReconciled))
                .ToListAsync(cancellationToken);

            // Rows with a direct expense account code still count as backed and keep their status.
            foreach (var t in transactions.Where(t => string.IsNullOrWhiteSpace(t.DirectExpenseAccountCode)))
            {
                // Changes stay in the context's change tracker; the caller must save them, and the
                // count reflects tracked edits, not persisted ones.
                t.Status = BankTransactionStatus.Pending;
                t.UpdatedAt = DateTime.UtcNow;
                changed++;
            }
        }

        return changed;
    }
}
