/*
 * Posts the cleaned license token to the license server's bases-datos endpoint through the shared
 * helpers of LicenseValidationService and maps the reply to a LicensedDatabasesResult. A
 * rejection, an unreadable body, a network failure or a timeout becomes Success false with a
 * message.
 */
using System.Text.Json;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Backups;
using Solvedex.Application.Licensing;
using static Solvedex.Persistence.Licensing.LicenseValidationService;

namespace Solvedex.Persistence.Licensing;

/// <summary>
/// <see cref="ILicenseBackupCatalogService"/>: las bases de datos que la licencia autoriza para
/// backup, del servidor de licencias (<c>/api/v1/licencia/bases-datos</c>).
/// </summary>
public class LicenseBackupCatalogService : ILicenseBackupCatalogService
{
    public async Task<LicensedDatabasesResult> GetDatabasesAsync(string apiUrl, string token, CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await PostAsync(apiUrl, "bases-datos", new { licencia = LicenseTokenText.Clean(token) }, cancellationToken);
            var body = await ReadAsync<DatabasesResponse>(response, cancellationToken);
            // A null body (unreadable JSON) fails even with a 2xx status, and MessageOf then falls
            // back to the HTTP status.
            if (!response.IsSuccessStatusCode || body is not { Success: true })
                return new LicensedDatabasesResult { Success = false, ErrorMessage = MessageOf(response, body?.Message) };
            return new LicensedDatabasesResult { Success = true, Databases = body.Databases };
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException
                                    || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // A TaskCanceledException without caller cancellation is the client timeout; caller
            // cancellation still propagates.
            return new LicensedDatabasesResult { Success = false, ErrorMessage = "No se pudo contactar con el servidor de licencias." };
        }
    }

    private sealed class DatabasesResponse
    {
        public bool Success { get; init; }
        public string? Message { get; init; }
        /// <summary>
        /// Defaults to empty, so a reply without the list yields no databases rather than null.
        /// </summary>
        public IReadOnlyList<LicensedDatabase> Databases { get; init; } = [];
    }
}
