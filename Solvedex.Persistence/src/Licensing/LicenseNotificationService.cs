/*
 * Talks to the license server's notificaciones endpoints with the shared post, read and message
 * helpers of LicenseValidationService, sending the cleaned token as licencia on each call. Reading
 * the inbox reports failures inside the result, while the two mark-as-read calls go through
 * SendAsync and throw when the server rejects them.
 */
using System.Text.Json;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Licensing;
using static Solvedex.Persistence.Licensing.LicenseValidationService;

namespace Solvedex.Persistence.Licensing;

/// <summary>
/// <see cref="ILicenseNotificationService"/>: la bandeja de avisos de la licencia en el servidor de
/// licencias (<c>/api/v1/licencia/notificaciones</c>).
/// </summary>
public class LicenseNotificationService : ILicenseNotificationService
{
    public async Task<LicenseNotificationsResult> GetNotificationsAsync(string apiUrl, string token, CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await PostAsync(apiUrl, "notificaciones", new { licencia = LicenseTokenText.Clean(token) }, cancellationToken);
            var body = await ReadAsync<NotificationsResponse>(response, cancellationToken);
            // Both a non-2xx status and a body without Success true count as failure; the server's
            // message wins over the status text.
            if (!response.IsSuccessStatusCode || body is not { Success: true })
                return new LicenseNotificationsResult { Success = false, ErrorMessage = MessageOf(response, body?.Message) };
            return new LicenseNotificationsResult { Success = true, NoLeidas = body.NoLeidas, Notificaciones = body.Notificaciones };
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException
                                    || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return new LicenseNotificationsResult { Success = false, ErrorMessage = "No se pudo contactar con el servidor de licencias." };
        }
    }

    /// <summary>
    /// For id 7 the path is notificaciones/7/leida.
    /// </summary>
    public Task MarkAsReadAsync(string apiUrl, string token, int notificationId, CancellationToken cancellationToken = default)
        => SendAsync(apiUrl, $"notificaciones/{notificationId}/leida", token, cancellationToken);

    public Task MarkAllAsReadAsync(string apiUrl, string token, CancellationToken cancellationToken = default)
        => SendAsync(apiUrl, "notificaciones/leidas", token, cancellationToken);

    /// <summary>Lanza si el servidor no confirmó el cambio, con su mensaje.</summary>
    private static async Task SendAsync(string apiUrl, string path, string token, CancellationToken cancellationToken)
    {
        using var response = await PostAsync(apiUrl, path, new { licencia = LicenseTokenText.Clean(token) }, cancellationToken);
        // Reuses NotificationsResponse only for its Success and Message.
        var body = await ReadAsync<NotificationsResponse>(response, cancellationToken);
        // Unlike the inbox read, a 2xx reply with an unreadable body passes. Only a non-2xx status
        // or an explicit Success false throws, and the exception carries the status code. Network
        // errors and timeouts are not caught here.
        if (!response.IsSuccessStatusCode || body is { Success: false })
            throw new HttpRequestException(MessageOf(response, body?.Message), null, response.StatusCode);
    }

    private sealed class NotificationsResponse
    {
        public bool Success { get; init; }
        public string? Message { get; init; }
        public int NoLeidas { get; init; }
        /// <summary>
        /// Defaults to empty, so a missing list never reaches the caller as null.
        /// </summary>
        public IReadOnlyList<LicenseNotificationDto> Notificaciones { get; init; } = Array.Empty<LicenseNotificationDto>();
    }
}
