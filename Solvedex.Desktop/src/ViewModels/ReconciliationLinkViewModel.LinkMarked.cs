/*
 * Links one bank transaction to several open documents through two flows: direct marks and the
 * panel. In the direct-marks flow, documents are toggled into an ordered list and the
 * transaction's remaining amount is spread over them in marking order. The panel flow links the
 * checked panel rows with optional adjustments and an exchange rate. Both flows send one link
 * request per document, attach the adjustments only to the last request, then save the cash-flow
 * and payment-method codes on the transaction and reload. ToggleDirectMark and RefreshDirectMarks
 * keep the marked count, totals and can-link flag current between clicks.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Reconciliation;
using Microsoft.Extensions.DependencyInjection;

namespace Solvedex.Desktop.ViewModels;

public partial class ReconciliationLinkViewModel : ObservableObject
{
    [RelayCommand]
    private async Task LinkSelectedAsync()
    {
        // Messages are cleared first so an earlier outcome does not stay on screen when this
        // attempt stops at validation.
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;

        // A null allocation means no link is created; the reason comes from AllocateDirectMarks,
        // with a generic text only if it gave none.
        var allocated = AllocateDirectMarks(out var error);
        if (allocated is null)
        {
            ErrorMessage = error ?? "No se puede vincular.";
            return;
        }

        // Abono transactions skip the SUNAT list check; otherwise the party code and name of every
        // allocated document are checked, and a non-null result is text to show the user.
        var sunatNames = IsAbono
            ? null
            : await Services.SunatSscoList.WarningForAsync(
                allocated.Select(a => (a.row.PartyCode, a.row.PartyName)), true);

        var warning = DirectMarksWarning(allocated);
        // With only SUNAT names, a closing question is appended; with a difference warning as
        // well, the SUNAT text goes first and the difference warning replaces the question.
        if (sunatNames is not null)
        {
            warning = warning is null
                ? $"{sunatNames}{Environment.NewLine}{Environment.NewLine}¿Vincular el pago igual?"
                : $"{sunatNames}{Environment.NewLine}{Environment.NewLine}{warning}";
        }

        // The user is asked only when a callback is set and there is something to warn about;
        // without a callback the links are created without asking.
        if (ConfirmDirectMarks is not null && warning is not null &&
            !ConfirmDirectMarks(warning))
        {
            StatusMessage = "No se vinculó: revisa los documentos marcados.";
            return;
        }

        IsBusy = true;
        // linkedCount counts links already saved, so the catch and finally blocks can tell a
        // failure before any link from one partway through the batch.
        var linkedCount = 0;
        try
        {
            // Una vinculación por cada documento marcado, todas con la misma
            // cuenta y flujo de efectivo. Los ajustes van en la última.
            var deductions = DirectAdjustments
                .Select(a => new DeductionRequestDto
                {
                    AccountCode = a.AccountCode.Trim(),
                    Description = string.IsNullOrWhiteSpace(a.Description) ? null : a.Description.Trim(),
                    Amount = Math.Round(a.Amount, 2),
                    IsCredit = a.IsCredit
                })
                .ToList();

            // Each allocated document gets its own link for its applied amount, and the
            // adjustments ride only on the last one so they are recorded once. For example, with
            // two documents and one adjustment, the first request carries none and the second
            // carries it.
            for (var i = 0; i < allocated.Count; i++)
            {
                var (row, applied) = allocated[i];
                var request = new CreateReconciliationLinkRequest
                {
                    BankTransactionId = Transaction.Id,
                    TargetType = row.TargetType,
                    DocumentId = row.DocumentId,
                    Amount = applied,
                    Deductions = i == allocated.Count - 1 ? deductions : Array.Empty<DeductionRequestDto>()
                };
                // Requests are awaited one at a time, so links are created in marking order and
                // linkedCount only grows after a request has completed.
                await UseServiceAsync(async service =>
                {
                    await service.CreateLinkAsync(request);
                    return true;
                });
                linkedCount++;
            }

            // After all links exist, a separate scope resolves the bank service to store the flow
            // and payment method, passing the transaction's current manual exchange rate along
            // unchanged.
            using var scope = _scopeFactory.CreateScope();
            var bankService = scope.ServiceProvider.GetRequiredService<IBankTransactionService>();
            await bankService.SetFlujoEfectivoAndMedioPagoAsync(
                Transaction.Id, SelectedFlujoEfectivo?.Code, SelectedMedioPago?.Code,
                Transaction.ManualExchangeRate);
            // The local transaction is updated to match what was just stored.
            Transaction.FlujoEfectivoCode = SelectedFlujoEfectivo?.Code;
            Transaction.MedioPagoCode = SelectedMedioPago?.Code;

            StatusMessage = (linkedCount == 1 ? "Vínculo creado." : $"Se crearon {linkedCount} vínculos.") +
                            (deductions.Count > 0 ? $" Con {deductions.Count} ajuste(s)." : string.Empty);

            // Marks, adjustments and the selected candidate are cleared before reloading, so the
            // reload and the new search start without the documents just linked.
            _directMarked.Clear();
            DirectAdjustments.Clear();
            SelectedVouCandidate = null;
            await LoadAsync();
            // IsFullyLinked is read after LoadAsync, so automatic sending sees the refreshed link
            // state.
            await AutoSendIfEnabledAsync(IsFullyLinked);
            await RunSearchAsync(true);
        }
        catch (InvalidOperationException exception)
        {
            // On a partial failure, the message says how many links were created before the error.
            ErrorMessage = linkedCount > 0
                ? $"Se crearon {linkedCount} vínculo(s) y luego falló: {exception.Message}"
                : exception.Message;
            // A reload is needed only when some links were saved, so the screen shows them.
            if (linkedCount > 0)
            {
                await LoadAsync();
            }
        }
        catch (ArgumentException exception)
        {
            ErrorMessage = linkedCount > 0
                ? $"Se crearon {linkedCount} vínculo(s) y luego falló: {exception.Message}"
                : exception.Message;
            if (linkedCount > 0)
            {
                await LoadAsync();
            }
        }
        catch (Exception exception)
        {
            // Unexpected errors are logged with the transaction id, while the user gets a fixed
            // message instead of the exception text.
            Serilog.Log.Error(exception, "Enlaces directos: error al vincular varios documentos al movimiento {TransactionId}",
                Transaction.Id);
            ErrorMessage = linkedCount > 0
                ? $"Se crearon {linkedCount} vínculo(s) y luego falló el resto."
                : "No se pudieron crear los vínculos.";
            if (linkedCount > 0)
            {
                await LoadAsync();
            }
        }
        finally
        {
            IsBusy = false;
            // Marks are dropped whenever any link was created, even after a failure, and totals
            // are recomputed either way; this block runs only once the attempt got past
            // validation.
            if (linkedCount > 0)
            {
                _directMarked.Clear();
            }

            RefreshDirectMarks();
        }
    }

    [RelayCommand]
    private async Task PanelLinkAsync()
    {
        // The success flag is reset so a failed attempt cannot keep the result of a previous one.
        PanelLinkSucceeded = false;
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;

        var allocated = AllocatePanel(out var error);
        if (allocated is null)
        {
            ErrorMessage = error ?? "No se puede vincular.";
            return;
        }

        // Ajustes incompletos: se rechazan antes de crear un solo vínculo,
        // para no dejar el lote a medias.
        if (AdvancedDeductions.Count > 0 &&
            AdvancedDeductions.Any(d => string.IsNullOrWhiteSpace(d.AccountCode) || d.Amount <= 0m))
        {
            ErrorMessage = "Cada ajuste necesita su cuenta contable y un monto mayor a cero.";
            return;
        }

        IsBusy = true;
        var linkedCount = 0;
        try
        {
            // Guarda la glosa editada antes de crear los vínculos.
            if (!string.Equals(ManualGlosa.Trim(), Transaction.EffectiveGlosa.Trim(), StringComparison.Ordinal))
            {
                // The edited glosa is saved only when its trimmed text differs, compared
                // ordinally, from the transaction's effective glosa.
                await SaveManualGlosaAsync();
            }

            // The IGV rate is sent only for adjustments marked as including IGV, and null
            // otherwise.
            var deductions = AdvancedDeductions
                .Select(d => new DeductionRequestDto
                {
                    AccountCode = d.AccountCode.Trim(),
                    Description = string.IsNullOrWhiteSpace(d.Description) ? null : d.Description,
                    Amount = d.Amount,
                    IncludesIgv = d.IncludesIgv,
                    IgvRate = d.IncludesIgv ? d.IgvRate : null,
                    IsCredit = d.IsCredit
                })
                .ToList();

            // Varios documentos seleccionados → una vinculación por cada uno, todas
            // con la misma cuenta y flujo de efectivo.
            for (var i = 0; i < allocated.Count; i++)
            {
                // accountingAllocated is not used here; only the applied amount goes into the request.
                var (row, applied, accountingAllocated) = allocated[i];
                // As in the direct flow, only the last request carries the adjustments.
                var isLast = i == allocated.Count - 1;
                // The applied amount is rounded to two decimals, for example 123.456 becomes
                // 123.46. The exchange rate is also omitted when the panel rate is not positive.
                var request = new CreateReconciliationLinkRequest
                {
                    BankTransactionId = Transaction.Id,
                    TargetType = row.Document.TargetType,
                    DocumentId = row.Document.DocumentId,
                    Amount = Math.Round(applied, 2),
                    Deductions = isLast ? deductions : Array.Empty<DeductionRequestDto>(),
                    // Solo va cuando la moneda del documento difiere de la del banco.
                    ExchangeRate = DocumentCurrency.Differs(row.Document.CurrencyCode, BankCurrency) &&
                                   PanelExchangeRate > 0m
                        ? PanelExchangeRate
                        : null
                };
                await UseServiceAsync(async service =>
                {
                    await service.CreateLinkAsync(request);
                    return true;
                });
                linkedCount++;
            }

            using var scope = _scopeFactory.CreateScope();
            var bankService = scope.ServiceProvider.GetRequiredService<IBankTransactionService>();
            // The panel rate is stored on the transaction only if at least one document's currency
            // differs from the bank's and the rate is positive; otherwise the existing manual rate
            // is kept.
            var exchangeRate = allocated.Any(a => DocumentCurrency.Differs(a.Row.Document.CurrencyCode, BankCurrency)) &&
                PanelExchangeRate > 0m
                    ? PanelExchangeRate
                    : Transaction.ManualExchangeRate;
            await bankService.SetFlujoEfectivoAndMedioPagoAsync(
                Transaction.Id, AdvancedFlujoEfectivo?.Code, AdvancedMedioPago?.Code, exchangeRate);
            Transaction.FlujoEfectivoCode = AdvancedFlujoEfectivo?.Code;
            Transaction.MedioPagoCode = AdvancedMedioPago?.Code;
            // The local rate is kept equal to the stored one so later requests and displays use
            // it.
            Transaction.ManualExchangeRate = exchangeRate;

            StatusMessage = linkedCount == 1
                ? "Vínculo creado."
                : $"Se crearon {linkedCount} vínculos.";

            // Los documentos marcados ya quedaron vinculados uno a uno
            // (el último, con los ajustes) — no quedan marcados.
            _panelCheckOrder.Clear();
            // Every panel row is unchecked, not only the linked ones, along with the check order.
            foreach (var row in _panelRows.Values)
            {
                row.IsChecked = false;
            }

            AdvancedDeductions.Clear();
            await LoadAsync();
            await AutoSendIfEnabledAsync(IsFullyLinked);
            // Success is reported only if no error was set during the reload or automatic sending.
            PanelLinkSucceeded = string.IsNullOrEmpty(ErrorMessage);
        }
        catch (InvalidOperationException exception)
        {
            ErrorMessage = linkedCount > 0
                ? $"Se crearon {linkedCount} vínculo(s) y luego falló: {exception.Message}"
                : exception.Message;
            if (linkedCount > 0)
            {
                await LoadAsync();
            }
        }
        catch (Exception exception)
        {
            Serilog.Log.Error(exception, "Panel de vinculación: error al vincular el movimiento {TransactionId}", Transaction.Id);
            ErrorMessage = linkedCount > 0
                ? $"Se crearon {linkedCount} vínculo(s) y luego falló el resto."
                : "No se pudo crear el vínculo.";
            if (linkedCount > 0)
            {
                await LoadAsync();
            }
        }
        finally
        {
            // Runs after both success and failure, so the busy state never stays on.
            IsBusy = false;
        }
    }

    /// <summary>Pregunta antes de «Vincular marcados» cuando hay algo que advertir; sin ella se vincula sin preguntar.</summary>
    public Func<string, bool>? ConfirmDirectMarks { get; set; }

    /// <summary>Marca o desmarca un comprobante para «Vincular marcados»; el orden de marcado se conserva.</summary>
    public void ToggleDirectMark(OpenDocumentSearchResultDto candidate, bool marked)
    {
        // Any existing entry with the same DocumentId is removed first, so a document appears at
        // most once and re-marking it moves it to the end of the order.
        _directMarked.RemoveAll(d => d.DocumentId == candidate.DocumentId);
        if (marked)
            _directMarked.Add(candidate);
        RefreshDirectMarks();
    }

    /// <summary>Lo que al comprobante le falta vincular: su saldo menos lo ya vinculado, nunca menos de cero.</summary>
    private static decimal DirectPending(OpenDocumentSearchResultDto document) =>
        Math.Max(0m, Math.Abs(document.Balance) - document.AlreadyLinkedAmount);

    /// <summary>Recalcula lo marcado: cantidad, total pendiente, diferencia con el banco y si se puede vincular.</summary>
    private void RefreshDirectMarks()
    {
        DirectMarkedIds = _directMarked.Select(d => d.DocumentId).ToList();
        DirectMarkedCount = _directMarked.Count;
        // The total is the sum of each document's pending amount, not of what the allocation would
        // apply.
        DirectMarkedTotal = _directMarked.Sum(DirectPending);
        DirectBankAmount = BankRemainingForLink;
        // A positive difference means the bank has more left than the marked documents need.
        // Example: bank 1000, marked pending 600 and 300 give a difference of 100.
        DirectMarkedDifference = DirectBankAmount - DirectMarkedTotal;
        // Linking is allowed only with at least one mark and a positive remaining bank amount.
        CanLinkDirectMarked = DirectMarkedCount > 0 && DirectBankAmount > 0m;
        DirectMarkStatus = DirectMarkedCount == 0 ? string.Empty : $"{DirectMarkedCount} comprobante(s) marcado(s)";
    }

    /// <summary>
    /// Reparte lo que le queda al movimiento entre los marcados, en el orden en que se marcaron:
    /// cada uno toma su pendiente hasta donde alcance. Null y el motivo si no se puede.
    /// </summary>
    private List<(OpenDocumentSearchResultDto row, decimal applied)>? AllocateDirectMarks(out string? error)
    {
        error = null;
        if (_directMarked.Count == 0)
        {
            error = "Marca al menos un comprobante.";
            return null;
        }

        // The budget starts from what the transaction still has unlinked and shrinks as each
        // document takes its share.
        var left = BankRemainingForLink;
        var allocated = new List<(OpenDocumentSearchResultDto row, decimal applied)>();
        foreach (var document in _directMarked)
        {
            var pending = DirectPending(document);
            // A marked document with nothing pending rejects the whole allocation rather than
            // being skipped silently.
            if (pending <= 0m)
            {
                error = $"{document.DocumentNumber} ya no tiene saldo por vincular: desmárcalo.";
                return null;
            }
            // Running out of budget before a document is also an error, so no document is linked
            // for zero. Example: bank 500 with A pending 300 and B pending 400 gives A 300 and B
            // 200; a third mark would then fail here.
            if (left <= 0m)
            {
                error = $"El movimiento no alcanza para {document.DocumentNumber}: desmárcalo.";
                return null;
            }

            // Each document takes the smaller of its pending amount and what is left, so only the
            // last one can be covered partially.
            var applied = Math.Min(pending, left);
            allocated.Add((document, applied));
            left -= applied;
        }

        // Entries keep the marking order, which the caller relies on to put the adjustments on the
        // last document.
        return allocated;
    }

    /// <summary>El aviso de la diferencia entre el banco y lo marcado (el mismo texto de las otras pantallas); null si cuadra.</summary>
    private string? DirectMarksWarning(List<(OpenDocumentSearchResultDto row, decimal applied)> allocated) =>
        LinkOutcomeText.Confirmation(DirectMarkedDifference, BankCurrencyLabel, allocated[^1].row.DocumentNumber, IsAbono);
}

