/*
 * Adds a fixed list of permissions when their codes are missing and links each one to the role
 * with AdminRoleId when that role exists. Pending changes are saved with a single SaveChanges, and
 * only if something was added, so running it again with everything in place writes nothing.
 */
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.Master;

/// <summary>
/// Siembra permisos que llegan después de instalado el sistema. Rerunnable.
/// </summary>
public static class ExtraPermissionsSeeder
{
    private static readonly Guid AdminRoleId = Guid.Parse("00000000-0000-0000-0000-000000000001");

    private static readonly (Guid Id, string Code, string Description)[] Extra =
    [
        (Guid.Parse("00000000-0000-0000-0002-000000000001"), "Bancos.NoIdentificados",
            "Actualizar movimientos no identificados (mandarlos a la cuenta y glosa de Apariencia)"),
        (Guid.Parse("00000000-0000-0000-0002-000000000002"), "Configuracion.Auditoria",
            "Ver la bitácora de auditoría y elegir qué acciones se registran"),
    ];

    public static void Ensure(MasterDbContext db)
    {
        var changed = false;
        foreach (var (id, code, desc) in Extra)
        {
            // Lookup is by code, not by id, so an existing permission stored under a different id
            // is reused and its own id is linked below.
            var p = db.Permissions.FirstOrDefault(x => x.Code == code);
            if (p is null)
            {
                p = new Domain.Entities.Permission { Id = id, Code = code, Description = desc };
                db.Permissions.Add(p);
                changed = true;
            }

            var permissionId = p.Id;
            // When the admin role is absent the permission is still created but left unlinked; a
            // later run links it once the role exists.
            if (db.Roles.Any(r => r.Id == AdminRoleId) &&
                !db.RolePermissions.Any(rp => rp.RoleId == AdminRoleId && rp.PermissionId == permissionId))
            {
                db.RolePermissions.Add(new Domain.Entities.RolePermission { RoleId = AdminRoleId, PermissionId = permissionId });
                changed = true;
            }
        }
        // New permissions and links are written together here; nothing is saved mid-loop.
        if (changed) db.SaveChanges();
    }
}
