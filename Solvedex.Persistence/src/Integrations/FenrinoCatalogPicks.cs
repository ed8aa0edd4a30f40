using System.Text.Json;

namespace Solvedex.Persistence.Integrations;

/// <summary>
/// La empresa de FENRINO que se eligió del catálogo al crear cada empresa de Solvedex, y si hay
/// que integrarla sola al abrirla, en un archivo JSON local.
/// </summary>
public static class FenrinoCatalogPicks
{
    private static readonly object Gate = new();

    private static string FilePath { get; } = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Solvedex", "fenrino-picks.json");

    private sealed class Pick
    {
        public string CatalogName { get; set; } = string.Empty;
        public bool AutoIntegrate { get; set; }
    }

    public static void Remember(Guid companyId, string catalogName) => Update(companyId, p => p.CatalogName = catalogName);

    public static void MarkAutoIntegrate(Guid companyId) => Update(companyId, p => p.AutoIntegrate = true);

    private static void Update(Guid companyId, Action<Pick> change)
    {
        lock (Gate)
        {
            var picks = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<Guid, Pick>>(File.ReadAllText(FilePath)) ?? []
                : [];
            if (!picks.TryGetValue(companyId, out var pick))
                picks[companyId] = pick = new Pick();
            change(pick);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(picks));
        }
    }
}
