/*
 * Keeps per-RUC expense data in one JSON file under the "honorarios" area folder, which is looked
 * up through a scoped service on each call. LoadAsync reads the whole file into a case-insensitive
 * dictionary. It returns an empty dictionary when the file is missing, deserializes to null, or
 * any step throws. SaveAsync lets one writer at a time reread the file, merge the incoming values
 * field by field over the stored ones, and write the result to a temporary file that is then moved
 * over datos.json.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Solvedex.Application.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Archivo compartido (honorarios/datos.json) con los datos que
/// no vienen de SUNAT, por RUC.
/// </summary>
public static class HonorarioDatosStore
{
    /// <summary>
    /// Single-slot gate, so only one SaveAsync in this process runs its read-merge-write at a time;
    /// LoadAsync never takes it.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    private static async Task<string> PathAsync(IServiceScopeFactory scopeFactory)
    {
        // A fresh scope per call disposes the scoped service as soon as the folder is known.
        using var scope = scopeFactory.CreateScope();
        var getter = scope.ServiceProvider.GetRequiredService<ISunatHonorariosService>();
        var folder = await getter.GetAreaFolderAsync("honorarios");
        return Path.Combine(folder, "datos.json");
    }

    public static async Task<Dictionary<string, HonorarioDatos>> LoadAsync(IServiceScopeFactory scopeFactory)
    {
        try
        {
            var path = await PathAsync(scopeFactory);
            if (!File.Exists(path))
            {
                return new Dictionary<string, HonorarioDatos>(StringComparer.OrdinalIgnoreCase);
            }

            var json = await File.ReadAllTextAsync(path);
            // Deserialize yields a case-sensitive dictionary, so it is copied into an
            // OrdinalIgnoreCase one; keys that differ only in case make that copy throw, which
            // ends in the catch below.
            var loaded = JsonSerializer.Deserialize<Dictionary<string, HonorarioDatos>>(json);
            return loaded is null
                ? new Dictionary<string, HonorarioDatos>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, HonorarioDatos>(loaded, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            // Any failure, from the folder lookup to bad JSON, is logged and treated as having no
            // stored data.
            Log.Warning(ex, "Honorarios: no se pudo leer datos.json");
            return new Dictionary<string, HonorarioDatos>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Fusiona los cambios: los campos en null no tocan lo que ya había.
    /// </summary>
    public static async Task SaveAsync(
        IServiceScopeFactory scopeFactory,
        IReadOnlyDictionary<string, HonorarioDatos> changes)
    {
        // An empty change set returns before taking the gate or touching the file.
        if (changes.Count == 0)
        {
            return;
        }

        await Gate.WaitAsync();
        try
        {
            var source = await PathAsync(scopeFactory);
            // Starts empty so that a missing or null file counts as no prior data; unlike
            // LoadAsync, read or parse errors here reach the caller.
            var all = new Dictionary<string, HonorarioDatos>(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(source))
            {
                var existing = JsonSerializer.Deserialize<Dictionary<string, HonorarioDatos>>(
                    await File.ReadAllTextAsync(source));
                if (existing is not null)
                {
                    all = new Dictionary<string, HonorarioDatos>(existing, StringComparer.OrdinalIgnoreCase);
                }
            }
            foreach (var (ruc, incoming) in changes)
            {
                all.TryGetValue(ruc, out var current);
                // A null field keeps the stored value. A blank Cuenta such as "  " clears it, and
                // " 6321 " is stored as "6321". A non-null CentroCosto or Presupuesto is trimmed
                // but kept even when empty. A PagoCaja with an empty Grupo clears it.
                var merged = new HonorarioDatos(
                    incoming.Cuenta is not null
                        ? (incoming.Cuenta.Trim().Length > 0 ? incoming.Cuenta.Trim() : null)
                        : current?.Cuenta,
                    incoming.CentroCosto is not null
                        ? incoming.CentroCosto.Trim()
                        : current?.CentroCosto,
                    incoming.Presupuesto is not null
                        ? incoming.Presupuesto.Trim()
                        : current?.Presupuesto,
                    incoming.PagoCaja is not null
                        ? (incoming.PagoCaja.Grupo.Length > 0 ? incoming.PagoCaja : null)
                        : current?.PagoCaja);
                // When every field ends up cleared, the RUC entry is removed instead of being
                // stored empty.
                if (merged.IsEmpty)
                {
                    all.Remove(ruc);
                }
                else
                {
                    all[ruc] = merged;
                }
            }

            var path = await PathAsync(scopeFactory);
            var temp = path + ".tmp";
            var json = JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true });
            // Writing to ".tmp" and then moving it with overwrite replaces datos.json as a whole
            // rather than rewriting it in place.
            await File.WriteAllTextAsync(temp, json);
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // Released in finally, so an exception during the merge or write does not leave the
            // gate held.
            Gate.Release();
        }
    }
}
