/*
 * Builds a read-only table of journal entry lines for one id, taken from one of three sources:
 * lines already prepared in the integration outbox, a plain preview for a bank transaction, or a
 * preview that applies proposed reconciliation links, optionally with a partial bank amount. The
 * factory methods fix the mode fields once, and LoadAsync reads them to pick the service call.
 * Each load opens a fresh DI scope, turns every returned line into display strings, and fills
 * Lines and the totals. IsBusy and ErrorMessage report progress and failure to the view.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Reconciliation;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

/// <summary>Line of the prepared entry preview (registered event or pending outbox item).</summary>
public record JournalPreviewLineRow(
    string AccountCode,
    string Debe,
    string Haber,
    string Glosa,
    string PartyCode,
    string DocumentNumber,
    string DocumentTypeCode,
    string Origen,
    string Moneda,
    string Tc,
    string FlujoEfectivo,
    string MedioPago);

/// <summary>
/// Shows the accounting entry of a bank transaction, either already registered
/// (outbox item) or previewed before registering.
/// </summary>
public partial class JournalPreviewViewModel : ObservableObject
{
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Holds an outbox item id when _fromOutbox is true, and a bank transaction id otherwise.
    /// </summary>
    private readonly Guid _id;
    private readonly bool _fromOutbox;
    /// <summary>
    /// Used only together with _proposed, and only when it is above zero.
    /// </summary>
    private decimal? _partial;
    private IReadOnlyList<CreateReconciliationLinkRequest>? _proposed;
    private string? _note;

    public static JournalPreviewViewModel ForTransaction(IServiceScopeFactory scopeFactory, Guid bankTransactionId)
        => new(scopeFactory, bankTransactionId, fromOutbox: false);

    public static JournalPreviewViewModel ForOutbox(IServiceScopeFactory scopeFactory, Guid outboxId)
        => new(scopeFactory, outboxId, fromOutbox: true);

    /// <summary>
    /// The private constructor takes only three values, so the object initializer sets the proposal
    /// fields, note and partial amount afterwards.
    /// </summary>
    public static JournalPreviewViewModel ForProposal(
        IServiceScopeFactory scopeFactory,
        Guid bankTransactionId,
        IReadOnlyList<CreateReconciliationLinkRequest> proposedLinks,
        string? note = null,
        decimal? partialBankAmount = null)
        => new(scopeFactory, bankTransactionId, fromOutbox: false)
        { _proposed = proposedLinks, _note = note, _partial = partialBankAmount };

    public ObservableCollection<JournalPreviewLineRow> Lines { get; } = new();

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string errorMessage = string.Empty;

    [ObservableProperty]
    private string totalDebe = string.Empty;

    [ObservableProperty]
    private string totalHaber = string.Empty;

    /// <summary>
    /// Private, so instances come only from the three factories, which keep the id and mode
    /// consistent.
    /// </summary>
    private JournalPreviewViewModel(IServiceScopeFactory scopeFactory, Guid id, bool fromOutbox)
    {
        _scopeFactory = scopeFactory;
        _id = id;
        _fromOutbox = fromOutbox;
    }

    /// <summary>Explains what the user is seeing.</summary>
    public string Subtitle => _fromOutbox
        ? "Líneas que se enviarán a Fenrino"
        : _proposed is null
            ? "Vista previa: aún no se guarda"
            : "Vista previa si vinculas los documentos marcados: aún no se vincula ni se guarda"
              + (string.IsNullOrWhiteSpace(_note) ? string.Empty : " · " + _note);

    [RelayCommand]
    private async Task LoadAsync()
    {
        // Clearing before the call means a failed load shows the error with no stale lines.
        IsBusy = true;
        ErrorMessage = string.Empty;
        Lines.Clear();
        try
        {
            // The scope is disposed when the method ends, so services are resolved fresh for each
            // load.
            using var scope = _scopeFactory.CreateScope();
            var result = _fromOutbox
                ? await scope.ServiceProvider.GetRequiredService<IIntegrationOutboxService>().GetPreparedLinesAsync(_id)
                : _proposed is not null
                    ? (_partial is > 0m
                        ? await scope.ServiceProvider.GetRequiredService<IJournalPreparationService>()
                            .PreviewWithLinksAsync(_id, _proposed, new JournalPreviewOverrides(null, null, null, PartialBankAmount: _partial))
                        : await scope.ServiceProvider.GetRequiredService<IJournalPreparationService>()
                            .PreviewWithLinksAsync(_id, _proposed))
                    : await scope.ServiceProvider.GetRequiredService<IJournalPreparationService>().PreviewAsync(_id);

            if (!result.Succeeded)
            {
                // Uses a generic message when the service reports failure without giving one.
                ErrorMessage = result.ErrorMessage ?? "No se pudo armar el preview del asiento.";
                return;
            }

            foreach (var l in result.Lines)
            {
                // Zero amounts and an exchange rate of exactly 1 show as blanks. A debit of 1234.5
                // becomes "1,234.50" under a culture with comma grouping, and a rate of 3.75
                // becomes "3.7500".
                Lines.Add(new JournalPreviewLineRow(
                    l.AccountCode,
                    l.Debit > 0m ? l.Debit.ToString("N2") : string.Empty,
                    l.Credit > 0m ? l.Credit.ToString("N2") : string.Empty,
                    l.Glosa,
                    l.PartyCode ?? string.Empty,
                    l.DocumentNumber ?? string.Empty,
                    l.DocumentTypeCode ?? string.Empty,
                    l.Origen,
                    l.Currency,
                    l.ExchangeRate != 1m ? l.ExchangeRate.ToString("N4") : string.Empty,
                    l.FlujoEfectivoCode ?? string.Empty,
                    l.MedioPagoCode ?? string.Empty));
            }

            // Totals sum the raw decimals rather than the rounded strings, and show "0.00" when
            // there are no lines.
            TotalDebe = result.Lines.Sum(l => l.Debit).ToString("N2");
            TotalHaber = result.Lines.Sum(l => l.Credit).ToString("N2");
        }
        catch (Exception ex)
        {
            // Any exception from scope creation or the service is logged with the id and mode, and
            // the user sees only the generic message.
            Log.Error(ex, "Error al armar el preview del asiento ({Id}, fromOutbox={FromOutbox})", _id, _fromOutbox);
            ErrorMessage = "No se pudo armar el preview del asiento.";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
