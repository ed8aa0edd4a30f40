using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Serilog;

namespace Solvedex.Persistence.Backups;

/// <summary>
/// Busca la carpeta de escritorio de <b>Google Drive</b> en el equipo, para poder copiar el respaldo en ella.
///
/// <para>Google Drive para escritorio crea una letra de unidad propia (la etiqueta del volumen empieza con
/// "Google Drive", p. ej. "Google Drive (G:) "), y ahí está al alcance la carpeta "Mi unidad".</para>
///
/// <para>Se prueba primero por la etiqueta de la unidad y después la carpeta clásica de usuario. Como
/// respaldo, la carpeta se puede escribir también a mano en el campo correspondiente.</para>
/// </summary>
public static class GoogleDriveLocator
{
    /// <summary>Nombre en castellano e inglés de la carpeta raíz replicada.</summary>
    private static readonly string[] MyDriveNames = ["Mi unidad", "My Drive", "Mi Drive"];

    /// <summary>Todas las carpetas de Google Drive que se encuentran en este equipo.</summary>
    public static IReadOnlyList<GoogleDriveLocation> Find()
    {
        var found = new List<GoogleDriveLocation>();

        // 1) La unidad virtual de Google Drive.
        try
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                string label;
                try
                {
                    // Other drive types (optical, RAM, unknown) are skipped before touching
                    // IsReady or VolumeLabel, which can throw on them.
                    if (drive.DriveType is not (DriveType.Fixed or DriveType.Network or DriveType.Removable)) continue;
                    if (!drive.IsReady) continue;
                    label = drive.VolumeLabel;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Una unidad que no se puede consultar no incapacita al resto.
                    continue;
                }

                // The label is read only after the drive is known to be ready, so it is set
                // whenever this line runs.
                if (!label.StartsWith("Google Drive", StringComparison.OrdinalIgnoreCase)) continue;

                // For example, drive name "G:\" gives "Google Drive (G:)".
                string unidad = "Google Drive (" + drive.Name.TrimEnd('\\') + ")";
                foreach (var nombre in MyDriveNames)
                    Add(found, $"{unidad} — {nombre}", Path.Combine(drive.RootDirectory.FullName, nombre));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "No se pudieron revisar las unidades para buscar Google Drive");
        }

        // 2) La carpeta clásica de usuario (%USERPROFILE%).
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // With no user profile the result may hold only drive-based folders, or be empty.
        if (!string.IsNullOrEmpty(home))
        {
            foreach (var nombre in MyDriveNames)
                Add(found, "Google Drive — " + nombre, Path.Combine(home, nombre));
            foreach (var nombre in MyDriveNames)
                Add(found, "Google Drive — " + nombre, Path.Combine(home, "Google Drive", nombre));
            // The bare "Google Drive" folder is tried last, so its more specific subfolders keep
            // their own labels.
            Add(found, "Google Drive", Path.Combine(home, "Google Drive"));
        }
        return found;
    }

    /// <summary>
    /// Añade una carpeta encontrada <b>sin repetirla</b>, comparando la ruta completa.
    /// </summary>
    private static void Add(List<GoogleDriveLocation> found, string label, string path)
    {
        try
        {
            // Only folders that exist are listed; an invalid path or a denied check counts as
            // absent instead of aborting the search.
            if (!Directory.Exists(path)) return;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return;
        }

        // Trailing separators are trimmed so "G:\Mi unidad\" and "G:\Mi unidad" compare equal; a
        // bare root "G:\" would become "G:".
        string full = Path.GetFullPath(path).TrimEnd('\\', '/');
        // Case-insensitive path comparison, so the same folder reached as "G:\Mi unidad" and
        // "g:\mi unidad" is listed once; the first label added for it wins.
        if (found.Any(f => string.Equals(f.Path, full, StringComparison.OrdinalIgnoreCase))) return;
        found.Add(new GoogleDriveLocation(label, full));
    }

    /// <summary>Combina la carpeta raíz con la subcarpeta del programa, comprobando el resultado.</summary>
    public static string Combine(string driveRoot, string subfolder) =>
        Path.Combine(driveRoot.Trim(), BackupEngine.SafeName(string.IsNullOrWhiteSpace(subfolder) ? "Backups Solvedex" : subfolder));
}
