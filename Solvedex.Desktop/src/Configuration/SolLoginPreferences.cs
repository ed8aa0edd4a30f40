/*
 * Keeps, per PC, the list of RUCs whose SUNAT shortcut logs in automatically, stored as JSON in
 * the user's local application data folder. Each RUC is reduced to its digits before any lookup or
 * change. The whole load, modify and save runs under one lock. An unreadable file behaves as an
 * empty list, and a failed save is logged, so the change only lasts until the next reload.
 */
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Solvedex.Desktop.Configuration;

/// <summary>
/// Preferencias del ingreso a SUNAT por empresa. Se guarda POR PC (perfil del
/// usuario), igual que <see cref="SirePreferences"/>.
/// </summary>
public static class SolLoginPreferences
{
    private static readonly object Gate = new();

    private static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Solvedex", "sunat-sol.json");

    /// <summary>
    /// ¿El acceso directo a SUNAT de <paramref name="ruc"/> hace ingreso automático?
    /// </summary>
    public static bool IsAutoLogin(string ruc)
    {
        var r = Normalize(ruc);
        // Input with no digits, such as null, empty or letters only, never counts as auto-login.
        if (r.Length == 0) return false;
        lock (Gate) return Load().AutoLoginRucs.Contains(r);
    }

    public static void SetAutoLogin(string ruc, bool enabled)
    {
        var r = Normalize(ruc);
        // Input with no digits is ignored, so it is never stored.
        if (r.Length == 0) return;
        lock (Gate)
        {
            var data = Load();
            // Removing before adding means repeated enabling of "20-123" leaves a single "20123"
            // entry.
            data.AutoLoginRucs.Remove(r);
            if (enabled) data.AutoLoginRucs.Add(r);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath,
                    JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Serilog.Log.Warning(e, "SOL: no se pudo guardar la preferencia de ingreso automático");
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
            Serilog.Log.Warning(e, "SOL: no se pudo leer la preferencia de ingreso automático");
        }
        return new Data();
    }

    /// <summary>
    /// Drops every non-digit character, for example " 20.123 " becomes "20123"; null becomes the
    /// empty string.
    /// </summary>
    private static string Normalize(string? ruc)
        => new(((ruc ?? string.Empty)).Where(char.IsDigit).ToArray());

    private sealed class Data
    {
        public List<string> AutoLoginRucs { get; set; } = new();
    }
}
