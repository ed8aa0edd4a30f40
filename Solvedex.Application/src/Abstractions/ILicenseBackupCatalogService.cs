using Solvedex.Application.Backups;

namespace Solvedex.Application.Abstractions;

/// <summary>
/// Consulta al servidor de licencias las bases de datos autorizadas para backup.
/// </summary>
public interface ILicenseBackupCatalogService
{
    Task<LicensedDatabasesResult> GetDatabasesAsync(string apiUrl, string token, CancellationToken cancellationToken = default);
}
