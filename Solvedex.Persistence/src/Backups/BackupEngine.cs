using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Backups;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using MySqlConnector;
using Serilog;

namespace Solvedex.Persistence.Backups;

/// <summary>
/// Hace una copia de seguridad de una base de FENRINO:
/// Access → copia del archivo .mdh entero comprimida en .zip (en caliente, aunque un
/// equipo tenga FENRINO abierto); MySQL/MariaDB de FENRINO → script SQL generado desde
/// el maestro; SQL Server → <c>BACKUP DATABASE</c> (.bak) si es el Microsoft
/// SQL Server de esta PC, o script SQL si no.
/// </summary>
public static class BackupEngine
{
    /// <summary>Comprueba la carpeta elegida como destino de los backups: que esté puesta, que sea una ruta (una unidad mapeada, una carpeta local o una ruta de red) y que se pueda escribir en ella.</summary>
    public static string? ValidateDestination(string folder, bool testWrite = true)
    {
        var path = folder?.Trim() ?? string.Empty;
        if (path.Length == 0)
        {
            return "Elige la carpeta donde se guardarán los backups.";
        }

        // Internet addresses are rejected before the path-shape check so the user gets a more
        // specific message.
        if (path.Contains("://", StringComparison.Ordinal)
            || path.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("ftp", StringComparison.OrdinalIgnoreCase))
        {
            return "El destino debe ser una carpeta de esta PC, de otra PC de la red (\\\\PC\\carpeta) o de Google Drive para escritorio, no una dirección de internet.";
        }

        // Algo que no es una ruta completa (ni unidad ni ruta UNC).
        if (!IsLocalOrNetworkPath(path))
        {
            return "Escribe la ruta completa de la carpeta: por ejemplo D:\\Backups o \\\\SERVIDOR\\Backups.";
        }

        if (!testWrite)
        {
            return null;
        }

        try
        {
            Directory.CreateDirectory(path);
            // A unique hidden file name keeps parallel checks from colliding. The file is written
            // and deleted to prove write permission, not just that the folder exists.
            var probe = Path.Combine(path, $".solvedex-prueba-{Guid.NewGuid():N}.tmp");
            File.WriteAllText(probe, "Solvedex");
            File.Delete(probe);
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException or NotSupportedException or ArgumentException)
        {
            return $"No se puede escribir en «{path}»: {exception.Message} Revisa que la carpeta exista y que tu usuario de Windows tenga permiso de escritura.";
        }
    }

    /// <summary>¿Es una ruta de carpeta local (<c>C:\…</c>) o de la red (<c>\\servidor\carpeta</c>)? No comprueba si existe ni si está accesible.</summary>
    public static bool IsLocalOrNetworkPath(string path)
    {
        if (path.Length >= 3
            && char.IsAsciiLetter(path[0])
            && path[1] == ':'
            && (path[2] == '\\' || path[2] == '/'))
        {
            return true;
        }

        // Extended-length \\?\ paths are rejected, and a UNC path needs at least a host and a
        // share. Example: "\\PC" fails and "\\PC\Backups" passes.
        if (!path.StartsWith(@"\\", StringComparison.Ordinal) || path.Length <= 2 || path.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            return false;
        }

        // Una ruta de red que no empieza por \\?\ (ruta extendida) necesita al menos \\host\recurso.
        return path[2..].Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries).Length >= 2;
    }

    /// <summary>¿El host del servidor configurado en el catálogo es esta misma PC?</summary>
    public static bool IsThisMachine(string? host)
    {
        var name = (host ?? string.Empty).Trim();
        // Instance and port suffixes are stripped before comparing. Example:
        // "MIPC\SQLEXPRESS,1433" becomes "MIPC". An empty host counts as this PC.
        var instance = name.IndexOf('\\');
        if (instance >= 0)
        {
            name = name[..instance];
        }

        var port = name.IndexOf(',');
        if (port >= 0)
        {
            name = name[..port];
        }

        return name.Length == 0
            || name == "."
            || name == "(local)"
            || name == "localhost"
            || name == "127.0.0.1"
            || name == "::1"
            || string.Equals(name, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Nombre de carpeta seguro para Windows a partir del nombre de la empresa del catálogo.</summary>
    public static string SafeName(string text)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var clean = new string(text.Trim()
            .Select(c => invalid.Contains(c) || c == '/' || c == ':' || c == '\\' ? '_' : c)
            .ToArray())
            .TrimEnd('.', ' ');

        // A name that ends up empty after cleaning falls back to "empresa". The result is capped
        // at 60 characters to keep full paths short.
        return clean.Length == 0 ? "empresa" : clean[..Math.Min(clean.Length, 60)];
    }

    /// <summary>Carpeta dentro de la carpeta elegida donde se guardan los backups de los maestros de la empresa (los cuatro maestros en una misma carpeta por empresa).</summary>
    public static string TargetFolder(BackupJob job) =>
        Path.GetFullPath(Path.Combine(job.DestinationFolder.Trim(), "Solvedex - " + SafeName(job.CompanyName)));

    /// <summary>Prefijo de los archivos de backup de un maestro: «&lt;maestro&gt;_».</summary>
    public static string FilePrefix(BackupTarget target) =>
        SafeName(target.Engine == BackupEngineKind.Access
            ? Path.GetFileNameWithoutExtension(target.FilePath ?? "fenrino")
            : target.DatabaseName ?? "fenrino") + "_";

    /// <summary>Hace el backup de un maestro y, si queda algún archivo viejo según la línea de tiempo, los borra al terminar (si algo falla, lo que ya había se queda). Nunca lanza: el resultado lleva el mensaje. <paramref name="job" /> son los ajustes compartidos (destino); <paramref name="target" />, el maestro que se respalda.</summary>
    public static async Task<BackupRecord> RunAsync(BackupJob job, BackupTarget target, ICredentialStore credentialStore, string trigger, CancellationToken cancellationToken = default)
    {
        var record = new BackupRecord
        {
            StartedAt = DateTime.Now,
            Trigger = trigger,
            Engine = target.Engine,
            Database = target.DatabaseLabel,
        };

        try
        {
            var validationError = ValidateDestination(job.DestinationFolder);
            if (validationError is not null)
            {
                throw new InvalidOperationException(validationError);
            }

            var folder = TargetFolder(job);
            Directory.CreateDirectory(folder);
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var baseName = FilePrefix(target) + stamp;
            string finalPath;
            BackupVerification? bakVerification = null;

            switch (target.Engine)
            {
                case BackupEngineKind.Access:
                    finalPath = await BackupAccessAsync(target, folder, baseName, cancellationToken);
                    record.Method = "Copia del archivo (.zip)";
                    // An .ldb or .laccdb next to the .mdh means Access has the file open. This is
                    // checked after the copy, so the message reflects the state at the end of the
                    // copy.
                    if (IsAccessInUse(target.FilePath))
                    {
                        record.Message = "FENRINO estaba abierto durante la copia: si alguien grababa en ese momento, conviene repetir el backup con FENRINO cerrado.";
                    }

                    break;

                case BackupEngineKind.MySql:
                    (var mysqlPath, var mysqlTables, var mysqlRows) = await BackupMySqlAsync(target, credentialStore, folder, baseName, cancellationToken);
                    finalPath = mysqlPath;
                    record.Method = "Script SQL (.zip)";
                    record.Message = $"{mysqlTables} tablas, {mysqlRows:N0} filas.";
                    break;

                default:
                    (var sqlPath, var sqlMethod, var sqlMessage, bakVerification) = await BackupSqlServerAsync(target, credentialStore, folder, baseName, cancellationToken);
                    finalPath = sqlPath;
                    record.Method = sqlMethod;
                    record.Message = sqlMessage;
                    break;
            }

            record.FilePath = finalPath;
            record.SizeBytes = File.Exists(finalPath) ? new FileInfo(finalPath).Length : null;

            // Comprueba que el archivo se pueda leer entero (tamaño y CRC de cada archivo)
            // y, si es un .bak de SQL Server, RESTORE VERIFYONLY.
            var verification = bakVerification ?? await Task.Run(() => VerifyZip(finalPath), cancellationToken);
            record.Verified = verification.Skipped ? null : verification.Ok;
            record.VerificationMessage = verification.Message;
            // A Skipped result is neither success nor failure: Verified stays null and the backup
            // still counts as succeeded.
            if (!verification.Ok && !verification.Skipped)
            {
                record.Succeeded = false;
                record.Message = JoinMessages(record.Message, $"El archivo {finalPath} se creó pero NO se puede leer: {verification.Message} Repite el backup.");
            }
            else
            {
                record.Succeeded = true;
                try
                {
                    // Retention runs only after a verified backup, so a broken new file never
                    // causes older good copies to be removed.
                    var retention = ApplyRetention(folder, FilePrefix(target), job.KeepLast, job.KeepDays);
                    record.RetentionDeletedFiles.AddRange(retention.Deleted);
                    record.Message = JoinMessages(record.Message, retention.Message);
                }
                catch (Exception retentionException) when (retentionException is IOException or UnauthorizedAccessException)
                {
                    Log.Warning(retentionException, "No se pudo aplicar la retención en {Folder}", folder);
                    record.Message = JoinMessages(record.Message, $"El backup se hizo, pero no se pudo revisar los backups antiguos para borrarlos: {retentionException.Message}");
                }

                if (job.DestinationKind == BackupDestinationKind.Link)
                {
                    record.Message = JoinMessages(record.Message,
                        "Guardado en la carpeta de Google Drive de esta PC: la aplicación de Google Drive lo sube a internet (revisa que termine de sincronizar).");
                }
            }
        }
        catch (Exception exception)
        {
            Log.Error(exception, "Backup de {Database} ({Trigger}) falló", record.Database, trigger);
            record.Succeeded = false;
            // Cancellation is reported with its own message rather than the exception text. The
            // method never lets an exception escape.
            record.Message = exception is OperationCanceledException ? "Backup cancelado." : exception.Message;
        }

        record.FinishedAt = DateTime.Now;
        return record;
    }

    private static bool IsAccessInUse(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return false;
        }

        var path = filePath.Trim();
        return File.Exists(Path.ChangeExtension(path, ".ldb")) || File.Exists(Path.ChangeExtension(path, ".laccdb"));
    }

    private static string? JoinMessages(string? a, string? b)
    {
        if (string.IsNullOrWhiteSpace(b))
        {
            return a;
        }

        return string.IsNullOrWhiteSpace(a) ? b : a + " " + b;
    }

    private static async Task<string> BackupAccessAsync(BackupTarget target, string folder, string baseName, CancellationToken cancellationToken)
    {
        var source = target.FilePath?.Trim() ?? string.Empty;
        if (source.Length == 0 || !File.Exists(source))
        {
            throw new FileNotFoundException($"No se encontró el archivo de FENRINO «{source}» (ruta del catálogo EMPRESA.mdh de esta PC). Revisa que el archivo exista en esa ruta o que la carpeta de red esté disponible.");
        }

        var finalPath = Path.Combine(folder, baseName + ".zip");
        var partialPath = finalPath + ".partial";

        try
        {
            // Lectura compartida aunque Access tenga el archivo abierto.
            await using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1024 * 1024, useAsync: true))
            await using (var output = new FileStream(partialPath, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, useAsync: true))
            using (var zip = new ZipArchive(output, ZipArchiveMode.Create))
            {
                var entry = zip.CreateEntry(Path.GetFileName(source), CompressionLevel.Optimal);
                entry.LastWriteTime = File.GetLastWriteTime(source);
                await using var entryStream = entry.Open();
                await input.CopyToAsync(entryStream, cancellationToken);
            }

            // The .zip is built under a ".partial" name and only renamed once the archive is
            // closed, so a failed or cancelled copy never leaves a file that looks like a finished
            // backup or that retention would count.
            File.Move(partialPath, finalPath, overwrite: true);
            return finalPath;
        }
        finally
        {
            // Runs on both paths: after a successful move the partial file no longer exists, and
            // after a failure it removes the half-written file.
            TryDelete(partialPath);
        }
    }

    private static async Task<(string Path, int Tables, long Rows)> BackupMySqlAsync(BackupTarget target, ICredentialStore credentialStore, string folder, string baseName, CancellationToken cancellationToken)
    {
        var password = await ReadPasswordAsync(target, credentialStore, cancellationToken);
        var builder = new MySqlConnectionStringBuilder
        {
            Server = DatabaseHostHelper.NormalizeHost(target.Host),
            Port = (uint)(target.Port ?? 3306),
            Database = target.DatabaseName,
            UserID = target.Username,
            Password = password,
            AllowPublicKeyRetrieval = true,
            ConvertZeroDateTime = true,
            DefaultCommandTimeout = 0,
        };

        await using var connection = new MySqlConnection(builder.ConnectionString);
        await connection.OpenAsync(cancellationToken);

        (int Tables, long Rows) counts = default;
        // The counts are captured by the callback because WriteZippedScriptAsync only returns the
        // path.
        var finalPath = await WriteZippedScriptAsync(folder, baseName, (target.DatabaseName ?? "fenrino") + ".sql",
            async writer => counts = await SqlDumpWriter.WriteMySqlAsync(connection, target.DatabaseName ?? string.Empty, writer, cancellationToken),
            cancellationToken);
        return (finalPath, counts.Tables, counts.Rows);
    }

    private static async Task<(string Path, string Method, string? Message, BackupVerification? Verification)> BackupSqlServerAsync(BackupTarget target, ICredentialStore credentialStore, string folder, string baseName, CancellationToken cancellationToken)
    {
        var password = await ReadPasswordAsync(target, credentialStore, cancellationToken);
        // SQL Server uses "host,port" syntax for a non-default port, unlike the separate Port
        // property used for MySQL.
        var server = target.Port is { } port ? $"{target.Host},{port}" : target.Host;
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = server,
            InitialCatalog = target.DatabaseName ?? string.Empty,
            UserID = target.Username ?? string.Empty,
            Password = password,
            TrustServerCertificate = true,
        };

        await using var connection = new SqlConnection(builder.ConnectionString);
        await connection.OpenAsync(cancellationToken);

        string? fallbackReason = null;
        // Native .bak is attempted only when the server is this PC, because BACKUP DATABASE writes
        // the path from the server's side. A remote server would write to its own disk, not to
        // this folder.
        if (IsThisMachine(target.Host))
        {
            // BACKUP DATABASE escribe con los permisos del servicio SQLSERVER;
            // si no puede escribir ahí, se genera un script SQL.
            var bakPath = Path.Combine(folder, baseName + ".bak");
            try
            {
                await using var command = connection.CreateCommand();
                command.CommandTimeout = 0;
                // The database name is placed inside brackets with "]" doubled, because an
                // identifier cannot be passed as a parameter. COPY_ONLY keeps the backup from
                // disturbing the server's own backup chain.
                command.CommandText = $"BACKUP DATABASE [{(target.DatabaseName ?? string.Empty).Replace("]", "]]")}] TO DISK = @path WITH COPY_ONLY, INIT, CHECKSUM, NAME = @name";
                command.Parameters.AddWithValue("@path", bakPath);
                command.Parameters.AddWithValue("@name", $"Solvedex {DateTime.Now:yyyy-MM-dd HH:mm}");
                await command.ExecuteNonQueryAsync(cancellationToken);
                return (bakPath, "BACKUP DATABASE (.bak)", null,
                    Verification: await VerifyBakAsync(connection, bakPath, cancellationToken));
            }
            catch (SqlException exception)
            {
                Log.Warning(exception, "BACKUP DATABASE falló; se genera un script SQL");
                fallbackReason = "SQL Server no pudo escribir el .bak en esa carpeta (permiso del servicio de SQL Server); se generó un script SQL.";
                // The attempt may leave a partial .bak behind. It is removed so retention does not
                // count it as a valid backup, and a script is generated on the same open
                // connection instead.
                TryDelete(bakPath);
            }
        }

        (int tables, long rows) counts = default;
        var finalPath = await WriteZippedScriptAsync(folder, baseName, (target.DatabaseName ?? "fenrino") + ".sql",
            async writer => counts = await SqlDumpWriter.WriteSqlServerAsync(connection, target.DatabaseName ?? string.Empty, writer, cancellationToken),
            cancellationToken);
        var scriptMessage = $"{counts.tables} tablas, {counts.rows:N0} filas.";
        return (finalPath, "Script SQL (.zip)",
            fallbackReason is null ? "Servidor en otra PC o en la nube: se generó un script SQL. " + scriptMessage : fallbackReason + " " + scriptMessage,
            Verification: null);
    }

    private static async Task<string> ReadPasswordAsync(BackupTarget target, ICredentialStore credentialStore, CancellationToken cancellationToken)
    {
        // With no credential key an empty password is used. A key whose secret is missing fails
        // with instructions rather than trying to connect without it.
        if (string.IsNullOrWhiteSpace(target.CredentialKey))
        {
            return string.Empty;
        }

        return await credentialStore.GetSecretAsync(target.CredentialKey, cancellationToken)
            ?? throw new InvalidOperationException($"No se encontró la contraseña de «{target.Name}» en esta PC (Administrador de credenciales de Windows). Pulsa «Guardar configuración» en Backups de base de datos con este mismo usuario de Windows: se toma del catálogo de FENRINO.");
    }

    private static async Task<string> WriteZippedScriptAsync(string folder, string baseName, string entryName, Func<TextWriter, Task> write, CancellationToken cancellationToken)
    {
        var finalPath = Path.Combine(folder, baseName + ".zip");
        var partialPath = finalPath + ".partial";

        try
        {
            await using (var output = new FileStream(partialPath, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, useAsync: true))
            using (var zip = new ZipArchive(output, ZipArchiveMode.Create))
            {
                var entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
                await using var entryStream = entry.Open();
                // UTF-8 without a BOM is used so the script starts directly with SQL text.
                var writer = new StreamWriter(entryStream, new UTF8Encoding(false), 64 * 1024);
                await using (writer)
                {
                    await write(writer);
                    await writer.FlushAsync(cancellationToken);
                }
            }

            File.Move(partialPath, finalPath, overwrite: true);
            return finalPath;
        }
        finally
        {
            TryDelete(partialPath);
        }
    }

    /// <summary>Resultado de aplicar la línea de tiempo de retención: los archivos borrados y un texto breve para el registro del backup.</summary>
    public sealed record RetentionResult(IReadOnlyList<string> Deleted, string? Message);

    /// <summary>Resultado de comprobar que un archivo de backup se puede leer entero: <paramref name="Skipped" /> = no se pudo comprobar (sin error).</summary>
    public readonly record struct BackupVerification(bool Ok, string Message, bool Skipped = false);

    /// <summary>
    /// Retención de los backups de un mismo maestro, ordenados del más reciente al más
    /// viejo: se BORRA lo que quede fuera de los
    /// <paramref name="keepLast" /> más recientes (1 = el último) o con más de
    /// <paramref name="keepDays" /> días (0 no aplica ese criterio). No borra nunca el último
    /// backup por tiempo (red de seguridad: encender la PC tras días parada igual deja uno
    /// reciente). Solo archivos cuyo nombre es "&lt;prefijo&gt;&lt;aaaaMMdd_HHmmss&gt;.&lt;zip|bak&gt;".
    /// </summary>
    public static RetentionResult ApplyRetention(string folder, string prefix, int keepLast, int keepDays = 0, DateTime? now = null)
    {
        // With neither criterion active (keepLast < 1 and keepDays < 1) nothing is deleted. A
        // missing folder also returns an empty result instead of throwing.
        if ((keepLast < 1 && keepDays < 1) || !Directory.Exists(folder))
        {
            return new RetentionResult([], null);
        }

        var ownName = new Regex("^" + Regex.Escape(prefix) + @"(\d{8}_\d{6})\.(zip|bak)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // Only names that match the prefix plus a yyyyMMdd_HHmmss stamp and a .zip or .bak
        // extension are counted, so .partial files, probe files and other maestros' backups in the
        // same folder are never touched. Example: prefix "fenrino_" matches
        // "fenrino_20240102_030405.zip" but not "fenrino_extra_20240102_030405.zip".
        var backups = new DirectoryInfo(folder).GetFiles(prefix + "*")
            .Select(f => new { File = f, Match = ownName.Match(f.Name) })
            .Where(x => x.Match.Success)
            .OrderByDescending(x => x.File.Name, StringComparer.Ordinal)
            .Select(x => new
            {
                x.File,
                Stamp = DateTime.TryParseExact(x.Match.Groups[1].Value, "yyyyMMdd_HHmmss",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var when)
                    ? when
                    : x.File.LastWriteTime,
            })
            .ToList();

        var toDelete = new List<FileInfo>();
        if (keepLast >= 1)
        {
            toDelete.AddRange(backups.Skip(keepLast).Select(x => x.File));
        }

        if (keepDays >= 1)
        {
            var cutoff = (now ?? DateTime.Now).AddDays(-keepDays);
            // Skip(1) keeps the newest backup even when it is older than the cutoff. Example:
            // keepDays = 7 after the PC was off for ten days still leaves the last backup in
            // place.
            toDelete.AddRange(backups.Skip(1).Where(x => x.Stamp < cutoff).Select(x => x.File));
        }

        var deleted = new List<string>();
        // A file can be chosen by both criteria, so duplicates are removed before deleting. A file
        // that fails to delete is only logged, and the rest are still tried.
        foreach (var old in toDelete.DistinctBy(f => f.FullName))
        {
            try
            {
                old.Delete();
                deleted.Add(old.Name);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                Log.Warning(exception, "No se pudo borrar el backup antiguo {File}", old.FullName);
            }
        }

        if (deleted.Count == 0)
        {
            return new RetentionResult([], null);
        }

        var criteria = new List<string>();
        if (keepLast >= 1)
        {
            criteria.Add($"se conservan como máximo {keepLast}");
        }

        if (keepDays >= 1)
        {
            criteria.Add($"se borran los de más de {keepDays} días");
        }

        return new RetentionResult(deleted, $"Se borraron {deleted.Count} backup(s) antiguo(s) ({string.Join("; ", criteria)}).");
    }

    /// <summary>Comprueba que un .zip de backup se pueda leer entero: cada archivo cuadra con el tamaño y la suma de verificación CRC-32 que guarda el propio .zip.</summary>
    public static BackupVerification VerifyZip(string zipPath)
    {
        try
        {
            using var archive = ZipFile.OpenRead(zipPath);
            if (archive.Entries.Count == 0)
            {
                return new BackupVerification(false, "El .zip está vacío.");
            }

            var buffer = new byte[64 * 1024];
            long totalBytes = 0;
            foreach (var entry in archive.Entries)
            {
                using var stream = entry.Open();
                long bytes = 0;
                uint crc = 0;
                int count;
                // The CRC is computed independently here rather than relying on the archive
                // reader, so a corrupted entry shows up as a mismatch against the CRC stored in
                // the .zip.
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    bytes += count;
                    crc = Crc32Update(crc, buffer, count);
                }

                // An entry that reads as zero bytes is treated as a failure even when the header
                // also says zero, because an empty backup script or database copy is not usable.
                if (bytes != entry.Length || bytes == 0)
                {
                    return new BackupVerification(false, $"«{entry.Name}» no se leyó completo ({bytes:N0} de {entry.Length:N0} bytes).");
                }

                if (crc != entry.Crc32)
                {
                    return new BackupVerification(false, $"«{entry.Name}» está dañado (la suma de verificación CRC-32 no coincide).");
                }

                totalBytes += bytes;
            }

            var files = archive.Entries.Count == 1 ? "1 archivo" : $"{archive.Entries.Count} archivos";
            return new BackupVerification(true, $"Se leyó el .zip completo ({files}, {BackupRecord.FormatSize(totalBytes)} descomprimidos).");
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return new BackupVerification(false, $"No se pudo leer el .zip: {exception.Message}");
        }
    }

    private static readonly uint[] Crc32Table = BuildCrc32Table();

    private static uint[] BuildCrc32Table()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            var c = n;
            for (var k = 0; k < 8; k++)
            {
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            }

            table[n] = c;
        }

        return table;
    }

    /// <summary>CRC-32 del estándar de .zip, en incrementos de <paramref name="count" /> bytes del buffer.</summary>
    public static uint Crc32Update(uint crc, byte[] buffer, int count)
    {
        // The CRC is inverted on entry and on exit so calls can be chained. Start with 0, feed
        // each chunk, and the final value is the standard zip CRC-32.
        var value = ~crc;
        for (var i = 0; i < count; i++)
        {
            value = Crc32Table[(value ^ buffer[i]) & 0xFF] ^ (value >> 8);
        }

        return ~value;
    }

    private static async Task<BackupVerification> VerifyBakAsync(SqlConnection connection, string bakPath, CancellationToken cancellationToken)
    {
        try
        {
            await using var command = connection.CreateCommand();
            command.CommandTimeout = 0;
            command.CommandText = "RESTORE VERIFYONLY FROM DISK = @path WITH CHECKSUM";
            command.Parameters.AddWithValue("@path", bakPath);
            await command.ExecuteNonQueryAsync(cancellationToken);
            return new BackupVerification(true, "SQL Server confirmó que el backup se puede restaurar (RESTORE VERIFYONLY).");
        }
        catch (SqlException exception)
        {
            Log.Warning(exception, "RESTORE VERIFYONLY de {Path} falló", bakPath);
            return new BackupVerification(false, $"SQL Server no pudo comprobar el backup: {exception.Message}");
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
