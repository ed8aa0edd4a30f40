/*
 * Builds a debounced preview of the journal entry that linking the bank transaction to the
 * selected voucher candidate would produce. After a delay it checks the effective link amount,
 * builds one link request plus journal overrides, asks a scoped IJournalPreparationService for
 * preview lines, and fills VouPreviewLines with formatted rows and debit and credit totals. A
 * cancelled token ends the run quietly, and the run then leaves the busy flag alone.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Accounting;
using Solvedex.Application.Reconciliation;
using Solvedex.Domain.Entities;
using Microsoft.Extensions.DependencyInjection;

namespace Solvedex.Desktop.ViewModels;

public partial class ReconciliationLinkViewModel : ObservableObject
{
    /// <summary>
    /// Debounce del «Vincular comprobante»: junta el cambio de monto a vincular, el tipo de cambio, las
    /// opciones de detracción y las líneas del desglose (plural) en UNA vista previa del asiento.
    /// </summary>
    private async Task DebounceVouPreviewAsync(CancellationToken token)
    {
        try
        {
            // If the token is cancelled during the wait, Task.Delay throws
            // OperationCanceledException, so a cancelled run stops before touching any state.
            await Task.Delay(VouPreviewDelay, token);
            var candidate = SelectedVouCandidate;
            if (candidate is null)
            {
                return;
            }

            // A non-positive effective amount never reaches the service. The message tells apart
            // an amount that was typed but is used up by the breakdown lines from no amount typed
            // at all.
            if (VouEffectiveLinkAmount <= 0)
            {
                VouPreviewLines.Clear();
                VouPreviewError = VouLinkAmountSoles > 0
                    ? "Las líneas del desglose ya cubren o pasan el saldo del documento: revisa sus montos o su lado (Debe/Haber)."
                    : "Escribe el monto a vincular para ver el asiento.";
                return;
            }

            IsVouPreviewBusy = true;
            // ExchangeRate is sent only when the currencies differ and is null otherwise. The
            // breakdown lines travel as Deductions on this single request.
            var request = new CreateReconciliationLinkRequest
            {
                BankTransactionId = Transaction.Id,
                TargetType = candidate.TargetType,
                DocumentId = candidate.DocumentId,
                Amount = VouEffectiveLinkAmount,
                Notes = VouGlosa,
                ExchangeRate = VouCurrencyDiffers ? VouExchangeRate : null,
                Deductions = VouDeductionRequests()
            };
            var overrides = new JournalPreviewOverrides(
                SelectedFlujoEfectivo?.Code,
                SelectedMedioPago?.Code,
                VouManualExchangeRateToSave,
                null);

            JournalPreviewResult result;
            // A scope is created for each preview, so the service and its scoped dependencies are
            // disposed right after the call.
            using (var scope = _scopeFactory.CreateScope())
            {
                var journalService = scope.ServiceProvider.GetRequiredService<IJournalPreparationService>();
                result = await journalService.PreviewWithLinksAsync(
                    Transaction.Id,
                    new[] { request },
                    overrides,
                    token);
            }
            // A cancellation that arrives after the await returns before clearing the lines, so
            // the old rows stay until a later run replaces them.
            if (token.IsCancellationRequested)
            {
                return;
            }

            VouPreviewLines.Clear();
            if (!result.Succeeded)
            {
                VouPreviewError = result.ErrorMessage ?? "No se pudo armar la vista previa del asiento.";
                VouPreviewTotalDebe = "0.00";
                VouPreviewTotalHaber = "0.00";
                VouPreviewUnbalanced = false;
                return;
            }

            VouPreviewError = string.Empty;
            foreach (var line in result.Lines)
            {
                // Zero amounts are shown as blank cells, and an exchange rate of exactly 1 is left
                // blank. Other rates are formatted with four decimals.
                VouPreviewLines.Add(new JournalPreviewLineRow(
                    line.AccountCode,
                    line.Debit > 0 ? line.Debit.ToString("N2") : string.Empty,
                    line.Credit > 0 ? line.Credit.ToString("N2") : string.Empty,
                    line.Glosa,
                    line.PartyCode ?? string.Empty,
                    line.DocumentNumber ?? string.Empty,
                    line.DocumentTypeCode ?? string.Empty,
                    line.Origen,
                    line.Currency,
                    line.ExchangeRate != 1m ? line.ExchangeRate.ToString("N4") : string.Empty,
                    line.FlujoEfectivoCode ?? string.Empty,
                    line.MedioPagoCode ?? string.Empty));
            }

            var totalDebit = result.Lines.Sum(l => l.Debit);
            var totalCredit = result.Lines.Sum(l => l.Credit);
            VouPreviewTotalDebe = totalDebit.ToString("N2");
            VouPreviewTotalHaber = totalCredit.ToString("N2");
            // This uses a half-cent tolerance. Debe 100.00 against Haber 99.996 differs by 0.004
            // and counts as balanced, while 100.00 against 99.99 is flagged.
            VouPreviewUnbalanced = Math.Abs(totalDebit - totalCredit) > 0.005m;
        }
        catch (OperationCanceledException)
        {
            // Se reemplazó por un input más reciente: la cancelación no es un error del usuario.
        }
        catch (Exception ex)
        {
            // The error is logged with the transaction id and the preview lines are cleared, but
            // the totals keep their previous values.
            Serilog.Log.Warning(ex, "Vista previa del asiento en «Vincular comprobante» ({TransactionId})", Transaction.Id);
            VouPreviewLines.Clear();
            VouPreviewError = "No se pudo armar la vista previa del asiento.";
        }
        finally
        {
            // Only a run that was not cancelled turns the busy flag off, so a superseded run
            // cannot hide the indicator that a newer run may have turned on.
            if (!token.IsCancellationRequested)
            {
                IsVouPreviewBusy = false;
            }
        }
    }
}
