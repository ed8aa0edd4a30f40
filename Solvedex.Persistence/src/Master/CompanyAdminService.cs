using Solvedex.Application.Abstractions;
using Solvedex.Application.Licensing;
using Solvedex.Application.Security;
using Solvedex.Domain.Entities;
using Solvedex.Persistence.CompanyDb;
using Solvedex.Persistence.Routing;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using Serilog;

namespace Solvedex.Persistence.Master;

/// <summary>
/// Implementación de <see cref="ICompanyAdminService"/> contra la Maestra.
/// Genera el GUID de la empresa (.NET), copia identificación y parámetros, y deja
/// la fila marcada como activa. Crea la base operativa con sus migraciones y guarda
/// la contraseña en el baúl local.
///
/// <para>
/// La baja de una empresa se hace por <see cref="DeactivateCompanyAsync"/>, sin borrar nada.
/// </para>
///
/// <para>
/// El <see cref="DatabaseProvider"/> inyectado describe la BASE OPERATIVA de cada
/// empresa, no la maestra.
/// </para>
/// </summary>
public class CompanyAdminService : ICompanyAdminService
{
    private readonly MasterDbContext _db;
    private readonly ICredentialStore _credentialStore;
    private readonly DatabaseProvider _databaseProvider;

    public CompanyAdminService(
        MasterDbContext db,
        ICredentialStore credentialStore,
        DatabaseProvider databaseProvider)
    {
        _db = db;
        _credentialStore = credentialStore;
        _databaseProvider = databaseProvider;
    }

    public async Task<(string? Ruc, string? Name)> GetCompanyIdentifiersAsync(
        Guid companyId,
        CancellationToken cancellationToken = default)
    {
        // An unknown Id gives (null, null) rather than an exception.
        var company = await _db.Companies.FindAsync([companyId], cancellationToken);
        return (company?.RUC, company?.RazonSocial);
    }

    public async Task UpdateCompanyDatabasePathAsync(
        Guid companyId,
        string newPath,
        CancellationToken cancellationToken = default)
    {
        // A null or whitespace path is rejected before the company is loaded, so a bad value never
        // reaches the log or the audit trail.
        var value = (newPath ?? string.Empty).Trim();
        if (value.Length == 0)
        {
            throw new ArgumentException("Falta la ruta de la base.");
        }

        var company = await _db.Companies.FindAsync([companyId], cancellationToken)
            ?? throw new ArgumentException("La empresa no existe.");

        // The old value is captured before it is overwritten, so the log and the audit can show
        // both.
        var old = company.DatabaseName;
        // Bitácora: el cambio de ruta queda registrado junto con el equipo que lo hizo.
        Log.Information("Empresa {Id} ({Empresa}): base «{Old}» → «{New}» (desde {Pc})",
            companyId, company.RazonSocial, old, value, Environment.MachineName);
        company.DatabaseName = value;

        await _db.SaveChangesAsync(cancellationToken);

        // The audit runs only after a successful save; a failed save leaves no audit entry.
        Solvedex.Application.Auditing.AuditTrail.Record(
            "Configuracion.BaseEmpresa",
            $"Cambió la base de {company.RazonSocial}: {old} → {value} (desde {Environment.MachineName})");
    }

    public async Task UpdateRazonSocialAsync(
        Guid companyId,
        string razonSocial,
        CancellationToken cancellationToken = default)
    {
        // The name is trimmed before saving, so surrounding spaces never reach the master.
        var value = (razonSocial ?? string.Empty).Trim();
        if (value.Length == 0)
        {
            throw new ArgumentException("La razón social no puede quedar vacía.");
        }

        var company = await _db.Companies.FindAsync([companyId], cancellationToken)
            ?? throw new ArgumentException("La empresa no existe.");

        Log.Information("Empresa {Id}: razón social «{Old}» → «{New}»",
            companyId, company.RazonSocial, value);
        company.RazonSocial = value;

        await _db.SaveChangesAsync(cancellationToken);
    }

    /// <inheritdoc />
    /// <remarks>
    /// Si <paramref name="request"/>.LicenseToken o
    /// <paramref name="request"/>.LicenseApiUrl llegan en blanco, la empresa
    /// nace sin configuración de licencia.
    ///
    /// <para><b>Antes de crear:</b> se busca otra empresa con el mismo RUC
    /// (<c>AsNoTracking</c>). Si existe, se lanza
    /// <see cref="CompanyAlreadyRegisteredException"/> con la info del duplicado
    /// para que la UI decida mostrarla, reactivarla o cancelar. Si no existe,
    /// se crea la fila nueva normalmente.</para>
    /// </remarks>
    public async Task<Guid> CreateCompanyAsync(
        CreateCompanyRequest request,
        CancellationToken cancellationToken = default)
    {
        var ruc = (request.RUC ?? string.Empty).Trim();

        // The lookup ignores IsActive, so a deactivated company with the same RUC also blocks
        // creation. An RUC that is blank or only spaces is trimmed to empty and matches any other
        // company stored with an empty RUC.
        var existing = await _db.Companies
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.RUC == ruc, cancellationToken);

        if (existing is not null)
        {
            throw new CompanyAlreadyRegisteredException(
                existing.Id, ruc, existing.RazonSocial, existing.IsActive);
        }

        // CreatedAt is in UTC, the same as UpdatedAt in the activation methods.
        var company = new Company
        {
            Id = Guid.NewGuid(),
            RUC = ruc,
            RazonSocial = request.RazonSocial,
            Host = request.Host,
            Port = request.Port,
            DatabaseName = request.DatabaseName,
            DatabaseUsername = request.DatabaseUsername,
            UseSsl = request.UseSsl,
            // La empresa queda activa desde su creación.
            IsActive = true,
            CreatedAt = DateTime.UtcNow
        };

        // Base operativa primero: si falla, no queda fila en la maestra sin base detrás.
        await ProvisionOperationalDatabaseAsync(_databaseProvider, company, request.DatabasePassword, cancellationToken);

        _db.Companies.Add(company);
        await _db.SaveChangesAsync(cancellationToken);

        // La contraseña de la base operativa se guarda en el baúl local bajo la clave de la empresa.
        var credKey = CompanyDbContextFactory.GetCredentialKey(company.Id);
        // The password is stored only after the master row is saved, because the key is derived
        // from the new company Id. If this call fails, the row and database exist without a stored
        // password.
        await _credentialStore.SetSecretAsync(credKey, request.DatabasePassword, cancellationToken);

        // License settings are written only when both the URL and the token are present; if only
        // one arrives, neither is stored.
        if (!string.IsNullOrWhiteSpace(request.LicenseApiUrl)
            && !string.IsNullOrWhiteSpace(request.LicenseToken))
        {
            company.LicenseApiUrl = NormalizeLicenseApiUrl(request.LicenseApiUrl);
            await _credentialStore.SetSecretAsync(
                GetLicenseCredentialKey(company.Id),
                LicenseTokenText.Clean(request.LicenseToken),
                cancellationToken);
            // The company is already tracked after the earlier save, so this second save only
            // writes LicenseApiUrl. The token itself goes to the credential store, never to the
            // master.
            await _db.SaveChangesAsync(cancellationToken);
        }

        return company.Id;
    }

    public async Task UpdateLicenseCredentialsAsync(
        Guid companyId, string apiUrl, string token, CancellationToken cancellationToken = default)
    {
        // The URL is saved to the master before the token goes to the store. If the store fails,
        // the new URL remains with the previous token.
        var company = await _db.Companies.FindAsync([companyId], cancellationToken)
            ?? throw new InvalidOperationException("La empresa no existe.");
        company.LicenseApiUrl = NormalizeLicenseApiUrl(apiUrl);

        await _db.SaveChangesAsync(cancellationToken);
        await _credentialStore.SetSecretAsync(
            GetLicenseCredentialKey(companyId), LicenseTokenText.Clean(token), cancellationToken);

        // Bitácora: el cambio de licencia queda registrado junto con el equipo que lo hizo.
        Solvedex.Application.Auditing.AuditTrail.Record(
            "Configuracion.Licencia",
            $"Actualizó la licencia de {company.RazonSocial} en {Environment.MachineName}");
    }

    private static string? NormalizeLicenseApiUrl(string? url)
    {
        var clean = url!.Trim().TrimEnd('/');
        if (clean.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
        {
            clean = clean[..^"/api".Length].TrimEnd('/');
        }

        return clean;
    }

    /// <summary>
    /// The key depends only on the company Id, so a company has a single license token, and a new
    /// one replaces the old.
    /// </summary>
    public static string GetLicenseCredentialKey(Guid companyId) =>
        $"Solvedex:FenrinoLicense:Company:{companyId}";

    /// <summary>
    /// Crea (o verifica) la base desde cero y la deja con el esquema aplicado.
    /// El CREATE DATABASE previo solo corre para SQL Server y MySQL; en Access
    /// basta con crear la carpeta del archivo antes de migrar.
    /// </summary>
    private static async Task ProvisionOperationalDatabaseAsync(
        DatabaseProvider provider, Company company, string password, CancellationToken cancellationToken)
    {
        // Access needs no CREATE DATABASE step; the migration creates the file itself.
        if (provider == DatabaseProvider.Access)
        {
            // A bare file name gives an empty directory, so no folder is created and the file is
            // resolved against the current directory.
            var accessDirectory = Path.GetDirectoryName(company.DatabaseName);
            if (!string.IsNullOrEmpty(accessDirectory))
            {
                Directory.CreateDirectory(accessDirectory);
            }

            var accessConnectionString = DatabaseConnectionStringBuilder.BuildAccess(company.DatabaseName);
            var accessOptions = new DbContextOptionsBuilder<CompanyDbContext>()
                .UseJetOleDb(accessConnectionString, jet =>
                    jet.MigrationsAssembly("Solvedex.Persistence.Migrations.Access.Company"))
                .AddInterceptors(JetDecimalParameterInterceptor.Instance)
                .ConfigureWarnings(w => w.Ignore(
                    Microsoft.EntityFrameworkCore.Diagnostics.RelationalEventId.PendingModelChangesWarning));

            await using var db = new CompanyDbContext(accessOptions.Options);
            await db.Database.MigrateAsync(cancellationToken);
            return;
        }

        // This connection targets the server, not the company database, because that database may
        // not exist yet when CREATE DATABASE runs.
        var serverConnectionString = CompanyDbContextFactory.BuildServerConnectionString(provider, company, password);
        var createSql = DatabaseConnectionStringBuilder.BuildCreateDatabaseSql(provider, company.DatabaseName);

        if (provider == DatabaseProvider.SqlServer)
        {
            await using var connection = new SqlConnection(serverConnectionString);
            await connection.OpenAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            command.CommandText = createSql;
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        else
        {
            await using var connection = new MySqlConnection(serverConnectionString);
            await connection.OpenAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            command.CommandText = createSql;
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        // Unlike the server string above, this one points at the new database itself, which
        // migrations need.
        var connectionString = CompanyDbContextFactory.BuildConnectionString(provider, company, password);
        var dbOptions = new DbContextOptionsBuilder<CompanyDbContext>();
        if (provider == DatabaseProvider.SqlServer)
        {
            dbOptions.UseSqlServer(connectionString, sql =>
                sql.MigrationsAssembly("Solvedex.Persistence.Migrations.SqlServer.Company"));
        }
        else
        {
            // La versión del servidor se detecta desde la propia conexión.
            dbOptions.UseMySql(connectionString, ServerVersion.AutoDetect(connectionString));
        }

        await using var operationalDb = new CompanyDbContext(dbOptions.Options);
        await operationalDb.Database.MigrateAsync(cancellationToken);
    }

    public async Task GrantAccessAsync(Guid userId, Guid companyId, CancellationToken cancellationToken = default)
    {
        // The existence check and the insert are separate steps, so two concurrent grants can both
        // pass the check.
        var alreadyGranted = await _db.UserCompanies.AnyAsync(
            uc => uc.UserId == userId && uc.CompanyId == companyId, cancellationToken);
        if (alreadyGranted)
        {
            // Idempotente: conceder un acceso ya concedido no es un error.
            return;
        }

        _db.UserCompanies.Add(new UserCompany { UserId = userId, CompanyId = companyId });
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task RevokeAccessAsync(Guid userId, Guid companyId, CancellationToken cancellationToken = default)
    {
        // Idempotente, simétrico con GrantAccessAsync: revocar un acceso que no existe no es un error.
        var access = await _db.UserCompanies
            .FirstOrDefaultAsync(uc => uc.UserId == userId && uc.CompanyId == companyId, cancellationToken);
        if (access is null)
        {
            return;
        }

        _db.UserCompanies.Remove(access);
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task<IReadOnlySet<Guid>> GetAccessibleCompanyIdsAsync(
        Guid userId, CancellationToken cancellationToken = default)
    {
        // This reads only the access rows and ignores IsActive, so inactive companies are included
        // too.
        var ids = await _db.UserCompanies
            .Where(uc => uc.UserId == userId)
            .Select(uc => uc.CompanyId)
            .ToListAsync(cancellationToken);

        // Duplicate access rows, if any, collapse into a single Id.
        return ids.ToHashSet();
    }

    /// <inheritdoc />
    /// <remarks>
    /// Devuelve todas las empresas activas de la maestra, sin filtrar por el acceso
    /// de ningún usuario.
    /// </remarks>
    public async Task<IReadOnlyList<CompanySummary>> ListAllCompaniesAsync(
        CancellationToken cancellationToken = default)
    {
        // Only active companies are returned; inactive ones are listed by
        // ListInactiveCompaniesAsync, per user.
        return await _db.Companies
            .Where(c => c.IsActive)
            .Select(c => new CompanySummary
            {
                CompanyId = c.Id,
                RUC = c.RUC,
                RazonSocial = c.RazonSocial,
                IsActive = c.IsActive
            })
            .ToListAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task DeactivateCompanyAsync(Guid companyId, CancellationToken cancellationToken = default)
    {
        var company = await _db.Companies.FindAsync([companyId], cancellationToken)
            ?? throw new InvalidOperationException("La empresa no existe.");

        // This is a soft delete: access rows, credentials and the operational database are left as
        // they are, so ReactivateCompanyAsync can restore the company.
        company.IsActive = false;
        company.UpdatedAt = DateTime.UtcNow;

        await _db.SaveChangesAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task ReactivateCompanyAsync(Guid companyId, CancellationToken cancellationToken = default)
    {
        var company = await _db.Companies.FindAsync([companyId], cancellationToken)
            ?? throw new InvalidOperationException("La empresa no existe.");

        // Calling this on a company that is already active still updates UpdatedAt.
        company.IsActive = true;
        company.UpdatedAt = DateTime.UtcNow;

        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<CompanySummary>> ListInactiveCompaniesAsync(
        Guid userId, CancellationToken cancellationToken = default)
    {
        // The inner join drops access rows whose company is missing, and the filter keeps only
        // inactive companies the user can access.
        return await _db.UserCompanies
            .Where(uc => uc.UserId == userId)
            .Join(
                _db.Companies,
                uc => uc.CompanyId,
                c => c.Id,
                (uc, c) => new { uc, c })
            .Where(pair => !pair.c.IsActive)
            .Select(pair => new CompanySummary
            {
                CompanyId = pair.c.Id,
                RUC = pair.c.RUC,
                RazonSocial = pair.c.RazonSocial,
                IsActive = pair.c.IsActive
            })
            .ToListAsync(cancellationToken);
    }
}
