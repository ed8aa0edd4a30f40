using System.Text;

namespace Solvedex.Persistence.Utilities;

/// <summary>
/// Quién tiene abierta la base Access de FENRINO: el archivo de bloqueo (.ldb / .laccdb) que Access
/// deja junto a la base guarda, por cada sesión, 32 bytes con el nombre de la PC y 32 con el usuario.
/// </summary>
public static class FenrinoLockFile
{
    private const int SlotSize = 32;

    /// <summary>PCs que figuran en el archivo de bloqueo; vacío si la base no es Access o no hay bloqueo.</summary>
    public static IReadOnlyList<string> OpenBy(string? accessPath)
    {
        if (string.IsNullOrWhiteSpace(accessPath)) return [];

        var lockPath = Path.ChangeExtension(accessPath,
            string.Equals(Path.GetExtension(accessPath), ".accdb", StringComparison.OrdinalIgnoreCase) ? ".laccdb" : ".ldb");
        if (!File.Exists(lockPath)) return [];

        byte[] bytes;
        try
        {
            using var stream = new FileStream(lockPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            bytes = memory.ToArray();
        }
        catch (IOException)
        {
            return [];
        }
        catch (UnauthorizedAccessException)
        {
            return [];
        }

        var machines = new List<string>();
        for (var offset = 0; offset + SlotSize <= bytes.Length; offset += SlotSize * 2)
        {
            var name = Encoding.Latin1.GetString(bytes, offset, SlotSize).Split('\0')[0].Trim();
            if (name.Length > 0 && !machines.Contains(name, StringComparer.OrdinalIgnoreCase))
                machines.Add(name);
        }

        return machines;
    }
}
