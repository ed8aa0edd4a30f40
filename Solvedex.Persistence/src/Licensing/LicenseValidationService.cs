using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Serilog;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Licensing;
using Solvedex.Persistence.Master;

namespace Solvedex.Persistence.Licensing;

/// <summary>
/// <see cref="ILicenseValidationService"/> contra el servidor de licencias (<c>/api/v1/licencia/...</c>):
/// la licencia de la empresa es su LicenseApiUrl y el token del baúl bajo
/// <see cref="CompanyAdminService.GetLicenseCredentialKey"/>; si no tiene, la de esta PC que da
/// <c>findPcLicence</c>. Sin licencia, con un rechazo del servidor o sin respuesta y sin un estado
/// válido confirmado antes por el servidor, no hay acceso.
/// </summary>
public class LicenseValidationService : ILicenseValidationService
{
    internal static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>El último estado que respondió el servidor, por empresa (solo en este proceso).</summary>
    private static readonly ConcurrentDictionary<Guid, LicenseStatusDto> LastStatus = new();

    private readonly MasterDbContext _db;
    private readonly ICredentialStore _credentialStore;
    private readonly Func<CancellationToken, Task<(string Url, string Token)?>>? _findPcLicence;

    public LicenseValidationService(MasterDbContext db, ICredentialStore credentialStore,
        Func<CancellationToken, Task<(string Url, string Token)?>>? findPcLicence = null)
    {
        _db = db;
        _credentialStore = credentialStore;
        _findPcLicence = findPcLicence;
    }

    public async Task<LicenseApiResult> ValidateNowAsync(string apiUrl, string token, CancellationToken cancellationToken = default)
    {
        using var response = await PostAsync(apiUrl, "validar",
            new { licencia = LicenseTokenText.Clean(token), equipo = Environment.MachineName }, cancellationToken);
        var body = await ReadAsync<LicenseApiResult>(response, cancellationToken);
        return response.IsSuccessStatusCode && body is { Success: true }
            ? body
            : new LicenseApiResult { Success = false, Message = MessageOf(response, body?.Message) };
    }

    public async Task<LicenseAccessDecision> CheckAccessAsync(Guid companyId, CancellationToken cancellationToken = default)
    {
        var company = await _db.Companies.AsNoTracking().FirstOrDefaultAsync(c => c.Id == companyId, cancellationToken);
        if (company is null)
            return new LicenseAccessDecision { Allowed = false, Message = "La empresa no existe." };

        if (await FindLicenceAsync(_credentialStore, companyId, company.LicenseApiUrl, _findPcLicence, cancellationToken) is not { } found)
            return new LicenseAccessDecision { Allowed = false, Message = "La empresa no tiene licencia: registra el token de la licencia." };

        var apiUrl = found.Url.Trim().TrimEnd('/');
        HttpResponseMessage? response = null;
        try
        {
            response = await PostAsync(apiUrl, "sesion/abrir",
                new { licencia = LicenseTokenText.Clean(found.Token), equipo = Environment.MachineName, ruc = company.RUC }, cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException
                                    || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            Log.Warning(ex, "Licencia: sin respuesta del servidor {ApiUrl} para la empresa {CompanyId}", apiUrl, companyId);
        }

        // Sin respuesta (o un error del servidor, que no es un veredicto) vale solo el último estado
        // que el servidor confirmó válido.
        if (response is null || (int)response.StatusCode >= 500)
        {
            response?.Dispose();
            if (LastStatus.TryGetValue(companyId, out var last) && last.IsValid == true)
                return new LicenseAccessDecision
                {
                    Allowed = true, WasFromCache = true, ApiUrl = apiUrl, CachedModulos = last.Modulos,
                    Message = $"Sin conexión con el servidor de licencias: se usa el estado que confirmó el {last.LastCheckAt:dd/MM/yyyy HH:mm} (UTC).",
                };
            return new LicenseAccessDecision { Allowed = false, ApiUrl = apiUrl, Message = "No se pudo contactar con el servidor de licencias: la licencia no se puede validar." };
        }

        using (response)
        {
            var body = await ReadAsync<LicenseSessionResult>(response, cancellationToken);
            var allowed = response.IsSuccessStatusCode && body is { Success: true };
            var message = allowed ? body!.Message : MessageOf(response, body?.Message);
            LastStatus[companyId] = new LicenseStatusDto
            {
                IsValid = allowed,
                StatusMessage = message,
                LastCheckAt = DateTime.UtcNow,
                PlanNombre = body?.PlanNombre,
                Periodo = body?.Periodo,
                Precio = body?.Precio,
                FechaRenovacion = body?.FechaRenovacion,
                LimiteSesiones = body?.LimiteSesiones,
                ApiUrl = apiUrl,
                Modulos = allowed ? body!.Modulos : Array.Empty<string>(),
            };
            return new LicenseAccessDecision
            {
                Allowed = allowed,
                Message = message,
                SessionId = allowed ? body!.SessionId : null,
                ApiUrl = apiUrl,
                Modulos = allowed ? body!.Modulos : Array.Empty<string>(),
                // 401: el servidor no reconoce el token (no es un límite de sesiones ni una caída).
                IsLicenseRejected = response.StatusCode == HttpStatusCode.Unauthorized,
            };
        }
    }

    /// <summary>
    /// La licencia con la que se valida una empresa: la suya (su LicenseApiUrl y el token del baúl) o,
    /// si no tiene, la de esta PC que da <paramref name="findPcLicence"/>.
    /// </summary>
    public static async Task<(string Url, string Token)?> FindLicenceAsync(ICredentialStore credentialStore, Guid companyId,
        string? licenseApiUrl, Func<CancellationToken, Task<(string Url, string Token)?>>? findPcLicence, CancellationToken cancellationToken)
    {
        var token = await credentialStore.GetSecretAsync(CompanyAdminService.GetLicenseCredentialKey(companyId), cancellationToken);
        return !string.IsNullOrWhiteSpace(token) && !string.IsNullOrWhiteSpace(licenseApiUrl)
            ? (licenseApiUrl, token)
            : findPcLicence is null ? null : await findPcLicence(cancellationToken);
    }

    public Task<LicenseStatusDto> GetCachedStatusAsync(Guid companyId, CancellationToken cancellationToken = default)
        => Task.FromResult(LastStatus.TryGetValue(companyId, out var status) ? status : new LicenseStatusDto());

    public async Task<bool> SendHeartbeatAsync(string apiUrl, int sessionId, CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await PostAsync(apiUrl, "sesion/heartbeat", new { sessionId }, cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Log.Warning(ex, "Licencia: falló el heartbeat de la sesión {SessionId}", sessionId);
            return false;
        }
    }

    public async Task CloseSessionAsync(string apiUrl, int sessionId, CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await PostAsync(apiUrl, "sesion/cerrar", new { sessionId }, cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Log.Warning(ex, "Licencia: no se pudo cerrar la sesión {SessionId}", sessionId);
        }
    }

    /// <summary>POST con JSON a <c>{apiUrl}/api/v1/licencia/{path}</c>, como LicenseRecoveryMailer.</summary>
    internal static Task<HttpResponseMessage> PostAsync(string apiUrl, string path, object body, CancellationToken cancellationToken)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, apiUrl.Trim().TrimEnd('/') + "/api/v1/licencia/" + path)
        {
            Content = JsonContent.Create(body, options: Json),
        };
        request.Headers.Accept.ParseAdd("application/json");
        return Http.SendAsync(request, cancellationToken);
    }

    /// <summary>El cuerpo JSON de la respuesta, o null si no se puede leer (vale el status HTTP).</summary>
    internal static async Task<T?> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken) where T : class
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>El mensaje del servidor si lo mandó; si no, el status HTTP.</summary>
    internal static string MessageOf(HttpResponseMessage response, string? serverMessage)
        => !string.IsNullOrWhiteSpace(serverMessage) ? serverMessage
            : $"El servidor de licencias no aceptó la licencia (error {(int)response.StatusCode}).";
}
