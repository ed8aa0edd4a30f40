using Solvedex.Domain.Common;

namespace Solvedex.Domain.Entities;

/// <summary>
/// Empresa registrada en la BD Maestra: identificación y dónde vive su base operativa.
/// La contraseña de esa base no se guarda aquí sino en el baúl de credenciales.
/// </summary>
public class Company : AuditableEntity
{
    public Guid Id { get; set; }

    public string RUC { get; set; } = string.Empty;

    public string RazonSocial { get; set; } = string.Empty;

    public string Host { get; set; } = string.Empty;

    public int Port { get; set; }

    /// <summary>Nombre de la base; con Access, la ruta del archivo.</summary>
    public string DatabaseName { get; set; } = string.Empty;

    public string DatabaseUsername { get; set; } = string.Empty;

    public bool UseSsl { get; set; }

    public bool IsActive { get; set; }

    /// <summary>Dirección del servidor de licencias; el token va al baúl de credenciales.</summary>
    public string? LicenseApiUrl { get; set; }
}
