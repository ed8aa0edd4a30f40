/*
 * Keeps pending license sessions in a JSON file under the user's roaming application data. Save
 * and Remove each read the whole list, change it and rewrite it inside one lock, so calls within
 * this process don't lose each other's entries. Read and write failures are only logged: an
 * unreadable file reads as an empty list.
 */
using System.IO;
using System.Text.Json;
using Serilog;

namespace Solvedex.Desktop.Services;

/// <summary>
/// Registro local de las sesiones de licencia pendientes, una por empresa, con la URL del API
/// contra la que se abrieron.
/// </summary>
public static class PendingLicenseSession
{
    private static readonly object Gate = new();

    private static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Solvedex", "sesion-licencia.json");

    /// <summary>Registra una sesión pendiente para una empresa, reemplazando la anterior de esa empresa.</summary>
    public static void Save(Guid companyId, string apiUrl, int sessionId)
    {
        lock (Gate)
        {
            // Dropping the company's earlier entry first means saving sessions 5 and then 9 for
            // one company leaves only session 9.
            var entries = Load().Where(e => e.CompanyId != companyId).ToList();
            entries.Add(new Entry(companyId, apiUrl, sessionId, DateTime.UtcNow));
            Write(entries);
        }
    }

    /// <summary>Quita la sesión del registro.</summary>
    public static void Remove(int sessionId)
    {
        lock (Gate)
        {
            var entries = Load();
            var kept = entries.Where(e => e.SessionId != sessionId).ToList();
            // An unknown session id leaves the file untouched, with no rewrite.
            if (kept.Count != entries.Count) Write(kept);
        }
    }

    /// <summary>
    /// Load takes no lock, so a caller outside Save or Remove may read while a write is in
    /// progress.
    /// </summary>
    public static IReadOnlyList<Entry> Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return [];
            return JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(FilePath)) ?? [];
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Sesión de licencia pendiente: no se pudo leer el archivo");
            return [];
        }
    }

    private static void Write(List<Entry> entries)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Deleting the file instead of writing an empty array makes Load return empty through
            // its File.Exists check.
            if (entries.Count == 0)
            {
                if (File.Exists(FilePath)) File.Delete(FilePath);
                return;
            }
            File.WriteAllText(FilePath, JsonSerializer.Serialize(entries));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Sesión de licencia pendiente: no se pudo guardar el archivo");
        }
    }

    public sealed record Entry(Guid CompanyId, string ApiUrl, int SessionId, DateTime OpenedAtUtc);
}
