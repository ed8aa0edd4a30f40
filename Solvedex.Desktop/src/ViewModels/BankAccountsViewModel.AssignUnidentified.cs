/*
 * Bulk command that marks movements as unidentified. It checks the permission and the required
 * default accounts first. Then, for each flagged movement, it opens its own DI scope, records a
 * direct expense on the default income or expense account, writes a glosa when one is built, and
 * saves the cash-flow and payment-method codes. A failure on one movement is collected and the
 * loop continues, and the end shows a summary plus up to three error details.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Banking;
using Solvedex.Application.Reconciliation;
using Solvedex.Domain.Entities;
using ClosedXML.Excel;
using Solvedex.Desktop.Services;
using Solvedex.Desktop.Views;
using Microsoft.Win32;
using Microsoft.Extensions.DependencyInjection;

namespace Solvedex.Desktop.ViewModels;

public partial class BankAccountsViewModel : ObservableObject
{
    /// <summary>Marca como no identificados los movimientos elegidos y les asigna el gasto/ingreso por defecto.</summary>
    [RelayCommand]
    private async Task AssignUnidentifiedAsync()
    {
        // Messages are cleared first so a stale error never survives one of the early returns
        // below.
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        if (!CanUpdateUnidentified)
        {
            ErrorMessage = "No tienes el permiso «Actualizar movimientos no identificados».";
            return;
        }

        // Only movements flagged as unidentified that still offer the link action are taken, and
        // the list is fixed before any await.
        List<BankTransactionDto> targets = Transactions
            .Where(t => t.IsMarkedUnidentified && t.ShowVincularAction)
            .ToList();
        if (targets.Count == 0)
        {
            // With nothing selected the command returns silently, without touching the busy state
            // or the bulk progress.
            return;
        }

        // Non-empty text names a missing default; it becomes the error and nothing is written.
        string missing = UnidentifiedMissingDefaults();
        if (missing.Length > 0)
        {
            ErrorMessage = missing;
            return;
        }

        IsBusy = true;
        int done = 0;
        var errors = new List<string>();
        // The handle returned here must reach EndBulkAsync, which the finally block guarantees.
        IDisposable batch = StartBulk("Marcando como no identificados…", targets.Count);
        try
        {
            foreach (BankTransactionDto t in targets)
            {
                BulkProgressValue++;
                // Yielding at background priority lets the UI repaint the progress between
                // movements.
                await Dispatcher.Yield(DispatcherPriority.Background);
                // Any positive credit counts as income; a zero credit counts as expense.
                bool isIngreso = t.Credit > 0m;
                string account = UnidentifiedMovementDefaults.AccountFor(isIngreso);
                string glosa = UnidentifiedMovementDefaults.BuildGlosa(
                    isIngreso, t.Description, t.Reference, t.TransactionDate);
                try
                {
                    using IServiceScope scope = _scopeFactory.CreateScope();
                    IReconciliationService reconciliation = scope.ServiceProvider.GetRequiredService<IReconciliationService>();

                    await reconciliation.SetDirectExpenseAsync(new SetDirectExpenseRequest
                    {
                        BankTransactionId = t.Id,
                        AccountCode = account,
                        RuleName = "No identificado"
                    });
                    IBankTransactionService transactions = scope.ServiceProvider.GetRequiredService<IBankTransactionService>();
                    // An empty glosa skips the call, leaving any existing glosa as it is.
                    if (glosa.Length > 0)
                    {
                        await transactions.SetManualGlosaAsync(t.Id, glosa);
                    }
                    // Mantiene el flujo y medio de pago ya clasificados; si faltan, se infieren del movimiento y se guardan.
                    await transactions.SetFlujoEfectivoAndMedioPagoAsync(
                        t.Id,
                        CatalogDefaults.FlujoEfectivoOr(t.FlujoEfectivoCode, isIngreso),
                        CatalogDefaults.MedioPagoOr(t.MedioPagoCode),
                        t.ManualExchangeRate);
                    done++;
                }
                catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
                {
                    // Validation-type errors show their own message, while other errors are logged
                    // and get a generic text.
                    errors.Add($"{t.TransactionDate:dd/MM} {t.Description}: {ex.Message}");
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "Movimientos: no se pudo marcar como no identificado {TransactionId}", t.Id);
                    errors.Add($"{t.TransactionDate:dd/MM} {t.Description}: no se pudo actualizar.");
                }
            }

            StatusMessage = $"{done} de {targets.Count} movimiento(s) quedaron como no identificados. Ya puedes enviarlos con «Enviar vinculados».";
            if (errors.Count > 0)
            {
                // With five errors this reads "No se pudieron actualizar 5: " followed by the
                // first three joined with " · " and then " …".
                ErrorMessage = $"No se pudieron actualizar {errors.Count}: {string.Join(" · ", errors.Take(3))}{(errors.Count > 3 ? " …" : string.Empty)}";
            }
        }
        finally
        {
            IsBusy = false;
            await EndBulkAsync(batch);
        }
    }
}
