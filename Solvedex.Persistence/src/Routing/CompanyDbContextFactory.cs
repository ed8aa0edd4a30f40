using System.Collections.Concurrent;
using Solvedex.Application.Abstractions;
using Solvedex.Persistence.CompanyDb;
using Solvedex.Persistence.Master;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.Routing;

/// <summary>
/// Fábrica de <see cref="CompanyDbContext"/> por empresa. Fase 0A, sección 7.4.
///
/// Resuelve la conexión de la empresa (host/puerto/nombre/usuario desde la
/// BD Maestra + password desde Windows Credential Manager) y aplica las
/// migraciones la primera vez que se abre la base de una ejercicio
/// (decisión Codex, fase 0B.5).
///
/// Las migraciones son idempotentes en el sentido de `context.Database.MigrateAsync()`:
/// si la base ya está en la última migración, no hace nada.
///
/// El proveedor MySQL/MariaDB se autodetecta con `ServerVersion.AutoDetect` al
/// crear el contexto (abre una conexión real al servidor del ejercicio).
/// Si la migración falla, el contexto NO se registra como migrado, así que el
/// siguiente intento lo reintenta.
/// </summary>
public class CompanyDbContextFactory : ICompanyDbContextFactory
{
    private readonly MasterDbContext _masterDbContext;
    private readonly ICredentialStore _credentialStore;
    private readonly DatabaseProvider _databaseProvider;
    /// <summary>
    /// Static so that every factory instance shares it; this bounds migration to once per company
    /// per process, not per factory.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, bool> _migratedCompanies = new();

    /// <summary>
    /// One lock per company, so callers wait for an in-progress migration to finish.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, SemaphoreSlim> _migrationLocks = new();

    public CompanyDbContextFactory(
        MasterDbContext masterDbContext,
        ICredentialStore credentialStore,
        DatabaseProvider databaseProvider)
    {
        _masterDbContext = masterDbContext;
        _credentialStore = credentialStore;
        _databaseProvider = databaseProvider;
    }

    public async Task<CompanyDbContext> CreateAsync(Guid companyId, CancellationToken cancellationToken = default)
    {
        var company = await _masterDbContext.Companies.FindAsync([companyId], cancellationToken)
            ?? throw new InvalidOperationException($"La empresa '{companyId}' no está registrada en la BD Maestra.");

        if (!company.IsActive)
            throw new InvalidOperationException($"La empresa '{company.RazonSocial}' está inactiva.");

        var optionsBuilder = new DbContextOptionsBuilder<CompanyDbContext>();

        // Access needs no stored password. DatabaseName holds the file path, which is passed to
        // BuildAccess.
        if (_databaseProvider == DatabaseProvider.Access)
        {
            var connectionString = DatabaseConnectionStringBuilder.BuildAccess(company.DatabaseName);
            optionsBuilder.UseJetOleDb(
                connectionString,
                jet => jet.MigrationsAssembly("Solvedex.Persistence.Migrations.Access.Company"));
            optionsBuilder.AddInterceptors(JetDecimalParameterInterceptor.Instance);
            optionsBuilder.AddInterceptors(JetOpenRetryInterceptor.Instance);
            optionsBuilder.ConfigureWarnings(w => w.Ignore(Microsoft.EntityFrameworkCore.Diagnostics.RelationalEventId.PendingModelChangesWarning));
        }
        else
        {
            var credentialKey = GetCredentialKey(companyId);
            var password = await _credentialStore.GetSecretAsync(credentialKey, cancellationToken)
                ?? throw new InvalidOperationException(
                    $"No se encontró la credencial '{credentialKey}' en Windows Credential Manager " +
                    $"para la empresa '{company.RazonSocial}'. Debe registrarse antes de poder conectarse " +
                    """a su base de datos operativa (Fase 0A, sección 12).""");

            var connectionString = BuildConnectionString(_databaseProvider, company, password);

            if (_databaseProvider == DatabaseProvider.SqlServer)
            {
                optionsBuilder.UseSqlServer(
                    connectionString,
                    sql => sql.MigrationsAssembly("Solvedex.Persistence.Migrations.SqlServer.Company"));
            }
            else
            {
                // AutoDetect opens a real connection, so a server that cannot be reached fails
                // here, before any migration.
                var serverVersion = ServerVersion.AutoDetect(connectionString);
                // No migrations assembly is given for MySQL, so EF looks in the assembly that
                // contains CompanyDbContext.
                optionsBuilder.UseMySql(connectionString, serverVersion);
            }
        }

        var context = new CompanyDbContext(optionsBuilder.Options);

        // Decisión Codex (fase 0B.5): ensure/bootstrap - aplicar la última
        // migración la primera vez que se abre la BD de negocio de un
        // ejercicio (sin CLI aparte para entregar ni instalar).
        var migrationLock = _migrationLocks.GetOrAdd(companyId, _ => new SemaphoreSlim(1, 1));
        await migrationLock.WaitAsync(cancellationToken);
        try
        {
            if (_migratedCompanies.TryAdd(companyId, true))
            {
                try
                {
                    try
                    {
                        await context.Database.MigrateAsync(cancellationToken);
                    }
                    catch (Exception ex) when (IsStaleMigrationLock(ex))
                    {
                        // The lock row survives a crashed migration and makes the next attempt fail
                        // with a duplicate-index error. It is cleared once, then migration is retried
                        // a single time.
                        await ReleaseStaleMigrationLockAsync(context, cancellationToken);
                        await context.Database.MigrateAsync(cancellationToken);
                    }
                }
                catch
                {
                    // Removing the claim lets the next CreateAsync try again. The context is not
                    // disposed on this path.
                    _migratedCompanies.TryRemove(companyId, out _);
                    throw;
                }
            }
        }
        finally
        {
            migrationLock.Release();
        }

        return context;
    }

    private static bool IsStaleMigrationLock(Exception ex)
    {
        // Walks the inner exceptions, because the provider error is usually wrapped. The English
        // and both Spanish spellings cover localized Jet messages.
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            var message = current.Message ?? string.Empty;
            if (message.Contains("duplicate values in the index", StringComparison.OrdinalIgnoreCase)
                || message.Contains("valores duplicados en el índice", StringComparison.OrdinalIgnoreCase)
                || message.Contains("valores duplicados en el indice", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static async Task ReleaseStaleMigrationLockAsync(
        CompanyDbContext context,
        CancellationToken ct)
    {
        // Backtick quoting suits MySQL and bracket quoting suits Jet and SQL Server. The first
        // statement that succeeds stops the loop, and any failure is swallowed so the retried
        // migration reports the real error.
        string[] clearTable =
        [
            "DELETE FROM `__EFMigrationsLock`",
            "DELETE FROM [__EFMigrationsLock]"
        ];

        foreach (var sql in clearTable)
        {
            try
            {
                await context.Database.ExecuteSqlRawAsync(sql, ct);
                break;
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Construye la clave que se usa en Windows Credential Manager para
    /// guardar el password de una empresa concreta.
    /// </summary>
    public static string GetCredentialKey(Guid companyId) => $"Solvedex:MySQL:Company:{companyId}";

    /// <summary>
    /// Construye la cadena de conexión de la base de una empresa del ejercicio
    /// concreto, con el password indicado.
    /// </summary>
    public static string BuildConnectionString(DatabaseProvider provider, Solvedex.Domain.Entities.Company company, string password)
    {
        if (provider == DatabaseProvider.Access)
        {
            return DatabaseConnectionStringBuilder.BuildAccess(company.DatabaseName);
        }

        return DatabaseConnectionStringBuilder.Build(
            provider: provider,
            host: company.Host,
            port: company.Port,
            database: company.DatabaseName,
            username: company.DatabaseUsername,
            password: password,
            useSsl: company.UseSsl);
    }

    /// <summary>
    /// Same as BuildConnectionString but without a database name, to connect to the server alone,
    /// for example before the database exists.
    /// </summary>
    public static string BuildServerConnectionString(DatabaseProvider provider, Solvedex.Domain.Entities.Company company, string password)
    {
        return DatabaseConnectionStringBuilder.BuildServerOnly(
            provider: provider,
            host: company.Host,
            port: company.Port,
            username: company.DatabaseUsername,
            password: password,
            useSsl: company.UseSsl);
    }
}
