namespace Solvedex.Application.Parties;

/// <summary>
/// Resultado de una pasada de consulta de DNIs pendientes.
/// </summary>
public class BulkDniLookupResult
{
    /// <summary>
    /// Cantidad de terceros a los que se les asigno un nombre real.
    /// </summary>
    public int Resolved { get; init; }

    /// <summary>
    /// Cantidad de DNIs que la API respondio pero no corresponden a una persona registrada.
    /// Se marcan como procesados para no re-consultarlos siempre.
    /// </summary>
    public int NotEligible { get; init; }

    /// <summary>
    /// Cantidad de DNIs cuya consulta fallo por error de red o de la API.
    /// Reintentan en la siguiente pasada.
    /// </summary>
    public int Failed { get; init; }

    /// <summary>
    /// True si la pasada se detuvo antes de terminar porque la API devolvio limite alcanzado (HTTP 429).
    /// </summary>
    public bool StoppedByRateLimit { get; init; }

    /// <summary>
    /// Error fatal antes de procesar la lista (por lo general falta de token configurado).
    /// </summary>
    public string? ErrorMessage { get; init; }
}
