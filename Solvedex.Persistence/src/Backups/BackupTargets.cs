using Solvedex.Application.Backups;
using Solvedex.Persistence.Integrations;

namespace Solvedex.Persistence.Backups;

/// <summary>Bases de la licencia convertidas en respaldos, con la conexión del catálogo de FENRINO de esta PC.</summary>
public static class BackupTargets
{
    /// <summary>
    /// El respaldo de una base de la licencia; null si su tipo no es Access, MySQL/MariaDB ni SQL Server.
    /// Se busca en el catálogo por nombre; si no está, queda sin poder marcarse y con el motivo.
    /// </summary>
    public static BackupTarget? FromLicense(LicensedDatabase database, Guid companyId,
        IReadOnlyList<FenrinoCatalogCompany> catalog, string? catalogError)
    {
        var type = database.Type.Trim().ToUpperInvariant();
        BackupEngineKind? engine = type switch
        {
            "ACCESS" or "MDB" or "MDH" or "ARCHIVO" => BackupEngineKind.Access,
            "MYSQL" or "MARIADB" => BackupEngineKind.MySql,
            "SQLSERVER" or "SQL SERVER" or "MSSQL" => BackupEngineKind.SqlServer,
            _ => null
        };
        if (engine is null) return null;

        var key = BackupTargetKeys.ForLicense(database.Id);
        var target = new BackupTarget
        {
            Key = key,
            Source = BackupTargetSource.License,
            Name = database.Name,
            LicenseDatabaseId = database.Id,
            Location = database.Location,
            Engine = engine.Value,
            CloudProvider = database.CloudProvider,
            Notes = database.Notes,
            FilePath = database.Path,
        };

        var company = catalog.FirstOrDefault(c => string.Equals(c.Name.Trim(), database.Name.Trim(), StringComparison.OrdinalIgnoreCase));
        if (company is null)
        {
            target.BlockedReason = string.IsNullOrEmpty(catalogError)
                ? "No está en el catálogo de FENRINO de esta PC."
                : catalogError;
            return target;
        }

        target.CatalogName = company.Name;
        target.FilePath = company.FilePath ?? target.FilePath;
        target.Host = company.Host;
        target.Port = company.Port;
        target.DatabaseName = company.DatabaseName;
        target.Username = company.Username;
        target.CredentialKey = engine == BackupEngineKind.Access ? null : $"Solvedex:Backup:{companyId}:{key}";
        return target;
    }

    /// <summary>Las dos entradas son la misma base: el mismo archivo, o el mismo servidor, puerto y base.</summary>
    public static bool SameServerDatabase(BackupTarget a, BackupTarget b)
    {
        if (a.Engine != b.Engine) return false;
        if (a.Engine == BackupEngineKind.Access)
            return !string.IsNullOrWhiteSpace(a.FilePath)
                   && string.Equals(Path.GetFullPath(a.FilePath), Path.GetFullPath(b.FilePath ?? string.Empty), StringComparison.OrdinalIgnoreCase);

        return !string.IsNullOrWhiteSpace(a.DatabaseName)
               && string.Equals(DatabaseHostHelper.NormalizeHost(a.Host), DatabaseHostHelper.NormalizeHost(b.Host), StringComparison.OrdinalIgnoreCase)
               && a.Port == b.Port
               && string.Equals(a.DatabaseName, b.DatabaseName, StringComparison.OrdinalIgnoreCase);
    }
}
