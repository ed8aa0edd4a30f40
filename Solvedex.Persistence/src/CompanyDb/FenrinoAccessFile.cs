using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Solvedex.Persistence.CompanyDb;

/// <summary>
/// Comprueba que el archivo de FENRINO (.mdb) esté accesible desde Solvedex y,
/// si falla, explica el motivo real en vez de un genérico "error al procesar
/// el archivo". Access crea un archivo de bloqueo (.ldb/.laccdb) y exige
/// permisos de lectura y escritura en la carpeta, por eso un archivo que se
/// puede copiar a mano puede fallar al abrirlo desde Solvedex.
/// </summary>
public static class FenrinoAccessFile
{
    // Offline | FILE_ATTRIBUTE_RECALL_ON_OPEN | FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS
    private const System.IO.FileAttributes CloudOnlyAttributes =
        System.IO.FileAttributes.Offline |
        (System.IO.FileAttributes)0x40000 |
        (System.IO.FileAttributes)0x400000;

    /// <summary>
    /// Verifica la ruta y el acceso al archivo .mdb igual que Access o el
    /// conector lo van a necesitar al abrirlo. Devuelve null si todo está bien,
    /// o un mensaje con el motivo para mostrar al usuario.
    /// </summary>
    public static string? Diagnose(string? path)
    {
        // Null means the file opened, and only a failure triggers the network login retry below.
        string? result = DiagnoseCore(path);
        if (result is null) return null;

        // Si el primer intento falla, se conecta la carpeta con el usuario de
        // Windows guardado en Integraciones y se vuelve a comprobar.
        if (FenrinoNetworkShare.TryConnect(path, out string? connectError))
            return DiagnoseCore(path);

        // Here the connection was not made. Without error text from Windows, the first diagnosis
        // is returned unchanged.
        if (connectError is not null)
            result += $"\n\nSolvedex intentó entrar con el usuario de red guardado en Integraciones y Windows respondió: {connectError}";

        return result;
    }

    private static string? DiagnoseCore(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return "No se configuró la ruta del archivo de FENRINO (.mdb).";

        // The path is trimmed after the blank check so surrounding spaces do not make the file
        // look missing.
        path = path.Trim();
        try
        {
            // GetAttributes throws FileNotFound or DirectoryNotFound for a missing path, so those
            // cases reach their own catches before any stream is opened.
            var attr = System.IO.File.GetAttributes(path);
            if (attr.HasFlag(System.IO.FileAttributes.Directory))
                return "La ruta configurada es una carpeta, no el archivo .mdb de FENRINO:\n" + path;

            // Comprueba que el archivo se pueda abrir para lectura sin
            // bloquear a otros usuarios.
            using var _ = new System.IO.FileStream(
                path,
                System.IO.FileMode.Open,
                System.IO.FileAccess.Read,
                System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete);
            // The probe was opened sharing read, write and delete, so it does not fail while
            // FENRINO or another PC already has the base open.
            return null;
        }
        catch (System.IO.FileNotFoundException)
        {
            return "No existe el archivo en la ruta configurada:\n" + path + CloudHintOrEmpty(path);
        }
        catch (System.IO.DirectoryNotFoundException)
        {
            return "No existe la carpeta de la ruta configurada:\n" + path + AccessHint(path);
        }
        catch (System.UnauthorizedAccessException)
        {
            return "Windows negó el acceso al archivo:\n" + path + AccessHint(path);
        }
        catch (System.IO.IOException ex) when (IsTooManyConnections(ex))
        {
            // The filtered IOException handlers must stay after FileNotFound and
            // DirectoryNotFound, which derive from IOException. They must also stay before the
            // unfiltered handler, which would otherwise take every IOException.
            return "No se pudo acceder a:\n" + path + "\n\n" + ex.Message + TooManyConnectionsHint(path);
        }
        catch (System.IO.IOException ex) when (IsGuestLogonBlocked(ex))
        {
            return "No se pudo acceder a:\n" + path + "\n\n" + ex.Message + GuestBlockedHint(path);
        }
        catch (System.IO.IOException ex)
        {
            return "No se pudo acceder a:\n" + path + "\n\n" + ex.Message + AccessHint(path);
        }
        catch (System.Exception ex)
        {
            // This catch gets errors that are neither IOException nor access denial, such as a
            // malformed path. Only a cloud hint is added.
            return "No se pudo acceder a:\n" + path + "\n\n" + ex.Message + CloudHintOrEmpty(path);
        }
    }

    /// <summary>
    /// Mensaje final para cuando Access falla al abrir: agrega el diagnóstico
    /// del acceso al archivo para que el usuario sepa qué corregir.
    /// </summary>
    public static string DescribeOpenError(System.Exception ex, string? path)
    {
        // This exception already carries the full explanation, and wrapping it would repeat the
        // prefix and hints.
        if (ex is FenrinoFileUnavailableException)
            return ex.Message;

        string message = ex.Message;
        string hint = string.Empty;
        string lower = message.ToLowerInvariant();
        FenrinoCloudFolder cloud = DetectCloud(path);

        // A cloud folder takes precedence over the lock and network hints. The exception is an
        // engine reported as not registered, which moving the file would not solve.
        if (cloud != FenrinoCloudFolder.None
            && !lower.Contains("no está registrado")
            && !lower.Contains("not registered"))
        {
            hint = CloudHint(cloud, path);
        }
        else if (lower.Contains("en uso") || lower.Contains("bloque") ||
                 lower.Contains("in use") || lower.Contains("lock") ||
                 lower.Contains("actualizable") || lower.Contains("updateable") ||
                 lower.Contains("solo lectura") || lower.Contains("read-only") ||
                 lower.Contains("exclusiv"))
        {
            // The keywords cover Spanish and English engine messages. "bloque" and "exclusiv" are
            // stems matching bloqueo/bloqueado and exclusivo/exclusive.
            hint = "\n\nAccess necesita crear un archivo de bloqueo (.ldb) en la misma carpeta que el .mdb. " +
                   "En el equipo que comparte la carpeta, da permiso de \"Cambiar\" " +
                   "(pestaña Compartir → Permisos) y de \"Modificar\" (pestaña Seguridad) " +
                   "a los usuarios que usan Solvedex.";
        }
        else if (lower.Contains("no está registrado") || lower.Contains("not registered"))
        {
            hint = "\n\nFalta el \"Microsoft Access Database Engine\" de 64 bits en esta PC.";
        }
        else if (!string.IsNullOrWhiteSpace(path))
        {
            // Only a nonblank path gets this hint. Without a path the raw message is returned with
            // no hint.
            hint = IsTooManyConnections(ex) ? TooManyConnectionsHint(path)
                : IsGuestLogonBlocked(ex) ? GuestBlockedHint(path)
                : NetworkHint(path);
        }

        return "No se pudo abrir la base de FENRINO: " + message + hint;
    }

    /// <summary>
    /// Error 1272 de Windows: el servidor no acepta inicios de sesión como
    /// invitado. Pasa cuando la carpeta de red se conecta sin usuario y la
    /// política "Inicios de sesión inseguros de invitado" está bloqueada.
    /// </summary>
    private static bool IsGuestLogonBlocked(System.Exception ex)
    {
        // The code can sit on a wrapped inner exception instead of the one caught, so the whole
        // chain is walked.
        for (System.Exception? current = ex; current is not null; current = current.InnerException)
        {
            // Win32 errors wrapped in an HRESULT keep their code in the low 16 bits, so 0x800704F8
            // & 0xFFFF = 0x4F8 = 1272. The message text is matched too, for exceptions that carry
            // the text but not the code.
            if ((current.HResult & 0xFFFF) == 1272) return true;
            string text = current.Message.ToLowerInvariant();
            if (text.Contains("invitados no autenticado") || text.Contains("unauthenticated guest"))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Error 71 de Windows: el equipo que comparte la carpeta está en su
    /// límite de conexiones (Windows 10/11 admite como máximo 20).
    /// </summary>
    private static bool IsTooManyConnections(System.Exception ex)
    {
        for (System.Exception? current = ex; current is not null; current = current.InnerException)
        {
            // Same low-word test as above: 0x80070047 & 0xFFFF = 0x47 = 71.
            if ((current.HResult & 0xFFFF) == 71) return true;
            string text = current.Message.ToLowerInvariant();
            if (text.Contains("más conexiones a este equipo remoto")
                || text.Contains("no more connections can be made"))
                return true;
        }
        return false;
    }

    private static string TooManyConnectionsHint(string? path)
    {
        string server = ServerName(path);
        return "\n\n" + server + " no acepta más conexiones: un Windows 10/11 que comparte una carpeta " +
               "admite como máximo 20 conexiones a la vez (todas las PC conectadas, más impresoras y " +
               "unidades mapeadas). No es un problema de Solvedex: el Explorador de Windows tampoco puede entrar. " +
               "En " + server + ", abre «Símbolo del sistema» como administrador y libera las conexiones " +
               "viejas con «net session /delete» (las PC que siguen trabajando se reconectan solas); " +
               "para que se cierren solas las inactivas: «net config server /autodisconnect:5». " +
               "Si son más de 20 de forma habitual, la carpeta de FENRINO debería estar en un Windows Server o un NAS.";
    }

    private static string ServerName(string? path)
    {
        if (path is not null && path.StartsWith(@"\\", System.StringComparison.Ordinal))
        {
            // "\\srv\share\f.mdb" gives "srv". With no further backslash, the whole remainder is
            // taken as the server name.
            string rest = path[2..];
            int slash = rest.IndexOf('\\');
            return slash > 0 ? rest[..slash] : rest;
        }
        // The fallback reads as the subject of the sentence it starts.
        return "El equipo que comparte la carpeta";
    }

    private static string GuestBlockedHint(string? path)
    {
        // This fallback fits after "de" in the sentence below, which is why it differs from
        // ServerName's.
        string server = "servidor";
        if (path is not null && path.StartsWith(@"\\", System.StringComparison.Ordinal))
        {
            string rest = path[2..];
            int slash = rest.IndexOf('\\');
            server = slash > 0 ? rest[..slash] : rest;
        }

        return "\n\nWindows de esta PC ya no permite entrar a carpetas compartidas " +
               "sin usuario y contraseña. Escribe un usuario de Windows de " + server +
               " y su contraseña en Integraciones → Sistema Contable → «Usuario de red» " +
               "(se guarda una vez y sirve en todas las PC). Ese usuario debe tener permiso " +
               "de Cambiar/Modificar en la carpeta compartida.";
    }

    private static string NetworkHint(string? path)
    {
        bool unc = path is not null && path.StartsWith(@"\\", System.StringComparison.Ordinal);
        string hint = string.Empty;

        if (unc)
        {
            hint += "\n\nComprueba que esta PC abra esa carpeta en el Explorador con el mismo usuario " +
                    "de Windows que usa Solvedex, y que la carpeta compartida dé permiso de lectura y " +
                    "escritura (Access crea un archivo .ldb junto al .mdb).";
        }
        else if (path is not null && path.Length >= 2 && path[1] == ':'
                 && System.OperatingSystem.IsWindows()
                 && new System.IO.DriveInfo(path[..1]).DriveType == System.IO.DriveType.Network)
        {
            hint += "\n\nEsa ruta usa una unidad de red mapeada (letra). Cada PC puede tener otra letra " +
                    "o ninguna: en Integraciones → Sistema Contable vuelve a elegir el archivo y pulsa Guardar; " +
                    "Solvedex la guarda como ruta completa (\\\\equipo\\carpeta\\archivo.mdb), que sirve en todas las PC.";
        }

        // The elevated-mode note is added only for UNC or mapped-drive paths, where network
        // credentials matter. A local path gets an empty hint.
        if (unc || hint.Length > 0)
        {
            if (System.OperatingSystem.IsWindows() && IsElevated())
                hint += "\n\nSolvedex se está ejecutando como administrador: en ese modo Windows no usa las " +
                        "credenciales de red ni las unidades mapeadas del Explorador. Cierra Solvedex y " +
                        "ábrelo normalmente (sin \"Ejecutar como administrador\").";
        }

        return hint;
    }

    /// <summary>Carpeta en la que está la base, si está dentro de una carpeta de nube.</summary>
    public static FenrinoCloudFolder DetectCloud(string? path)
    {
        // Non-Windows systems and blank paths report no cloud folder.
        if (string.IsNullOrWhiteSpace(path) || !System.OperatingSystem.IsWindows()) return FenrinoCloudFolder.None;

        string full;
        // GetFullPath resolves a relative path against the current directory. A path it rejects is
        // treated as not in a cloud folder.
        try { full = System.IO.Path.GetFullPath(path.Trim()); }
        catch (System.Exception ex) when (ex is System.ArgumentException or System.NotSupportedException or System.Security.SecurityException or System.IO.PathTooLongException)
        { return FenrinoCloudFolder.None; }

        // UNC paths are network shares, not local sync folders, so they skip every cloud check.
        if (full.StartsWith(@"\\", System.StringComparison.Ordinal)) return FenrinoCloudFolder.None;

        // OneDrive: las variables las define el propio Windows para la cuenta
        // (OneDriveCommercial/Consumer la agregan las versiones recientes).
        foreach (string variable in new[] { "OneDrive", "OneDriveCommercial", "OneDriveConsumer" })
        {
            if (IsUnder(full, System.Environment.GetEnvironmentVariable(variable)))
                return FenrinoCloudFolder.OneDrive;
        }

        foreach (string part in full.Split('\\', System.StringSplitOptions.RemoveEmptyEntries))
        {
            // This catches folders named "OneDrive" or "OneDrive - Empresa" anywhere in the path,
            // even when the environment variables are missing.
            if (part.Equals("OneDrive", System.StringComparison.OrdinalIgnoreCase) ||
                part.StartsWith("OneDrive - ", System.StringComparison.OrdinalIgnoreCase))
                return FenrinoCloudFolder.OneDrive;
        }

        // Google Drive para escritorio en modo "Transmitir archivos": la
        // unidad virtual tiene una etiqueta que empieza por "Google Drive".
        if (full.Length >= 3 && full[1] == ':')
        {
            try
            {
                var drive = new System.IO.DriveInfo(full[..1]);
                // IsReady is checked first because reading VolumeLabel on a drive that is not
                // ready throws.
                if (drive.IsReady && drive.VolumeLabel.StartsWith("Google Drive", System.StringComparison.OrdinalIgnoreCase))
                    return FenrinoCloudFolder.GoogleDriveStream;
            }
            catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException or System.ArgumentException)
            {
                // La letra de unidad no se pudo consultar; se trata como disco normal.
            }
        }

        string profile = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrEmpty(profile))
        {
            // Google Drive para escritorio en modo "Reflejar archivos".
            foreach (string myDrive in GoogleMyDriveNames)
            {
                if (IsUnder(full, System.IO.Path.Combine(profile, myDrive)))
                    return FenrinoCloudFolder.GoogleDriveMirror;
            }

            if (IsUnder(full, System.IO.Path.Combine(profile, "Google Drive")))
                return FenrinoCloudFolder.GoogleDriveMirror;
        }

        return FenrinoCloudFolder.None;
    }

    /// <summary>
    /// Aviso para mostrar (sin bloquear) cuando la base está en una carpeta de nube.
    /// </summary>
    public static string? CloudWarning(string? path)
    {
        string? product = DetectCloud(path) switch
        {
            FenrinoCloudFolder.OneDrive => "OneDrive",
            FenrinoCloudFolder.GoogleDriveMirror or FenrinoCloudFolder.GoogleDriveStream => "Google Drive",
            _ => null
        };

        if (product is null) return null;

        // The warning starts with a blank line so it can be appended to other text. It is null
        // outside cloud folders.
        return "\n\nAviso: la base de FENRINO está en una carpeta de " + product +
               ". " + product + " sube el archivo mientras FENRINO " +
               "o Solvedex graban, y la base puede dañarse o quedar con copias en conflicto, " +
               "sobre todo si se abre desde otra PC por la nube. Lo recomendado es tenerla " +
               "en una carpeta de esta PC (por ejemplo C:\\FENRINO) o en una carpeta " +
               "compartida de la red. Si la dejas ahí, que solo una PC la use a la vez y " +
               "espera a que termine de sincronizar.";
    }

    private static string AccessHint(string? path)
    {
        FenrinoCloudFolder cloud = DetectCloud(path);
        if (cloud != FenrinoCloudFolder.None) return CloudHint(cloud, path);
        return NetworkHint(path);
    }

    private static string CloudHintOrEmpty(string? path)
    {
        FenrinoCloudFolder cloud = DetectCloud(path);
        return cloud == FenrinoCloudFolder.None ? string.Empty : CloudHint(cloud, path);
    }

    private static string CloudHint(FenrinoCloudFolder cloud, string? path)
    {
        string cloudSpecific = string.Empty;
        // The not-downloaded note goes before the folder-specific advice.
        string onlyNote = IsCloudOnly(path)
            ? "\n\nEl archivo no está descargado en esta PC (solo está en la nube)."
            : string.Empty;

        switch (cloud)
        {
            case FenrinoCloudFolder.OneDrive:
                cloudSpecific =
                    "\n\nEl archivo está en una carpeta de OneDrive. Para que Solvedex lo abra: en el Explorador " +
                    "de Windows, clic derecho en la carpeta de FENRINO → «Mantener siempre en este dispositivo», " +
                    "y espera a que el archivo muestre el círculo verde lleno (descargado). Si sigue fallando, " +
                    "pausa la sincronización de OneDrive mientras usas FENRINO.";
                break;

            case FenrinoCloudFolder.GoogleDriveStream:
                cloudSpecific =
                    "\n\nEl archivo está en la unidad virtual de Google Drive (" + DriveLetter(path) + ", modo " +
                    "«Transmitir archivos»). Access necesita crear un archivo de bloqueo (.ldb) junto al .mdb y " +
                    "esa unidad no lo permite de forma confiable. Para usarlo: en Google Drive para escritorio → " +
                    "Preferencias → Google Drive, elige «Reflejar archivos»; luego, en Integraciones → Sistema " +
                    "Contable, vuelve a elegir el .mdb desde la carpeta «Mi unidad» de tu perfil " +
                    @"(C:\Users\<usuario>\Mi unidad) y no desde la unidad virtual.";
                break;

            case FenrinoCloudFolder.GoogleDriveMirror:
                cloudSpecific =
                    "\n\nEl archivo está en la carpeta de Google Drive para escritorio. Espera a que Google Drive " +
                    "termine de sincronizar (icono de la bandeja) y vuelve a probar; si sigue fallando, pausa la " +
                    "sincronización mientras usas FENRINO.";
                break;
        }

        return onlyNote + cloudSpecific +
               "\n\nRecomendado: tener la base de FENRINO en una carpeta de esta PC (por ejemplo C:\\FENRINO) o " +
               "en una carpeta compartida de la red. Si OneDrive o Google Drive la suben mientras FENRINO o " +
               "Solvedex graban, la base puede dañarse.";
    }

    private static readonly string[] GoogleMyDriveNames = { "Mi unidad", "My Drive", "Mi Drive" };

    private static bool IsCloudOnly(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            // Any of the three attribute bits marks a file whose data is not on this PC. If the
            // attributes cannot be read, the note is left out.
            return (System.IO.File.GetAttributes(path.Trim()) & CloudOnlyAttributes) != 0;
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException or System.ArgumentException or System.NotSupportedException)
        {
            return false;
        }
    }

    private static string DriveLetter(string? path)
    {
        // "g:\x.mdb" gives "G:". The "G:" literal is only a fallback for paths without a drive
        // letter.
        return path is not null && path.Trim().Length >= 2 && path.Trim()[1] == ':'
            ? path.Trim()[..2].ToUpperInvariant()
            : "G:";
    }

    private static bool IsUnder(string fullPath, string? root)
    {
        if (string.IsNullOrWhiteSpace(root)) return false;

        string normalized;
        // Trailing separators are trimmed so a root given as "...\OneDrive\" still matches.
        try { normalized = System.IO.Path.GetFullPath(root.Trim()).TrimEnd('\\', '/'); }
        catch (System.Exception ex) when (ex is System.ArgumentException or System.NotSupportedException or System.Security.SecurityException or System.IO.PathTooLongException)
        { return false; }

        // A root left empty after trimming matches nothing.
        if (normalized.Length == 0) return false;

        // The added backslash keeps a sibling such as ...\OneDrive2 from counting as under
        // ...\OneDrive. The comparison ignores case, as Windows paths do.
        return fullPath.Equals(normalized, System.StringComparison.OrdinalIgnoreCase) ||
               fullPath.StartsWith(normalized + "\\", System.StringComparison.OrdinalIgnoreCase);
    }

    [SupportedOSPlatform("windows")]
    private static bool IsElevated()
    {
        try
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"))
            {
                // With EnableLUA set to 0, UAC is off and administrators never get a separate
                // elevated token, so the elevated-mode note does not apply.
                if (key?.GetValue("EnableLUA") is int enableLua && enableLua == 0)
                    return false;
            }

            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            return new System.Security.Principal.WindowsPrincipal(identity)
                .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch
        {
            // Any failure reading the registry or the identity counts as not elevated, so the
            // extra note is simply left out.
            return false;
        }
    }
}

/// <summary>
/// Se lanza antes de abrir la base: el archivo en sí está correcto, pero de
/// momento no se puede usar (carpeta de nube, archivo solo en la nube o sin
/// acceso de escritura). Solvedex muestra el mensaje sin agregar nada más, porque
/// un mensaje genérico ocultaba la causa real y dejaba al cliente sin saber qué hacer.
/// </summary>
public sealed class FenrinoFileUnavailableException : System.IO.IOException
{
    /// <summary>
    /// This derives from IOException, so handlers for IOException also catch it. DescribeOpenError
    /// checks for it first.
    /// </summary>
    public FenrinoFileUnavailableException(string message) : base(message)
    {
    }
}
