namespace Solvedex.Application.Parties;

/// <summary>
/// Resultado unificado de consultar un tercero cuyo código es DNI o RUC.
/// </summary>
public sealed class PartyLookupResult
{
    /// <summary>
    /// True si la consulta devolvio datos.
    /// </summary>
    public bool Succeeded { get; init; }

    /// <summary>
    /// Numero consultado: DNI (8 dígitos) o RUC (11 dígitos).
    /// </summary>
    public string DocumentNumber { get; init; } = string.Empty;

    /// <summary>
    /// Nombre de la persona (DNI) o razon social (RUC), listo para usar en pantalla.
    /// Para DNI: "APELLIDO PATERNO APELLIDO MATERNO NOMBRES". Para RUC: razon social.
    /// </summary>
    public string? Name { get; init; }

    /// <summary>
    /// Mensaje de error o aviso cuando no se pudo resolver.
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// True cuando apis.net.pe devolvio HTTP 429 — se alcanzo el límite diario.
    /// </summary>
    public bool RateLimitExceeded { get; init; }

    /// <summary>
    /// Origen de los datos devueltos por la consulta.
    /// </summary>
    public string Source { get; init; } = string.Empty;

    /// <summary>
    /// True cuando FENRINO respondio "documento no encontrado": el RUC no es de un cliente/proveedor
    /// y conviene probar con otro proveedor de datos antes de avisarle al usuario.
    /// </summary>
    public bool NotEligible { get; init; }

    /// <summary>
    /// Dirección fiscal registrada en SUNAT (solo RUC desde FENRINO).
    /// </summary>
    public string? Address { get; init; }

    /// <summary>
    /// Apellido paterno (fallback REST en modo personas).
    /// </summary>
    public string? FirstLastName { get; init; }

    /// <summary>
    /// Apellido materno (fallback REST en modo personas).
    /// </summary>
    public string? SecondLastName { get; init; }

    /// <summary>
    /// Nombres de la persona natural (fallback REST en modo personas).
    /// </summary>
    public string? FirstName { get; init; }

    /// <summary>
    /// Desglose de dirección: nombre de la vía (ej. "LAS ROZAS").
    /// </summary>
    public string? Street { get; init; }

    /// <summary>
    /// Estado del contribuyente según SUNAT (ej. "ACTIVO", "DE BAJA"). Solo RUC.
    /// </summary>
    public string? Estado { get; init; }

    /// <summary>
    /// Condición del contribuyente (ej. "HABIDO", "NO HABIDO"). Solo RUC.
    /// </summary>
    public string? Condicion { get; init; }

    /// <summary>
    /// Momento en que se realizó la consulta.
    /// </summary>
    public DateTime ConsultedAt { get; init; } = DateTime.Now;

    /// <summary>
    /// Ubigeo a 6 dígitos del domicilio fiscal (Departamento+Provincia+Distrito). Solo RUC.
    /// </summary>
    public string? Ubigeo { get; init; }

    /// <summary>
    /// True si el contribuyente figura como agente de retención (registro SUNAT). Solo RUC.
    /// </summary>
    public bool? IsRetentionAgent { get; init; }

    /// <summary>
    /// True si el contribuyente figura como agente de percepción (registro SUNAT). Solo RUC.
    /// </summary>
    public bool? IsPerceptionAgent { get; init; }
}
