using Solvedex.Application.Security;

namespace Solvedex.Application.Abstractions;

/// <summary>
/// Usuarios de la BD Maestra, para la pantalla "Usuarios". El acceso a empresas va por
/// <see cref="ICompanyAdminService"/> y los roles por <see cref="IRoleAdminService"/>.
/// </summary>
public interface IUserAdminService
{
    /// <summary>Todos los usuarios, activos e inactivos, con el nombre de su rol.</summary>
    Task<IReadOnlyList<UserSummary>> ListUsersAsync(CancellationToken cancellationToken = default);

    /// <summary>Crea el usuario con el rol nombrado. Lanza si el nombre ya existe, el rol no existe o la contraseña no vale.</summary>
    Task<Guid> CreateUserAsync(CreateUserRequest request, CancellationToken cancellationToken = default);

    Task DeactivateUserAsync(Guid userId, CancellationToken cancellationToken = default);

    Task ReactivateUserAsync(Guid userId, CancellationToken cancellationToken = default);

    /// <summary>Lanza ArgumentException, con un mensaje para el usuario, si la contraseña no vale.</summary>
    Task ResetPasswordAsync(Guid userId, string newPassword, CancellationToken cancellationToken = default);
}
