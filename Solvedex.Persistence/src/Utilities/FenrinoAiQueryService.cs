using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Utilities.Queries;
using Solvedex.Domain.Interfaces;
using Serilog;

namespace Solvedex.Persistence.Utilities;

/// <summary>"Consultas IA": asistente opcional que arma una consulta del constructor
/// visual a partir de lenguaje natural.</summary>
public class FenrinoAiQueryService : IFenrinoAiQueryService
{
    /// <summary>
    /// Enums are written and read as their names, so ia.json stays readable and does not depend on
    /// the numeric order of the enum members.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private const string AnthropicVersion = "2023-06-01";
    private const int MaxTokens = 2048;

    /// <summary>Intentos de la ronda para armar la consulta: si la primera propuesta no pasa la
    /// validación de Solvedex (típico: un nombre que se inventó), se le devuelve el motivo al
    /// modelo para que corrija, en lugar de frustrar al usuario.</summary>
    private const int MaxAttempts = 2;

    /// <summary>Modelo de respaldo que el propio fabricante reporta como disponible
    /// (solo Anthropic). Se consulta a su API cuando el modelo por defecto no está disponible.</summary>
    private static string? _anthropicFallbackModel;

    private readonly ICredentialStore _credentialStore;
    private readonly ICompanyContext _companyContext;
    private readonly HttpClient _httpClient;

    public FenrinoAiQueryService(ICredentialStore credentialStore, ICompanyContext companyContext,
        HttpClient httpClient)
    {
        _credentialStore = credentialStore;
        _companyContext = companyContext;
        _httpClient = httpClient;
    }

    /// <summary>
    /// Settings live in the machine-wide application data folder, one folder per company. The "N"
    /// format writes the id as 32 hex digits with no hyphens.
    /// </summary>
    private string SettingsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Solvedex", "plantillas", _companyContext.CompanyId.ToString("N"), "ia.json");

    /// <summary>La API key se guarda por proveedor (y, en Compatible, por proveedor+servicio): la
    /// clave de un servicio no sirve para otro (otra cuenta/facturación) y viceversa.</summary>
    private string CredentialKey(AiQuerySettings settings)
    {
        // The key is scoped by company and provider, so one company's secret is never read for
        // another company.
        var key = $"Solvedex/IA/{_companyContext.CompanyId:N}/{settings.Provider}";
        if (settings.Provider == AiProvider.OpenAiCompatible
            && Uri.TryCreate((settings.BaseUrl ?? string.Empty).Trim(), UriKind.Absolute, out var uri))
            key += "/" + uri.Authority.ToLowerInvariant();
        return key;
    }

    public async Task<AiQuerySettings> GetSettingsAsync(CancellationToken cancellationToken = default)
    {
        var path = SettingsPath;
        // No file means the feature was never configured, so callers get defaults rather than an
        // exception.
        if (!File.Exists(path)) return new AiQuerySettings();

        try
        {
            await using var stream = File.OpenRead(path);
            var settings = await JsonSerializer.DeserializeAsync<AiQuerySettings>(stream, JsonOptions,
                cancellationToken) ?? new AiQuerySettings();
            // Old or hand-edited files may leave these as null. Callers rely on both being
            // non-null strings.
            settings.Model ??= string.Empty;
            settings.BaseUrl ??= string.Empty;
            return settings;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "Consultas IA: configuración dañada en {Path}; se usan los valores por defecto", path);
            return new AiQuerySettings();
        }
    }

    public async Task<bool> IsConfiguredAsync(CancellationToken cancellationToken = default)
    {
        var settings = await GetSettingsAsync(cancellationToken);
        // Settings that fail validation count as not configured, even when a key is stored.
        if (settings.Validate() is not null) return false;
        // Los servicios locales (Ollama) no exigen clave: alcanza con haber guardado la configuración.
        if (settings.KeyIsOptional) return File.Exists(SettingsPath);
        return !string.IsNullOrWhiteSpace(await _credentialStore.GetSecretAsync(CredentialKey(settings), cancellationToken));
    }

    public async Task<string?> SaveSettingsAsync(AiQuerySettings settings, string apiKey,
        CancellationToken cancellationToken = default)
    {
        // The permission check runs before anything is trimmed, tested or written, so a denied
        // user changes nothing.
        EnsurePermission("Integraciones.Configurar", "configurar la IA");

        settings.Model = settings.Model?.Trim() ?? string.Empty;
        // BaseUrl is kept only for the compatible provider. For the others it is cleared so a
        // stale URL cannot affect CredentialKey or EffectiveBaseUrl.
        settings.BaseUrl = settings.Provider == AiProvider.OpenAiCompatible
            ? settings.BaseUrl?.Trim() ?? string.Empty
            : string.Empty;
        if (settings.Validate() is { } problem)
            throw new AiQueryException(problem);

        // A blank apiKey means "keep the stored key", not "remove it". Removal goes through
        // DeleteApiKeyAsync.
        var newKey = (apiKey ?? string.Empty).Trim();
        // La key se guarda por proveedor: se cambia pegando una nueva, se reutiliza la
        // guardada o, si no hay, se exige. La prueba de conexión achica el ciclo de
        // guardar-y-reintentar.
        var effectiveKey = newKey.Length > 0
            ? newKey
            : (await _credentialStore.GetSecretAsync(CredentialKey(settings), cancellationToken)) ?? string.Empty;
        // The key is checked after the stored one is looked up, so a user editing other settings
        // does not have to paste the key again.
        if (effectiveKey.Length == 0 && !settings.KeyIsOptional)
            throw new AiQueryException("Pega la clave (API key) de " +
                                       AiQuerySettings.ProviderName(settings.Provider) + ".");
        // Una clave válida es ASCII imprimible sin espacios: si trae otra cosa, no puede prosperar
        // (suele ser un pegado desde un "documento" que dejó caracteres no imprimibles).
        if (effectiveKey.Length > 0 &&
            (effectiveKey.Length < 8 || effectiveKey.Any(c => c is < '!' or > '~')))
            throw new AiQueryException(
                "La clave tiene caracteres no válidos. Cópiala completa, sin espacios ni comillas.");

        // The connection test runs before anything is written. A hard failure throws here and
        // leaves both the file and the stored key unchanged. Only an inconclusive result comes
        // back as a warning.
        var warning = await TestConnectionAsync(settings, effectiveKey, cancellationToken);

        var path = SettingsPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The settings are written to a temporary file and then moved over the real one, so a
        // crash mid-write cannot leave a half-written ia.json that GetSettingsAsync would reject.
        var tempPath = path + ".tmp";
        await using (var stream = File.Create(tempPath))
            await JsonSerializer.SerializeAsync(stream, settings, JsonOptions, cancellationToken);
        File.Move(tempPath, path, overwrite: true);

        // Only a freshly pasted key is stored, and only after the test passed. Reusing the stored
        // key leaves the store untouched.
        if (newKey.Length > 0)
            await _credentialStore.SetSecretAsync(CredentialKey(settings), newKey, cancellationToken);

        Log.Information("Consultas IA: configuración guardada ({Provider}, modelo {Model})",
            settings.Provider, settings.EffectiveModel);
        // Null means the connection was verified. Non-null is a warning to show; the settings were
        // saved anyway.
        return warning;
    }

    public async Task DeleteApiKeyAsync(CancellationToken cancellationToken = default)
    {
        EnsurePermission("Integraciones.Configurar", "quitar la clave de la IA");
        var settings = await GetSettingsAsync(cancellationToken);
        // The key to delete is derived from the current saved settings, so only the secret for the
        // configured provider (and host) is removed.
        await _credentialStore.DeleteSecretAsync(CredentialKey(settings), cancellationToken);
    }

    private void EnsurePermission(string permission, string action)
    {
        if (!_companyContext.HasPermission(permission))
            throw new UnauthorizedAccessException(
                $"Tu usuario no tiene permiso para {action}.");
    }

    /// <summary>Prueba la configuración con un pedido mínimo. Los errores duros (clave
    /// inválida, modelo inexistente) se reportan; los problemas no concluyentes devuelven una
    /// advertencia y no bloquean el guardado.</summary>
    private async Task<string?> TestConnectionAsync(AiQuerySettings settings, string key,
        CancellationToken cancellationToken)
    {
        var name = AiQuerySettings.ProviderName(settings.Provider);
        var model = settings.EffectiveModel;

        // Anthropic gets its own check path. Every other provider is tested through the models
        // listing further down.
        if (settings.Provider == AiProvider.Anthropic)
        {
            // GET /v1/models/{modelo} verifica clave y modelo sin gastar presupuesto de
            // modelado.
            using var request = new HttpRequestMessage(HttpMethod.Get,
                settings.EffectiveBaseUrl + "models/" + Uri.EscapeDataString(model));
            AddHeaders(request, settings, key);
            using var response = await SendAsync(request, settings, cancellationToken);
            if (response.IsSuccessStatusCode) return null;
            // Anything other than 404 (bad key, quota, outage) is a hard error. Only a missing
            // model continues below.
            if (response.StatusCode != HttpStatusCode.NotFound)
                throw await DescribeErrorAsync(response, settings, cancellationToken);

            // 404 del modelo no fijado: Anthropic pudo retirar el modelo por defecto, así que se
            // busca un modelo Sonnet que siga disponible entre los que reporta el propio servicio.
            if (string.IsNullOrWhiteSpace(settings.Model))
            {
                using var list = new HttpRequestMessage(HttpMethod.Get,
                    settings.EffectiveBaseUrl + "models?limit=1000");
                AddHeaders(list, settings, key);
                using var listResponse = await SendAsync(list, settings, cancellationToken);
                if (!listResponse.IsSuccessStatusCode)
                    throw await DescribeErrorAsync(listResponse, settings, cancellationToken);
                var ids = await ReadModelIdsAsync(listResponse, cancellationToken);
                // The model that just returned 404 is excluded, so the fallback cannot be the same
                // missing id.
                if (PickSonnet(ids, model) is { } fallback)
                {
                    // The fallback is stored in a static field, so it is shared by every instance
                    // in the process. New conversations pick it up instead of hitting the 404
                    // again.
                    _anthropicFallbackModel = fallback;
                    return null;
                }
            }

            throw new AiQueryException(
                $"{name} no tiene el modelo «{model}» para esta clave. Revisa el nombre del modelo.");
        }

        using (var modelsRequest = new HttpRequestMessage(HttpMethod.Get,
                   settings.EffectiveBaseUrl + "models"))
        {
            AddHeaders(modelsRequest, settings, key);
            using var modelsResponse = await SendAsync(modelsRequest, settings, cancellationToken);

            // Compatible services are held to a looser standard than OpenAI itself, because their
            // listings are often partial or absent.
            var compatible = settings.Provider == AiProvider.OpenAiCompatible;
            if (!modelsResponse.IsSuccessStatusCode)
            {
                // Algún proveedor (p. ej. Azure) no sirve el listado: la clave y la URL se
                // verifican en los pedidos de la consulta. Cualquier otro error es duro.
                if (compatible && modelsResponse.StatusCode == HttpStatusCode.NotFound)
                    return "El servicio no permite comprobar la clave ni el modelo por adelantado; " +
                           "se verificarán en el primer pedido.";
                throw await DescribeErrorAsync(modelsResponse, settings, cancellationToken);
            }

            // En compatible la lista puede no incluir el modelo (Ollama local: hay que jalarlo
            // aparte; Azure lo evalúa por implementación): es una advertencia, no un rechazo.
            var ids = await ReadModelIdsAsync(modelsResponse, cancellationToken);
            // An empty or unreadable listing proves nothing, so it passes rather than rejecting a
            // model that may exist.
            if (ids.Count == 0 || ModelIsListed(ids, model))
                return null;
            if (compatible)
                return $"El servicio no lista el modelo «{model}» (en Azure es normal: el modelo es " +
                       "el nombre de la implementación). Se verificará en el primer pedido.";
            // The error shows at most 8 ids so the message stays short when the account has many
            // models.
            throw new AiQueryException(
                $"{name} no tiene el modelo «{model}» para esta clave. Algunos disponibles: " +
                string.Join(", ", ids.Take(8)) + ".");
        }
    }

    /// <summary>¿Aparece el modelo en la lista? Acepta el id tal como lo reporta el servicio y el
    /// formato etiquetado «nombre:tag» de Ollama.</summary>
    private static bool ModelIsListed(IEnumerable<string> ids, string model) =>
        ids.Any(id => id.Equals(model, StringComparison.OrdinalIgnoreCase) ||
                      id.StartsWith(model + ":", StringComparison.OrdinalIgnoreCase));

    /// <summary>Los ids del listado de modelos del servicio.</summary>
    private static async Task<List<string>> ReadModelIdsAsync(HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        var ids = new List<string>();
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
            // Both Anthropic and OpenAI-style listings put the entries under "data"[].id. Entries
            // without a string id, or with an empty one, are skipped.
            if (document.RootElement.TryGetProperty("data", out var data) &&
                data.ValueKind == JsonValueKind.Array)
                foreach (var entry in data.EnumerateArray())
                    if (entry.TryGetProperty("id", out var id) &&
                        id.GetString() is { Length: > 0 } modelId)
                        ids.Add(modelId);
        }
        catch (JsonException)
        {
            // Si el listado no se entiende, no es señal válida: se sigue sin él.
        }
        return ids;
    }

    /// <summary>Elige de una lista el primer modelo Sonnet distinto de <paramref name="exclude"/>.
    /// Función pura.</summary>
    private static string? PickSonnet(IEnumerable<string> ids, string exclude) =>
        ids.FirstOrDefault(id => id.Contains("sonnet", StringComparison.OrdinalIgnoreCase) &&
                                 !id.Equals(exclude, StringComparison.OrdinalIgnoreCase));

    public async Task<AiQueryAnswer> BuildQueryAsync(string request, FenrinoSchema schema,
        QueryDefinition current, AttachedTable? attachment = null,
        CancellationToken cancellationToken = default)
    {
        // La IA actúa dentro del constructor visual: es integración con FENRINO.
        EnsurePermission("Integraciones", "consultar FENRINO");
        if (string.IsNullOrWhiteSpace(request))
            throw new AiQueryException("Escribe qué quieres consultar.");
        // This limit counts characters of the user's request only; the schema and instructions are
        // sent separately.
        if (request.Length > 2000)
            throw new AiQueryException("El pedido es muy largo: resúmelo en unas pocas frases.");

        var settings = await GetSettingsAsync(cancellationToken);
        if (settings.Validate() is { } problem)
            throw new AiQueryException("Revisa la configuración de la IA («Configurar IA»): " + problem);
        var key = await _credentialStore.GetSecretAsync(CredentialKey(settings), cancellationToken) ?? string.Empty;
        if (key.Length == 0 && !settings.KeyIsOptional)
            throw new AiQueryException("Primero configura la clave de " +
                                       AiQuerySettings.ProviderName(settings.Provider) +
                                       " (botón «Configurar IA»).");

        // El esquema y las instrucciones quedan igual entre pedidos y entre intentos: el bloque
        // marcado con cache_control (Anthropic) se conserva en caché y abarata el pedido repetido.
        var systemText = $"{FenrinoAiPrompt.Instructions(schema, DateTime.Today)}\n\n" +
                         $"{FenrinoAiPrompt.SchemaContext(schema)}";
        // The current query and any attached table go only in the user message, so the cached
        // system text does not vary with them.
        var userText = FenrinoAiPrompt.UserMessage(request, current, attachment);

        // One conversation object spans every attempt, so the model sees its rejected proposal and
        // the reason for rejecting it.
        Conversation conversation = settings.Provider == AiProvider.Anthropic
            ? new AnthropicConversation(this, settings, key, systemText, userText)
            : new OpenAiConversation(this, settings, key, systemText, userText);

        var queryName = FenrinoAiPrompt.QueryNameFrom(request);
        var stopwatch = Stopwatch.StartNew();
        var attempt = 1;
        // The loop ends only by returning an answer or by throwing once MaxAttempts is reached.
        // With MaxAttempts = 2 that means at most two proposals per request.
        while (true)
        {
            var (input, usage) = await conversation.ProposeAsync(cancellationToken);
            AiQueryAnswer? answer = null;
            string? problemText;
            try
            {
                answer = FenrinoAiPrompt.ParseToolInput(input, queryName);
                // An answer saying it cannot respond has no definition to validate and is returned
                // as is.
                if (answer is { CanAnswer: true, Definition: { } definition })
                {
                    FenrinoAiPrompt.RestoreLists(definition, current);
                    // Armar el SQL valida tablas y columnas contra el esquema.
                    FenrinoSqlBuilder.Build(definition, schema, null);
                    FenrinoAiPrompt.EnsureOperatorsFitScreen(definition, schema);
                    var fileUse = FenrinoAiPrompt.ValidateFileUse(answer.FileUse, definition, schema, attachment);
                    // A new answer is built so that the returned FileUse is the validated one, not
                    // the model's raw value.
                    answer = new AiQueryAnswer
                    {
                        CanAnswer = true,
                        Explanation = answer.Explanation,
                        Definition = definition,
                        FileUse = fileUse
                    };
                }
                problemText = null;
            }
            catch (QueryValidationException validationException)
            {
                problemText = validationException.Message;
            }

            if (problemText is null)
            {
                // Un solo Information por pedido: el razonamiento y el SQL quedan en el diagnóstico
                // local si hace falta corregir.
                Log.Information("Consultas IA: consulta armada con {Provider} ({Model}) en {Elapsed} ms " +
                                "({Attempts} intento(s), puede responder: {CanAnswer}, uso: {Usage})",
                    settings.Provider, conversation.Model, stopwatch.ElapsedMilliseconds, attempt,
                    answer!.CanAnswer, usage ?? "?");
                return answer;
            }

            Log.Warning("Consultas IA: la consulta propuesta no es válida (intento {Attempt}): {Problem}",
                attempt, problemText);
            // When the attempts are used up, the last problem is shown to the user instead of
            // being sent back to the model.
            if (attempt >= MaxAttempts)
                throw new AiQueryException("La IA propuso una consulta que no es válida (" + problemText +
                                           "). Reformula el pedido con más detalle o ármala a mano.");
            conversation.Reject("Solvedex rechazó la consulta: " + problemText +
                                " Corrígela usando solo tablas y columnas del esquema y vuelve " +
                                "a llamar a la herramienta.");
            attempt++;
        }
    }

    public async Task<JsonElement> RunToolAsync(AiToolRequest request,
        CancellationToken cancellationToken = default)
    {
        // Unlike BuildQueryAsync, this path checks no permission and does no validation retries.
        // It returns whatever the tool input is after a single proposal.
        var settings = await GetSettingsAsync(cancellationToken);
        if (settings.Validate() is { } problem)
            throw new AiQueryException("Revisa la configuración de la IA (Utilitarios → Integraciones): " + problem);
        var key = await _credentialStore.GetSecretAsync(CredentialKey(settings), cancellationToken) ?? string.Empty;
        if (key.Length == 0 && !settings.KeyIsOptional)
            throw new AiQueryException("La IA no está configurada: pega la clave de " +
                                       AiQuerySettings.ProviderName(settings.Provider) +
                                       " en Utilitarios → Integraciones.");

        var tool = new ToolSpec(request.ToolName, request.ToolDescription, request.InputSchema,
            request.MaxTokens);
        Conversation conversation = settings.Provider == AiProvider.Anthropic
            ? new AnthropicConversation(this, settings, key, request.SystemText, request.UserText, tool)
            : new OpenAiConversation(this, settings, key, request.SystemText, request.UserText, tool);

        var stopwatch = Stopwatch.StartNew();
        var (input, usage) = await conversation.ProposeAsync(cancellationToken);
        Log.Information("IA: {Tool} con {Provider} ({Model}) en {Elapsed} ms (uso: {Usage})",
            request.ToolName, settings.Provider, conversation.Model, stopwatch.ElapsedMilliseconds, usage ?? "?");
        return input;
    }

    /// <summary>Manda el pedido y entrega la respuesta ya parseada. Un 404 de Anthropic se informa como
    /// <see cref="ModelNotFoundException"/> para que la conversación pueda probar un modelo de
    /// respaldo.</summary>
    private async Task<JsonDocument> PostJsonAsync(AiQuerySettings settings, string key, string path,
        JsonObject body, CancellationToken cancellationToken)
    {
        // The BaseUrl must end with "/" for the relative path to be appended correctly.
        // EffectiveBaseUrl is relied on to supply it.
        using var request = new HttpRequestMessage(HttpMethod.Post, settings.EffectiveBaseUrl + path)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
        };
        AddHeaders(request, settings, key);
        using var response = await SendAsync(request, settings, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var error = await DescribeErrorAsync(response, settings, cancellationToken);
            // A 404 on an Anthropic POST is taken to mean an unknown model, so AnthropicConversation
            // can try a fallback. The message is still the translated one.
            if (response.StatusCode == HttpStatusCode.NotFound && settings.Provider == AiProvider.Anthropic)
                throw new ModelNotFoundException(error.Message);
            throw error;
        }

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        try
        {
            // The caller owns the returned document and must dispose it.
            return await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        }
        catch (JsonException jsonException)
        {
            throw new AiQueryException(
                "El servicio de IA respondió algo que no es JSON. Revisa la dirección configurada.",
                jsonException);
        }
    }


    private void AddHeaders(HttpRequestMessage request, AiQuerySettings settings, string key)
    {
        request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        // Anthropic never receives a Bearer header; the key travels only in x-api-key.
        if (settings.Provider == AiProvider.Anthropic)
        {
            // Encabezado propio de Anthropic, no Authorization.
            request.Headers.Add("x-api-key", key);
            request.Headers.Add("anthropic-version", AnthropicVersion);
            return;
        }

        // With an empty key no Authorization header is sent at all, since local services reject or
        // ignore an empty Bearer value.
        if (key.Length == 0) return; // servicio local: no necesita clave
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", key);
        // Azure OpenAI lee su encabezado propio (además del Bearer).
        if (request.RequestUri?.Host.EndsWith(".azure.com", StringComparison.OrdinalIgnoreCase) == true)
            request.Headers.Add("api-key", key);
    }

    /// <summary>Errores de red/tiempo traducidos a mensajes entendibles.</summary>
    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, AiQuerySettings settings,
        CancellationToken cancellationToken)
    {
        var name = AiQuerySettings.ProviderName(settings.Provider);
        try
        {
            return await _httpClient.SendAsync(request, cancellationToken);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // HttpClient alcanza su tiempo máximo: la IA está lenta o el modelo es pesado.
            throw new AiQueryException($"{name} tardó demasiado en responder. Intenta de nuevo.", ex);
        }
        catch (HttpRequestException ex)
        {
            throw new AiQueryException(
                $"No se pudo conectar con {name} ({request.RequestUri?.Host}). Revisa la conexión a internet, " +
                $"la dirección configurada o si un firewall/proxy bloquea ese sitio.", ex);
        }
    }

    /// <summary>Lee el error del servicio y lo traduce: en Anthropic el cuerpo viene como
    /// error.type/error.message; en los compatibles hay variantes (Azure usa una lista con
    /// [0].error.status/[0].error.code, Ollama un simple error). Si el cuerpo no dice nada útil,
    /// se traduce el código HTTP.</summary>
    private static async Task<AiQueryException> DescribeErrorAsync(HttpResponseMessage response,
        AiQuerySettings settings, CancellationToken cancellationToken)
    {
        string? type = null, code = null, message = null;
        try
        {
            // The whole body is read as a string because error bodies are small and may not be
            // JSON.
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            var root = document.RootElement;
            // Azure wraps the error in a one-element array; the first element is unwrapped and
            // treated like the other formats.
            if (root.ValueKind == JsonValueKind.Array && root.GetArrayLength() > 0)
                root = root[0]; // Azure devuelve una lista con un único elemento

            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error", out var error))
            {
                if (error.ValueKind == JsonValueKind.Object)
                {
                    // "type" (Anthropic) takes precedence over "status" (Azure). Both land in the
                    // same variable for the checks below.
                    type = error.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String
                        ? t.GetString()
                        : error.TryGetProperty("status", out var s) && s.ValueKind == JsonValueKind.String
                            ? s.GetString()
                            : null;
                    code = error.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String
                        ? c.GetString()
                        : null;
                    message = error.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String
                        ? m.GetString()
                        : null;
                }
                else if (error.ValueKind == JsonValueKind.String)
                {
                    message = error.GetString(); // formato {"error": "..."} (Ollama)
                }
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // cuerpo no JSON: se cae al mensaje de la respuesta
        }

        var name = AiQuerySettings.ProviderName(settings.Provider);
        Log.Warning("Consultas IA: {Provider} respondió {Status} {Type}/{Code}: {Message}",
            name, (int)response.StatusCode, type, code, message);

        var status = response.StatusCode;
        // The order of these checks matters. Authentication, permission and quota are tested
        // before the status-based 429 and 5xx checks, so an error body with a specific type wins
        // over a generic status.
        if (status == HttpStatusCode.Unauthorized || type == "authentication_error" ||
            code == "invalid_api_key")
            return new AiQueryException("La clave de " + name + " no es válida o fue revocada. Revísala en «Configurar IA».");
        if (status == HttpStatusCode.Forbidden || type == "permission_error")
            return new AiQueryException("La clave de " + name + " no tiene permiso para usar este modelo. Revisa la cuenta o elige otro modelo.");
        // A billing problem can come back with a 400 or 429 status. It is recognised by its code,
        // its type or the message text.
        if (code == "insufficient_quota" || type == "insufficient_quota" ||
            (message is not null && message.Contains("credit balance", StringComparison.OrdinalIgnoreCase)))
            return new AiQueryException("La cuenta de " + name + " no tiene saldo o cuota disponible. Recárgala en el sitio del proveedor.");
        if (status == HttpStatusCode.TooManyRequests || type == "rate_limit_error")
            return new AiQueryException("Se alcanzó el límite de uso de la clave de " + name + ". Espera un minuto e intenta de nuevo.");
        // 529 is already at least 500. It is named separately only to document Anthropic's
        // "overloaded" status.
        if ((int)status == 529 || type == "overloaded_error" || (int)status >= 500)
            return new AiQueryException(name + " está saturado o no disponible en este momento. Intenta de nuevo en unos segundos.");
        if (status == HttpStatusCode.NotFound)
            return new AiQueryException($"{name} respondió «no encontrado» (404): revisa el modelo" +
                                        (settings.Provider == AiProvider.OpenAiCompatible ? " y la dirección" : string.Empty) + ". " + message);
        // Falls back to the reason phrase when the body carried no message.
        return new AiQueryException($"{name} respondió un error ({(int)status}): {message ?? response.ReasonPhrase}");
    }

    private abstract class Conversation
    {
        public abstract string Model { get; }
        /// <summary>Manda el estado actual de la conversación y devuelve el JSON de la
        /// herramienta más el uso (tokens + caché) para el registro.</summary>
        public abstract Task<(JsonElement Input, string? Usage)> ProposeAsync(CancellationToken cancellationToken);
        /// <summary>Devuelve a la conversación lo que falló para que el modelo corrija.</summary>
        public abstract void Reject(string problem);
    }

    // -----------------------------------------------------------------------
    // Anthropic — Messages API con la consulta como herramienta, prompt caching
    // en el "system" y tool_choice forzado.
    // -----------------------------------------------------------------------
    private sealed class AnthropicConversation : Conversation
    {
        private readonly FenrinoAiQueryService _service;
        private readonly AiQuerySettings _settings;
        private readonly string _key;
        private readonly JsonArray _system;
        private readonly JsonArray _messages;
        private readonly bool _modelChosenByUser;
        private string _model;
        private JsonNode? _lastContent;
        private readonly ToolSpec _tool;
        private string _lastToolUseId = string.Empty;

        public AnthropicConversation(FenrinoAiQueryService service, AiQuerySettings settings,
            string key, string systemText, string userText, ToolSpec? tool = null)
        {
            _tool = tool ?? ToolSpec.Query;
            _service = service;
            _settings = settings;
            _key = key;
            _modelChosenByUser = !string.IsNullOrWhiteSpace(settings.Model);
            // Without a user-chosen model, any fallback already found in this process is used.
            // That avoids a 404 round trip on every new request.
            _model = _modelChosenByUser ? settings.EffectiveModel : _anthropicFallbackModel ?? settings.EffectiveModel;
            _system = new JsonArray(new JsonObject
            {
                ["type"] = "text",
                ["text"] = systemText,
                // Prompt caching: el esquema + instrucciones son idénticos entre pedidos.
                ["cache_control"] = new JsonObject { ["type"] = "ephemeral" }
            });
            _messages = new JsonArray(new JsonObject { ["role"] = "user", ["content"] = userText });
        }

        public override string Model => _model;

        public override async Task<(JsonElement Input, string? Usage)> ProposeAsync(
            CancellationToken cancellationToken)
        {
            JsonDocument document;
            try
            {
                // The retry is attempted at most once per call. A second 404 becomes a final error
                // rather than another search.
                document = await PostAsync(cancellationToken);
            }
            catch (ModelNotFoundException ex)
            {
                // Con un modelo elegido por el usuario, o sin respaldo disponible, no se reintenta.
                var replacement = _modelChosenByUser ? null : await FindFallbackAsync(cancellationToken);
                if (replacement is null)
                    throw new AiQueryException("El modelo «" + _model + "» no está disponible para esta " +
                                               "clave. Cámbialo en «Configurar IA». " + ex.Message, ex);
                Log.Warning("Consultas IA: el modelo {Model} no está disponible; se usa {Fallback}",
                    _model, replacement);
                // The replacement is stored both for this conversation and in the shared static
                // field, so later conversations start with it.
                _model = _anthropicFallbackModel = replacement;
                try
                {
                    document = await PostAsync(cancellationToken);
                }
                catch (ModelNotFoundException retryException)
                {
                    throw new AiQueryException("El modelo «" + _model + "» no está disponible para esta " +
                                               "clave. " + retryException.Message, retryException);
                }
            }
            // The document is disposed at the end of the method, which is why the returned input
            // is cloned and the content is copied into a JsonNode.
            using var _ = document;
            var root = document.RootElement;
            _lastContent = root.TryGetProperty("content", out var content)
                ? JsonNode.Parse(content.GetRawText())
                : null;
            var usage = root.TryGetProperty("usage", out var usageElement) ? usageElement.GetRawText() : null;
            // When "content" is missing, the out variable keeps its default value (Undefined
            // kind), so the loop is skipped and the error below is thrown.
            if (content.ValueKind == JsonValueKind.Array)
                foreach (var block in content.EnumerateArray())
                    if (block.TryGetProperty("type", out var blockType) &&
                        blockType.GetString() == "tool_use" &&
                        block.TryGetProperty("input", out var input))
                    {
                        // The id is kept so that Reject can answer this exact tool_use block.
                        // Anthropic requires a tool_result to reference it.
                        _lastToolUseId = block.TryGetProperty("id", out var id)
                            ? id.GetString() ?? string.Empty
                            : string.Empty;
                        return (input.Clone(), usage);
                    }

            var stop = root.TryGetProperty("stop_reason", out var reason) ? reason.GetString() : null;
            // "max_tokens" means the answer was cut off, so the user is asked to split the request
            // rather than simply retry.
            throw new AiQueryException(stop == "max_tokens"
                ? "La consulta pedida es demasiado grande para armarla de una vez. Divide el pedido en partes."
                : "La IA no devolvió una consulta. Intenta de nuevo o reformula el pedido.");
        }

        public override void Reject(string problem)
        {
            // The assistant turn must be echoed back unchanged, including its tool_use block,
            // before the tool_result that answers it. Otherwise the API rejects the message
            // sequence.
            _messages.Add(new JsonObject
            {
                ["role"] = "assistant",
                ["content"] = _lastContent?.DeepClone()
            });
            _messages.Add(new JsonObject
            {
                ["role"] = "user",
                ["content"] = new JsonArray
                {
                    new JsonObject
                    {
                        // is_error tells the model that its tool call failed, so it proposes again
                        // instead of treating the call as accepted.
                        ["type"] = "tool_result",
                        ["tool_use_id"] = _lastToolUseId,
                        ["is_error"] = true,
                        ["content"] = problem
                    }
                }
            });
        }

        /// <summary>
        /// Every call sends the full history, because the API keeps no state. The system and
        /// messages are deep-cloned so that a JsonNode is never attached to two parents.
        /// </summary>
        private async Task<JsonDocument> PostAsync(CancellationToken cancellationToken) =>
            await _service.PostJsonAsync(_settings, _key, "messages", new JsonObject
            {
                ["model"] = _model,
                ["max_tokens"] = _tool.MaxTokens,
                ["system"] = _system.DeepClone(),
                ["tools"] = new JsonArray(new JsonObject
                {
                    ["name"] = _tool.Name,
                    ["description"] = _tool.Description,
                    ["input_schema"] = _tool.Schema.DeepClone()
                }),
                ["tool_choice"] = new JsonObject { ["type"] = "tool", ["name"] = _tool.Name },
                ["messages"] = _messages.DeepClone()
            }, cancellationToken);

        /// <summary>
        /// Any failure while listing models counts as "no fallback", so the original 404 is what
        /// the user sees.
        /// </summary>
        private async Task<string?> FindFallbackAsync(CancellationToken cancellationToken)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get,
                _settings.EffectiveBaseUrl + "models?limit=100");
            _service.AddHeaders(request, _settings, _key);
            using var response = await _service.SendAsync(request, _settings, cancellationToken);
            if (!response.IsSuccessStatusCode) return null;
            return PickSonnet(await ReadModelIdsAsync(response, cancellationToken), _model);
        }
    }

    // -----------------------------------------------------------------------
    // Proveedor compatible con OpenAI — Chat Completions con la consulta como
    // herramienta y tool_choice forzado: OpenAI, DeepSeek, Qwen/Dashscope,
    // Ollama, Azure, Z.ai o Moonshot.
    // -----------------------------------------------------------------------
    private sealed class OpenAiConversation : Conversation
    {
        private readonly FenrinoAiQueryService _service;
        private readonly AiQuerySettings _settings;
        private readonly string _key;
        private readonly JsonArray _messages;
        /// <summary>Mensaje de la última propuesta (defectuosa): al rechazar se devuelve a la
        /// conversación, que en estos proveedores guarda el historial en el cliente.</summary>
        private JsonObject? _lastAssistant;
        private string? _lastToolCallId;
        private readonly ToolSpec _tool;
        private bool _forceTool = true;

        public OpenAiConversation(FenrinoAiQueryService service, AiQuerySettings settings,
            string key, string systemText, string userText, ToolSpec? tool = null)
        {
            _tool = tool ?? ToolSpec.Query;
            _service = service;
            _settings = settings;
            _key = key;
            _messages = new JsonArray(
                new JsonObject { ["role"] = "system", ["content"] = systemText },
                new JsonObject { ["role"] = "user", ["content"] = userText });
        }

        /// <summary>
        /// No fallback model here: OpenAI-compatible conversations always use the configured model.
        /// </summary>
        public override string Model => _settings.EffectiveModel;

        public override async Task<(JsonElement Input, string? Usage)> ProposeAsync(
            CancellationToken cancellationToken)
        {
            JsonDocument document;
            try
            {
                document = await PostAsync(cancellationToken);
            }
            catch (ToolChoiceRejectedException)
            {
                // DeepSeek y algunos compatibles no aceptan la «elección forzada» de herramienta.
                Log.Information("Consultas IA: el modelo rechazó la elección forzada de herramienta; se reintenta sin forzar");
                // Once disabled, forcing stays off for the rest of this conversation, so the
                // correction attempt does not hit the same rejection.
                _forceTool = false;
                document = await PostAsync(cancellationToken);
            }

            using var _ = document;
            // Only the first choice is used; no request here asks for more than one.
            var choice = document.RootElement.GetProperty("choices")[0];
            var message = choice.GetProperty("message");
            // The raw assistant message is kept, tool_calls included, so Reject can echo it back
            // as the model produced it.
            _lastAssistant = JsonNode.Parse(message.GetRawText()) as JsonObject;
            _lastToolCallId = message.TryGetProperty("tool_calls", out var calls) &&
                              calls.ValueKind == JsonValueKind.Array &&
                              calls.GetArrayLength() > 0 &&
                              calls[0].TryGetProperty("id", out var callId)
                ? callId.GetString()
                : null;
            var usage = document.RootElement.TryGetProperty("usage", out var usageElement)
                ? usageElement.GetRawText()
                : null;

            // Camino principal: la función nativa que se le declaró.
            if (message.TryGetProperty("tool_calls", out var toolCalls) &&
                toolCalls.ValueKind == JsonValueKind.Array)
                foreach (var call in toolCalls.EnumerateArray())
                    if (call.TryGetProperty("function", out var function) &&
                        function.TryGetProperty("name", out var fnName) &&
                        fnName.GetString() == _tool.Name &&
                        function.TryGetProperty("arguments", out var arguments))
                        return (ParseJsonObject(arguments.GetString() ?? string.Empty,
                                    choice.TryGetProperty("finish_reason", out var finishCall)
                                        ? finishCall.GetString()
                                        : null),
                                usage);

            // Respaldo: el texto plano con el JSON (proveedores chicos).
            var text = ExtractJson(MessageText(message));
            if (text.Length > 0)
                return (ParseJsonObject(text, choice.TryGetProperty("finish_reason", out var finishText)
                    ? finishText.GetString()
                    : null), usage);

            throw new AiQueryException(choice.TryGetProperty("finish_reason", out var finish) &&
                                       finish.GetString() == "length"
                ? "La consulta pedida es demasiado grande para armarla de una vez. Divide el pedido en partes."
                : "La IA no devolvió una consulta. Intenta de nuevo, o prueba con otro modelo.");
        }

        public override void Reject(string problem)
        {
            if (_lastAssistant is not null) _messages.Add(_lastAssistant.DeepClone());
            // A "tool" message needs the tool_call_id it answers. Without one, the problem goes
            // back as a user message asking for plain JSON.
            _messages.Add(_lastToolCallId is not null
                ? new JsonObject { ["role"] = "tool", ["tool_call_id"] = _lastToolCallId, ["content"] = problem }
                : new JsonObject { ["role"] = "user", ["content"] = problem + " Responde solo con el objeto JSON." });
        }

        private async Task<JsonDocument> PostAsync(CancellationToken cancellationToken)
        {
            var body = new JsonObject
            {
                ["model"] = Model,
                ["messages"] = _messages.DeepClone(),
                ["tools"] = new JsonArray(new JsonObject
                {
                    ["type"] = "function",
                    ["function"] = new JsonObject
                    {
                        ["name"] = _tool.Name,
                        ["description"] = _tool.Description,
                        ["parameters"] = _tool.Schema.DeepClone()
                    }
                })
            };
            if (_forceTool)
                body["tool_choice"] = new JsonObject
                {
                    ["type"] = "function",
                    ["function"] = new JsonObject { ["name"] = _tool.Name }
                };
            try
            {
                return await _service.PostJsonAsync(_settings, _key, "chat/completions", body, cancellationToken);
            }
            catch (AiQueryException ex) when (_forceTool &&
                                              ex.Message.Contains("tool_choice", StringComparison.OrdinalIgnoreCase))
            {
                // Algún proveedor estricto no acepta la elección forzada de herramienta.
                throw new ToolChoiceRejectedException(ex.Message);
            }
        }

        /// <summary>
        /// Only a JSON object is accepted. Arrays, scalars or invalid text all end in the error
        /// below, whose wording depends on whether the output was cut off.
        /// </summary>
        private static JsonElement ParseJsonObject(string json, string? finishReason)
        {
            try
            {
                using var document = JsonDocument.Parse(json);
                if (document.RootElement.ValueKind == JsonValueKind.Object)
                    return document.RootElement.Clone();
            }
            catch (JsonException)
            {
                // cae al mensaje de error de abajo
            }
            // A finish_reason of "length" means the JSON was truncated, which is why the message
            // differs.
            throw new AiQueryException(finishReason == "length"
                ? "La consulta pedida es demasiado grande para armarla de una vez. Divide el pedido en partes."
                : "La IA respondió algo que no es una consulta. Intenta de nuevo, o prueba con otro modelo.");
        }

        private static string MessageText(JsonElement message)
        {
            if (!message.TryGetProperty("content", out var content)) return string.Empty;
            if (content.ValueKind == JsonValueKind.String) return content.GetString() ?? string.Empty;
            // Any other content kind, such as null when only tool calls are present, yields no
            // text.
            if (content.ValueKind != JsonValueKind.Array) return string.Empty;
            // Bloques con tipo (Moonshot/Qwen con razonamiento): solo el texto importa.
            var text = new StringBuilder();
            foreach (var part in content.EnumerateArray())
                if (part.ValueKind == JsonValueKind.Object &&
                    part.TryGetProperty("text", out var value) &&
                    value.ValueKind == JsonValueKind.String)
                    text.Append(value.GetString());
            return text.ToString();
        }

        private static string ExtractJson(string text)
        {
            // Takes the text from the first "{" to the last "}", so surrounding prose or code
            // fences are dropped. For example, "Here: {\"a\":1} ok" gives "{\"a\":1}". With no
            // braces, the text is returned unchanged and parsing it will fail.
            var start = text.IndexOf('{');
            var end = text.LastIndexOf('}');
            return start < 0 || end <= start ? text : text[start..(end + 1)];
        }
    }

    /// <summary>La herramienta que arma el modelo: nombre, descripción, esquema y tope de tokens.
    /// Por defecto, la consulta del constructor.</summary>
    private sealed record ToolSpec(string Name, string Description, JsonObject Schema, int MaxTokens)
    {
        /// <summary>
        /// A new instance is built on every access, so each conversation gets its own schema
        /// JsonObject to clone from.
        /// </summary>
        public static ToolSpec Query => new("armar_consulta",
            "Arma la consulta del constructor visual de Solvedex sobre la base de FENRINO.",
            FenrinoAiPrompt.ToolInputSchema(), FenrinoAiQueryService.MaxTokens);
    }

    /// <summary>El pedido mandó un modelo que el servicio no conoce (404).</summary>
    private sealed class ModelNotFoundException(string message) : Exception(message);

    /// <summary>El proveedor rechazó forzar la herramienta: se reintenta sin forzar.</summary>
    private sealed class ToolChoiceRejectedException(string message) : Exception(message);
}
