using Solvedex.Domain.Interfaces;

namespace Solvedex.Infrastructure.Security;

/// <summary>
/// Contexto de la sesión abierta: el usuario que entró, la empresa elegida, su licencia y los
/// permisos del usuario. Una sola instancia por aplicación; el inicio de sesión y la apertura de
/// empresa la rellenan.
/// </summary>
public sealed class SessionCompanyContext : ICompanyContext
{
    public Guid CompanyId { get; set; }
    public Guid CurrentUserId { get; set; }
    public int? CurrentPeriodId { get; set; }
    public int CurrentFiscalYear { get; set; }

    public string? Username { get; set; }
    public string CompanyRazonSocial { get; set; } = string.Empty;

    /// <summary>URL del servidor de licencias de la empresa abierta.</summary>
    public string? LicenseApiUrl { get; set; }

    /// <summary>Módulos que incluye la licencia de la empresa abierta.</summary>
    public IReadOnlyList<string> LicenseModulos { get; set; } = Array.Empty<string>();

    /// <summary>Códigos de permiso del usuario ("Bancos.Importar", "Integraciones.Configurar" ...).</summary>
    public IReadOnlyCollection<string> Permissions { get; set; } = Array.Empty<string>();

    /// <summary>
    /// A full code ("Bancos.Importar") must be held as is; a group ("Bancos", the text before the
    /// first dot) is held when any permission of that group is.
    /// </summary>
    public bool HasPermission(string codeOrGroup) =>
        Permissions.Any(p => string.Equals(p, codeOrGroup, StringComparison.OrdinalIgnoreCase)
            || p.StartsWith(codeOrGroup + ".", StringComparison.OrdinalIgnoreCase));
}
