/*
 * Result shapes for license operations: a license lookup with plan, session counts, companies and
 * modules, a session-opening result, an access decision that can come from a cache, a status
 * summary, and notifications with an unread count. Every list property defaults to an empty array,
 * so consumers can enumerate without null checks. Message strings default to empty, while most
 * other fields are nullable and stay null when not set.
 */
namespace Solvedex.Application.Licensing;

/// <summary>
/// Plan and session fields are all nullable, so a failed lookup can fill only Success and Message.
/// </summary>
public class LicenseApiResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public string? Estado { get; init; }
    public string? Periodo { get; init; }
    public decimal? Precio { get; init; }
    public DateTime? FechaRegistro { get; init; }
    public DateTime? FechaRenovacion { get; init; }
    public int? LimiteSesiones { get; init; }
    public int? SesionesActivas { get; init; }
    public string? PlanCodigo { get; init; }
    public string? PlanNombre { get; init; }
    public int? PlanMaxEmpresas { get; init; }
    public IReadOnlyList<LicenseEmpresaDto> Empresas { get; init; } = Array.Empty<LicenseEmpresaDto>();
    public IReadOnlyList<string> Modulos { get; init; } = Array.Empty<string>();
}

public class LicenseEmpresaDto
{
    public string? Codigo { get; init; }
    public string? Nombre { get; init; }
    public string? Ruc { get; init; }
}

/// <summary>
/// SessionId is nullable, so a result without an opened session leaves it null.
/// </summary>
public class LicenseSessionResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public int? SessionId { get; init; }
    public int? SesionesActivas { get; init; }
    public int? LimiteSesiones { get; init; }
    public string? PlanNombre { get; init; }
    public string? Periodo { get; init; }
    public decimal? Precio { get; init; }
    public DateTime? FechaRenovacion { get; init; }
    public IReadOnlyList<LicenseEmpresaDto> Empresas { get; init; } = Array.Empty<LicenseEmpresaDto>();
    public IReadOnlyList<string> Modulos { get; init; } = Array.Empty<string>();
}

public class LicenseAccessDecision
{
    /// <summary>
    /// Allowed and IsLicenseRejected are separate flags, so a refusal can be recorded with or
    /// without the license itself being marked rejected.
    /// </summary>
    public bool Allowed { get; init; }
    public string Message { get; init; } = string.Empty;
    public bool WasFromCache { get; init; }
    public int? SessionId { get; init; }
    public string? ApiUrl { get; init; }
    public IReadOnlyList<string> Modulos { get; init; } = Array.Empty<string>();
    /// <summary>
    /// CachedModulos is kept apart from Modulos, so a decision can carry both the current module
    /// list and the one held in the cache.
    /// </summary>
    public IReadOnlyList<string> CachedModulos { get; init; } = Array.Empty<string>();
    public bool IsLicenseRejected { get; init; }
}

public class LicenseStatusDto
{
    /// <summary>
    /// A nullable bool gives three states: true, false, or null when no validity result has been
    /// recorded.
    /// </summary>
    public bool? IsValid { get; init; }
    public string? StatusMessage { get; init; }
    public DateTime? LastCheckAt { get; init; }
    public string? PlanNombre { get; init; }
    public string? Periodo { get; init; }
    public decimal? Precio { get; init; }
    public DateTime? FechaRenovacion { get; init; }
    public int? LimiteSesiones { get; init; }
    public string? ApiUrl { get; init; }
    public IReadOnlyList<string> Modulos { get; init; } = Array.Empty<string>();
}

public class LicenseNotificationDto
{
    public int Id { get; init; }
    public string? Titulo { get; init; }
    public string? Mensaje { get; init; }
    public string? Tipo { get; init; }
    public string? Canal { get; init; }
    public DateTime? FechaEnvio { get; init; }
    public bool Leida { get; init; }
}

public class LicenseNotificationsResult
{
    public bool Success { get; init; }
    /// <summary>
    /// Unlike the other result types, the error text here is nullable instead of defaulting to an
    /// empty string.
    /// </summary>
    public string? ErrorMessage { get; init; }
    /// <summary>
    /// A plain int, so it reads 0 when not set.
    /// </summary>
    public int NoLeidas { get; init; }
    public IReadOnlyList<LicenseNotificationDto> Notificaciones { get; init; } = Array.Empty<LicenseNotificationDto>();
}
