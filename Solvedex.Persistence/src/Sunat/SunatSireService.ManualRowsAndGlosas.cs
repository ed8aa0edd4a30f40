using System.Text;
using System.Text.Json;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Sunat;
using Serilog;

namespace Solvedex.Persistence.Sunat;

public partial class SunatSireService : ISunatSireService
{
    public async Task<(IReadOnlyList<SireProposalRow> Rows, int ManualIncluded)> WithManualRowsAsync(
        SireBook book,
        string perTributario,
        IReadOnlyList<SireProposalRow> proposal,
        CancellationToken cancellationToken = default)
    {
        var manual = await GetManualRowsAsync(book, perTributario, cancellationToken);
        if (manual.Count == 0)
            return (proposal, 0);

        // SUNAT's file wins over a manual row with the same key: the manual row is dropped
        // and SUNAT's own stays.
        var enSunat = proposal.Select(ManualMatchKey).ToHashSet(StringComparer.Ordinal);
        // Matching uses ordinal comparison, so keys differing only in case or culture-specific
        // form are treated as distinct vouchers.
        var kept = manual.Where(row => !enSunat.Contains(ManualMatchKey(row))).ToList();
        if (kept.Count < manual.Count)
            Log.Information("SIRE: {Count} comprobante(s) agregados a mano ya vienen en la propuesta de SUNAT; se usa el de SUNAT", manual.Count - kept.Count);
        if (kept.Count == 0)
            return (proposal, 0);

        // Manual rows are appended after SUNAT's rows, which keeps the proposal's order at the
        // top; ManualIncluded counts only the appended rows.
        IReadOnlyList<SireProposalRow> combined = [.. proposal, .. kept];
        return (combined, kept.Count);
    }

    public async Task<SireGlosaSaveResult> SaveMissingGlosasAsync(
        SireBook book,
        string perTributario,
        IReadOnlyDictionary<string, SireGlosaEntry> glosas,
        CancellationToken cancellationToken = default)
    {
        if (!IsValidPeriod(perTributario))
            throw new ArgumentException("Periodo no válido.", nameof(perTributario));

        var result = new SireGlosaSaveResult();
        if (glosas.Count == 0)
            return result;

        var periodFolder = await GetPeriodFolderAsync(book, perTributario, cancellationToken);
        // Both save methods take the same lock, so their read-modify-write cycles on the glosas
        // file never interleave within this process.
        await GlosasLock.WaitAsync(cancellationToken);
        try
        {
            // Read-modify-write against the file as it stands (another export may have added
            // glosas meanwhile); only keys lacking a usable glosa are written.
            var stored = ReadGlosas(periodFolder);
            foreach (var (key, incoming) in glosas)
            {
                // An empty key cannot match a voucher and is ignored rather than stored.
                if (key.Length == 0)
                    continue;

                stored.TryGetValue(key, out var existing);
                var glosa = SireGlosaPrompt.Clean(incoming.Glosa);
                // A placeholder stored by the automatic flow is a default suggestion, not a
                // guard: real text that differs from it replaces it.
                bool replacePlaceholder = existing is { Origen: "Auto" }
                    && SireGlosaPrompt.IsPlaceholder(existing.Glosa)
                    && glosa.Length > 0
                    && !string.Equals(glosa, existing.Glosa, StringComparison.OrdinalIgnoreCase);
                // Existing usable glosas are echoed into the result so the caller sees the
                // effective value for every requested key, not just the written ones.
                if (existing is not null && !string.IsNullOrWhiteSpace(existing.Glosa) && !replacePlaceholder)
                {
                    result.Glosas[key] = existing;
                }
                else if (glosa.Length > 0)
                {
                    // Using "with" on the existing entry keeps its other fields (cuenta, tipo de
                    // cambio and the rest) and replaces only the text and origin.
                    var saved = existing is not null
                        ? existing with
                        {
                            Glosa = glosa,
                            // A placeholder default travels with its text: when the real text
                            // arrives, origin and text stay coherent instead of blending.
                            Origen = incoming.Origen,
                        }
                        : new SireGlosaEntry(glosa, incoming.Origen);
                    stored[key] = saved;
                    result.Glosas[key] = saved;
                    result.Written++;
                }
            }

            // Skipping the write when nothing changed avoids touching the file on every export.
            if (result.Written > 0)
            {
                // Atomic write: a crash mid-write must not blank the file.
                var file = Path.Combine(periodFolder, GlosasFileName);
                var tmp = file + ".tmp";
                // CancellationToken.None: once entries have been merged and counted, the write
                // must finish so the result matches the file.
                await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(stored, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8, CancellationToken.None);
                // File.Move with overwrite swaps the file in a single step on the same volume, so
                // readers see either the old or the new content.
                File.Move(tmp, file, overwrite: true);
            }
        }
        finally
        {
            GlosasLock.Release();
        }

        return result;
    }

    public async Task SaveGlosasAsync(
        SireBook book,
        string perTributario,
        IReadOnlyDictionary<string, SireGlosaEntry> glosas,
        CancellationToken cancellationToken = default)
    {
        if (!IsValidPeriod(perTributario))
            throw new ArgumentException("Periodo no válido.", nameof(perTributario));

        if (glosas.Count == 0)
            return;

        var periodFolder = await GetPeriodFolderAsync(book, perTributario, cancellationToken);
        await GlosasLock.WaitAsync(cancellationToken);
        try
        {
            var stored = ReadGlosas(periodFolder);
            foreach (var (key, incoming) in glosas)
            {
                if (key.Length == 0)
                    continue;

                stored.TryGetValue(key, out var existing);
                var glosa = SireGlosaPrompt.Clean(incoming.Glosa);

                // A field the incoming entry leaves unset keeps the stored value; a set field
                // replaces it, where zero, false, blank text or an empty group clears it.
                decimal? tipoCambio = incoming.TipoCambio is { } tc
                    ? (tc > 0 ? tc : default(decimal?))
                    : existing?.TipoCambio;
                // Flags are stored only as true or absent: a set false clears the field rather
                // than storing false, which keeps the emptiness check below simple.
                bool? excluido = incoming.Excluido is { } exc
                    ? (exc ? true : default(bool?))
                    : existing?.Excluido;
                var tipoBien = incoming.TipoBien is { } tb
                    ? (tb.Trim().Length > 0 ? tb.Trim() : null)
                    : existing?.TipoBien;
                bool? noGravado = incoming.NoGravado is { } ng
                    ? (ng ? true : default(bool?))
                    : existing?.NoGravado;
                // A pago-caja entry with an empty Grupo counts as a clear, not as a value.
                var pagoCaja = incoming.PagoCaja is { } pc
                    ? (pc.Grupo.Length > 0 ? pc : null)
                    : existing?.PagoCaja;

                // Origen is blanked when the text is empty, so an entry never carries an origin
                // without text. The other reference fields fall back to the stored value only when
                // the incoming one is null.
                var entry = new SireGlosaEntry(
                    glosa,
                    glosa.Length > 0 ? incoming.Origen : string.Empty,
                    incoming.Cuenta ?? existing?.Cuenta,
                    incoming.CentroCosto ?? existing?.CentroCosto,
                    incoming.Presupuesto ?? existing?.Presupuesto,
                    incoming.PorItems ?? existing?.PorItems,
                    incoming.Items ?? existing?.Items,
                    tipoCambio,
                    excluido,
                    tipoBien,
                    noGravado,
                    pagoCaja,
                    incoming.Movimientos ?? existing?.Movimientos);

                // An entry left with nothing in it is dropped instead of stored empty.
                bool vacia = entry.Glosa.Length == 0
                    && string.IsNullOrWhiteSpace(entry.Cuenta)
                    && entry.CentroCosto is null
                    && string.IsNullOrWhiteSpace(entry.Presupuesto)
                    && entry.PorItems != true
                    && (entry.Items is null || entry.Items.Count == 0)
                    && entry.TipoCambio is null
                    && entry.Excluido != true
                    && entry.TipoBien is null
                    && entry.NoGravado != true
                    && entry.PagoCaja is null
                    && entry.Movimientos is null;
                if (vacia)
                    stored.Remove(key);
                else
                    stored[key] = entry;
            }

            // Atomic write, as in SaveMissingGlosasAsync: a crash mid-write must not blank the file.
            var file = Path.Combine(periodFolder, GlosasFileName);
            var tmp = file + ".tmp";
            // Unlike SaveMissingGlosasAsync, this writes even when nothing changed and honours
            // cancellation during the write; a cancel here can leave the .tmp file behind while
            // the real file stays intact.
            await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(stored, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8, cancellationToken);
            File.Move(tmp, file, overwrite: true);
        }
        finally
        {
            GlosasLock.Release();
        }
    }
}
