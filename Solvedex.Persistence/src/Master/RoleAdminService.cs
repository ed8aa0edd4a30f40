/*
 * Manages roles and their permission sets in the master database, and resolves a user's permission
 * codes and displayed role name. Each write commits with a single SaveChangesAsync, so a delete or
 * a permission replacement is stored whole or not at all. The seeded administrator role is refused
 * by delete and by permission save before any query runs.
 */
using Solvedex.Application.Abstractions;
using Solvedex.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.Master;

/// <summary>
/// Implementación de <see cref="IRoleAdminService"/> contra la Maestra. El rol built-in es el
/// Administrador sembrado por <see cref="MasterDbContext"/>: no se borra ni se le cambian permisos.
/// </summary>
public class RoleAdminService : IRoleAdminService
{
    private readonly MasterDbContext _db;

    public RoleAdminService(MasterDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// The built-in role is recognised by its fixed id alone; the role's name plays no part.
    /// </summary>
    private static bool IsBuiltIn(Guid roleId) => roleId == MasterDbContext.AdminRoleId;

    public async Task<IReadOnlyList<RoleSummary>> ListRolesAsync(CancellationToken cancellationToken = default)
        => await _db.Roles.AsNoTracking()
            .OrderBy(r => r.Name)
            .Select(r => new RoleSummary { Id = r.Id, Name = r.Name })
            .ToListAsync(cancellationToken);

    public async Task<Guid> CreateRoleAsync(string name, CancellationToken cancellationToken = default)
    {
        var trimmed = (name ?? string.Empty).Trim();
        if (trimmed.Length == 0)
            throw new ArgumentException("Escribe el nombre del rol.");
        // Uniqueness is checked on the trimmed name, so "  Ventas " collides with an existing
        // "Ventas". A blank name has already failed above with ArgumentException.
        if (await _db.Roles.AnyAsync(r => r.Name == trimmed, cancellationToken))
            throw new InvalidOperationException($"Ya existe un rol «{trimmed}».");

        var role = new Role { Id = Guid.NewGuid(), Name = trimmed, CreatedAt = DateTime.UtcNow };
        _db.Roles.Add(role);
        await _db.SaveChangesAsync(cancellationToken);
        return role.Id;
    }

    /// <summary>
    /// Checks run in a fixed order: built-in role, then unknown id, then a role still held by any
    /// user. Only after all three pass are its links and the role removed.
    /// </summary>
    public async Task DeleteRoleAsync(Guid roleId, CancellationToken cancellationToken = default)
    {
        if (IsBuiltIn(roleId))
            throw new InvalidOperationException("El rol Administrador es del sistema y no se puede eliminar.");
        var role = await _db.Roles.FindAsync([roleId], cancellationToken)
            ?? throw new InvalidOperationException("El rol no existe.");
        if (await _db.UserRoles.AnyAsync(ur => ur.RoleId == roleId, cancellationToken))
            throw new InvalidOperationException($"El rol «{role.Name}» tiene usuarios asignados: cámbialos de rol antes de eliminarlo.");

        // The permission links are queued for removal before the role, so both changes go out in
        // the same save.
        _db.RolePermissions.RemoveRange(_db.RolePermissions.Where(rp => rp.RoleId == roleId));
        _db.Roles.Remove(role);
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<PermissionDto>> GetPermissionsForRoleAsync(Guid roleId, CancellationToken cancellationToken = default)
    {
        // Lists every permission in the catalogue, ordered by code, and flags the ones linked to
        // this role. An unknown role id yields every permission marked unassigned.
        var assigned = await _db.RolePermissions
            .Where(rp => rp.RoleId == roleId)
            .Select(rp => rp.PermissionId)
            .ToListAsync(cancellationToken);
        var permissions = await _db.Permissions.AsNoTracking().OrderBy(p => p.Code).ToListAsync(cancellationToken);
        return permissions
            .Select(p => new PermissionDto { Id = p.Id, Code = p.Code, IsAssigned = assigned.Contains(p.Id) })
            .ToList();
    }

    public async Task SavePermissionsForRoleAsync(Guid roleId, IReadOnlyList<string> permissionCodes, CancellationToken cancellationToken = default)
    {
        if (IsBuiltIn(roleId))
            throw new InvalidOperationException("Los permisos del rol Administrador no se pueden modificar.");
        if (!await _db.Roles.AnyAsync(r => r.Id == roleId, cancellationToken))
            throw new InvalidOperationException("El rol no existe.");

        // Codes that name no permission are ignored; the whole set is replaced in one save.
        var ids = await _db.Permissions
            .Where(p => permissionCodes.Contains(p.Code))
            .Select(p => p.Id)
            .ToListAsync(cancellationToken);
        // The code replaces the set rather than merging into it: all current links are dropped and
        // rebuilt from the matched ids. An empty list leaves the role with no permissions, and a
        // repeated code still gives a single link.
        _db.RolePermissions.RemoveRange(_db.RolePermissions.Where(rp => rp.RoleId == roleId));
        _db.RolePermissions.AddRange(ids.Select(id => new RolePermission { RoleId = roleId, PermissionId = id }));
        await _db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Unions the permissions of every role the user holds. The set compares case-insensitively, so
    /// a code granted by two roles appears once.
    /// </summary>
    public async Task<IReadOnlySet<string>> GetPermissionsForUserAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        var codes = await _db.UserRoles
            .Where(ur => ur.UserId == userId)
            .Join(_db.RolePermissions, ur => ur.RoleId, rp => rp.RoleId, (ur, rp) => rp.PermissionId)
            .Join(_db.Permissions, id => id, p => p.Id, (id, p) => p.Code)
            .ToListAsync(cancellationToken);
        return new HashSet<string>(codes, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// With several roles, the name that sorts first wins, the same rule the user list applies. The
    /// result is null when the user has no role.
    /// </summary>
    public async Task<string?> GetRoleNameForUserAsync(Guid userId, CancellationToken cancellationToken = default)
        => await _db.UserRoles
            .Where(ur => ur.UserId == userId)
            .Join(_db.Roles, ur => ur.RoleId, r => r.Id, (ur, r) => r.Name)
            .OrderBy(n => n)
            .FirstOrDefaultAsync(cancellationToken);
}
