using Solvedex.Application.Receivables;

namespace Solvedex.Application.Abstractions;

/// <summary>Solicitud para crear un usuario nuevo.</summary>
public class CreateUserRequest
{
    /// <summary>
    /// Username and Password default to empty strings rather than null.
    /// </summary>
    public string Username { get; init; } = string.Empty;
    public string Password { get; init; } = string.Empty;
    /// <summary>
    /// When the request does not set RoleName, it defaults to "Administrador", the most
    /// privileged-sounding role.
    /// </summary>
    public string RoleName { get; init; } = "Administrador";
}

/// <summary>Detalle de un perfil de usuario.</summary>
public class UserProfileDto
{
    public System.Guid UserId { get; init; }
    public string Username { get; init; } = string.Empty;
    public string? FullName { get; init; }
    public string? Email { get; init; }
    public string RoleName { get; init; } = string.Empty;
    public byte[]? AvatarImage { get; init; }

    /// <summary>Nombre a mostrar: FullName si existe, sino Username.</summary>
    public string DisplayName => !string.IsNullOrWhiteSpace(FullName) ? FullName! : Username;
}
