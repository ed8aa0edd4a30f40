/*
 * Holds the result of a sign-in. Fail sets only the error message, and Ok fills the user's id,
 * name and companies. CompanySummary and UserSummary are plain data holders.
 */
namespace Solvedex.Application.Security;

public class CompanySummary
{
    public Guid CompanyId { get; init; }
    public string RUC { get; init; } = string.Empty;
    public string RazonSocial { get; init; } = string.Empty;
    /// <summary>
    /// A company counts as active unless the creator sets this to false.
    /// </summary>
    public bool IsActive { get; init; } = true;
}

public class AuthResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public Guid UserId { get; init; }
    public string Username { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty list, so a failed result still gives callers a non-null collection to
    /// enumerate.
    /// </summary>
    public IReadOnlyList<CompanySummary> Companies { get; init; } = [];

    public static AuthResult Fail(string message) => new() { Success = false, ErrorMessage = message };

    public static AuthResult Ok(Guid userId, string username, IReadOnlyList<CompanySummary> companies) =>
        new() { Success = true, UserId = userId, Username = username, Companies = companies };
}

public class UserSummary
{
    public Guid Id { get; init; }
    public string Username { get; init; } = string.Empty;
    public string RoleName { get; init; } = string.Empty;
    public bool IsActive { get; init; }
}
