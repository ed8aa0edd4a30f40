namespace Solvedex.Application.Parties;

/// <summary>
/// Resultado de consultar un DNI a apis.net.pe.
/// </summary>
public class DniLookupResult
{
    /// <summary>
    /// True si la consulta devolvio datos.
    /// </summary>
    public bool Succeeded { get; init; }

    /// <summary>
    /// Nombre completo de la persona cuando es valido.
    /// </summary>
    public string? FullName { get; init; }

    /// <summary>
    /// Mensaje de error o aviso cuando no se pudo resolver.
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// True cuando apis.net.pe devolvio HTTP 429 — se alcanzó el límite diario.
    /// </summary>
    public bool RateLimitExceeded { get; init; }

    /// <summary>
    /// Estado informado por la consulta.
    /// </summary>
    public string? Estado { get; init; }

    /// <summary>
    /// Condición informada por la consulta.
    /// </summary>
    public string? Condicion { get; init; }
}
