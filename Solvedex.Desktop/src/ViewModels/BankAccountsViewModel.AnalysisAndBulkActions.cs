/*
 * Runs the bank-movement analysis and bulk actions of the bank accounts view model. For each
 * pending movement it finds a receivable or payable match with the exact amount and records it as
 * analyzed. It then accepts those suggestions one by one or in bulk, prepares or dispatches
 * journal entries for linked movements, and manages the unidentified marks. All operations share
 * the Transactions collection and the status and error messages. After the key awaits they
 * re-check SelectedAccountForTransactions, so results for a previously selected account are
 * dropped. Services come from a fresh DI scope per unit of work, and bulk loops yield to the
 * dispatcher before each row so the progress overlay can repaint.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Banking;
using Solvedex.Application.Reconciliation;
using Solvedex.Domain.Entities;
using Solvedex.Domain.Interfaces;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Serilog;
using Services = Solvedex.Desktop.Services;

namespace Solvedex.Desktop.ViewModels;

public partial class BankAccountsViewModel : ObservableObject
{
    // --- Análisis de movimientos ------------------------------------------
    // Precarga, por cada movimiento por vincular, su mejor sugerencia segura
    // (RUC/nombre + monto exacto contra una CxC/CxP abierta) y la deja
    // registrada como "Analizado" con su referencia. El documento sugerido es
    // solo una propuesta: nadie se vincula hasta que el usuario lo acepte.
    [RelayCommand(CanExecute = "CanAnalyzeMovements")]
    private async Task AnalyzeMovementsAsync()
    {
        // The pattern both requires a selected account and captures its id, so later awaits keep
        // working with the account selected when the command started.
        if (SelectedAccountForTransactions is not Guid accountId)
            return;

        // Both messages are cleared first so text from a previous run does not sit beside this
        // run's result.
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;

        // Scope is the pending rows (ShowVincularAction) inside the optional date filters, where a
        // missing bound means no limit on that side; comparing .Date means a To filter of 31/01
        // 14:00 still includes a movement at 31/01 18:00.
        var scope = Transactions
            .Where(t => t.ShowVincularAction)
            .Where(t => TransactionDateFrom is not DateTime from || t.TransactionDate.Date >= from.Date)
            .Where(t => TransactionDateTo is not DateTime to || t.TransactionDate.Date <= to.Date)
            .ToList();

        if (scope.Count == 0)
        {
            StatusMessage = "No hay movimientos por vincular para analizar en el rango elegido.";
            return;
        }

        // AnalysisRunning is reset in finally, so it returns to false when a service throws or the
        // early returns below are taken.
        AnalysisRunning = true;
        try
        {
            // The three service calls run on a thread-pool task inside one DI scope, which is
            // disposed before the tuple comes back; the UI thread only awaits the result.
            var (suggestions, linkedReceivable, linkedPayable) = await Task.Run(async () =>
            {
                using var serviceScope = _scopeFactory.CreateScope();
                var service = serviceScope.ServiceProvider.GetRequiredService<IReconciliationService>();
                var list = await service.GetSuggestionsAsync(accountId, CancellationToken.None);
                var receivable = await service.GetLinkedAmountsByDocumentAsync(ReconciliationTargetType.Receivable, CancellationToken.None);
                var payable = await service.GetLinkedAmountsByDocumentAsync(ReconciliationTargetType.Payable, CancellationToken.None);
                return (list, receivable, payable);
            });

            // If the user switched accounts while the services ran, the results belong to the old
            // account and are discarded before touching the grid.
            if (SelectedAccountForTransactions != accountId)
                return;

            // Only the middle element, a lookup by bank transaction id, is used here; the full
            // suggestion list still goes to ApplySuggestions below.
            var (_, safe, _) = ComputeSafeSuggestions(suggestions, linkedReceivable, linkedPayable);

            // Every movement in scope gets a result: one without a safe suggestion gets an
            // all-null result and is saved that way too. A match yields an amount rounded to 2
            // decimals and a summary such as "CxP <number> · <party> · <reason>".
            var results = scope.Select(t =>
            {
                if (!safe.TryGetValue(t.Id, out var suggestion))
                    return new BankTransactionAnalysisResult(t.Id, null, null, null, null);

                return new BankTransactionAnalysisResult(
                    t.Id,
                    suggestion.DocumentId,
                    suggestion.TargetType,
                    Math.Round(suggestion.Amount, 2),
                    $"{(suggestion.TargetType == ReconciliationTargetType.Payable ? "CxP" : "CxC")} {suggestion.DocumentNumber} · {suggestion.PartyName} · {suggestion.MatchReason}");
            }).ToList();

            // The count returned by the save call, not results.Count, is what the status message
            // reports as analyzed.
            var analyzed = await Task.Run(() =>
                UseTransactionServiceAsync<int>(s => s.SaveAnalysisResultsAsync(results, CancellationToken.None)));

            // Checked again because the save is a second await during which the account may have
            // changed.
            if (SelectedAccountForTransactions != accountId)
                return;

            // One UTC timestamp is shared by the whole run; rows whose result has a document get
            // it, the rest have AnalyzedAt cleared, and every row takes its result's summary,
            // which is null for unmatched rows.
            var analyzedAt = DateTime.UtcNow;
            var resultsById = results.ToDictionary(r => r.BankTransactionId);
            foreach (var t in scope)
            {
                // The lookup cannot miss because results was built from scope with one entry per
                // movement.
                var result = resultsById[t.Id];
                t.AnalyzedAt = result.DocumentId.HasValue ? analyzedAt : null;
                t.AnalysisSummary = result.Summary;
            }

            // Suggestion columns and the analyzed count are updated before
            // RefreshDisplayedTransactions rebuilds the visible rows.
            ApplySuggestions(suggestions, linkedReceivable, linkedPayable);
            RecountAnalyzed();
            RefreshDisplayedTransactions();

            StatusMessage = analyzed == 0
                ? $"Análisis terminado: ninguno de los {scope.Count} movimientos por vincular tiene una CxC/CxP con RUC/nombre y monto exacto."
                : $"Análisis terminado: {analyzed} de {scope.Count} movimientos quedaron como «Analizado» (CxC/CxP con RUC/nombre y monto exacto). "
                  + "Revísalos con el filtro «Analizados» y vincúlalos con «Aceptar».";
        }
        catch (Exception ex)
        {
            // The failure is logged with the account id and shown with the exception text; the
            // command does not rethrow.
            Log.Error(ex, "Movimientos: falló el análisis masivo de la cuenta {BankAccountId}", accountId);
            ErrorMessage = "No se pudo completar el análisis de movimientos: " + ex.Message;
        }
        finally
        {
            AnalysisRunning = false;
        }
    }

    /// <summary>
    /// Any value other than Medium or High, including an undefined enum value, falls back to
    /// "baja".
    /// </summary>
    private static string ConfidenceLabel(SuggestionConfidence confidence) => confidence switch
    {
        SuggestionConfidence.Medium => "media",
        SuggestionConfidence.High => "alta",
        _ => "baja",
    };

    /// <summary>
    /// Reloads the grid without setting IsBusy or messages; because items are fetched before Clear,
    /// a service failure leaves the old rows in place and is only logged as a warning.
    /// </summary>
    public async Task RefreshTransactionsQuietlyAsync()
    {
        if (SelectedAccountForTransactions is not Guid accountId)
            return;

        try
        {
            var items = await Task.Run(() =>
                UseTransactionServiceAsync<IReadOnlyList<BankTransactionDto>>(s => s.ListTransactionsAsync(accountId, CancellationToken.None)));

            // The existing collection is emptied and refilled in place on the calling thread
            // rather than replaced by a new one.
            Transactions.Clear();
            foreach (var item in items)
                Transactions.Add(item);

            RefreshDisplayedTransactions();
            RecountReadyToSend();
            RecountAnalyzed();
            // LoadSuggestionsAsync is called without being awaited, so this method can return
            // before suggestions finish loading.
            LoadSuggestionsAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Movimientos: no se pudo refrescar la grilla");
        }
    }

    private void RecountReadyToSend()
    {
        // Besides the send-ready count, this also refreshes the unidentified-mark count.
        ReadyToSendCount = Transactions.Count(t => t.ShowEnviarAction);
        RecountUnidentifiedMarks();
    }

    /// <summary>
    /// The movement's own codes and whether it is a credit (Credit &gt; 0) are passed to
    /// CatalogDefaults, which produces the cash-flow and payment-method codes used when accepting.
    /// </summary>
    private static (string FlujoEfectivo, string MedioPago) DefaultCatalogsFor(BankTransactionDto t)
        => (CatalogDefaults.FlujoEfectivoOr(t.FlujoEfectivoCode, t.Credit > 0),
            CatalogDefaults.MedioPagoOr(t.MedioPagoCode));

    [RelayCommand]
    private async Task AcceptSuggestionAsync(BankTransactionDto transaction)
    {
        // Single-row accept: failure goes to ErrorMessage, success to StatusMessage, and the grid
        // reloads in both cases so the row shows its new state.
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsBusy = true;
        try
        {
            var (ok, message) = await AcceptOneAsync(transaction);
            if (ok)
                StatusMessage = message;
            else
                ErrorMessage = message;

            await LoadTransactionsAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    // --- Progreso de las operaciones masivas -------------------------------
    // Aunque el trabajo pesado corre en background, un bucle UI-thread de
    // decenas de milisegundos por documento deja la ventana muerta. Estas
    // operaciones muestran un overlay con barra de progreso y ceden el paso
    // al pintado (Dispatcher.Yield) antes de cada documento.
    [RelayCommand]
    private async Task AcceptAllSafeSuggestionsAsync()
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;

        // Targets are captured up front; AcceptOneAsync re-checks each row, so one that lost its
        // suggestion meanwhile is reported as an error instead of linked.
        var targets = Transactions.Where(t => t.ShowAcceptAction).ToList();
        if (targets.Count == 0)
            return;

        IsBusy = true;
        var done = 0;
        var errors = new List<string>();
        // The token returned here is handed back to EndBulkAsync in finally.
        var batch = StartBulk("Vinculando con la sugerencia segura…", targets.Count);
        try
        {
            foreach (var t in targets)
            {
                // The progress value advances before the work so the bar reflects the row being
                // processed, and yielding at Background priority lets pending rendering run first.
                BulkProgressValue++;
                await Dispatcher.Yield(DispatcherPriority.Background);

                var (ok, message) = await AcceptOneAsync(t);
                if (ok)
                    done++;
                else
                    errors.Add($"{t.TransactionDate:dd/MM} {t.Description}: {message}");
            }

            StatusMessage = $"Se vincularon {done} de {targets.Count} movimientos con su sugerencia segura.";
            if (errors.Count > 0)
            {
                // Only the first three error texts are shown, plus an ellipsis when there are
                // more; five errors give three entries followed by " …".
                ErrorMessage = $"No se pudieron vincular {errors.Count}: "
                    + string.Join(" · ", errors.Take(3))
                    + (errors.Count > 3 ? " …" : string.Empty);
            }
        }
        finally
        {
            IsBusy = false;
            await EndBulkAsync(batch);
        }
    }

    /// <summary>
    /// Links one movement to its safe suggestion, stores default cash-flow and payment-method
    /// codes, then optionally dispatches; it returns Ok plus a message instead of throwing, so bulk
    /// callers can tally failures.
    /// </summary>
    private async Task<(bool Ok, string Message)> AcceptOneAsync(BankTransactionDto t)
    {
        // Stale-row guard: the accept flag, the document id and the target type must all still be
        // present.
        if (!t.ShowAcceptAction
            || t.SafeSuggestionDocumentId is not Guid documentId
            || t.SafeSuggestionTargetType is not ReconciliationTargetType targetType)
            return (false, "ya no tiene una sugerencia segura.");

        var catalogs = DefaultCatalogsFor(t);
        try
        {
            // The link and the catalog update use services from the same scope, created fresh for
            // this one movement.
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IReconciliationService>().CreateLinkAsync(new CreateReconciliationLinkRequest
            {
                BankTransactionId = t.Id,
                TargetType = targetType,
                DocumentId = documentId,
                Amount = t.SafeSuggestionAmount,
            }, CancellationToken.None);

            await scope.ServiceProvider.GetRequiredService<IBankTransactionService>().SetFlujoEfectivoAndMedioPagoAsync(
                t.Id, catalogs.FlujoEfectivo, catalogs.MedioPago, t.ManualExchangeRate, CancellationToken.None);

            // A failed direct send still returns Ok = true because the link already exists; only
            // the message reports the send failure.
            if (Services.DirectFenrinoDispatch.IsEnabled)
            {
                var sendResult = await Services.DirectFenrinoDispatch.PrepareAndSendAsync(scope.ServiceProvider, t.Id, CancellationToken.None, false);
                if (!sendResult.Sent)
                    return (true, "Vinculado, pero no se pudo enviar a FENRINO: " + sendResult.Error);
            }

            return (true, "Vinculado con la sugerencia segura.");
        }
        catch (InvalidOperationException ex)
        {
            // InvalidOperationException messages are shown to the user as they are, while other
            // exceptions are logged and replaced by a generic message.
            return (false, ex.Message);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Movimientos: no se pudo aceptar la sugerencia del movimiento {TransactionId}", t.Id);
            return (false, "no se pudo crear el vínculo.");
        }
    }

    [RelayCommand]
    private async Task SendAllLinkedAsync()
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;

        var targets = Transactions.Where(t => t.ShowEnviarAction).ToList();
        if (targets.Count == 0)
            return;

        IsBusy = true;
        var prepared = 0;
        var sent = 0;
        var errors = new List<string>();
        // The dispatch mode is read once, so every row in the batch takes the same path and the
        // progress label matches it.
        var direct = Services.DirectFenrinoDispatch.IsEnabled;
        var batch = StartBulk(direct ? "Enviando asientos a FENRINO…" : "Preparando asientos…", targets.Count);
        try
        {
            foreach (var t in targets)
            {
                BulkProgressValue++;
                await Dispatcher.Yield(DispatcherPriority.Background);

                try
                {
                    using var scope = _scopeFactory.CreateScope();
                    // Direct path: prepared and sent are counted separately, only a failed send is
                    // recorded as an error, and continue skips the queue-preparation path.
                    if (direct)
                    {
                        var sendResult = await Services.DirectFenrinoDispatch.PrepareAndSendAsync(scope.ServiceProvider, t.Id, CancellationToken.None, false);
                        if (sendResult.Prepared)
                            prepared++;
                        if (sendResult.Sent)
                            sent++;
                        else
                            errors.Add($"{t.TransactionDate:dd/MM}: {sendResult.Error}");
                        continue;
                    }

                    // Queue path: the entry is only prepared, via Task.Run with the service from
                    // this row's scope, and is left for review in the integration queue.
                    var service = scope.ServiceProvider.GetRequiredService<IJournalPreparationService>();
                    var result = await Task.Run(() => service.PrepareAsync(t.Id, CancellationToken.None));
                    if (result.Succeeded)
                        prepared++;
                    else
                        errors.Add($"{t.TransactionDate:dd/MM}: {result.ErrorMessage}");
                }
                catch (Exception ex)
                {
                    // An exception on one row is logged and recorded, and the loop goes on to the
                    // next row.
                    Log.Error(ex, "Movimientos: error al preparar el asiento de {TransactionId}", t.Id);
                    errors.Add($"{t.TransactionDate:dd/MM}: no se pudo preparar.");
                }
            }

            StatusMessage = direct
                ? $"Se enviaron {sent} de {targets.Count} asientos a FENRINO."
                : $"Se prepararon {prepared} de {targets.Count} asientos: revísalos en Contabilidad → Cola de Integración antes de enviarlos.";
            if (errors.Count > 0)
            {
                ErrorMessage = $"Con problema: {errors.Count}. "
                    + string.Join(" · ", errors.Take(3))
                    + (errors.Count > 3 ? " …" : string.Empty);
            }
        }
        finally
        {
            IsBusy = false;
            await EndBulkAsync(batch);
        }
    }

    #region Movimientos no identificados
    /// <summary>
    /// The permission is queried on every read of the property.
    /// </summary>
    public bool CanUpdateUnidentified
        => _companyContext.HasPermission("Bancos.NoIdentificados");

    public bool HasUnidentifiedMarks => UnidentifiedMarkedCount > 0;

    /// <summary>
    /// The button needs both at least one mark and the permission.
    /// </summary>
    public bool ShowUnidentifiedButton => HasUnidentifiedMarks && CanUpdateUnidentified;

    public List<BankTransactionDto> MarkedTransactionsForLink()
        => Transactions.Where(t => t.IsMarkedUnidentified && t.ShowVincularAction).ToList();

    /// <summary>Problema que impediría vincular a un documento la selección marcada, o
    /// cadena vacía cuando está lista.</summary>
    public string MarkedForLinkProblem(List<BankTransactionDto> marked)
    {
        if (marked.Count == 0)
            return "Marca en la primera columna los movimientos pendientes que pagan o cobran el documento.";

        // Mixed directions are rejected: with 3 marked rows of which 1 is a credit, 0 < 1 < 3
        // returns the message, while all credits or no credits passes.
        var credits = marked.Count(t => t.Credit > 0);
        if (credits > 0 && credits < marked.Count)
            return "Marcaste ingresos y egresos juntos: un documento se cobra con ingresos (CxC) o se paga con egresos (CxP). Marca solo de un tipo.";

        return string.Empty;
    }

    private void RecountUnidentifiedMarks()
        => UnidentifiedMarkedCount = Transactions.Count(t => t.IsMarkedUnidentified);

    [RelayCommand]
    private void ToggleUnidentified(BankTransactionDto? transaction)
    {
        // The method never flips the mark itself; it only undoes a mark on a non-pending row and
        // then recounts.
        if (transaction is null)
            return;

        // La marca solo vale para movimientos pendientes: uno ya enviado o en
        // cola se desmarca y se avisa.
        if (transaction.IsMarkedUnidentified && !transaction.ShowVincularAction)
        {
            transaction.IsMarkedUnidentified = false;
            ErrorMessage = "Solo se pueden marcar movimientos pendientes (sin enviar ni en cola).";
        }

        RecountUnidentifiedMarks();
    }

    [RelayCommand]
    private void MarkAllUnidentified(bool? value)
    {
        // Any value other than true, null included, clears marks; only displayed rows change, so
        // rows hidden by a filter keep their marks, yet the recount covers all Transactions.
        var on = value == true;
        foreach (var item in DisplayedTransactions)
            item.IsMarkedUnidentified = on && item.ShowVincularAction;

        RecountUnidentifiedMarks();
    }

    public string UnidentifiedConfirmationText()
    {
        // Unlike MarkedTransactionsForLink, every marked row counts here regardless of pending
        // state, and rows with Credit <= 0 count as debits.
        var marked = Transactions.Where(t => t.IsMarkedUnidentified).ToList();
        var credits = marked.Count(t => t.Credit > 0);
        var debits = marked.Count - credits;

        // A blank default is shown as "(sin definir)" so the confirmation never prints an empty
        // account or gloss.
        static string Show(string? v) => string.IsNullOrWhiteSpace(v) ? "(sin definir)" : v.Trim();

        var lines = new List<string>();
        if (credits > 0)
            lines.Add($"• {credits} ingreso(s) → cuenta {Show(UnidentifiedMovementDefaults.IncomeAccount)}, glosa «{Show(UnidentifiedMovementDefaults.IncomeGlosa)}»");
        if (debits > 0)
            lines.Add($"• {debits} egreso(s) → cuenta {Show(UnidentifiedMovementDefaults.ExpenseAccount)}, glosa «{Show(UnidentifiedMovementDefaults.ExpenseGlosa)}»");

        return $"Se marcarán {marked.Count} movimiento(s) como no identificados:\n"
            + string.Join("\n", lines)
            + "\n\nQuedan listos para enviar a la Cola o directo a FENRINO. ¿Continuar?";
    }

    /// <summary>Cuentas por defecto requeridas que faltan para los tipos marcados;
    /// cadena vacía cuando están completas.</summary>
    public string UnidentifiedMissingDefaults()
    {
        // A default is required only if some marked row needs it: credits need the income account,
        // rows with Credit <= 0 the expense account; with both missing they are joined with " y ".
        var marked = Transactions.Where(t => t.IsMarkedUnidentified).ToList();
        var missing = new List<string>();
        if (marked.Any(t => t.Credit > 0) && string.IsNullOrWhiteSpace(UnidentifiedMovementDefaults.IncomeAccount))
            missing.Add("la cuenta de ingresos no identificados");
        if (marked.Any(t => t.Credit <= 0) && string.IsNullOrWhiteSpace(UnidentifiedMovementDefaults.ExpenseAccount))
            missing.Add("la cuenta de egresos no identificados");

        return missing.Count == 0
            ? string.Empty
            : "Falta definir " + string.Join(" y ", missing) + " en Utilitarios → Apariencia → «Movimientos no identificados».";
    }
    #endregion
}
