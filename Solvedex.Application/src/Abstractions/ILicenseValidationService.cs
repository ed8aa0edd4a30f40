using Solvedex.Application.Licensing;

namespace Solvedex.Application.Abstractions;

/// <summary>
/// Licensing contract. Online calls take the API URL, while the company-scoped checks take only a
/// company id.
/// </summary>
public interface ILicenseValidationService
{
    /// <summary>
    /// Goes to the license server on every call, unlike GetCachedStatusAsync.
    /// </summary>
    Task<LicenseApiResult> ValidateNowAsync(string apiUrl, string token, CancellationToken cancellationToken = default);

    /// <summary>
    /// Decides access for one company; callers should gate features on this result, not on the
    /// cached status.
    /// </summary>
    Task<LicenseAccessDecision> CheckAccessAsync(Guid companyId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads the last known status without contacting the server, so it can be stale.
    /// </summary>
    Task<LicenseStatusDto> GetCachedStatusAsync(Guid companyId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Envía un heartbeat al servidor con el ID de la sesión. Devuelve false si el ping falló
    /// (timeout / error de red) — el caller lo cuenta y, si fallan muchos seguidos,
    /// considera que el servidor dejó de responder y desvincula.
    /// </summary>
    Task<bool> SendHeartbeatAsync(string apiUrl, int sessionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Avisa al servidor que esta máquina cerró sesión, para que libere su puesto y no cuente como
    /// "activo" hasta que expire solo (que alargaba la desconexión hasta casi el minuto).
    /// Es best-effort: si el servidor no responde, el servidor igual limpia la sesión por caducidad.
    /// </summary>
    Task CloseSessionAsync(string apiUrl, int sessionId, CancellationToken cancellationToken = default);
}
