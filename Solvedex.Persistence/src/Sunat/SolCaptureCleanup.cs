using System.Globalization;

namespace Solvedex.Persistence.Sunat;

/// <summary>
/// Cleans the capture registry of the SOL port: every run leaves a folder behind, named with
/// the time it ran.
/// </summary>
public static class SolCaptureCleanup
{
    /// <summary>At most this many of the newest folders are kept.</summary>
    public const int Keep = 5;

    /// <summary>Folders older than this are removed, even among the newest <see cref="Keep"/>.</summary>
    public const int MaxAgeDays = 30;

    /// <summary>Removes old capture folders. <paramref name="registroFolder"/> is the capture registry itself, whose subfolders are the runs.</summary>
    public static void Prune(string registroFolder)
    {
        try
        {
            if (!Directory.Exists(registroFolder))
            {
                return;
            }
            // Local time, to match the local-clock stamps in folder names.
            var threshold = DateTime.Now.AddDays(-MaxAgeDays);
            // Folders whose names do not parse are dropped here, so they are never deleted nor
            // count toward Keep.
            var folders = Directory.EnumerateDirectories(registroFolder)
                .Select(path => (path, Stamp: ParseStamp(Path.GetFileName(path))))
                .Where(c => c.Stamp != null)
                .OrderByDescending(c => c.Stamp)
                .ToList();
            for (var n = 0; n < folders.Count; n++)
            {
                // A folder survives only if it is among the newest five and under thirty days old;
                // with seven fresh folders the two oldest go, and a 40-day-old newest folder goes
                // too.
                if (n < Keep && folders[n].Stamp >= threshold)
                {
                    continue;
                }
                // A failed delete is logged and the loop goes on to the rest.
                try
                {
                    Directory.Delete(folders[n].path, recursive: true);
                    Serilog.Log.Information("SOL: registro antiguo borrado {Folder}", folders[n].path);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex, "SOL: no se pudo borrar el registro {Folder}", folders[n].path);
                }
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "SOL: no se pudo revisar la carpeta de registros {Folder}", registroFolder);
        }
    }

    /// <summary><c>yyyyMMdd_HHmmss</c>; folders with any other name are left alone.</summary>
    private static DateTime? ParseStamp(string name) =>
        DateTime.TryParseExact(name, "yyyyMMdd_HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var stamp) ? stamp : null;
}
