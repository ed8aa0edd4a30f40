// Stand-in for the licence server, an outside host that is not here. Every call answers as when no
// licence server can be reached: validation fails, access is refused, no status is ever recorded,
// heartbeats fail, notifications and the licence's backup databases cannot be read. No key is made and
// nothing passes the check.
using Solvedex.Application.Abstractions;
using Solvedex.Application.Backups;
using Solvedex.Application.Licensing;

namespace Solvedex.LicenseServer.StandIn;

public sealed class RefusingLicenseValidationService : ILicenseValidationService
{
    public const string Unreachable = "No se pudo contactar con el servidor de licencias: la licencia no se puede validar.";

    public Task<LicenseApiResult> ValidateNowAsync(string apiUrl, string token, CancellationToken cancellationToken = default)
        => Task.FromResult(new LicenseApiResult { Success = false, Message = Unreachable });

    public Task<LicenseAccessDecision> CheckAccessAsync(Guid companyId, CancellationToken cancellationToken = default)
        => Task.FromResult(new LicenseAccessDecision { Allowed = false, Message = Unreachable });

    /// <summary>No check ever reached a server, so none is recorded (LastCheckAt stays null).</summary>
    public Task<LicenseStatusDto> GetCachedStatusAsync(Guid companyId, CancellationToken cancellationToken = default)
        => Task.FromResult(new LicenseStatusDto { IsValid = false, StatusMessage = Unreachable });

    public Task<bool> SendHeartbeatAsync(string apiUrl, int sessionId, CancellationToken cancellationToken = default)
        => Task.FromResult(false);

    /// <summary>Best-effort like the real call: with no server there is no session to free.</summary>
    public Task CloseSessionAsync(string apiUrl, int sessionId, CancellationToken cancellationToken = default)
        => Task.CompletedTask;
}

public sealed class RefusingLicenseNotificationService : ILicenseNotificationService
{
    public Task<LicenseNotificationsResult> GetNotificationsAsync(string apiUrl, string token, CancellationToken cancellationToken = default)
        => Task.FromResult(new LicenseNotificationsResult { Success = false, ErrorMessage = RefusingLicenseValidationService.Unreachable });

    public Task MarkAsReadAsync(string apiUrl, string token, int notificationId, CancellationToken cancellationToken = default)
        => throw new HttpRequestException(RefusingLicenseValidationService.Unreachable);

    public Task MarkAllAsReadAsync(string apiUrl, string token, CancellationToken cancellationToken = default)
        => throw new HttpRequestException(RefusingLicenseValidationService.Unreachable);
}

public sealed class RefusingLicenseBackupCatalogService : ILicenseBackupCatalogService
{
    public Task<LicensedDatabasesResult> GetDatabasesAsync(string apiUrl, string token, CancellationToken cancellationToken = default)
        => Task.FromResult(new LicensedDatabasesResult { Success = false, ErrorMessage = RefusingLicenseValidationService.Unreachable });
}
