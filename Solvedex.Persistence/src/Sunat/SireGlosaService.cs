/*
 * Proposes a glosa for each distinct SIRE comparison row. Rows are deduplicated by key and each is
 * turned into a context that combines the row, its XML document when one can be read, earlier
 * glosas for the same counterparty and any alternativas the user dismissed. The contexts are sent
 * to the AI provider in batches, and rows left without a glosa fall back to
 * SireGlosaPrompt.AutoRule. ProposeAsync reads the register itself, reports progress and writes a
 * summary message. ProposeAutomaticAsync takes the previous glosas from its caller and leaves the
 * AI step to a flag.
 */
using Solvedex.Application.Abstractions;
using Solvedex.Application.Sunat;
using Solvedex.Application.Utilities.Queries;

namespace Solvedex.Persistence.Sunat;

/// <summary>Proposes the glosa for each SIRE comprobante through the configured AI
/// provider, falling back to a deterministic rule. The provider is stateless, so the rules are
/// sent on every call, together with the comprobante's own details.</summary>
public sealed class SireGlosaService : ISireGlosaService
{
    private readonly IFenrinoAiQueryService _ai;
    private readonly ISunatSireService _sire;

    public SireGlosaService(IFenrinoAiQueryService ai, ISunatSireService sire)
    {
        _ai = ai;
        _sire = sire;
    }

    public Task<bool> IsAiConfiguredAsync(CancellationToken cancellationToken = default) => _ai.IsConfiguredAsync(cancellationToken);

    public async Task<SireGlosaProposal> ProposeAsync(SireBook book, IReadOnlyList<SireComparisonRow> rows,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? descartadas = null, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        var proposal = new SireGlosaProposal();
        // Rows with an empty key are skipped, and rows sharing a key collapse to the first one.
        // For example, keys "A", "A" and "" give a single target.
        var targets = rows.Where(r => r.Key.Length > 0).GroupBy(r => r.Key).Select(g => g.First()).ToList();
        // With nothing to propose, the register is not read and the provider is never called.
        if (targets.Count == 0)
        {
            return proposal;
        }
        // The glosas already declared are the first examples given to the model.
        progress?.Report("Leyendo las glosas anteriores en FENRINO…");
        // These previous glosas are used twice: their Ejemplos go into the system prompt, and
        // their ByRut entries feed each row's context.
        var previous = await _sire.GetPreviousGlosasFromRegisterAsync(book, cancellationToken);
        var contexts = targets.Select(r => BuildContext(r, previous, descartadas)).ToList();
        var ventas = book == SireBook.Ventas;
        string? aiProblem = null;
        // Checking here means an unconfigured provider becomes a message in the proposal instead
        // of a failed request.
        if (await _ai.IsConfiguredAsync(cancellationToken))
        {
            var system = SireGlosaPrompt.SystemText(ventas, previous.Ejemplos);
            // If BatchSize were 20, then 45 contexts would give three requests of 20, 20 and 5.
            var batches = contexts.Chunk(SireGlosaPrompt.BatchSize).ToList();
            for (var n = 0; n < batches.Count; n++)
            {
                // Cancellation is checked before each batch, so no new request starts once it is
                // requested.
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(batches.Count == 1 ? "La IA está proponiendo las glosas…" : $"La IA está proponiendo las glosas ({n + 1} de {batches.Count})…");
                try
                {
                    var text = await _ai.RunToolAsync(new AiToolRequest(system, SireGlosaPrompt.UserText(batches[n]), "proponer_glosas",
                        "Devuelve la glosa propuesta para cada comprobante.", SireGlosaPrompt.ToolSchema(), 2048), cancellationToken);
                    // The batch's own keys are passed to Parse along with the model's text.
                    var parsed = SireGlosaPrompt.Parse(text, batches[n].Select(c => c.Clave));
                    foreach (var (clave, glosa) in parsed)
                    {
                        // A dismissed alternativa is not an acceptable glosa: if the model repeats
                        // it, it is left out.
                        if (descartadas is null || !descartadas.TryGetValue(clave, out var dismissed) || !dismissed.Contains(glosa, StringComparer.OrdinalIgnoreCase))
                        {
                            proposal.Glosas[clave] = glosa;
                            proposal.FromAi.Add(clave);
                        }
                    }
                }
                catch (AiQueryException ex)
                {
                    // The first provider failure stops the remaining batches. Glosas already taken
                    // from earlier batches are kept, and the rest go to the rule below. Exceptions
                    // of other types propagate.
                    aiProblem = ex.Message;
                    Serilog.Log.Warning(ex, "SIRE: la IA no pudo proponer glosas");
                    break;
                }
            }
        }
        else
        {
            aiProblem = "La IA no está configurada (Utilitarios → Integraciones)";
        }
        // Anything the model skipped: the deterministic rule.
        var auto = 0;
        // This includes rows whose AI glosa was dropped because it matched a dismissed
        // alternativa.
        foreach (var context in contexts.Where(c => !proposal.Glosas.ContainsKey(c.Clave)))
        {
            var rule = SireGlosaPrompt.AutoRule(context, ventas);
            // An empty rule means there is nothing to propose, so the row stays out of Glosas and
            // is counted as missing.
            if (rule.Length > 0)
            {
                proposal.Glosas[context.Clave] = rule;
                auto++;
            }
        }
        // For example, 10 contexts with 6 AI glosas and 2 rule glosas leave 2 missing.
        var missing = contexts.Count - proposal.Glosas.Count;
        // This is an error only when the AI had a problem and the proposal holds no glosa at all.
        // A partial result is reported through Message instead.
        proposal.IsError = aiProblem != null && proposal.FromAi.Count == 0 && proposal.Glosas.Count == 0;
        // Empty parts are dropped and the rest are joined with spaces, e.g. "La IA propuso 6
        // glosa(s). 2 con la última glosa del cliente, el XML o la plantilla."
        proposal.Message = string.Join(" ", new[]
        {
            proposal.FromAi.Count > 0 ? $"La IA propuso {proposal.FromAi.Count} glosa(s)." : string.Empty,
            auto > 0 ? $"{auto} con la última glosa del {(ventas ? "cliente" : "proveedor")}, el XML o la plantilla." : string.Empty,
            missing > 0 ? $"{missing} sin datos para proponer: escríbelas tú." : string.Empty,
            aiProblem != null ? aiProblem + "." : string.Empty,
        }.Where(t => t.Length > 0));
        return proposal;
    }

    /// <summary>
    /// The same pipeline without progress reports, dismissed alternativas or a summary. When useAi
    /// is false, the provider is not called or even checked.
    /// </summary>
    public async Task<SireGlosaProposal> ProposeAutomaticAsync(SireBook book, IReadOnlyList<SireComparisonRow> rows, SirePreviousGlosas previous, bool useAi, CancellationToken cancellationToken = default)
    {
        var proposal = new SireGlosaProposal();
        var targets = rows.Where(r => r.Key.Length > 0).GroupBy(r => r.Key).Select(g => g.First()).ToList();
        if (targets.Count == 0)
        {
            return proposal;
        }
        var contexts = targets.Select(r => BuildContext(r, previous, null)).ToList();
        var ventas = book == SireBook.Ventas;
        if (useAi)
        {
            var system = SireGlosaPrompt.SystemText(ventas, previous.Ejemplos);
            foreach (var batch in contexts.Chunk(SireGlosaPrompt.BatchSize))
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var text = await _ai.RunToolAsync(new AiToolRequest(system, SireGlosaPrompt.UserText(batch), "proponer_glosas",
                        "Devuelve la glosa propuesta para cada comprobante.", SireGlosaPrompt.ToolSchema(), 2048), cancellationToken);
                    foreach (var (clave, glosa) in SireGlosaPrompt.Parse(text, batch.Select(c => c.Clave)))
                    {
                        proposal.Glosas[clave] = glosa;
                        proposal.FromAi.Add(clave);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                {
                    // Any failure other than cancellation through this token marks the whole
                    // proposal as an error, even after earlier batches succeeded. Message then
                    // holds only that error.
                    proposal.IsError = true;
                    proposal.Message = ex is AiQueryException ? ex.Message : "La IA no respondió: " + ex.Message;
                    Serilog.Log.Warning(ex, "SIRE: la IA no pudo proponer las glosas automáticas; se usa la regla local");
                    break;
                }
            }
        }
        // The rule fills every key still missing. Unlike ProposeAsync, nothing is counted here.
        foreach (var context in contexts.Where(c => !proposal.Glosas.ContainsKey(c.Clave)))
        {
            var rule = SireGlosaPrompt.AutoRule(context, ventas);
            if (rule.Length > 0)
            {
                proposal.Glosas[context.Clave] = rule;
            }
        }
        return proposal;
    }

    /// <summary>
    /// Builds the per-row input for both the prompt and the rule.
    /// </summary>
    private static SireGlosaContext BuildContext(SireComparisonRow row, SirePreviousGlosas previous, IReadOnlyDictionary<string, IReadOnlyList<string>>? descartadas)
    {
        CpeDocument? document = null;
        // A missing or unreadable XML file does not stop the row. The context is then built from
        // the row's own fields only.
        if (row.XmlPath is { } path && File.Exists(path))
        {
            try { document = CpeDocumentReader.ParseDocumentFile(path); }
            catch (Exception ex) { Serilog.Log.Warning(ex, "SIRE: no se pudo leer el XML {Path} para la glosa", path); }
        }
        // Combines Motivo with the reference, using the row's RefDocumento when the XML gives
        // none. For example, "Anulación" and "F001-12" become "Anulación F001-12", while empty
        // parts are left out.
        var reference = string.Join(" ", new[] { document?.Motivo ?? string.Empty, document?.DocumentoReferencia ?? row.RefDocumento }.Where(t => t.Length > 0));
        // Tipo uses the XML's text unless it is empty or the generic "Comprobante", in which case
        // it uses the row's TipoCp code. Total prefers the SUNAT amount over the FENRINO one.
        return new SireGlosaContext
        {
            Clave = row.Key,
            Tipo = document?.TipoTexto is { Length: > 0 } tipo && tipo != "Comprobante" ? tipo : $"Tipo {row.TipoCp}",
            Numero = $"{row.Serie}-{row.Numero}",
            Contraparte = row.RazonSocial,
            Fecha = row.FechaEmision,
            Moneda = row.Moneda,
            Total = row.TotalSunat ?? row.TotalFenrino,
            Items = document?.DescripcionResumen ?? string.Empty,
            OrdenCompra = document?.OrdenCompra ?? string.Empty,
            Referencia = reference,
            // The last glosas used with this same supplier/customer let the model copy the
            // office's own wording instead of inventing a new one.
            GlosasAnteriores = previous.ByRut.TryGetValue(row.DocumentoContraparte, out var glosas) ? glosas : Array.Empty<string>(),
            Descartadas = descartadas != null && descartadas.TryGetValue(row.Key, out var rejected) ? rejected : Array.Empty<string>(),
            TipoCp = row.TipoCp,
        };
    }
}
