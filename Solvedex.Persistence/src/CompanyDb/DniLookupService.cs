using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Parties;
using Solvedex.Domain.Entities;
using Solvedex.Domain.Interfaces;
using Solvedex.Persistence.Routing;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace Solvedex.Persistence.CompanyDb;

/// <summary>
/// <see cref="IDniLookupService"/> contra la API de Decolecta, con la configuración de la empresa
/// abierta (Utilitarios → Integraciones → Consulta DNI): habilitada, dirección (ApiEndpoint) y el
/// token guardado en el baúl bajo su CredentialKey. Cada consulta es un crédito de Decolecta;
/// HTTP 429 es el límite agotado.
/// </summary>
public class DniLookupService : IDniLookupService
{
    /// <summary>La misma dirección con la que se siembra la integración.</summary>
    public const string DefaultBaseUrl = "https://api.decolecta.com";

    /// <summary>
    /// One static client is shared by every instance and company, so connections are reused. Its
    /// 12-second timeout surfaces as a TaskCanceledException that GetAsync turns into an error
    /// result instead of a cancellation.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };

    private readonly ICompanyDbContextFactory _dbFactory;
    private readonly ICompanyContext _companyContext;
    private readonly ICredentialStore _credentialStore;
    private readonly string? _baseUrl;

    /// <param name="baseUrl">Si se da, reemplaza a la dirección configurada en la empresa.</param>
    public DniLookupService(
        ICompanyDbContextFactory dbFactory,
        ICompanyContext companyContext,
        ICredentialStore credentialStore,
        string? baseUrl = null)
    {
        _dbFactory = dbFactory;
        _companyContext = companyContext;
        _credentialStore = credentialStore;
        _baseUrl = baseUrl;
    }

    /// <summary>
    /// True only when the integration is switched on and a non-blank token is stored; a blank
    /// endpoint does not disable it because a default address applies.
    /// </summary>
    public async Task<bool> IsEnabledAsync(CancellationToken cancellationToken = default)
        => await GetSettingsAsync(cancellationToken) is not null;

    public async Task<DniLookupResult> ResolveAsync(string dni, CancellationToken cancellationToken = default)
        => ToDniResult(await LookupPartyAsync(dni, cancellationToken));

    /// <summary>
    /// Both resolve methods share one path, which picks RUC or DNI from the number's length, not
    /// from the method called.
    /// </summary>
    public async Task<DniLookupResult> ResolveRucAsync(string ruc, CancellationToken cancellationToken = default)
        => ToDniResult(await LookupPartyAsync(ruc, cancellationToken));

    public async Task<SunatExchangeRateResult> GetSunatExchangeRateAsync(DateTime date, CancellationToken cancellationToken = default)
    {
        var (body, error, _) = await GetAsync($"/v1/tipo-cambio/sunat?date={date:yyyy-MM-dd}", cancellationToken);
        if (body is not { } json)
            return new SunatExchangeRateResult(null, null, error);
        var buy = Decimal(json, "buy_price");
        var sell = Decimal(json, "sell_price");
        // A rate counts as found only when the sell price is above zero; the buy price is returned
        // as read even then.
        return new SunatExchangeRateResult(buy, sell, sell is > 0 ? null : $"Decolecta no tiene tipo de cambio del {date:dd/MM/yyyy}");
    }

    public async Task<PartyLookupResult> LookupPartyAsync(string documentNumber, CancellationToken cancellationToken = default)
    {
        var number = (documentNumber ?? string.Empty).Trim();
        var isRuc = number.Length == 11 && number.All(char.IsDigit);
        // Ineligible input returns before settings are read or any request is sent, so it spends
        // no Decolecta credit. Example: "1234567" (7 digits) is rejected, "12345678" goes to
        // RENIEC, "20123456789" to SUNAT.
        if (!isRuc && !(number.Length == 8 && number.All(char.IsDigit)))
            return new PartyLookupResult { DocumentNumber = number, NotEligible = true, ErrorMessage = "Solo se consultan RUC (11 dígitos) o DNI (8 dígitos)." };

        var (body, error, rateLimited) = await GetAsync(
            isRuc ? $"/v1/sunat/ruc?numero={number}" : $"/v1/reniec/dni?numero={number}", cancellationToken);
        if (body is not { } json)
            return new PartyLookupResult { DocumentNumber = number, ErrorMessage = error, RateLimitExceeded = rateLimited, Source = isRuc ? "SUNAT" : "RENIEC" };

        if (isRuc)
        {
            var name = Text(json, "razon_social");
            // Success hinges on razon_social alone. Other fields stay null when missing or blank,
            // and IsRetentionAgent is set only from a JSON true or false, so any other form leaves
            // it null.
            return new PartyLookupResult
            {
                Succeeded = name is not null,
                DocumentNumber = number,
                Name = name,
                ErrorMessage = name is null ? "La consulta no devolvió la razón social." : null,
                Source = "SUNAT",
                Address = Text(json, "direccion"),
                Street = Text(json, "via_nombre"),
                Estado = Text(json, "estado"),
                Condicion = Text(json, "condicion"),
                Ubigeo = Text(json, "ubigeo"),
                IsRetentionAgent = json.TryGetProperty("es_agente_retencion", out var r) && r.ValueKind is JsonValueKind.True or JsonValueKind.False ? r.GetBoolean() : null,
            };
        }

        // full_name wins when present. Otherwise the parts are joined, skipping missing ones, e.g.
        // paternal "A", no maternal, given "B" gives "A B"; all parts missing leaves the lookup
        // failed.
        var first = Text(json, "first_name");
        var paternal = Text(json, "first_last_name");
        var maternal = Text(json, "second_last_name");
        // "APELLIDO PATERNO APELLIDO MATERNO NOMBRES", como lo pide PartyLookupResult.Name.
        var fullName = Text(json, "full_name")
                       ?? (string.Join(' ', new[] { paternal, maternal, first }.Where(p => p is not null)) is { Length: > 0 } joined ? joined : null);
        return new PartyLookupResult
        {
            Succeeded = fullName is not null,
            DocumentNumber = number,
            Name = fullName,
            ErrorMessage = fullName is null ? "La consulta no devolvió el nombre." : null,
            Source = "RENIEC",
            FirstName = first,
            FirstLastName = paternal,
            SecondLastName = maternal,
        };
    }

    private static DniLookupResult ToDniResult(PartyLookupResult r) => new()
    {
        Succeeded = r.Succeeded,
        FullName = r.Name,
        ErrorMessage = r.ErrorMessage,
        RateLimitExceeded = r.RateLimitExceeded,
        Estado = r.Estado,
        Condicion = r.Condicion,
    };

    /// <summary>Dirección y token, o null si la consulta no está habilitada o no tiene token.</summary>
    private async Task<(string BaseUrl, string Token)?> GetSettingsAsync(CancellationToken cancellationToken)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var config = await db.IntegrationConfigurations.AsNoTracking()
            .FirstOrDefaultAsync(i => i.SystemKey == IntegrationSystemKey.DniLookup, cancellationToken);
        if (config is not { IsEnabled: true })
            return null;
        var token = await _credentialStore.GetSecretAsync(config.CredentialKey, cancellationToken);
        if (string.IsNullOrWhiteSpace(token))
            return null;
        var baseUrl = _baseUrl ?? (string.IsNullOrWhiteSpace(config.ApiEndpoint) ? DefaultBaseUrl : config.ApiEndpoint);
        return (baseUrl.Trim().TrimEnd('/'), token.Trim());
    }

    private async Task<(JsonElement? Body, string? Error, bool RateLimited)> GetAsync(string pathAndQuery, CancellationToken cancellationToken)
    {
        if (await GetSettingsAsync(cancellationToken) is not { } settings)
            return (null, "La consulta DNI/RUC no está habilitada: actívala en Utilitarios → Integraciones → Consulta DNI (Decolecta).", false);

        // Network errors, JSON errors and the client timeout become error results; a cancellation
        // asked for by the caller, and any other exception, propagate.
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, settings.BaseUrl + pathAndQuery);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.Token);
            request.Headers.Accept.ParseAdd("application/json");
            using var response = await Http.SendAsync(request, cancellationToken);
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
                return (null, "Se agotó el límite de consultas de Decolecta.", true);
            if (response.StatusCode == HttpStatusCode.NotFound)
                return (null, "Decolecta no encontró ese documento.", false);
            if (!response.IsSuccessStatusCode)
                return (null, $"Decolecta respondió {(int)response.StatusCode}.", false);
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            // Clone copies the element out of the document, which is disposed on return; reading
            // the uncloned element afterwards would throw.
            return (document.RootElement.Clone(), null, false);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException
                                    || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            Log.Information(ex, "Decolecta: no respondió a {Consulta}", pathAndQuery);
            return (null, $"No se pudo consultar Decolecta ({ex.Message}).", false);
        }
    }

    /// <summary>
    /// Blank strings and non-string values such as numbers or JSON null read as missing; found text
    /// is trimmed.
    /// </summary>
    private static string? Text(JsonElement json, string name)
        => json.ValueKind == JsonValueKind.Object && json.TryGetProperty(name, out var value)
           && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()!.Trim()
            : null;

    /// <summary>Los precios llegan como texto ("3.461") o como número.</summary>
    private static decimal? Decimal(JsonElement json, string name)
    {
        if (json.ValueKind != JsonValueKind.Object || !json.TryGetProperty(name, out var value))
            return null;
        if (value.ValueKind == JsonValueKind.Number)
            return value.TryGetDecimal(out var number) ? number : null;
        // Invariant culture reads "3.461" as 3.461 whatever the server's culture;
        // NumberStyles.Number also accepts a leading sign and thousands separators.
        return value.ValueKind == JsonValueKind.String
               && decimal.TryParse(value.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
    }
}
