/*
 * Stores one per-PC boolean, AutoGlosas, as indented JSON under the user's local application data
 * folder. Each read reloads the file. Each write reads, changes and rewrites it, all inside one
 * lock, so calls from this process don't interleave. A missing or unreadable file yields the
 * defaults, and read or save failures are only logged, never thrown.
 */
using System.IO;
using System.Text.Json;

namespace Solvedex.Desktop.Configuration;

/// <summary>
/// Preferencias de SIRE guardadas POR PC (en el perfil del usuario), no en la clave
/// compartida de SQL Server: son de este equipo, y así conviven varias PCs sin
/// pisarse.
/// </summary>
public static class SirePreferences
{
    private static readonly object Gate = new();

    private static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Solvedex", "sunat-sire.json");

    public static bool AutoGlosas
    {
        get { lock (Gate) { return Load().AutoGlosas; } }
        set
        {
            lock (Gate)
            {
                var data = Load();
                // Skips the write only when the value is unchanged and the file already exists, so
                // setting the default true on a fresh PC still creates the file.
                if (data.AutoGlosas == value && File.Exists(FilePath)) return;
                data.AutoGlosas = value;
                Save(data);
            }
        }
    }

    private static Data Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Data>(File.ReadAllText(FilePath)) ?? new Data();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            Serilog.Log.Warning(e, "SIRE: no se pudo leer la configuración de esta PC");
        }
        return new Data();
    }

    private static void Save(Data data)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath,
                JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Serilog.Log.Warning(e, "SIRE: no se pudo guardar la configuración de esta PC");
        }
    }

    private sealed class Data
    {
        /// <summary>
        /// True applies whenever the file is absent, unreadable or lacks this property.
        /// </summary>
        public bool AutoGlosas { get; set; } = true;
    }
}
