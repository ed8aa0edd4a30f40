using Solvedex.Persistence.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Serilog;

namespace Solvedex.Persistence.Master;

/// <summary>
/// Operaciones sobre el archivo de la base <c>Master</c>: elegir el archivo (configuración local por PC) y
/// validarlo. La base maestra es un Access único de Solvedex; este archivo solo identifica y valida la ruta.
/// </summary>
public static class MasterDatabaseFile
{
    /// <summary>
    /// Aviso que deja Solvedex en una base maestra que ya no está en uso: la primera línea es la ruta
    /// nueva. Si la ruta nueva existe, se usa sola — así se cambia de ubicación sin abrir el selector
    /// en cada PC.
    /// </summary>
    public const string RedirectSuffix = ".MOVIDA.txt";

    /// <summary>
    /// Abre la base en <paramref name="path"/> y comprueba que es la base principal de Solvedex: se puede
    /// abrir, tiene el historial de migraciones y al menos un usuario.
    /// No guarda nada: es la respuesta que la pantalla de elección muestra antes de usar el archivo.
    /// </summary>
    public static async Task<MasterDatabaseCheck> ValidateAccessAsync(string path, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return new MasterDatabaseCheck("Elige el archivo de la base.");
        }

        if (!File.Exists(path))
        {
            return new MasterDatabaseCheck($"No se encuentra el archivo {path}.");
        }

        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension != ".accdb" && extension != ".mdb")
        {
            return new MasterDatabaseCheck("El archivo tiene que ser una base de Access (.accdb o .mdb).");
        }

        try
        {
            var options = new DbContextOptionsBuilder<MasterDbContext>()
                .UseJetOleDb(
                    DatabaseConnectionStringBuilder.BuildAccess(path),
                    jet => jet.MigrationsAssembly("Solvedex.Persistence.Migrations.Access.Master"))
                .AddInterceptors(JetDecimalParameterInterceptor.Instance)
                .ConfigureWarnings(w => w.Ignore(RelationalEventId.PendingModelChangesWarning))
                .Options;

            await using var context = new MasterDbContext(options);

            if (!(await context.Database.CanConnectAsync(cancellationToken)))
            {
                return new MasterDatabaseCheck("El archivo no se pudo abrir.");
            }

            var applied = await context.Database.GetAppliedMigrationsAsync(cancellationToken);
            // A file with no migration history can still open as Access, so this separates a
            // foreign Access file from a Solvedex one.
            if (!applied.Any())
            {
                return new MasterDatabaseCheck("El archivo abre, pero no es la base principal de Solvedex.");
            }

            var companies = await context.Companies
                .AsNoTracking()
                .CountAsync(cancellationToken);
            var users = await context.Users
                .AsNoTracking()
                .CountAsync(cancellationToken);

            // Zero users is rejected even with migrations applied; zero companies is accepted and
            // only reported.
            if (users == 0)
            {
                return new MasterDatabaseCheck("El archivo abre, pero no tiene usuarios: no parece la base principal de Solvedex.");
            }

            return new MasterDatabaseCheck(null, companies, users);
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Base maestra: el archivo {Path} no es una base maestra válida", path);
            // GetBaseException exposes the innermost provider message, which is usually the one
            // that names the real cause.
            return new MasterDatabaseCheck($"El archivo no es la base principal de Solvedex o no se pudo abrir: {exception.GetBaseException().Message}");
        }
        finally
        {
            // Runs on every outcome, including early returns, so the validation connection does
            // not keep the chosen file open afterwards.
            CompanyDatabaseFile.ReleasePooledConnections();
        }
    }

    /// <summary>
    /// Nombres de equipo que figuran en el .laccdb de la base: cada fila lo escribe Access al
    /// abrir la base y la borra al cerrarla, así que las que sobran con la base cerrada se
    /// fueron sin cerrar (cierre forzado, PC apagada). Access rellena el nombre al máximo y no
    /// limpia al abrir, por eso se usan las filas que existen de verdad y no se rellena nada.
    /// </summary>
    public static IReadOnlyList<string> MachinesInLockFile(string databasePath)
    {
        var lockPath = System.IO.Path.ChangeExtension(
            databasePath,
            databasePath.EndsWith(".mdb", StringComparison.OrdinalIgnoreCase) ? ".ldb" : ".laccdb");

        try
        {
            if (!File.Exists(lockPath))
            {
                return [];
            }

            byte[] content;
            // Access keeps the lock file open while the base is in use; sharing ReadWrite and
            // Delete lets this read happen without blocking Access or being blocked by it.
            using (var source = new FileStream(lockPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var memory = new MemoryStream())
            {
                // The file is copied whole into memory first, so the slot walk never reads a
                // stream that Access may be rewriting.
                source.CopyTo(memory);
                content = memory.ToArray();
            }

            const int slotLength = 64;
            const int nameLength = 32;
            var names = new List<string>();
            // Each 64-byte slot starts with a 32-byte machine name; only whole name fields are
            // read, so a trailing partial slot is skipped.
            for (var offset = 0; offset + nameLength <= content.Length; offset += slotLength)
            {
                // Access pads the name field, so the text is cut at the first NUL and trimmed; an
                // all-padding slot yields an empty name and is dropped.
                var name = System.Text.Encoding.ASCII.GetString(content, offset, nameLength)
                    .Split('\0')[0]
                    .Trim();

                // The same machine can hold more than one row, so names are compared without case
                // and kept only once.
                if (name.Length > 0 && !names.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    names.Add(name);
                }
            }

            return names;
        }
        catch (Exception exception)
        {
            Log.Debug(exception, "Base maestra: no se pudo leer {Path}", lockPath);
            return [];
        }
    }

    /// <summary>
    /// For example, C:\Datos\Master.accdb gives C:\Datos\Master.accdb.MOVIDA.txt next to the old
    /// base.
    /// </summary>
    public static string RedirectPath(string oldDatabasePath) => oldDatabasePath + RedirectSuffix;

    public static void WriteRedirect(string oldDatabasePath, string newDatabasePath)
    {
        var text = string.Concat(
            newDatabasePath, Environment.NewLine,
            Environment.NewLine,
            $"La base principal de Solvedex se movió el {DateTime.Now:dd/MM/yyyy HH:mm} desde la PC {Environment.MachineName}.", Environment.NewLine,
            "Solvedex lee la primera línea de este archivo para cambiar la ruta solo. No lo borres hasta que todas las PCs hayan abierto Solvedex una vez.");

        // ReadRedirect takes the path from the first line, so the new path must stay alone on that
        // line.
        File.WriteAllText(RedirectPath(oldDatabasePath), text, System.Text.Encoding.UTF8);
    }

    /// <summary>
    /// Ruta nueva que deja Solvedex cuando la base antigua ya no está en uso, o null si no hay aviso, si
    /// el aviso apunta a la misma base o si la ruta nueva tampoco existe.
    /// </summary>
    public static string? ReadRedirect(string oldDatabasePath)
    {
        try
        {
            var redirectPath = RedirectPath(oldDatabasePath);
            if (!File.Exists(redirectPath))
            {
                return null;
            }

            // Only the first line is the path; the rest of the notice is text for people and is
            // ignored.
            var firstLine = File.ReadLines(redirectPath).FirstOrDefault()?.Trim();
            if (string.IsNullOrWhiteSpace(firstLine))
            {
                return null;
            }

            // A notice that points back to the same base would make every PC redirect to itself
            // forever, so it is ignored.
            if (string.Equals(Path.GetFullPath(firstLine), Path.GetFullPath(oldDatabasePath), StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // The notice is only followed once the new file is reachable from this PC; otherwise
            // the old path stays in use.
            return File.Exists(firstLine) ? firstLine : null;
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Base maestra: no se pudo leer el aviso de traslado de {Path}", oldDatabasePath);
            return null;
        }
    }
}
