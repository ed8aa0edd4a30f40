using Solvedex.Application.Security;

namespace Solvedex.Application.Abstractions;

/// <summary>
/// Administración de usuarios del sistema. La usa la pantalla "Usuarios" para listar, crear,
/// activar/desactivar y cambiar la contraseña de un usuario.
/// </summary>
public interface IUserAdminService
{
    Task<IReadOnlyList<UserSummary>> ListUsersAsync(CancellationToken cancellationToken = default);

    /// <summary>Crea el usuario con el rol pedido y devuelve su Id. Lanza si ya existe.</summary>
    Task<Guid> CreateUserAsync(CreateUserRequest request, CancellationToken cancellationToken = default);

    Task DeactivateUserAsync(Guid userId, CancellationToken cancellationToken = default);

    Task ReactivateUserAsync(Guid userId, CancellationToken cancellationToken = default);

    /// <summary>Cambia la contraseña; lanza <see cref="ArgumentException"/> si no es válida.</summary>
    Task ResetPasswordAsync(Guid userId, string newPassword, CancellationToken cancellationToken = default);
}
