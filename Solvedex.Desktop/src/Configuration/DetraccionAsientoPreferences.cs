/*
 * Keeps the last detraction account and origin chosen, one per company and per sale or purchase
 * side, in a JSON dictionary under the user's local application data. Each Get and Set rereads the
 * whole file under one lock, and Set rewrites the whole file. A failed read yields defaults, and a
 * failed write is only logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Serilog;

namespace Solvedex.Desktop.Configuration;

/// <summary>
/// Última cuenta de detracción elegida para hacer un asiento automático, por empresa y tipo (venta o compra).
/// </summary>
public static class DetraccionAsientoPreferences
{
    /// <summary>
    /// Serializes Get and the read-modify-write in Set inside this process only.
    /// </summary>
    private static readonly object Gate = new();

    private static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Solvedex", "detracciones-asiento.json");

    /// <summary>
    /// The Guid "N" format is 32 hex digits with no hyphens, so a key reads like "&lt;32
    /// hex&gt;:ventas" or "&lt;32 hex&gt;:compras".
    /// </summary>
    private static string Key(Guid companyId, bool ventas) => $"{companyId:N}:{(ventas ? "ventas" : "compras")}";

    public static Entry Get(Guid companyId, bool ventas)
    {
        lock (Gate)
        {
            // An unknown key yields an Entry with empty strings rather than null, so callers can
            // read Cuenta and Origen directly.
            return Load().TryGetValue(Key(companyId, ventas), out var entry) ? entry : new Entry();
        }
    }

    public static void Set(Guid companyId, bool ventas, string cuenta, string origen)
    {
        lock (Gate)
        {
            var data = Load();
            // Both strings must be non-null. They are stored trimmed and replace any earlier entry
            // for the key.
            data[Key(companyId, ventas)] = new Entry { Cuenta = cuenta.Trim(), Origen = origen.Trim() };

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Nothing is cached, so after a failed write the next Get returns the previously
                // stored value.
                Log.Warning(ex, "Detracciones: no se pudo guardar la cuenta elegida");
            }
        }
    }

    private static Dictionary<string, Entry> Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                return JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, Entry>();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Warning(ex, "Detracciones: no se pudo leer la cuenta elegida");
        }

        // A missing, unreadable or malformed file all end up here. A later Set then writes a file
        // that holds only its own entry.
        return new Dictionary<string, Entry>();
    }

    /// <summary>
    /// These property names are the JSON keys in the file, so renaming them makes saved entries
    /// unreadable.
    /// </summary>
    public sealed class Entry
    {
        public string Cuenta { get; set; } = string.Empty;
        public string Origen { get; set; } = string.Empty;
    }
}
