using System.Text.Json;
using Solvedex.Application.Backups;

namespace Solvedex.Persistence.Backups;

/// <summary>
/// Configuración de backups y su historial por empresa, en archivos JSON compartidos por todos los
/// usuarios de la PC (ProgramData\Solvedex\Backups\{empresa}), porque la tarea programada corre aparte.
/// </summary>
public static class BackupStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private static readonly object Gate = new();

    private static string Folder(Guid companyId) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Solvedex", "Backups", companyId.ToString("N"));

    private static string JobPath(Guid companyId) => Path.Combine(Folder(companyId), "configuracion.json");

    private static string HistoryPath(Guid companyId) => Path.Combine(Folder(companyId), "historial.json");

    /// <summary>La configuración guardada (pasada al formato de varias bases), o null si no hay.</summary>
    public static BackupJob? LoadJob(Guid companyId)
    {
        var job = Read<BackupJob>(JobPath(companyId));
        job?.UpgradeLegacy();
        return job;
    }

    public static void SaveJob(BackupJob job) => Write(JobPath(job.CompanyId), job);

    public static void AppendHistory(Guid companyId, BackupRecord record)
    {
        lock (Gate)
        {
            var history = Read<List<BackupRecord>>(HistoryPath(companyId)) ?? [];
            history.Add(record);
            Write(HistoryPath(companyId), history);
        }
    }

    /// <summary>Marca como eliminados los backups de esos archivos (por nombre), con el motivo.</summary>
    public static void MarkDeleted(Guid companyId, IReadOnlyCollection<string> fileNames, string reason)
    {
        if (fileNames.Count == 0) return;
        lock (Gate)
        {
            var history = Read<List<BackupRecord>>(HistoryPath(companyId)) ?? [];
            var changed = false;
            foreach (var record in history.Where(r => r.Succeeded && !r.FileDeleted && r.FilePath is not null
                                                      && fileNames.Contains(Path.GetFileName(r.FilePath), StringComparer.OrdinalIgnoreCase)))
            {
                (record.FileDeleted, record.DeletedAt, record.DeletedReason, changed) = (true, DateTime.Now, reason, true);
            }

            if (changed) Write(HistoryPath(companyId), history);
        }
    }

    /// <summary>
    /// El historial, del más reciente al más antiguo, después de marcar como eliminados los backups cuyo
    /// archivo ya no está.
    /// </summary>
    public static IReadOnlyList<BackupRecord> RefreshDeleted(Guid companyId)
    {
        lock (Gate)
        {
            var history = Read<List<BackupRecord>>(HistoryPath(companyId)) ?? [];
            var missing = history.Where(r => r.Succeeded && !r.FileDeleted && r.FilePath is not null && !File.Exists(r.FilePath)).ToList();
            foreach (var record in missing)
            {
                (record.FileDeleted, record.DeletedAt, record.DeletedReason) = (true, DateTime.Now, "el archivo ya no está en la carpeta de destino.");
            }

            if (missing.Count > 0) Write(HistoryPath(companyId), history);
            return history.OrderByDescending(r => r.StartedAt).ToList();
        }
    }

    private static T? Read<T>(string path)
    {
        if (!File.Exists(path)) return default;
        return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json);
    }

    private static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, Json));
        File.Move(temp, path, overwrite: true);
    }
}
