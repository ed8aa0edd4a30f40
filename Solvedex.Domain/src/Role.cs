/*
 * A named role; RolePermission and UserRole link it to permissions and users.
 */
using Solvedex.Domain.Common; 

namespace Solvedex.Domain.Entities;

public class Role : AuditableEntity
{
    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;
}
