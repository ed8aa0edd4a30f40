/*
 * Join row pairing a role id with a permission id, without audit fields.
 */
namespace Solvedex.Domain.Entities;

public class RolePermission
{
    public Guid RoleId { get; set; }

    public Guid PermissionId { get; set; }
}
