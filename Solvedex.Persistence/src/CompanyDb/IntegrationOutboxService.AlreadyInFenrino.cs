using System.Text.Json;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Accounting;
using Solvedex.Application.Auditing;
using Solvedex.Application.Banking;
using Solvedex.Application.Utilities.FenrinoWrite;
using Solvedex.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace Solvedex.Persistence.CompanyDb;

public partial class IntegrationOutboxService : IIntegrationOutboxService
{
    /// <summary>
    /// Operaciones por enviar que ya están en FENRINO: pasan a Procesado sin enviarse; las dudosas
    /// quedan con su aviso para revisar.
    /// </summary>
    private async Task RemoveAlreadyInFenrinoAsync(CancellationToken cancellationToken)
    {
        // Stale Sending rows are repaired before the scan, so the read below sees their updated
        // status.
        await RepairStaleSentAsync(cancellationToken);
        try
        {
            await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
            var open = await db.IntegrationOutboxes
                .Where(o => o.Status == IntegrationOutboxStatus.Pending
                         || o.Status == IntegrationOutboxStatus.Error
                         || o.Status == IntegrationOutboxStatus.Sending)
                .ToListAsync(cancellationToken);
            // A Sending row counts as open only once its lease is stale. A row with a live lease
            // may still be in flight, and touching it could race the sender.
            open = open.Where(o => o.Status != IntegrationOutboxStatus.Sending || OutboxSendLease.IsStale(o)).ToList();
            if (open.Count == 0) return;

            var transactions = new Dictionary<Guid, BankTransaction>();
            // Ids are looked up in chunks of 100 to keep each IN list bounded. For example, 250
            // distinct ids run as three queries of 100, 100 and 50.
            foreach (var batch in open.Select(o => o.BankTransactionId).Distinct().Chunk(100))
            {
                var ids = batch.ToList();
                foreach (var tx in await db.BankTransactions.Where(t => ids.Contains(t.Id)).ToListAsync(cancellationToken))
                    transactions[tx.Id] = tx;
            }
            // If no outbox row has a bank transaction left, there is nothing to match against
            // FENRINO.
            if (transactions.Count == 0) return;

            var check = await FenrinoAlreadyPosted.FindAsync(db, _integrationConfigurationService,
                transactions.Values.ToList(), cancellationToken);

            var marked = new List<string>();
            var reviewChanged = 0;
            var accountNames = new Dictionary<Guid, string>();
            foreach (var outbox in open)
            {
                // The transaction may be missing here, so the code below must cope with null. The
                // summary line then shows blanks for the date and description.
                transactions.TryGetValue(outbox.BankTransactionId, out var transaction);

                // A confirmed hit takes priority over every diagnosis. The row becomes Processed
                // and is never resent, even if it was stuck in Sending.
                if (check.Hits.TryGetValue(outbox.BankTransactionId, out var hit))
                {
                    FenrinoAlreadyPosted.MarkAsProcessed(outbox, transaction, hit, OriginOf(outbox));
                    marked.Add($"{transaction?.TransactionDate:dd/MM/yyyy} {transaction?.Description} → {hit.Voucher}");
                    continue;
                }

                // Registro cortado a mitad de envío: queda a la vista para reenviar (tras revisar) en
                // vez de bloquearse eternamente como si estuviera volando.
                if (outbox.Status == IntegrationOutboxStatus.Sending)
                {
                    // A stale Sending row with no hit still falls through to the diagnosis below.
                    // A review note can then replace this message.
                    outbox.Status = IntegrationOutboxStatus.Error;
                    outbox.ErrorMessage = "El envío anterior se cortó antes de terminar y el asiento no está en FENRINO: se puede volver a enviar.";
                    outbox.UpdatedAt = DateTime.UtcNow;
                    reviewChanged++;
                }

                // Diagnóstico propio de esta operación. Prioridad: la cuenta bancaria sin
                // código contable manda sobre una duda del control por documento.
                string? diagnosis = null;

                if (check.MissingAccount.TryGetValue(outbox.BankTransactionId, out var missingAccount))
                {
                    // Account aliases are cached per account, so many movements from one unmapped
                    // account cost a single query.
                    if (!accountNames.TryGetValue(missingAccount, out var accountName))
                    {
                        accountName = await db.BankAccounts.AsNoTracking()
                            .Where(a => a.Id == missingAccount).Select(a => a.Alias).FirstOrDefaultAsync(cancellationToken) ?? string.Empty;
                        accountNames[missingAccount] = accountName;
                    }
                    diagnosis = FenrinoAlreadyPosted.MissingAccountMessage(accountName);
                }
                else if (check.Ambiguous.TryGetValue(outbox.BankTransactionId, out var ambiguous))
                {
                    diagnosis = ambiguous.Message;
                }

                // While a diagnosis stands, the old-notice cleanup below is skipped, so the
                // current note is kept.
                if (diagnosis is not null)
                {
                    // reviewChanged counts only real changes, so a row that already carries the
                    // same note does not force a save.
                    if (FenrinoAlreadyPosted.SetReview(outbox, diagnosis)) reviewChanged++;
                    continue;
                }

                // Aviso de revisión antiguo de este control que ya no corresponde.
                if (OutboxReview.Needs(outbox.ErrorMessage))
                {
                    // The note is cleared only when OutboxReview recognises it as one of this
                    // check's notices. Other error messages are left as they are.
                    outbox.ErrorMessage = null;
                    outbox.UpdatedAt = DateTime.UtcNow;
                    reviewChanged++;
                }
            }

            // With no hits, changes are saved only if something changed, and no audit entry or
            // notification is raised.
            if (marked.Count == 0)
            {
                if (reviewChanged > 0) await db.SaveChangesAsync(cancellationToken);
                return;
            }
            await db.SaveChangesAsync(cancellationToken);

            // The audit detail lists at most the first 20 movements, while the count covers all of
            // them.
            var detail = string.Join("; ", marked.Take(20));
            AuditTrail.Record("Integracion.EnviarFenrino", $"Cola: {marked.Count} operación(es) ya estaban en FENRINO y pasaron a Procesado sin enviarse: {detail}");
            Log.Information("Cola: {Count} operación(es) ya estaban en FENRINO; pasan a Procesado sin enviarse", marked.Count);
            _changeNotifier.NotifyChanged();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Esta revisión es una mejora; si falla no debe impedir el envío.
            Log.Warning(ex, "Cola: no se pudo revisar qué operaciones por enviar ya están en FENRINO");
        }
    }

    /// <summary>
    /// Un envío que quedó «Procesando» sin nadie que lo termine (lease vencido) pasa a Error con su
    /// aviso, para revisarlo como cualquier otra operación por enviar.
    /// </summary>
    private async Task RepairStaleSentAsync(CancellationToken cancellationToken)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var stale = (await db.IntegrationOutboxes
                .Where(o => o.Status == IntegrationOutboxStatus.Processing)
                .ToListAsync(cancellationToken))
            .Where(OutboxSendLease.IsStale)
            .ToList();
        if (stale.Count == 0) return;

        foreach (var outbox in stale)
        {
            outbox.Status = IntegrationOutboxStatus.Error;
            outbox.ErrorMessage = "El envío a FENRINO se interrumpió antes de terminar: revisa si el asiento quedó en FENRINO.";
            outbox.UpdatedAt = DateTime.UtcNow;
        }

        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Returns null on success, or a message for the user. A row that is already Sent or Processed
    /// counts as success with no change made.
    /// </summary>
    public async Task<string?> MarkAsInFenrinoAsync(Guid outboxId, string voucher, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(voucher)) return "Elige la línea de FENRINO que corresponde a este movimiento.";

        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var outbox = await db.IntegrationOutboxes.FirstOrDefaultAsync(o => o.Id == outboxId, cancellationToken);
        if (outbox is null) return "La operación ya no existe.";
        if (outbox.Status is IntegrationOutboxStatus.Sent or IntegrationOutboxStatus.Processed) return null;
        if (outbox.Status == IntegrationOutboxStatus.Cancelled) return "La operación está cancelada.";

        var transaction = await db.BankTransactions.FirstOrDefaultAsync(t => t.Id == outbox.BankTransactionId, cancellationToken);
        var hit = FenrinoAlreadyPosted.HitFromVoucher(voucher);
        FenrinoAlreadyPosted.MarkAsProcessed(outbox, transaction, hit, OriginOf(outbox));
        // This fixed "Ya estaba en FENRINO" prefix is what WasWrittenBySystem checks, so the two
        // strings must stay identical.
        outbox.ErrorMessage = "Ya estaba en FENRINO (voucher " + voucher.Trim() + ", indicado al revisar): no se envió para no duplicar el asiento.";
        await db.SaveChangesAsync(cancellationToken);

        const string accion = "Integracion.EnviarFenrino";
        AuditTrail.Record(accion, $"{transaction?.TransactionDate:dd/MM/yyyy} {transaction?.Description} · marcado como ya en FENRINO al revisar (voucher {voucher.Trim()})", outbox.BankTransactionId.ToString());
        _changeNotifier.NotifyChanged(outbox.BankTransactionId);
        return null;
    }

    /// <summary>Lee el tipo de movimiento ("11", "53", …) del asiento, para contar ese archivo.</summary>
    internal static string? OriginOf(IntegrationOutbox outbox)
    {
        try
        {
            // The origin is taken from the first line only. Any JSON failure yields null, so a
            // corrupt LinesJson never blocks marking.
            var lines = JsonSerializer.Deserialize<List<IntegrationOutboxLine>>(outbox.LinesJson);
            var code = lines?.FirstOrDefault()?.MovementTypeCode;
            // Short codes are padded to two digits, for example "5" → "05". Null and empty values
            // are returned unchanged.
            return string.IsNullOrEmpty(code) ? code : code.PadLeft(2, '0');
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Asigna la cuenta contable de FENRINO a una cuenta bancaria (p. ej. desde la Cola).</summary>
    public async Task<string?> SetBankChartAccountAsync(Guid bankAccountId, string chartAccountCode, CancellationToken cancellationToken = default)
    {
        // The code is trimmed before both the chart lookup and the save, so " 104 " is stored as
        // "104".
        var code = chartAccountCode?.Trim() ?? string.Empty;
        if (code.Length == 0) return "Elige una cuenta contable.";

        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var account = await db.BankAccounts.FirstOrDefaultAsync(a => a.Id == bankAccountId, cancellationToken);
        if (account is null) return "La cuenta bancaria ya no existe.";
        // Only codes already imported into the local chart of accounts are accepted.
        if (!await db.ChartOfAccounts.AnyAsync(c => c.Code == code, cancellationToken))
            return $"La cuenta {code} no está en el Plan de Cuentas de Solvedex: impórtalo desde FENRINO (Plan de Cuentas → Importar) y vuelve a intentar.";

        // The previous code is kept so the audit entry can tell "asignada" from "cambiada de X a".
        var before = account.ChartAccountCode;
        account.ChartAccountCode = code;
        account.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken);

        const string accion = "Integracion.EnviarFenrino";
        AuditTrail.Record(accion, $"Cuenta bancaria «{account.Alias}»: cuenta contable de FENRINO {(string.IsNullOrEmpty(before) ? "asignada" : "cambiada de " + before + " a")} {code} (desde «Revisar» en la Cola)", bankAccountId.ToString());
        _changeNotifier.NotifyChanged();
        return null;
    }

    private static readonly Dictionary<IntegrationOutboxStatus, string> StatusLabels = new()
    {
        [IntegrationOutboxStatus.Ignored] = "No sincronizado",
        [IntegrationOutboxStatus.Pending] = "Pendiente de envío",
        [IntegrationOutboxStatus.Sent] = "Enviado",
        [IntegrationOutboxStatus.Sending] = "Procesando",
        [IntegrationOutboxStatus.Processed] = "Procesado",
        [IntegrationOutboxStatus.Error] = "Error",
        [IntegrationOutboxStatus.Rejected] = "Rechazado",
        [IntegrationOutboxStatus.Cancelled] = "Cancelado"
    };

    /// <summary>Cada estado con la etiqueta que le dan la grilla de Movimientos y el tablero.</summary>
    private static string StatusText(BankTransactionStatus status) => BankTransactionDto.LabelOf(status);

    /// <summary>¿Lo escribió este sistema en FENRINO? Fuera los que solo se marcaron porque ya
    /// estaban allí.</summary>
    internal static bool WasWrittenBySystem(IntegrationOutbox o)
        => !(o.ErrorMessage ?? string.Empty).StartsWith("Ya estaba en FENRINO", StringComparison.Ordinal);

    /// <summary>Voucher normalizado: sin espacios ni ceros a la izquierda.</summary>
    internal static string NormalizeVoucher(string? v) => (v ?? string.Empty).Trim().TrimStart('0');

    /// <summary>
    /// Concepto normalizado como se escribe en FENRINO: saneado y recortado a 60 caracteres.
    /// </summary>
    internal static string NormalizeConcept(string? g)
    {
        // The text is cleaned first and then cut to 60 characters. The cut is trimmed again so no
        // trailing space is left at the boundary.
        var sanitized = FenrinoWritePlanner.CleanText(g ?? string.Empty).Trim();
        return sanitized.Length <= 60 ? sanitized : sanitized[..60].Trim();
    }

    /// <summary>¿Suman las filas el debe y el haber dados, con un céntimo de tolerancia?</summary>
    internal static bool AmountsMatch(List<FenrinoVoucherRawRow> rows, decimal debe, decimal haber)
        => rows.Count > 0
           && Math.Abs(rows.Sum(r => r.Debe) - debe) <= 0.01m
           && Math.Abs(rows.Sum(r => r.Haber) - haber) <= 0.01m;
}
