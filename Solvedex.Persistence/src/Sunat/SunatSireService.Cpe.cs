using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Sunat;

namespace Solvedex.Persistence.Sunat;

/// <summary>
/// Descarga de archivos electrónicos (XML, CDR, PDF) de la consulta de comprobantes de SUNAT con el
/// token de la sesión SOL, y lectura de ese token.
/// </summary>
public partial class SunatSireService : ISunatSireService
{
    /// <summary>Comprobantes electrónicos que tienen XML en SUNAT: factura, boleta, nota de crédito y de débito.</summary>
    private static readonly HashSet<string> ElectronicTypes = new(StringComparer.Ordinal) { "01", "03", "07", "08" };

    private enum CpeFileResult
    {
        Downloaded,
        AlreadyExists,
        NotFound,
        WafBlock,
        Failed
    }

    /// <summary>Un archivo a pedir: código del archivo (01 PDF, 02 XML, 03 CDR) y el comprobante.</summary>
    private sealed record CpeDocument(string DocCode, string RucEmisor, string Serie, string Numero);

    /// <summary>Prepara cada pedido a api-cpe (token de la sesión SOL) antes de enviarlo.</summary>
    private sealed record ApiCpeHandler(Func<HttpRequestMessage, Task> Authorize)
    {
        public static ApiCpeHandler Authenticator(Func<HttpRequestMessage, Task> authorize) => new(authorize);
    }

    /// <summary>
    /// Deja el pedido listo para api-cpe con el token de la sesión SOL; sin sesión vigente lanza el aviso de
    /// iniciar sesión. <paramref name="requestId"/> identifica el pedido en el registro (Guid.Empty: sin id).
    /// </summary>
    private Task SendApiCpeAsync(HttpRequestMessage request, Guid requestId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", PortalTokenOrThrow());
        request.Headers.Accept.ParseAdd("*/*");
        if (requestId != Guid.Empty)
            Serilog.Log.Debug("SIRE: pedido api-cpe {RequestId} {Uri}", requestId, request.RequestUri);
        return Task.CompletedTask;
    }

    /// <summary>Baja un archivo del comprobante a la carpeta, salvo que ya esté.</summary>
    private async Task<CpeFileResult> DownloadCpeFileAsync(ApiCpeHandler auth, string filtro, CpeDocument doc, CpeFileKind kind,
        string folder, bool hasShort, CancellationToken cancellationToken)
    {
        var numero = SireProposalParser.NormalizeNumero(doc.Numero);
        var baseName = $"{doc.RucEmisor.Trim()}-{doc.Serie.Trim().ToUpperInvariant()}-{numero}";
        if (hasShort || Directory.EnumerateFiles(folder, (kind == CpeFileKind.Cdr ? "R-" : string.Empty) + "*" + baseName + "*").Any())
            return CpeFileResult.AlreadyExists;

        using var request = new HttpRequestMessage(HttpMethod.Get,
            $"{CpeComprobantesUrl}/{Uri.EscapeDataString(baseName)}/{doc.DocCode}?filtro={filtro}");
        await auth.Authorize(request);

        HttpResponseMessage response;
        try
        {
            response = await _httpClient.SendAsync(request, cancellationToken);
        }
        catch (HttpRequestException ex)
        {
            // SUNAT cortó la conexión: se anota para el resumen y el comprobante queda para otra vuelta.
            Interlocked.Exchange(ref _cpeThrottled, 1);
            Serilog.Log.Warning(ex, "SIRE: api-cpe cortó la conexión ({Doc})", baseName);
            return CpeFileResult.Failed;
        }

        using (response)
        {
            if (response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == HttpStatusCode.NoContent)
                return CpeFileResult.NotFound;
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                Interlocked.Exchange(ref _cpeThrottled, 1);
                return CpeFileResult.Failed;
            }

            var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
            // A firewall block comes back as an HTML page instead of the file.
            if (response.Content.Headers.ContentType?.MediaType == "text/html")
                return CpeFileResult.WafBlock;
            if (!response.IsSuccessStatusCode || bytes.Length == 0)
            {
                Serilog.Log.Warning("SIRE: api-cpe no entregó {Doc} ({Kind}): {Error}", baseName, kind,
                    ExtractError(Encoding.UTF8.GetString(bytes), response.StatusCode));
                return CpeFileResult.Failed;
            }

            var name = response.Content.Headers.ContentDisposition?.FileNameStar
                       ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"')
                       ?? (kind == CpeFileKind.Cdr ? "R-" : string.Empty) + baseName + (kind == CpeFileKind.Pdf ? ".pdf" : IsZip(bytes) ? ".zip" : ".xml");
            await File.WriteAllBytesAsync(Path.Combine(folder, SafeName(name)), bytes, cancellationToken);
            return CpeFileResult.Downloaded;
        }
    }

    /// <summary>Nombres (sin extensión) de los archivos que ya están en la carpeta.</summary>
    private static HashSet<string> IndexCpeFolder(string folder) =>
        Directory.EnumerateFiles(folder).Select(Path.GetFileNameWithoutExtension).OfType<string>()
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    private static bool HasCpeFileSuffixed(HashSet<string> existing, string suffix) =>
        existing.Any(name => name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));

    private static bool HasCpeFilePrefixed(HashSet<string> existing, string prefix) =>
        existing.Any(name => name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

    /// <summary>Un dato del cuerpo del token de la sesión (JWT); null si no lo trae o el token no se lee.</summary>
    private static string? TokenClaim(string token, string claim)
    {
        var parts = token.Split('.');
        if (parts.Length < 2)
            return null;

        try
        {
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Convert.FromBase64String(payload));
            if (!doc.RootElement.TryGetProperty(claim, out var value))
                return null;

            return value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Array => string.Join(" ", value.EnumerateArray().Select(v => v.ToString())),
                _ => value.GetRawText()
            };
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Para quién es el token (aud); vacío si no se puede leer.</summary>
    private static string TokenAudience(string token) => TokenClaim(token, "aud") ?? string.Empty;
}
