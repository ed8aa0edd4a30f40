using EntityFrameworkCore.Jet;
using Solvedex.Persistence.CompanyDb;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Serilog;

namespace Solvedex.Persistence.Routing;

/// <summary>
/// Comprobaciones sobre el archivo de la base de una empresa Access (.accdb / .mdb),
/// que a diferencia de MySQL y SQL Server es un fichero local y no un
/// servidor.
/// </summary>
public static class CompanyDatabaseFile
{
    /// <summary>
    /// Returns true when the file cannot be opened exclusively for read and write, whether because
    /// another process holds it or because access is denied. A missing file raises
    /// FileNotFoundException, which is not caught here.
    /// </summary>
    public static bool IsInUse(string path)
    {
        // Pooled OLE DB connections from this process would otherwise keep the file open and make
        // it look in use.
        ReleasePooledConnections();

        try
        {
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.ReadWrite,
                FileShare.None);
            return false;
        }
        catch (IOException)
        {
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
    }

    /// <summary>
    /// Failures are only logged at debug level, so callers can invoke this in finally blocks
    /// without masking their own result.
    /// </summary>
    public static void ReleasePooledConnections()
    {
        try
        {
            global::System.Data.OleDb.OleDbConnection.ReleaseObjectPool();
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "No se pudo liberar el pool de conexiones OLE DB");
        }
    }

    /// <summary>
    /// Abre la base con <c>CompanyDbContext</c> y comprueba que abre y que
    /// tiene la estructura que Solvedex espera. Una base ajena o una copia a
    /// medias no entran. Devuelve null si la base es valida, o el mensaje
    /// para el usuario si no lo es.
    /// </summary>
    public static async Task<string?> ValidateAccessAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(path))
            return "Elige el archivo de la base.";

        if (!File.Exists(path))
            return $"No se encuentra el archivo {path}.";

        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension is not (".accdb" or ".mdb"))
            return "El archivo tiene que ser una base de Access (.accdb o .mdb).";

        try
        {
            // The retry interceptor is deliberately not added here; a file that fails to open
            // should be reported at once, not retried.
            var options = new DbContextOptionsBuilder<CompanyDbContext>()
                .UseJetOleDb(
                    DatabaseConnectionStringBuilder.BuildAccess(path),
                    jet => jet.MigrationsAssembly("Solvedex.Persistence.Migrations.Access.Company"))
                .AddInterceptors(JetDecimalParameterInterceptor.Instance)
                .ConfigureWarnings(w => w.Ignore(RelationalEventId.PendingModelChangesWarning))
                .Options;

            await using var context = new CompanyDbContext(options);
            if (!await context.Database.CanConnectAsync(cancellationToken))
                return "El archivo no se pudo abrir.";

            var applied = await context.Database.GetAppliedMigrationsAsync(cancellationToken);
            // A readable Access file with no applied migrations opens fine but was not created by
            // these migrations.
            if (!applied.Any())
                return "El archivo abre, pero no es una base de empresa de Solvedex.";

            // Queries a real table so that a half-copied file, or a file with the migration
            // history but no schema, fails here rather than later.
            _ = await context.Settings.AsNoTracking().CountAsync(cancellationToken);
            return null;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Base de empresa: el archivo {Path} no es una base de Solvedex válida", path);
            return $"El archivo no es una base de empresa de Solvedex o no se pudo abrir: {ex.GetBaseException().Message}";
        }
        finally
        {
            // Runs on every path, including early returns inside the try, so the validated file is
            // not left locked by the pool.
            ReleasePooledConnections();
        }
    }
}
