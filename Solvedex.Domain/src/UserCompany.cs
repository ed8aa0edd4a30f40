/*
 * Join row linking a user id to a company id.
 */
namespace Solvedex.Domain.Entities;

public class UserCompany
{
    public Guid UserId { get; set; }
    
    public Guid CompanyId { get; set; }
}
