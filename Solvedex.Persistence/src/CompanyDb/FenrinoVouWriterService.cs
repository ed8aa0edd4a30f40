using System.Text.Json;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Accounting;
using Solvedex.Application.Auditing;
using Solvedex.Application.Utilities.FenrinoWrite;
using Solvedex.Domain.Entities;
using Solvedex.Domain.Interfaces;
using Solvedex.Persistence.Routing;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace Solvedex.Persistence.CompanyDb;

/// <summary>
/// Envía a FENRINO el asiento de una operación de la cola (con las de su grupo, si está agrupada):
/// antes comprueba que no esté ya asentado en FENRINO —salvo que el usuario haya confirmado que no
/// lo está—, lo graba con <see cref="IFenrinoBatchWriterService"/> y deja en la cola el voucher y
/// los MTV de sus líneas.
/// </summary>
public class FenrinoVouWriterService : IFenrinoVouWriterService
{
    private readonly ICompanyDbContextFactory _dbFactory;
    private readonly ICompanyContext _companyContext;
    private readonly IIntegrationConfigurationService _integrationService;
    private readonly IFenrinoBatchWriterService _batchWriter;
    private readonly IBankTransactionsChangeNotifier _changeNotifier;
    private readonly IDniLookupService? _sunatService;

    public FenrinoVouWriterService(
        ICompanyDbContextFactory dbFactory,
        ICompanyContext companyContext,
        IIntegrationConfigurationService integrationService,
        IFenrinoBatchWriterService batchWriter,
        IBankTransactionsChangeNotifier changeNotifier,
        IDniLookupService? sunatService = null)
    {
        _dbFactory = dbFactory;
        _companyContext = companyContext;
        _integrationService = integrationService;
        _batchWriter = batchWriter;
        _changeNotifier = changeNotifier;
        _sunatService = sunatService;
    }

    public Task<SendToFenrinoResult> SendConfirmedAsync(Guid outboxId, CancellationToken cancellationToken = default)
        => SendCoreAsync(outboxId, true, cancellationToken);

    public Task<SendToFenrinoResult> SendAsync(Guid outboxId, CancellationToken cancellationToken = default)
        => SendCoreAsync(outboxId, false, cancellationToken);

    private static SendToFenrinoResult Fail(string message) => new() { Succeeded = false, ErrorMessage = message };

    private async Task<SendToFenrinoResult> SendCoreAsync(Guid outboxId, bool confirmed, CancellationToken cancellationToken)
    {
        // If TryBegin fails the method returns before the try, so End is never called for a lease
        // this call did not take.
        if (!OutboxSendLease.TryBegin(outboxId))
            return Fail("Este movimiento ya se está enviando a FENRINO.");
        try
        {
            await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
            var outbox = await db.IntegrationOutboxes.FirstOrDefaultAsync(o => o.Id == outboxId, cancellationToken);
            if (outbox is null) return Fail("La operación ya no existe.");
            // A row already sent or processed is reported as a success with its stored voucher,
            // and nothing is written again.
            if (outbox.Status is IntegrationOutboxStatus.Sent or IntegrationOutboxStatus.Processed)
                return new SendToFenrinoResult { Succeeded = true, ExternalVou = outbox.ExternalVou };
            if (outbox.Status == IntegrationOutboxStatus.Cancelled) return Fail("La operación está cancelada.");
            // A Processing row blocks the send unless IsStale reports its lease as stale.
            if (outbox.Status == IntegrationOutboxStatus.Processing && !OutboxSendLease.IsStale(outbox))
                return Fail("Este movimiento ya se está enviando a FENRINO.");

            // Una operación agrupada va en un solo asiento con las demás de su grupo.
            var members = outbox.GroupKey is { } group
                ? await db.IntegrationOutboxes
                    .Where(o => o.GroupKey == group && o.Status != IntegrationOutboxStatus.Cancelled)
                    .OrderBy(o => o.CreatedAt).ToListAsync(cancellationToken)
                : [outbox];
            // Group members whose bank transaction is missing are left out of the check and the
            // rate step. Only the triggering transaction must exist.
            var transactionIds = members.Select(m => m.BankTransactionId).ToList();
            var transactions = await db.BankTransactions.Where(t => transactionIds.Contains(t.Id)).ToListAsync(cancellationToken);
            var transaction = transactions.FirstOrDefault(t => t.Id == outbox.BankTransactionId);
            if (transaction is null) return Fail("El movimiento de banco de esta operación ya no existe.");

            // A confirmed send skips the already-posted check entirely.
            if (!confirmed)
            {
                var check = await FenrinoAlreadyPosted.FindAsync(db, _integrationService, transactions, cancellationToken);
                string? review = null;
                foreach (var t in transactions)
                {
                    if (check.Hits.TryGetValue(t.Id, out var hit))
                    {
                        var member = members.First(m => m.BankTransactionId == t.Id);
                        FenrinoAlreadyPosted.MarkAsProcessed(member, t, hit, IntegrationOutboxService.OriginOf(member));
                        review ??= member.ErrorMessage;
                    }
                    else if (check.Ambiguous.TryGetValue(t.Id, out var doubt))
                    {
                        FenrinoAlreadyPosted.SetReview(members.First(m => m.BankTransactionId == t.Id), doubt.Message);
                        review ??= doubt.Message;
                    }
                    else if (check.MissingAccount.TryGetValue(t.Id, out var accountId))
                    {
                        var alias = await db.BankAccounts.Where(a => a.Id == accountId).Select(a => a.Alias)
                            .FirstOrDefaultAsync(cancellationToken) ?? string.Empty;
                        var message = FenrinoAlreadyPosted.MissingAccountMessage(alias);
                        FenrinoAlreadyPosted.SetReview(members.First(m => m.BankTransactionId == t.Id), message);
                        review ??= message;
                    }
                }

                // The markings made in the loop are saved only when a message was collected. The
                // whole group then stops with the first message.
                if (review is not null)
                {
                    await db.SaveChangesAsync(cancellationToken);
                    _changeNotifier.NotifyChanged(outbox.BankTransactionId);
                    return Fail(review);
                }
            }

            // Cada operación lleva el tipo de cambio que muestra su vista previa en la cola.
            var lines = new List<IntegrationOutboxLine>();
            foreach (var member in members)
            {
                // A LinesJson holding JSON null yields an empty list for that member.
                var memberLines = JsonSerializer.Deserialize<List<IntegrationOutboxLine>>(member.LinesJson) ?? [];
                if (transactions.FirstOrDefault(t => t.Id == member.BankTransactionId) is { } memberTransaction)
                    await IntegrationOutboxService.ApplySellRateAsync(db, _integrationService, _sunatService,
                        memberTransaction, memberLines, cancellationToken);
                lines.AddRange(memberLines);
            }
            var origin = IntegrationOutboxService.OriginOf(outbox);
            // The origin comes from the triggering row and is used for the whole group.
            if (lines.Count == 0 || string.IsNullOrEmpty(origin)) return Fail("El asiento de esta operación no tiene líneas u origen de FENRINO.");

            // The group is saved as Processing before anything is written to FENRINO.
            foreach (var member in members) OutboxSendLease.MarkProcessing(member);
            await db.SaveChangesAsync(cancellationToken);

            // The month is two digits, so March gives "03". Month and date come from the
            // triggering transaction even when other members have other dates.
            var voucher = new FenrinoVoucherToWrite
            {
                Key = outbox.Id.ToString(),
                Origen = origin,
                Mes = transaction.TransactionDate.Month.ToString("00"),
                Fecha = transaction.TransactionDate.Date,
            };
            foreach (var line in lines)
            {
                voucher.Lines.Add(new FenrinoLineToWrite
                {
                    Cuenta = line.AccountCode,
                    Debe = line.Debit,
                    Haber = line.Credit,
                    Glosa = line.Glosa,
                    Moneda = line.Currency,
                    TipoCambio = line.ExchangeRate,
                    FechaDoc = line.DocumentDate,
                    FechaVencimiento = line.DocumentDueDate,
                    Doc = string.IsNullOrWhiteSpace(line.DocumentTypeCode) ? "00" : line.DocumentTypeCode,
                    Numero = line.DocumentNumber ?? string.Empty,
                    Rut = line.PartyCode ?? string.Empty,
                    CentroCosto = line.CostCenter ?? string.Empty,
                    Presupuesto = line.Presupuesto ?? string.Empty,
                    FlujoEfectivo = line.FlujoEfectivoCode ?? string.Empty,
                    MedioPago = line.MedioPagoCode ?? string.Empty,
                });
            }

            FenrinoWriteResult written;
            try
            {
                written = await _batchWriter.WriteAsync(new FenrinoWriteRequest
                {
                    Description = $"Cola: {transaction.TransactionDate:dd/MM/yyyy} {transaction.Description}",
                    Vouchers = [voucher],
                    DuplicateRule = FenrinoDuplicateRule.Keep,
                    AcknowledgedOpenElsewhere = true,
                }, Environment.UserName, cancellationToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                Log.Warning(exception, "Cola: no se pudo enviar a FENRINO la operación {OutboxId}", outboxId);
                foreach (var member in members)
                {
                    member.Status = IntegrationOutboxStatus.Error;
                    // Stored error text is cut to 500 characters, while the full message is
                    // returned to the caller.
                    member.ErrorMessage = exception.Message.Length > 500 ? exception.Message[..500] : exception.Message;
                }

                await OutboxSendLease.SaveFinalStateAsync(db, "error al enviar");
                _changeNotifier.NotifyChanged(outbox.BankTransactionId);
                return Fail(exception.Message);
            }

            // Only one voucher is sent, so the first written entry is its result.
            var sent = written.Written[0];
            // The MTVs are read back on a separate FENRINO connection after the write.
            var mtvs = await WrittenMtvsAsync(sent, cancellationToken);
            var index = 0;
            foreach (var member in members)
            {
                var memberLines = JsonSerializer.Deserialize<List<IntegrationOutboxLine>>(member.LinesJson) ?? [];
                // The i-th MTV is paired with the i-th line across members in send order. Lines
                // left over once the MTVs run out get null.
                foreach (var line in memberLines) line.Mtv = index < mtvs.Count ? mtvs[index++] : null;
                member.LinesJson = JsonSerializer.Serialize(memberLines);
                member.Status = IntegrationOutboxStatus.Sent;
                member.ExternalVou = sent.Vou;
                member.SentAt = member.ProcessedAt = DateTime.UtcNow;
                member.UpdatedAt = DateTime.UtcNow;
                // A confirmed send leaves a note in ErrorMessage, and a normal send clears it.
                member.ErrorMessage = confirmed ? "Enviado tras revisar: el usuario confirmó que no estaba en FENRINO." : null;
            }

            foreach (var t in transactions)
            {
                t.Status = BankTransactionStatus.SentToErp;
                t.UpdatedAt = DateTime.UtcNow;
            }

            await OutboxSendLease.SaveFinalStateAsync(db, "enviado");
            AuditTrail.Record("Integracion.EnviarFenrino",
                $"{transaction.TransactionDate:dd/MM/yyyy} {transaction.Description} · voucher {sent.Origen}-{sent.Mes}-{sent.Vou}" +
                (confirmed ? " (confirmado al revisar)" : string.Empty), outbox.BankTransactionId.ToString());
            _changeNotifier.NotifyChanged(outbox.BankTransactionId);
            return new SendToFenrinoResult { Succeeded = true, ExternalVou = sent.Vou };
        }
        finally
        {
            // This runs on every path inside the try, including the early returns and a thrown
            // exception.
            OutboxSendLease.End(outboxId);
        }
    }

    /// <summary>Los MTV que el grabador dio a las líneas del voucher, en su orden.</summary>
    private async Task<List<string>> WrittenMtvsAsync(FenrinoWrittenVoucher sent, CancellationToken cancellationToken)
    {
        var mtvs = new List<string>();
        await using var connection = await _integrationService.OpenFenrinoConnectionAsync(cancellationToken);
        // The values bind in order to T, MESV and VOU.
        await using var command = connection.CreateCommand(
            $"SELECT MTV FROM mdh_vou WHERE T = {connection.Param(0)} AND MESV = {connection.Param(1)} AND VOU = {connection.Param(2)} ORDER BY MTV",
            sent.Origen, sent.Mes, sent.Vou);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // Each MTV is trimmed, and a null value becomes an empty string.
        while (await reader.ReadAsync(cancellationToken))
            mtvs.Add(Convert.ToString(reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture)?.Trim() ?? string.Empty);
        return mtvs;
    }
}
