/*
 * Builds a journal preview for one integration outbox entry by reading the lines saved as JSON on
 * the entry. A missing entry, unreadable JSON or an empty line list each return a failed result
 * with a message instead of throwing. For entries that are neither Confirmed nor Integrated, the
 * bank document conventions and the sell exchange rate are applied again to the in-memory lines
 * before they are mapped to preview DTOs. No changes are saved here.
 */
using System.Text.Json;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Accounting;
using Solvedex.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace Solvedex.Persistence.CompanyDb;

public partial class IntegrationOutboxService : IIntegrationOutboxService
{
    public async Task<JournalPreviewResult> GetPreparedLinesAsync(
        Guid outboxId, CancellationToken cancellationToken = default)
    {
        // The context is opened for the current company, so an outbox id from another company is
        // not found and gives the "no longer exists" result.
        await using var ctx = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var outbox = await ctx.IntegrationOutboxes.FindAsync([outboxId], cancellationToken);
        if (outbox == null)
        {
            return new JournalPreviewResult
            {
                Succeeded = false,
                ErrorMessage = "La operación ya no existe en la Cola de Integración."
            };
        }

        List<IntegrationOutboxLine>? lines;
        try
        {
            // Only malformed JSON is caught here; a JSON literal null gives a null list, which the
            // next check handles.
            lines = JsonSerializer.Deserialize<List<IntegrationOutboxLine>>(outbox.LinesJson);
        }
        catch (JsonException ex)
        {
            Log.Error(ex, "No se pudieron leer las líneas guardadas del outbox {OutboxId}", outboxId);
            return new JournalPreviewResult
            {
                Succeeded = false,
                ErrorMessage = "No se pudieron leer las líneas guardadas de esta operación."
            };
        }

        // Both null and an empty array count as having no saved lines.
        if (lines == null || lines.Count == 0)
        {
            return new JournalPreviewResult
            {
                Succeeded = false,
                ErrorMessage = "Esta operación no tiene líneas guardadas."
            };
        }

        // Reaplica la convención por tipo de documento a partir del código de origen
        // Fenrino de la cuenta bancaria. Si el código está vacío, las líneas del
        // borrador se mantienen como están.
        if (!(outbox.Status is IntegrationOutboxStatus.Confirmed or IntegrationOutboxStatus.Integrated))
        {
            // If the bank transaction is gone, neither the conventions nor the exchange rate are
            // applied, and the saved lines are returned unchanged.
            var tx = await ctx.BankTransactions.FindAsync([outbox.BankTransactionId], cancellationToken);
            if (tx != null)
            {
                var acct = await ctx.BankAccounts.FindAsync([tx.BankAccountId], cancellationToken);
                // Trimming makes a code of only spaces count as empty.
                var fenrinoOrigen = acct?.FenrinoOrigenCode?.Trim();
                if (!string.IsNullOrEmpty(fenrinoOrigen))
                {
                    JournalPreparationService.ApplyBankDocumentConventions(
                        lines, tx, fenrinoOrigen, acct?.ChartAccountCode);
                }

                // Runs even when the origin code is empty, because it sits outside that check.
                await ApplySellRateAsync(ctx, _integrationConfigurationService, _sunatService, tx, lines, cancellationToken);
            }
        }

        // The preview's Origen column takes the line's MovementTypeCode.
        return new JournalPreviewResult
        {
            Succeeded = true,
            Lines = lines.Select(l => new JournalPreviewLineDto
            {
                AccountCode = l.AccountCode,
                Debit = l.Debit,
                Credit = l.Credit,
                Glosa = l.Glosa,
                PartyCode = l.PartyCode,
                DocumentNumber = l.DocumentNumber,
                DocumentTypeCode = l.DocumentTypeCode,
                ExchangeRate = l.ExchangeRate,
                Currency = l.Currency,
                Origen = l.MovementTypeCode,
                FlujoEfectivoCode = l.FlujoEfectivoCode,
                MedioPagoCode = l.MedioPagoCode
            }).ToList()
        };
    }

    /// <summary>
    /// Tipo de cambio de las líneas de la cola: el mismo en la vista previa y en el asiento que
    /// graba <see cref="FenrinoVouWriterService"/>.
    /// </summary>
    internal static async Task ApplySellRateAsync(
        CompanyDbContext ctx, IIntegrationConfigurationService integration, IDniLookupService? sunatService,
        BankTransaction tx, List<IntegrationOutboxLine> lines, CancellationToken cancellationToken)
    {
        // Tipo de cambio: si la transacción tiene ManualExchangeRate lo respeta;
        // si no y todas las líneas siguen en 1, consulta el TC de venta.
        var esUsd = string.Equals(tx.Currency, "USD", StringComparison.OrdinalIgnoreCase);

        // A ManualExchangeRate that is null, zero or negative counts as absent. For example, with
        // no manual rate and lines all at 1, the rate is looked up for TransactionDate; if any
        // line already differs from 1, nothing changes.
        if (tx.ManualExchangeRate is not > 0 && lines.All(l => l.ExchangeRate == 1m))
        {
            var tc = await FenrinoExchangeRates.FindSellRateAsync(
                ctx, integration, sunatService,
                tx.TransactionDate, cancellationToken);
            if (tc.Found)
                foreach (var line in lines)
                {
                    // If the lookup finds 3.75, every line gets 3.75, and lines of a USD
                    // transaction also get currency "D".
                    line.ExchangeRate = tc.Rate!.Value;
                    if (esUsd) line.Currency = "D";
                }
        }
    }
}
