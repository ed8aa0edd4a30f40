namespace Solvedex.Application.Abstractions;

/// <summary>
/// Administración de roles custom y sus permisos. Lo usa la pantalla "Roles y permisos"
/// para que el admin cree perfiles con accesos a medida.
/// </summary>
public interface IRoleAdminService
{
    /// <summary>
    /// Lists custom and built-in roles together; Delete and SavePermissions reject the built-in
    /// ones.
    /// </summary>
    Task<IReadOnlyList<RoleSummary>> ListRolesAsync(CancellationToken cancellationToken = default);

    /// <summary>Crea un rol custom. Lanza si ya existe con ese nombre.</summary>
    Task<Guid> CreateRoleAsync(string name, CancellationToken cancellationToken = default);

    /// <summary>Elimina un rol custom. Lanza si es built-in o si tiene usuarios asignados.</summary>
    Task DeleteRoleAsync(Guid roleId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads a role's permissions. Writes go through SavePermissionsForRoleAsync, which replaces
    /// the whole set.
    /// </summary>
    Task<IReadOnlyList<PermissionDto>> GetPermissionsForRoleAsync(Guid roleId, CancellationToken cancellationToken = default);

    /// <summary>Reemplaza el conjunto de permisos del rol. Roles built-in no se pueden modificar.</summary>
    Task SavePermissionsForRoleAsync(Guid roleId, IReadOnlyList<string> permissionCodes, CancellationToken cancellationToken = default);

    /// <summary>Códigos de permiso efectivos de un usuario según su rol (para autorizar acciones).</summary>
    Task<IReadOnlySet<string>> GetPermissionsForUserAsync(Guid userId, CancellationToken cancellationToken = default);

    /// <summary>Nombre del rol de un usuario, o null si no tiene.</summary>
    Task<string?> GetRoleNameForUserAsync(Guid userId, CancellationToken cancellationToken = default);
}
