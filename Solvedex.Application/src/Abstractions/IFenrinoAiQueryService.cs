using Solvedex.Application.Utilities.Queries;

namespace Solvedex.Application.Abstractions;

/// <summary>
/// Arma una consulta del FenriNo a partir de un pedido en lenguaje natural ("compras por
/// proveedor en 2024") usando la API de Anthropic. Sigue el mismo esquema que el generador
/// de consultas de Solvedex: la IA no escribe SQL, escoge tabla + columnas + filtros que
/// <see cref="IFenrinoQueryService"/> ejecuta y valida.
/// </summary>
public interface IFenrinoAiQueryService
{
    /// <summary>
    /// Saving or deleting the API key needs this permission, which is stricter than the plain
    /// Integraciones permission needed to run queries.
    /// </summary>
    public const string ConfigurePermission = "Integraciones.Configurar";

    /// <summary>Configuración (API key y permiso de envío de datos).</summary>
    Task<AiQuerySettings> GetSettingsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// True only when a key is stored; use it to enable the AI option.
    /// </summary>
    Task<bool> IsConfiguredAsync(CancellationToken cancellationToken = default);

    /// <summary>Guarda la configuración. Si <paramref name="apiKey"/> viene vacío se conserva
    /// la clave que ya estaba guardada.</summary>
    Task<string> SaveSettingsAsync(AiQuerySettings settings, string apiKey, CancellationToken cancellationToken = default);

    /// <summary>Quita la clave guardada de la API.</summary>
    Task DeleteApiKeyAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Traduce el pedido (y, si corresponde, el adjunto) a una consulta. Si el pedido no se
    /// puede traducir lanza ERR_AI_QUERY con la explicación del modelo.
    /// </summary>
    Task<Solvedex.Application.Utilities.Queries.AiQueryAnswer> BuildQueryAsync(
        string request,
        FenrinoSchema schema,
        QueryDefinition? current,
        AttachedTable? attachment = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns raw JSON so each tool can define its own reply shape.
    /// </summary>
    Task<System.Text.Json.JsonElement> RunToolAsync(AiToolRequest request, CancellationToken cancellationToken = default);
}
