namespace Solvedex.Application.Utilities.Queries;

using System.Text.Json.Serialization;

/// <summary>Configuración de la consulta con IA (Fase F.6.6) guardada en el servidor, no en cada PC.</summary>
public sealed class AiQuerySettings
{
    public const string DefaultAnthropicModel = "claude-sonnet-5";
    public const string DefaultOpenAiModel = "gpt-4.1";

    public AiProvider Provider { get; set; }

    public string Model { get; set; } = string.Empty;

    /// <summary>Solo para <see cref="AiProvider.OpenAICompatible"/>: la dirección de la API.</summary>
    public string BaseUrl { get; set; } = string.Empty;

    /// <summary>El modelo por defecto de cada proveedor.</summary>
    public static string DefaultModelFor(AiProvider provider) => provider switch
    {
        AiProvider.Anthropic => DefaultAnthropicModel,
        AiProvider.OpenAI => DefaultOpenAiModel,
        _ => string.Empty,
    };

    /// <summary>El modelo a usar: el que registró el usuario o, si lo dejó vacío, el por defecto del proveedor.</summary>
    [JsonIgnore]
    public string EffectiveModel => string.IsNullOrWhiteSpace(this.Model) ? DefaultModelFor(this.Provider) : this.Model.Trim();

    /// <summary>La dirección de la API, siempre con barra final (<c>.../v1/</c>).</summary>
    [JsonIgnore]
    public string EffectiveBaseUrl
    {
        get
        {
            // Anthropic and OpenAI use fixed addresses and ignore BaseUrl; only the compatible
            // provider reads the stored address.
            var raw = this.Provider switch
            {
                AiProvider.Anthropic => "https://api.anthropic.com/v1/",
                AiProvider.OpenAI => "https://api.openai.com/v1/",
                _ => this.BaseUrl.Trim(),
            };

            // Appends a slash only when missing, so "…/v1" and "…/v1/" both end as "…/v1/" and a
            // relative path added later stays under v1.
            return raw.EndsWith('/') ? raw : raw + '/';
        }
    }

    public static string ProviderName(AiProvider provider) => provider switch
    {
        AiProvider.Anthropic => "Claude (Anthropic)",
        AiProvider.OpenAI => "OpenAI",
        _ => "Compatible con OpenAI",
    };

    /// <summary>Comprueba que la configuración pueda usarse. Devuelve el problema o <c>null</c> si está bien.</summary>
    public string? Validate()
    {
        // Catches numeric values that match no AiProvider member, for example from stored
        // settings.
        if (!Enum.IsDefined(this.Provider))
        {
            return "Elige el proveedor de IA.";
        }

        if (this.Provider == AiProvider.OpenAICompatible)
        {
            // Se rechaza aquí una dirección no válida para que el error salga al GUARDAR
            // y no al fallar la primera consulta.
            if (!Uri.TryCreate(this.BaseUrl?.Trim(), UriKind.Absolute, out var baseUrl)
                || (baseUrl.Scheme != Uri.UriSchemeHttps && baseUrl.Scheme != Uri.UriSchemeHttp))
            {
                return "Escribe la dirección de la API, por ejemplo https://api.deepseek.com/v1.";
            }

            // No debe llevar «?…» ni «#…»: quedarían antes del «chat/completions» que añadimos y
            // desviarían la petición en silencio (Azure usa «?query») hacia una dirección incorrecta.
            if (baseUrl.Query.Length > 0 || baseUrl.Fragment.Length > 0)
            {
                return "La dirección no debe llevar «?…» ni «#…». En Azure usa https://{recurso}.openai.azure.com/openai/v1.";
            }

            // La clave viaja en la cabecera de autorización: por la red debe ir cifrado, salvo
            // que la dirección sea este mismo equipo (un modelo local, sin Internet).
            if (baseUrl.Scheme == Uri.UriSchemeHttp && !baseUrl.IsLoopback)
            {
                return "Por seguridad, una dirección «http://» solo se admite para un servicio en este mismo equipo (localhost). Usa «https://».";
            }

            // The compatible provider has no default model (DefaultModelFor returns empty), so the
            // name is required here.
            if (string.IsNullOrWhiteSpace(this.Model))
            {
                return "Escribe el nombre del modelo (por ejemplo deepseek-chat).";
            }
        }

        // Runs for every provider. An empty model passes here because EffectiveModel falls back to
        // the provider default.
        var model = (this.Model ?? string.Empty).Trim();
        // Whitespace or control characters inside the name are rejected even after trimming, so
        // "gpt 4" fails.
        if (model.Length > 100 || model.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
        {
            return "El nombre del modelo no es válido.";
        }

        return null;
    }

    /// <summary>Los enlaces a «127.0.0.1» o «localhost» (Ollama, LM Studio) pueden ir sin clave: no salen del equipo.</summary>
    [JsonIgnore]
    public bool KeyIsOptional =>
        this.Provider == AiProvider.OpenAICompatible
        && Uri.TryCreate(this.BaseUrl.Trim(), UriKind.Absolute, out var uri)
        && uri.IsLoopback;
}
