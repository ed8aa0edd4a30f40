// Stand-in for the licence server's list of databases authorised for backup: with no server to ask,
// the list cannot be read, as when the real call finds no server.
using Solvedex.Application.Abstractions;
using Solvedex.Application.Backups;

namespace Solvedex.LicenseServer.StandIn;

public sealed class RefusingLicenseBackupCatalogService : ILicenseBackupCatalogService
{
    public Task<LicensedDatabasesResult> GetDatabasesAsync(string apiUrl, string token, CancellationToken cancellationToken = default)
        => Task.FromResult(new LicensedDatabasesResult { Success = false, ErrorMessage = RefusingLicenseValidationService.Unreachable });
}
