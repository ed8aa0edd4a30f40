/*
 * Checks a username and password against the master database and, on success, returns the user's
 * id and name plus the active companies linked to that user through user-company rows.
 */
using Solvedex.Application.Abstractions;
using Solvedex.Application.Security;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.Master;

public class AuthenticationService : IAuthenticationService
{
    private readonly MasterDbContext _db;
    private readonly IPasswordHasher _passwordHasher;

    public AuthenticationService(MasterDbContext db, IPasswordHasher passwordHasher)
    {
        _db = db;
        _passwordHasher = passwordHasher;
    }

    public async Task<AuthResult> AuthenticateAsync(string username, string password, CancellationToken cancellationToken = default)
    {
        // A null username becomes an empty string, and surrounding spaces are removed before the
        // exact-match lookup.
        var name = (username ?? string.Empty).Trim();
        var user = await _db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Username == name, cancellationToken);
        // An unknown user, an inactive user and a wrong password all return the same failure
        // message, so callers cannot tell which check failed.
        if (user == null || !user.IsActive || !_passwordHasher.Verify(password, user.PasswordHash))
            return AuthResult.Fail("Usuario o contraseña incorrectos.");

        // Inactive companies are filtered out, so a user with no active company still succeeds but
        // gets an empty list.
        var companies = await _db.UserCompanies
            .Join(_db.Companies, uc => uc.CompanyId, c => c.Id, (uc, c) => new { uc, c })
            .Where(x => x.uc.UserId == user.Id && x.c.IsActive)
            .Select(x => new CompanySummary
            {
                CompanyId = x.c.Id,
                RUC = x.c.RUC,
                RazonSocial = x.c.RazonSocial,
                IsActive = x.c.IsActive
            })
            .ToListAsync(cancellationToken);

        return AuthResult.Ok(user.Id, user.Username, companies);
    }
}
