/*
 * Contract for reading license notifications from a license API and marking them read. Each call
 * gets the API URL and access token as arguments.
 */
using Solvedex.Application.Licensing;

namespace Solvedex.Application.Abstractions;

public interface ILicenseNotificationService
{
    Task<LicenseNotificationsResult> GetNotificationsAsync(string apiUrl, string token, CancellationToken cancellationToken = default);
    Task MarkAsReadAsync(string apiUrl, string token, int notificationId, CancellationToken cancellationToken = default);
    Task MarkAllAsReadAsync(string apiUrl, string token, CancellationToken cancellationToken = default);
}
