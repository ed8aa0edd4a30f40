using Solvedex.Domain.Common;

namespace Solvedex.Domain.Entities;

/// <summary>
/// Usuario que inicia sesión contra la BD Maestra. Los roles llegan por UserRole y las
/// empresas por UserCompany.
/// </summary>
public class User : AuditableEntity
{
    public Guid Id { get; set; }

    public string Username { get; set; } = string.Empty;

    /// <summary>Hash de la contraseña, en el formato de IPasswordHasher.</summary>
    public string PasswordHash { get; set; } = string.Empty;

    public bool IsActive { get; set; }

    /// <summary>Correo del usuario: la recuperación de contraseña lo busca y envía ahí el código.</summary>
    public string? Email { get; set; }

    /// <summary>Hash (formato de IPasswordHasher) del código de recuperación personal; null si no tiene.</summary>
    public string? RecoveryCodeHash { get; set; }
}
