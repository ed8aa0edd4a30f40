using Solvedex.Application.Abstractions;
using Solvedex.Persistence.Master;
using Solvedex.Desktop.Networking;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Solvedex.Desktop.Services;

/// <summary>
/// Se lanza cuando el servidor rechaza el envío por una razón concreta (no de red): así el mensaje
/// nombra el motivo real en vez de quedarse en "no se pudo enviar el código".
/// </summary>
public sealed class RecoveryMailException : Exception
{
    public RecoveryMailException(string message) : base(message) { }
}

/// <summary>
/// Pide al servidor de licencias que envíe el código de recuperación de contraseña, usando la
/// licencia guardada en esta PC.
/// </summary>
public static class LicenseRecoveryMailer
{
    /// <summary>
    /// Única instancia reutilizada para las llamadas al servidor.
    /// </summary>
    private static readonly HttpClient Http = new(Ipv4FirstHttpHandler.Create())
    {
        Timeout = TimeSpan.FromSeconds(20)
    };

    /// <summary>
    /// Lee la licencia y la llave guardadas en esta PC. Devuelve null si no se pudo leer.
    /// </summary>
    public static async Task<(string Url, string Key)?> FindLicenseAsync(IServiceProvider services)
    {
        // Any failure reading the licence yields null, so the caller can offer another route
        // instead of handling an exception.
        try
        {
            using var scope = services.CreateScope();
            var master = scope.ServiceProvider.GetRequiredService<MasterDbContext>();
            var secretStore = scope.ServiceProvider.GetRequiredService<ICredentialStore>();
            return await LicenseReuse.FindAsync(master, secretStore);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Recuperar contraseña: no se pudo leer la licencia de esta PC");
            return null;
        }
    }

    /// <summary>
    /// Despacha el código al servidor. Lanza si el envío no se confirmó, para que quien llame
    /// pueda avisar.
    /// </summary>
    public static async Task SendCodeAsync((string Url, string Key) license, string email, string username, string code)
    {
        // The trailing slash is trimmed so a stored base URL ending in '/' does not produce '//'
        // in the path.
        var url = license.Url.TrimEnd('/') + "/api/v1/licencia/recuperar-contrasena/enviar-codigo";
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(new
            {
                licencia = license.Key,
                correo = email.Trim(),
                usuario = username,
                codigo = code,
                equipo = Environment.MachineName,
            }),
        };

        request.Headers.Accept.ParseAdd("application/json");

        using var response = await Http.SendAsync(request);

        ApiResponse? body = null;
        try
        {
            // A body that cannot be parsed leaves body null, and the HTTP status alone then
            // decides the outcome.
            body = await response.Content.ReadFromJsonAsync<ApiResponse>();
        }
        catch (Exception)
        {
            // Si vino mal formado, sigue valiendo el status HTTP, que es la señal principal.
        }

        // A success status with no readable body is accepted; only an explicit success=false turns
        // a 2xx response into a failure.
        if (response.IsSuccessStatusCode && (body?.Success ?? true))
        {
            return;
        }

        Log.Warning("Recuperar contraseña: el servidor respondió {Status}: {Message}", (int)response.StatusCode, body?.Message);

        // For 404 the fixed text always wins, even over a message from the server; for other
        // statuses the server's message is preferred when present.
        var detail = response.StatusCode switch
        {
            HttpStatusCode.NotFound => "El servidor de Solvedex todavía no tiene activado el envío de códigos. Usa tu código de recuperación o pide ayuda a tu administrador.",
            HttpStatusCode.TooManyRequests => body?.Message ?? "Se pidieron demasiados códigos. Espera unos minutos e inténtalo de nuevo.",
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                => body?.Message ?? "La licencia de esta PC no está activa, por eso no se puede enviar el código. Usa tu código de recuperación.",
            _ => body?.Message ?? $"El servidor de Solvedex no pudo enviar el código (error {(int)response.StatusCode}).",
        };

        // This exception type lets Explain show the message as it is instead of adding the generic
        // prefix.
        throw new RecoveryMailException(detail);
    }

    /// <summary>
    /// Lo que se le muestra a la persona cuando la entrega falla. El mensaje del propio servidor
    /// se muestra cuando existe, porque nombra el motivo real.
    /// </summary>
    public static string Explain(Exception ex)
        => ex switch
        {
            RecoveryMailException => ex.Message,
            HttpRequestException or TaskCanceledException => "No hay conexión con el servidor de Solvedex. Revisa internet o usa tu código de recuperación.",
            _ => "No se pudo enviar el código: " + ex.Message,
        };

    // Propiedades públicas con setter para que System.Text.Json las mapee.
    private sealed class ApiResponse
    {
        [JsonPropertyName("success")] public bool Success { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
    }
}
