using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Sunat;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

public sealed partial class SunatSireViewModel : ObservableObject
{
    /// <summary>
    /// Propuesta y guardado de un lote, en segundo plano. Los guardados pasan por
    /// <paramref name="saveGate"/>, uno a la vez.
    /// </summary>
    private async Task GenerateAndSaveBatchAsync(int run, ISunatSireService sire, SireBook book, string periodo,
        SireComparisonRow[] batch, SirePreviousGlosas previous, SemaphoreSlim saveGate, AutoGlosaStats stats, bool ai,
        CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var glosaService = scope.ServiceProvider.GetRequiredService<ISireGlosaService>();
        // AI is requested only if the batch asked for it and no earlier batch has switched it off;
        // once AiOn is false it stays off for the remaining batches.
        var proposal = await glosaService.ProposeAutomaticAsync(book, batch, previous, ai && stats.AiOn, ct);
        if (proposal.IsError)
        {
            // El proxy no responde por este lote: se apaga la IA y se sigue solo
            // con las propuestas automáticas.
            stats.AiOn = false;
            // Only the first AI failure message is kept; later batches that also fail do not
            // overwrite it.
            Interlocked.CompareExchange(ref stats.AiProblem, proposal.Message, null);
        }
        Interlocked.Add(ref stats.FromAi, proposal.FromAi.Count);
        // Rule-based proposals are whatever Glosas holds beyond the AI ones, so FromAi is taken to
        // be a subset of Glosas' keys.
        Interlocked.Add(ref stats.FromRule, proposal.Glosas.Count - proposal.FromAi.Count);

        // Ordinal keys, so row keys that differ only in case or culture stay separate entries.
        var entries = new Dictionary<string, SireGlosaEntry>(StringComparer.Ordinal);
        foreach (var (key, glosa) in proposal.Glosas)
            entries[key] = new SireGlosaEntry(glosa, proposal.FromAi.Contains(key) ? "IA" : "Auto");

        SireGlosaSaveResult saved;
        // Saves from concurrent batches go through the gate one at a time. Waiting and saving
        // ignore ct, so once a proposal exists it is written even if the run is cancelled.
        await saveGate.WaitAsync();
        try
        {
            saved = await sire.SaveMissingGlosasAsync(book, periodo, entries, CancellationToken.None);
        }
        finally
        {
            saveGate.Release();
        }
        Interlocked.Add(ref stats.Written, saved.Written);
        // Filas del lote que este guardado no dejó con una glosa nueva.
        var sinDatos = batch.Where(r => !saved.Glosas.TryGetValue(r.Key, out var e)
            || (r.HasGlosa && string.Equals(e.Glosa, r.Glosa, StringComparison.Ordinal)))
            .Select(r => AutoGlosaTriedKey(book, periodo, r)).ToList();

        // Done counts every row in the batch, whether or not it got a glosa, so progress keeps
        // moving toward Total even when a proposal comes back empty or with an error.
        var done = Interlocked.Add(ref stats.Done, batch.Length);
        // El resultado se aplica en la grilla desde el hilo de la UI.
        await _dispatcher.InvokeAsync(
            () => ApplyAutoGlosas(run, batch, saved, sinDatos, done, stats.Total, ai && stats.AiOn),
            DispatcherPriority.Background);
    }

    /// <summary>
    /// Al elegir en la grilla un tipo de cambio, una partida de presupuesto o una
    /// cuenta con su centro de costo, se guarda al momento y se avisa en la grilla.
    /// </summary>
    private async void CommitGridEdit(SireComparisonRow row, string property)
    {
        // Reentry guard: the rollback further down assigns a row property, which would otherwise
        // call this method again. Rows with an empty key are never saved.
        if (_fillingGridEdits || row.Key.Length == 0) return;
        try
        {
            if (property == nameof(SireComparisonRow.TipoCambioElegido))
            {
                // A cleared exchange rate is stored as 0, and the message then reports SUNAT's
                // rate.
                await SaveRowEntryAsync(row, new SireGlosaEntry(row.Glosa, row.GlosaOrigen, TipoCambio: row.TipoCambioElegido ?? 0m));
                SetGridMessage(row.TipoCambioElegido is { } t
                    ? $"{row.Serie}-{row.Numero}: el asiento usará el tipo de cambio {t:0.000}."
                    : $"{row.Serie}-{row.Numero}: el asiento usará el tipo de cambio de SUNAT.");
            }
            else if (property == nameof(SireComparisonRow.PresupuestoEdit))
            {
                var pre = row.PresupuestoEdit.Trim();
                // La lista de presupuesto aún sin cargar no autoriza ni bloquea;
                // con ella cargada la elección tiene que estar en el máster.
                if (pre.Length > 0
                    && GridPresupuestoOptions is { Count: > 0 } presupuesto
                    && !presupuesto.Any(o => o.Code == pre))
                {
                    SetGridMessage(
                        $"{row.Serie}-{row.Numero}: la partida {pre} no está en el presupuesto de FENRINO. No se guardó.", isError: true);
                    // The flag is cleared in finally so a throwing setter cannot leave grid edits
                    // muted for good.
                    _fillingGridEdits = true;
                    try { row.PresupuestoEdit = row.PresupuestoElegido ?? string.Empty; }
                    finally { _fillingGridEdits = false; }
                    return;
                }
                await SaveRowEntryAsync(row, new SireGlosaEntry(row.Glosa, row.GlosaOrigen, Presupuesto: pre));
                // An empty entry clears the choice, so the suggested budget item is used again.
                row.PresupuestoElegido = pre.Length > 0 ? pre : null;
                SetGridMessage(pre.Length > 0
                    ? $"{row.Serie}-{row.Numero}: partida de presupuesto {pre} guardada para el asiento."
                    : $"{row.Serie}-{row.Numero}: al llevar a FENRINO se usará la partida sugerida.");
            }
            else
            {
                var code = row.CuentaEdit.Trim();
                var cc = row.CentroCostoEdit.Trim();
                // La cuenta tiene que estar en la lista de cuentas de detalle.
                // Con la lista aún sin cargar no se autoriza ni se bloquea.
                var chart = _chartCache ?? GridAccountOptions;
                if (code.Length > 0 && chart is { Count: > 0 } && !chart.Any(o => o.Code == code))
                {
                    SetGridMessage(
                        $"{row.Serie}-{row.Numero}: la cuenta {code} no está en el Plan de Cuentas (o no es de detalle). No se guardó.", isError: true);
                    // A rejected account or cost center is not rolled back in the cell; the row is
                    // only re-annotated against the party ledger.
                    AnnotatePartyLedger(new[] { row });
                    return;
                }
                // El CC tiene que estar en la lista de FENRINO, si ya está cargada.
                if (cc.Length > 0 && GridCostCenterOptions is { Count: > 0 } centros
                    && !centros.Any(o => o.Code == cc))
                {
                    SetGridMessage(
                        $"{row.Serie}-{row.Numero}: el centro de costo {cc} no está en FENRINO. No se guardó.", isError: true);
                    AnnotatePartyLedger(new[] { row });
                    return;
                }
                // An empty code goes down as null, which returns the document to the party's own
                // account.
                await SetDocAccountAsync(row, code.Length > 0 ? code : null, cc);
                SetGridMessage(code.Length > 0
                    ? $"{row.Serie}-{row.Numero}: cuenta {code}{(cc.Length > 0 ? " · CC " + cc : string.Empty)} guardada para el asiento."
                    : $"{row.Serie}-{row.Numero}: vuelve a la cuenta del {PartyWord}.");
            }
        }
        catch (Exception exception)
        {
            Log.Error(exception, "SIRE: no se pudo guardar el cambio de la grilla");
            SetGridMessage("No se pudo guardar: " + exception.Message, isError: true);
        }
    }
}
