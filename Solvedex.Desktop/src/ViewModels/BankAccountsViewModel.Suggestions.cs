using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Banking;
using Solvedex.Application.Reconciliation;
using Solvedex.Domain.Entities;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

public partial class BankAccountsViewModel
{
    // ── Detalles: comprobación con FENRINO ────────────────────────────

    /// <summary>
    /// Comprueba <b>en vivo contra FENRINO</b> (por n.º de operación y, si falta,
    /// por importe + fecha) cada movimiento y rellena la columna <i>Detalles</i> con el resultado.
    /// Si algún movimiento pasó a <i>Procesado</i> o volvió a <i>No vinculado</i>, lo avisa y
    /// recarga los movimientos. Nunca falla la carga de movimientos: si FENRINO no está
    /// accesible, se deja la columna como está.
    /// </summary>
    private async Task LoadFenrinoDetailsAsync()
    {
        if (SelectedAccountForTransactions is not { } accountId || Transactions.Count == 0)
        {
            return;
        }

        // Bumping the counter before the await lets a later call mark this one as stale, and only
        // the latest call applies its results to the rows.
        var version = ++_fenrinoDetailsVersion;
        // This is a snapshot of the rows, so the background check and the loop below see the same
        // set even if Transactions is replaced in the meantime.
        var rows = Transactions.ToList();
        try
        {
            var (index, reclaimed, deconciliated) = await Task.Run(async () =>
            {
                // A fresh scope per call gives the check its own scoped services on the pool
                // thread, and disposing the scope releases them once the check ends.
                using var scope = _scopeFactory.CreateScope();
                var service = scope.ServiceProvider.GetRequiredService<IBankFenrinoCheckService>();
                return await service.CheckAsync(accountId, rows);
            });

            // Cambió la cuenta o la página mientras se consultaba FENRINO: este resultado está
            // obsoleto, no lo apliquemos.
            if (version != _fenrinoDetailsVersion)
            {
                return;
            }

            foreach (var row in rows)
            {
                // Rows missing from the index get the "not reconciled" text, so after a finished
                // check every row in the snapshot has a Detalles value.
                if (index.TryGetValue(row.Id, out var match))
                {
                    row.FenrinoDetail = match.DetailText;
                    row.FenrinoDetailToolTip =
                        (match.Kind != FenrinoMatchKind.Partial
                            ? $"Asentado en FENRINO por {match.Amount:N2}"
                            : $"En FENRINO por {match.Amount:N2} de {(row.Credit > 0 ? row.Credit : row.Debit):N2}") +
                        " · voucher " + string.Join(", ", match.Vouchers) +
                        (match.ByOperationNumber ? " · por n.º de operación" : " · por importe y fecha") +
                        (match.SameDate ? string.Empty : " · con otra fecha en FENRINO") +
                        (match.Mesc.Length > 0 ? " · conciliado en FENRINO (MESC " + match.Mesc + ")" : " · sin conciliar en FENRINO (MESC vacío)");
                }
                else
                {
                    row.FenrinoDetail = "No está conciliado";
                    row.FenrinoDetailToolTip = "No se encontró en las líneas del banco de FENRINO (ni por n.º de operación ni por importe y fecha).";
                }
            }

            if (reclaimed > 0 || deconciliated > 0)
            {
                // When both counts are positive, only the reclaimed message is shown, although the
                // reload below covers both changes.
                StatusMessage = reclaimed > 0
                    ? reclaimed + " movimiento(s) ya estaban asentados en FENRINO: pasaron a «Procesado» (columna Detalles «Ya está conciliado»)."
                    : deconciliated + " movimiento(s) figuraban «Vinculado» sin documento ni gasto directo: volvieron a «No vinculado».";
                // The reload is needed because reclaimed or deconciliated rows changed state on
                // the server, so the status shown here is out of date.
                await RefreshTransactionsQuietlyAsync();
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged, so the column keeps its previous text and the movement
            // list still loads.
            Log.Warning(ex, "Movimientos: no se pudo cruzar con FENRINO para la columna Detalles");
        }
    }

    public bool HasSafeSuggestions => SafeSuggestionCount > 0;

    public bool HasReadyToSend => ReadyToSendCount > 0;

    public async Task LoadSuggestionsAsync()
    {
        if (SelectedAccountForTransactions is not { } accountId)
        {
            // With no account selected, the ready-to-send count is still refreshed, so it does not
            // show a stale figure for the previous account.
            RecountReadyToSend();
            return;
        }

        var version = ++_suggestionsVersion;
        SuggestionsLoading = true;
        try
        {
            var (suggestions, linkedReceivable, linkedPayable) = await Task.Run(async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                var service = scope.ServiceProvider.GetRequiredService<IReconciliationService>();
                var list = await service.GetSuggestionsAsync(accountId);
                var lr = await service.GetLinkedAmountsByDocumentAsync(ReconciliationTargetType.ReceivableDocument);
                var lp = await service.GetLinkedAmountsByDocumentAsync(ReconciliationTargetType.PayableDocument);
                return (list, lr, lp);
            });

            // A newer load started while this one was running, so these suggestions belong to an
            // older account or page and are dropped.
            if (version != _suggestionsVersion)
            {
                return;
            }

            ApplySuggestions(suggestions, linkedReceivable, linkedPayable);
            RefreshDisplayedTransactions();
            // La tabla aparece ya con Vincular y las marcas; el texto de la columna
            // Detalles llega en cuanto responde FENRINO.
            _ = LoadFenrinoDetailsAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Movimientos: no se pudieron calcular las sugerencias de vinculación");
        }
        finally
        {
            // Only the latest load clears the flag, so an older call finishing late does not hide
            // the indicator of a load still in progress.
            if (version == _suggestionsVersion)
            {
                SuggestionsLoading = false;
            }
            RecountReadyToSend();
        }
    }

    /// <summary>
    /// Núcleo puro (sin acceso a la interfaz) de la selección de sugerencias seguras: a cada
    /// movimiento la sugerencia segura única, con sobrante positivo tras descontar lo ya
    /// vinculado, y descarta los documentos que aparecen como sugerencia segura de varios
    /// movimientos.
    /// </summary>
    private static (Dictionary<Guid, List<ReconciliationSuggestionDto>> Grouped,
        Dictionary<Guid, ReconciliationSuggestionDto> Safe, Func<ReconciliationSuggestionDto, decimal> Remaining)
        ComputeSafeSuggestions(IReadOnlyList<ReconciliationSuggestionDto> suggestions,
            IReadOnlyDictionary<Guid, decimal> linkedReceivable, IReadOnlyDictionary<Guid, decimal> linkedPayable)
    {
        var grouped = suggestions.GroupBy(s => s.BankTransactionId)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Remaining is the document amount minus what is already linked to it. For example, 100.00
        // with 30.00 already linked leaves 70.00, and a document with nothing linked keeps its
        // full amount.
        decimal Remaining(ReconciliationSuggestionDto suggestion)
        {
            var lookup = suggestion.TargetType == ReconciliationTargetType.ReceivableDocument
                ? linkedReceivable : linkedPayable;
            return suggestion.Amount - (lookup.TryGetValue(suggestion.DocumentId, out var linked) ? linked : 0m);
        }

        var safe = new Dictionary<Guid, ReconciliationSuggestionDto>();
        foreach (var (movementId, options) in grouped)
        {
            // Only Safe options whose document is still unlinked pass this filter: at most 0.02
            // linked, which allows for rounding, and not over-linked.
            var safeOnes = options
                .Where(s => s.Confidence == SuggestionConfidence.Safe
                    && Remaining(s) >= 0
                    && Math.Abs(Remaining(s) - s.Amount) <= 0.02m)
                .ToList();
            // A Safe option that failed the filter means the document is partly used, so the
            // movement gets no automatic suggestion.
            var hasUnsafeOption = options.Count(s => s.Confidence == SuggestionConfidence.Safe) > safeOnes.Count;
            // This needs exactly one usable safe option with a positive remainder; two candidates
            // would be ambiguous.
            if (safeOnes.Count == 1 && !hasUnsafeOption && Remaining(safeOnes[0]) > 0)
            {
                safe[movementId] = safeOnes[0];
            }
        }

        // Documentos que aparecen repetidos: cada movimiento los ve como opción única, pero el
        // mismo importe otro día podría ser otro cliente; mejor no vincular a ciegas y decidir a mano.
        var contested = safe.Values
            .GroupBy(s => s.DocumentId)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .ToHashSet();
        // The keys are copied into a list first, because removing from a Dictionary while
        // enumerating it throws.
        foreach (var movementId in safe.Where(kv => contested.Contains(kv.Value.DocumentId)).Select(kv => kv.Key).ToList())
        {
            safe.Remove(movementId);
        }

        return (grouped, safe, Remaining);
    }

    /// <summary>
    /// Recalcula las sugerencias ya cargadas contra los importes vinculados actualizados, para
    /// los movimientos todavía no vinculados que estuvieran en la página.
    /// </summary>
    private void ApplySuggestions(
        IReadOnlyList<ReconciliationSuggestionDto> suggestions,
        IReadOnlyDictionary<Guid, decimal> linkedReceivable,
        IReadOnlyDictionary<Guid, decimal> linkedPayable)
    {
        var (grouped, safe, Remaining) = ComputeSafeSuggestions(suggestions, linkedReceivable, linkedPayable);

        var safeCount = 0;
        foreach (var transaction in Transactions)
        {
            // Every row is reset first, so rows that were linked or dropped since the last pass do
            // not keep an old suggestion.
            transaction.SuggestionText = null;
            transaction.IsSafeSuggestion = false;
            transaction.SafeSuggestionDocumentId = null;
            transaction.SafeSuggestionTargetType = null;
            transaction.SafeSuggestionAmount = 0m;

            // Rows that can no longer be linked, or that have no options, stay with the cleared
            // values.
            if (!transaction.ShowVincularAction || !grouped.TryGetValue(transaction.Id, out var options))
            {
                continue;
            }

            if (safe.TryGetValue(transaction.Id, out var safeMatch))
            {
                transaction.IsSafeSuggestion = true;
                transaction.SafeSuggestionDocumentId = safeMatch.DocumentId;
                transaction.SafeSuggestionTargetType = safeMatch.TargetType;
                // Redondeo a 2 decimales.
                transaction.SafeSuggestionAmount = Math.Round(safeMatch.Amount, 2);
                transaction.SuggestionText = $"Sugerencia segura: {safeMatch.DocumentNumber} · {safeMatch.PartyName} · {safeMatch.MatchReason}";
                safeCount++;
                continue;
            }

            // If no safe match applies, the option with the highest confidence is shown, and ties
            // go to the document with the least amount already linked. "+N más" counts the other
            // options.
            var best = options
                .OrderByDescending(s => s.Confidence)
                .ThenBy(s => Math.Abs(Remaining(s) - s.Amount))
                .First();
            var extra = options.Count - 1;
            transaction.SuggestionText = $"Sugerido: {best.DocumentNumber} · {best.PartyName} · {ConfidenceLabel(best.Confidence)}"
                + (extra > 0 ? $" (+{extra} más)" : string.Empty);
        }

        SafeSuggestionCount = safeCount;
    }

    public bool HasAnalyzed => AnalyzedCount > 0;

    private void RecountAnalyzed() =>
        AnalyzedCount = Transactions.Count(t => t.IsAnalyzed);
}
