/*
 * Join row linking a user id to a role id.
 */
namespace Solvedex.Domain.Entities;

public class UserRole
{
    public Guid UserId { get; set; }
    public Guid RoleId { get; set; }
}
