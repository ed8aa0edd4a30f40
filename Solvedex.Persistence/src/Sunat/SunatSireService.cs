/*
 * Keeps a company's SUNAT credentials and uses them to query the SIRE books API. Credentials come
 * from two integration configuration rows, clave SOL and SIRE, plus their secrets in the
 * credential store. They are saved together, cached briefly per instance, and exchanged for OAuth
 * password-grant tokens cached per company and scope. Each SIRE request goes through SireGetAsync,
 * which gets a token, tries candidate hosts in order, renews the token once on 401, waits on 429
 * and remembers the host that answered. SireGetJsonAsync turns failed responses into
 * SunatException, and GetPeriodsAsync and TestConnectionAsync build on it.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Sunat;
using Solvedex.Domain.Entities;
using Solvedex.Domain.Interfaces;
using Solvedex.Persistence.CompanyDb;
using Solvedex.Persistence.Routing;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.Sunat;

/// <summary>
/// Ventas electrónicas SIRE (SUNAT) con la API oficial
/// <c>https://api.sunat.gob.pe/v1/contribuyente/migeigv/libros</c>:
/// token OAuth2 (<c>api-seguridad.sunat.gob.pe</c>, ámbito <c>https://api-sire.sunat.gob.pe</c>)
/// y consulta de periodos.
/// </summary>
public partial class SunatSireService : ISunatSireService
{
    /// <summary>
    /// The {0} placeholder receives the URL-escaped client_id in GetTokenAsync, while the scope
    /// sent in the form body selects which API the token is valid for.
    /// </summary>
    private const string TokenUrlTemplate = "https://api-seguridad.sunat.gob.pe/v1/clientessol/{0}/oauth2/token/";
    private const string SireScope = "https://api-sire.sunat.gob.pe";
    /// <summary>
    /// In GetTokenAsync this scope only changes the advice in the rejection message; tokens
    /// themselves are cached separately for each scope.
    /// </summary>
    private const string CpeScope = "https://api-cpe.sunat.gob.pe";
    private const string CpeComprobantesUrl = "https://api-cpe.sunat.gob.pe/v1/contribuyente/consultacpe/comprobantes";

    // Se limita la descarga de comprobantes en paralelo.
    private const int CpeMaxParallel = 3;
    private int _cpeThrottled;
    /// <summary>
    /// Credentials cached by this instance stay valid for CredentialsCacheTime after
    /// _credentialsCachedAtUtc. SaveCredentialsAsync sets this field to null so the next load
    /// rereads the database and the store.
    /// </summary>
    private LoadedCredentials? _credentialsCache;
    private DateTime _credentialsCachedAtUtc;

    // Ruta de los libros del SIRE: se agrega al host que responda.
    private const string LibrosPath = "/v1/contribuyente/migeigv/libros";

    private readonly ICompanyDbContextFactory _dbFactory;
    private readonly ICompanyContext _companyContext;
    private readonly ICredentialStore _credentialStore;
    private readonly IIntegrationConfigurationService _integrationService;
    /// <summary>
    /// One client serves both token requests and SIRE GETs. Each request message sets its own
    /// Authorization and Accept headers.
    /// </summary>
    private readonly HttpClient _httpClient;

    private const string PendingTicketFile = "ticket-pendiente.txt";
    private bool _ticketFailed;

    public const string NeedsSolLoginMessage = "Para bajar XML/CDR/PDF hace falta iniciar sesión en SOL (la sesión venció o no se abrió).";

    /// <summary>Marca interna: SUNAT cortó la conexión.</summary>
    private const string CpeConnectionDropped = "__solvedex_cpe_conexion_cortada__";

    private const string GlosasFileName = "glosas.json";
    private const string ManualesFileName = "manuales.json";

    /// <summary>
    /// Maps a 1-based poll count to a wait. Counts 1 through TicketPollSchedule.Length take entry
    /// polls - 1, and zero, negative or larger counts use TicketPollInterval. For example, with a
    /// three-entry schedule poll 3 reads index 2 and poll 4 gets the interval.
    /// </summary>
    private static TimeSpan TicketPollDelay(int polls) =>
        polls >= 1 && polls <= TicketPollSchedule.Length ? TicketPollSchedule[polls - 1] : TicketPollInterval;

    /// <summary>
    /// Timing log: credential loads, token fetches and 429 waits each add an entry with elapsed
    /// milliseconds.
    /// </summary>
    private readonly PhaseLog _phases = new();

    public SunatSireService(
        ICompanyDbContextFactory dbFactory,
        ICompanyContext companyContext,
        ICredentialStore credentialStore,
        IIntegrationConfigurationService integrationService,
        HttpClient httpClient)
    {
        _dbFactory = dbFactory;
            _companyContext = companyContext;
        _credentialStore = credentialStore;
        _integrationService = integrationService;
        _httpClient = httpClient;
    }

    /// <summary>
    /// Finds the two SUNAT configurations: clave SOL and SIRE (API REST).
    /// If either is missing, the integration list service is called and they are read again.
    /// </summary>
    private async Task<(IntegrationConfiguration ClaveSol, IntegrationConfiguration Sire)> GetConfigRowsAsync(
        CompanyDbContext db, CancellationToken cancellationToken)
    {
        // Both system keys are read in one query. If a key has several rows, FirstOrDefault keeps
        // whichever row the query returned first.
        var rows = await db.IntegrationConfigurations
            .Where(i => i.SystemKey == IntegrationSystemKey.SunatClaveSol
                     || i.SystemKey == IntegrationSystemKey.SunatSire)
            .ToListAsync(cancellationToken);

        var claveSol = rows.FirstOrDefault(r => r.SystemKey == IntegrationSystemKey.SunatClaveSol);
        var sire = rows.FirstOrDefault(r => r.SystemKey == IntegrationSystemKey.SunatSire);
        if (claveSol is null || sire is null)
        {
            await _integrationService.ListAsync(cancellationToken); // crea las filas que falten
            rows = await db.IntegrationConfigurations
                .Where(i => i.SystemKey == IntegrationSystemKey.SunatClaveSol
                         || i.SystemKey == IntegrationSystemKey.SunatSire)
                .ToListAsync(cancellationToken);
            // First throws InvalidOperationException if a row is still absent after the list call,
            // so callers never receive a null row.
            claveSol = rows.First(r => r.SystemKey == IntegrationSystemKey.SunatClaveSol);
            sire = rows.First(r => r.SystemKey == IntegrationSystemKey.SunatSire);
        }

        return (claveSol, sire);
    }

    /// <summary>The secret of the SIRE row: JSON with the OAuth Client Id / Client Secret.</summary>
    private async Task<SireSecret> ReadSireSecretAsync(IntegrationConfiguration sire, CancellationToken cancellationToken)
    {
        // An empty or whitespace secret yields a SireSecret with no ids, which GetTokenAsync later
        // reports as missing client_id and client_secret.
        var raw = await _credentialStore.GetSecretAsync(sire.CredentialKey, cancellationToken);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return new SireSecret();
        }
        try
        {
            // The JSON literal null deserializes to null, hence the fallback to an empty object.
            return JsonSerializer.Deserialize<SireSecret>(raw) ?? new SireSecret();
        }
        catch (JsonException)
        {
            // Formato histórico: el secreto es solo el Client Secret
            return new SireSecret { ClientSecret = raw };
        }
    }

    public async Task<SunatCredentialsInfo> GetCredentialsAsync(CancellationToken cancellationToken = default)
    {
        // Unlike LoadCredentialsAsync, this reads the rows and secrets again on every call. The
        // SOL password and client secret are reported only as presence flags, never returned.
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var (claveSol, sire) = await GetConfigRowsAsync(db, cancellationToken);
        var secret = await ReadSireSecretAsync(sire, cancellationToken);
        var solPassword = await _credentialStore.GetSecretAsync(claveSol.CredentialKey, cancellationToken);

        return new SunatCredentialsInfo
        {
            Ruc = claveSol.Ruc?.Trim() ?? string.Empty,                 // mandante: de la clave SOL
            SolUser = claveSol.PortalUsername?.Trim() ?? string.Empty,  // de la clave SOL
            ClientId = secret.ClientId?.Trim() ?? string.Empty,
            HasSolPassword = !string.IsNullOrEmpty(solPassword),        // de la clave SOL
            HasClientSecret = !string.IsNullOrEmpty(secret.ClientSecret),
            ApiBaseUrl = sire.ApiEndpoint?.Trim() ?? string.Empty,      // de la SIRE
            LastTestedAt = sire.LastTestedAt,
            LastTestSucceeded = sire.LastTestSucceeded,
            LastTestMessage = sire.LastTestMessage
        };
    }

    public async Task SaveCredentialsAsync(SaveSunatCredentialsRequest request, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var (claveSol, sire) = await GetConfigRowsAsync(db, cancellationToken);

        // Clave SOL: RUC + usuario + clave SOL
        claveSol.Ruc = request.Ruc.Trim();
        // The user is stored upper-cased, and GetTokenAsync appends it to the RUC as stored.
        claveSol.PortalUsername = request.SolUser.Trim().ToUpperInvariant();
        claveSol.IsEnabled = true;
        claveSol.UpdatedAt = DateTime.UtcNow;

        // API REST SIRE: solo OAuth Client Id/Secret y URL (la clave SOL NO se guarda aquí)
        sire.IsEnabled = true;
        // A blank URL is stored as null, so CandidateBasesAsync falls back to the default hosts.
        // Trailing slashes are dropped, so "base/" is stored as "base".
        sire.ApiEndpoint = string.IsNullOrWhiteSpace(request.ApiBaseUrl)
            ? null
            : request.ApiBaseUrl.Trim().TrimEnd('/');
        sire.UpdatedAt = DateTime.UtcNow;

        // A null SolPassword keeps the stored password, an empty string deletes it, and any other
        // value is stored exactly as given, without trimming.
        if (request.SolPassword is not null)
        {
            if (request.SolPassword.Length == 0)
            {
                await _credentialStore.DeleteSecretAsync(claveSol.CredentialKey, cancellationToken);
            }
            else
            {
                await _credentialStore.SetSecretAsync(claveSol.CredentialKey, request.SolPassword, cancellationToken);
            }
        }

        // The stored secret is reread so that a null ClientSecret keeps the previous secret, while
        // ClientId is always replaced.
        var secret = await ReadSireSecretAsync(sire, cancellationToken);
        secret.ClientId = request.ClientId.Trim();
        if (request.ClientSecret is not null)
        {
            // An empty ClientSecret clears the secret, and any other value is stored trimmed.
            secret.ClientSecret = request.ClientSecret.Length == 0 ? null : request.ClientSecret.Trim();
        }
        await _credentialStore.SetSecretAsync(sire.CredentialKey, JsonSerializer.Serialize(secret), cancellationToken);

        await db.SaveChangesAsync(cancellationToken);
        // The caches below are keyed by company id, so only this company's tokens, username format
        // and preferred host are discarded; other companies keep theirs.
        _credentialsCache = null; // evita usar las credenciales previas
        ClearTokens();
        UsernameWithSpace.TryRemove(_companyContext.CompanyId, out _);
        WorkingHost.TryRemove(_companyContext.CompanyId, out _);
    }

    private async Task<LoadedCredentials> LoadCredentialsAsync(CancellationToken cancellationToken)
    {
        var cached = _credentialsCache;
        // Inside the cache window the stored object is returned without opening a database context
        // or reading the credential store.
        if (cached is not null && DateTime.UtcNow - _credentialsCachedAtUtc < CredentialsCacheTime)
        {
            return cached;
        }
        var clock = Stopwatch.StartNew();
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var (claveSol, sire) = await GetConfigRowsAsync(db, cancellationToken);
        var secret = await ReadSireSecretAsync(sire, cancellationToken);
        var solPassword = await _credentialStore.GetSecretAsync(claveSol.CredentialKey, cancellationToken);

        var loaded = new LoadedCredentials(
            Ruc: claveSol.Ruc?.Trim() ?? string.Empty,
            SolUser: claveSol.PortalUsername?.Trim() ?? string.Empty,
            SolPassword: solPassword,
            ClientId: secret.ClientId?.Trim() ?? string.Empty,
            ClientSecret: secret.ClientSecret,
            ApiBaseUrl: sire.ApiEndpoint);
        _credentialsCache = loaded;
        _credentialsCachedAtUtc = DateTime.UtcNow;
        _phases.Add("credenciales (BD + Credential Manager)", clock.ElapsedMilliseconds, 1);
        return loaded;
    }

    /// <summary>Descarga el token OAuth y consulta el último periodo (prueba real de credenciales).</summary>
    public async Task<SunatOperationResult> TestConnectionAsync(CancellationToken cancellationToken = default)
    {
        SunatOperationResult result;
        try
        {
            // ClearTokens fuerza un token nuevo: la prueba no reusa uno cacheado.
            ClearTokens();
            await GetTokenAsync(SireScope, cancellationToken); // valida OAuth + clave SOL
            // GetPeriodsAsync sorts periods descending, so index 0 is the most recent one.
            var periods = await GetPeriodsAsync(SireBook.RegistroVentas, cancellationToken);
            var summary = periods.Count > 0
                ? $"SIRE: correcto (último periodo de ventas: {periods[0].Display})."
                : "SIRE: correcto.";
            result = SunatOperationResult.Ok(summary +
                " Comprobantes (XML/CDR/PDF): se bajan con tu sesión SOL — Solvedex abrirá la ventana SOL cuando los pidas.");
        }
        catch (SunatException ex)
        {
            result = SunatOperationResult.Fail(ex.Message);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Serilog.Log.Warning(ex, "SIRE: no se pudo conectar con SUNAT");
            result = SunatOperationResult.Fail("No se pudo conectar con SUNAT: " + ex.Message);
        }

        // La prueba queda registrada en la fila SIRE para que el estado mostrado sea el último resultado real.
        try
        {
            // A separate context is opened here. If saving fails, the failure is logged and the
            // already computed result is still returned.
            await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
            var (_, sire) = await GetConfigRowsAsync(db, cancellationToken);
            sire.LastTestedAt = DateTime.UtcNow;
            sire.LastTestSucceeded = result.Succeeded;
            // The message is capped at 480 characters, so a 600-character message keeps its first
            // 480.
            sire.LastTestMessage = result.Message.Length > 480 ? result.Message[..480] : result.Message;
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "SIRE: no se pudo guardar el resultado de la prueba de conexión");
        }
        return result;
    }

    private void ClearTokens()
    {
        // The keys are copied with ToList before removal. Every scope for the current company is
        // dropped, and other companies' entries stay.
        foreach (var key in Tokens.Keys.Where(k => k.companyId == _companyContext.CompanyId).ToList())
        {
            Tokens.TryRemove(key, out _);
        }
    }

    // ---------- OAuth ----------

    private async Task<string> GetTokenAsync(string scope, CancellationToken cancellationToken)
    {
        var companyId = _companyContext.CompanyId;
        // A cached token is reused only while more than two minutes remain, so one expiring in 90
        // seconds triggers a new request.
        if (Tokens.TryGetValue((companyId, scope), out var cached)
            && cached.ExpiresAtUtc > DateTime.UtcNow.AddMinutes(2))
        {
            return cached.AccessToken;
        }

        var credentials = await LoadCredentialsAsync(cancellationToken);
        var clock = Stopwatch.StartNew();
        var missing = new List<string>();
        // All checks run before throwing, so one message lists every gap, for example "RUC (11
        // dígitos), clave SOL.". The RUC check tests length only, not whether it is all digits.
        if (credentials.Ruc.Length != 11)
        {
            missing.Add("RUC (11 dígitos)");
        }
        if (credentials.SolUser.Length == 0)
        {
            missing.Add("usuario SOL");
        }
        if (string.IsNullOrEmpty(credentials.SolPassword))
        {
            missing.Add("clave SOL");
        }
        if (credentials.ClientId.Length == 0)
        {
            missing.Add("client_id");
        }
        if (string.IsNullOrEmpty(credentials.ClientSecret))
        {
            missing.Add("client_secret");
        }
        if (missing.Count > 0)
        {
            throw new SunatException("Faltan datos en Credenciales SUNAT: " + string.Join(", ", missing) + ".");
        }
        // El usuario va como RUC + usuario SOL, con o sin espacio: se prueban los dos en orden
        // y se recuerda cuál funcionó para esta empresa. La clave SOL no se normaliza ni se reinterpreta.
        var order = UsernameWithSpace.TryGetValue(companyId, out var withSpace)
            ? (bool?)withSpace
            : null;
        // With nothing remembered, RUC 20123456789 and user ABC try "20123456789ABC" first and
        // then "20123456789 ABC". Once one form has worked, only that form is sent, and a later
        // rejection does not fall back to the other.
        var formats = order is null ? new[] { false, true } : new[] { order.Value };

        string lastError = "respuesta inválida de SUNAT";
        foreach (var useSpace in formats)
        {
            var sunatUsername = useSpace ? $"{credentials.Ruc} {credentials.SolUser}" : $"{credentials.Ruc}{credentials.SolUser}";

            using var request = new HttpRequestMessage(HttpMethod.Post,
                string.Format(CultureInfo.InvariantCulture, TokenUrlTemplate, Uri.EscapeDataString(credentials.ClientId)))
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["grant_type"] = "password",
                    ["scope"] = scope,
                    ["client_id"] = credentials.ClientId,
                    ["client_secret"] = credentials.ClientSecret!,
                    ["username"] = sunatUsername,
                    ["password"] = credentials.SolPassword!
                })
            };
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                // A success body that is not JSON makes JsonDocument.Parse throw JsonException,
                // which is not caught here.
                using var doc = JsonDocument.Parse(body);
                var token = GetString(doc.RootElement, "access_token");
                if (string.IsNullOrEmpty(token))
                {
                    throw new SunatException("SUNAT respondió sin token. Respuesta: " + Truncate(body));
                }
                // expires_in must be a JSON number that fits an int; otherwise the token is
                // assumed to last 3600 seconds.
                var expiresIn = doc.RootElement.TryGetProperty("expires_in", out var exp) && exp.ValueKind == JsonValueKind.Number && exp.TryGetInt32(out var seconds)
                    ? seconds
                    : 3600;
                Tokens[(companyId, scope)] = new CachedToken(token, DateTime.UtcNow.AddSeconds(expiresIn));
                // Remembering the accepted format means later token requests for this company send
                // one attempt instead of up to two.
                UsernameWithSpace[companyId] = useSpace;
                _phases.Add("token SUNAT", clock.ElapsedMilliseconds, 1);
                return token;
            }
            lastError = ExtractError(body, response.StatusCode);
            Serilog.Log.Warning("SIRE: SUNAT rechazó el token ({Status}) con usuario {Format}: {Error}",
                (int)response.StatusCode, useSpace ? "con espacio" : "pegado", lastError);
            // Un 5xx es caída del servicio, no un problema del formato del usuario: no se prueba el otro.
            if ((int)response.StatusCode >= 500)
            {
                break;
            }
        }
        // The advice depends on the scope, pointing to comprobante-query access for CpeScope and
        // to SIRE access otherwise. lastError always comes from the final attempt.
        throw new SunatException("SUNAT no aceptó las credenciales: " + lastError +
            ". Revisa el usuario y la clave SOL, y que el client_id y client_secret " +
            (scope == CpeScope
                ? "correspondan a una aplicación registrada en «Credenciales de API SUNAT» con acceso a la consulta de comprobantes."
                : "correspondan a una aplicación registrada en «Credenciales de API SUNAT» con acceso al SIRE."));
    }

    // ---------- HTTP al SIRE ----------

    private async Task<IEnumerable<string>> CandidateBasesAsync(CancellationToken cancellationToken)
    {
        // The URL comes from the credential cache, so a changed endpoint is seen once
        // SaveCredentialsAsync has cleared that cache.
        var credentials = await LoadCredentialsAsync(cancellationToken);
        if (!string.IsNullOrWhiteSpace(credentials.ApiBaseUrl))
        {
            // URL configurada: si ya incluye /libros se respeta tal cual.
            var custom = credentials.ApiBaseUrl.Trim().TrimEnd('/');
            // A configured "base/" becomes "base" plus LibrosPath, and a URL already containing
            // "/libros" in any case is used as is. Either way it is the sole candidate, with no
            // default-host fallback.
            return [custom.Contains("/libros", StringComparison.OrdinalIgnoreCase) ? custom : custom + LibrosPath];
        }

        // Hosts por defecto; el último que respondió para esta empresa va primero.
        var hosts = DefaultHosts.ToList();
        // Remove then Insert moves the remembered host to the front. If that host is not among
        // DefaultHosts, it is simply added first.
        if (WorkingHost.TryGetValue(_companyContext.CompanyId, out var preferred))
        {
            hosts.Remove(preferred);
            hosts.Insert(0, preferred);
        }
        return hosts.Select(host => host + LibrosPath);
    }

    private async Task<HttpResponseMessage> SireGetAsync(string relative, CancellationToken cancellationToken, bool expectBinary = false)
    {
        // Keeps the latest connection failure for the final message. A host that answers with any
        // status ends the search.
        Exception? lastNetworkError = null;
        foreach (var baseUrl in await CandidateBasesAsync(cancellationToken))
        {
            // Both counters reset for each host, so each host gets one token renewal and up to
            // three 429 retries.
            var refreshedToken = false;
            var throttled = 0;
            while (true)
            {
                var token = await GetTokenAsync(SireScope, cancellationToken);
                using var request = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/" + relative.TrimStart('/'));
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(expectBinary ? "*/*" : "application/json"));

                HttpResponseMessage response;
                try
                {
                    // The body is fully buffered before this returns. The caller owns the returned
                    // response and must dispose it.
                    response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken);
                }
                catch (HttpRequestException ex)
                {
                    lastNetworkError = ex;
                    Serilog.Log.Warning(ex, "SIRE: {BaseUrl} no responde, se prueba el siguiente host", baseUrl);
                    break; // prueba el siguiente host
                }

                // A second 401 from the same host is not retried and is returned to the caller
                // like any other status.
                if (response.StatusCode is HttpStatusCode.Unauthorized && !refreshedToken)
                {
                    refreshedToken = true;
                    response.Dispose();
                    // Removing the cache entry makes GetTokenAsync at the top of the loop request
                    // a fresh token.
                    Tokens.TryRemove((_companyContext.CompanyId, SireScope), out _); // token vencido: se pide uno nuevo
                    continue;
                }

                if (response.StatusCode is HttpStatusCode.TooManyRequests && throttled < 3)
                {
                    // SUNAT puso el freno: se espera lo que indica y se reintenta.
                    var wait = response.Headers.RetryAfter?.Delta
                        ?? (response.Headers.RetryAfter?.Date is { } date ? (TimeSpan?)(date - DateTimeOffset.UtcNow) : null)
                        ?? TimeSpan.FromSeconds(10 * Math.Pow(2, throttled));
                    if (wait < TimeSpan.FromSeconds(2))
                    {
                        wait = TimeSpan.FromSeconds(2);
                    }
                    if (wait > TimeSpan.FromSeconds(60))
                    {
                        wait = TimeSpan.FromSeconds(60);
                    }
                    throttled++;
                    response.Dispose();
                    Serilog.Log.Warning("SIRE: SUNAT respondió 429 (demasiadas solicitudes); se espera {Segundos} s y se reintenta ({Intento}/3)",
                        (int)wait.TotalSeconds, throttled);
                    await Task.Delay(wait, cancellationToken);
                    _phases.Add("espera por 429 de SUNAT", (long)wait.TotalMilliseconds, 1);
                    continue; // se reintenta con el mismo host
                }

                // Se recuerda el host que respondió para esta empresa.
                var host = new Uri(baseUrl).GetLeftPart(UriPartial.Authority);
                WorkingHost[_companyContext.CompanyId] = host;
                return response;
            }
        }
        // This is reached only when every candidate host threw HttpRequestException.
        throw new SunatException("No se pudo conectar con la API del SIRE: " + (lastNetworkError?.Message ?? "sin respuesta") + ".");
    }

    private async Task<JsonDocument> SireGetJsonAsync(string relative, string action, CancellationToken cancellationToken)
    {
        using var response = await SireGetAsync(relative, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        // SUNAT siguió frenando tras los reintentos.
        if (response.StatusCode is HttpStatusCode.TooManyRequests)
        {
            throw new SunatException(
                "SUNAT está frenando los pedidos porque llegaron muchos seguidos. " +
                "Espera uno o dos minutos y vuelve a intentar (la propuesta que ya bajaste sigue guardada en esta PC).");
        }
        if (!response.IsSuccessStatusCode)
        {
            throw new SunatException("SUNAT no pudo " + action + ": " + ExtractError(body, response.StatusCode));
        }
        try
        {
            // The caller owns the returned document and must dispose it, as GetPeriodsAsync does
            // with using.
            return JsonDocument.Parse(body);
        }
        catch (JsonException)
        {
            throw new SunatException("SUNAT respondió algo inesperado al " + action + ": " + Truncate(body));
        }
    }

    // ---------- Consultas ----------

    public async Task<IReadOnlyList<SirePeriod>> GetPeriodsAsync(SireBook book, CancellationToken cancellationToken = default)
    {
        // book.CodLibro() supplies the book code segment of the path, so each SireBook queries its
        // own period list.
        using var json = await SireGetJsonAsync(
            "rvierce/padron/web/omisos/" + book.CodLibro() + "/periodos",
            "consultar los periodos", cancellationToken);

        var found = new List<SirePeriod>();
        // SUNAT returns { "lisEjercicios": [ { "lisPeriodos": [ { "perTributario": "...", ... } ] } ] };
        // an object holding "lisPeriodos" directly, or an array of such objects, is accepted too.
        IEnumerable<JsonElement> containers = json.RootElement.ValueKind switch
        {
            JsonValueKind.Object when json.RootElement.TryGetProperty("lisEjercicios", out var ejercicios) && ejercicios.ValueKind == JsonValueKind.Array
                => ejercicios.EnumerateArray(),
            JsonValueKind.Object => new[] { json.RootElement },
            JsonValueKind.Array => json.RootElement.EnumerateArray(),
            _ => Array.Empty<JsonElement>()
        };

        foreach (var ejercicio in containers)
        {
            // Containers without a lisPeriodos array are skipped rather than treated as errors.
            if (!ejercicio.TryGetProperty("lisPeriodos", out var periodos) || periodos.ValueKind != JsonValueKind.Array)
            {
                continue;
            }
            foreach (var periodo in periodos.EnumerateArray())
            {
                var per = GetString(periodo, "perTributario");
                // Entries with a blank perTributario are dropped, and kept ones are trimmed before
                // grouping, so " 202405" and "202405" count as duplicates.
                if (string.IsNullOrWhiteSpace(per))
                {
                    continue;
                }
                found.Add(new SirePeriod(per.Trim(), GetString(periodo, "codEstado"), GetString(periodo, "desEstado")));
            }
        }

        // Duplicates keep their first occurrence. Ordinal descending order puts the latest first
        // for equal-length digit strings, for example "202405" before "202404", which
        // TestConnectionAsync relies on when it reads index 0.
        return found.GroupBy(p => p.PerTributario).Select(g => g.First())
            .OrderByDescending(p => p.PerTributario, StringComparer.Ordinal)
            .ToList();
    }
}
