using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using Serilog;

namespace Solvedex.Desktop.Configuration;

/// <summary>
/// Rutas usadas por la instalación.
///
/// • DataDirectory — %ProgramData%\Solvedex. Escritura por usuarios estándar (ACL).
/// • UserSettingsPath — sobrescrituras de configuración elegidas en el cliente.
/// • BackupsDirectory — copias de seguridad.
/// </summary>
public static class AppPaths
{
    public static string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Solvedex");

    public static string UserSettingsPath { get; } = Path.Combine(DataDirectory, "appsettings.json");

    public static string BackupsDirectory { get; } = Path.Combine(DataDirectory, "backups");

    /// <summary>
    /// Garantiza que %ProgramData%\Solvedex exista y que los usuarios
    /// estándar del equipo puedan escribir ahí sin pedir permisos.
    /// Si Users ya tiene Modify heredable sobre la carpeta, no se reescribe la ACL.
    /// </summary>
    public static void EnsureDataDirectory()
    {
        try
        {
            var directory = Directory.CreateDirectory(DataDirectory);

            var usersSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, domainSid: null);

            var acl = directory.GetAccessControl();

            // The check accepts an allow rule for Users that includes all Modify bits and is
            // inherited by files. An inherited rule also counts, so folders that already grant
            // this are left unchanged.
            if (acl
                    .GetAccessRules(includeExplicit: true, includeInherited: true, typeof(SecurityIdentifier))
                    .Cast<FileSystemAccessRule>()
                    .Any(r =>
                        r.IdentityReference == usersSid
                        && r.AccessControlType == AccessControlType.Allow
                        && (r.FileSystemRights & FileSystemRights.Modify) == FileSystemRights.Modify
                        && r.InheritanceFlags.HasFlag(InheritanceFlags.ObjectInherit)))
            {
                return;
            }

            // The rule granted is narrower than Modify: it has no WriteData, ReadData or
            // ChangePermissions. On later calls the check above will not match it, so the rule is
            // added again each time.
            acl.AddAccessRule(new FileSystemAccessRule(
                 usersSid,
                 FileSystemRights.ListDirectory | FileSystemRights.CreateFiles |
                 FileSystemRights.AppendData | FileSystemRights.ReadExtendedAttributes |
                 FileSystemRights.WriteExtendedAttributes | FileSystemRights.ExecuteFile |
                 FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes |
                 FileSystemRights.Delete | FileSystemRights.ReadPermissions |
                 FileSystemRights.Synchronize,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));

            // Failures are logged and swallowed, so startup continues even when the ACL cannot be
            // changed, for example without admin rights.
            directory.SetAccessControl(acl);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "No se pudieron ajustar los permisos de {Directory} — se continúa igual", DataDirectory);
        }
    }
}
