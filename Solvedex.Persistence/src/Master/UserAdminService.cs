/*
 * Creates master-database users with a hashed password and one role, switches their active flag
 * and resets their passwords; rows are never deleted. Each operation validates its input, then
 * loads or checks rows, then commits with one SaveChangesAsync. Bad input surfaces as
 * ArgumentException, while state problems such as a duplicate username, an unknown role or a
 * missing user surface as InvalidOperationException.
 */
using Solvedex.Application.Abstractions;
using Solvedex.Application.Security;
using Solvedex.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.Master;

/// <summary>
/// Implementación de <see cref="IUserAdminService"/> contra la Maestra. Un usuario nunca se
/// borra: se desactiva, y el inicio de sesión rechaza a los inactivos.
/// </summary>
public class UserAdminService : IUserAdminService
{
    /// <summary>Largo mínimo de contraseña, el mismo que pide la ventana de recuperación.</summary>
    public const int MinPasswordLength = 6;

    private readonly MasterDbContext _db;
    private readonly IPasswordHasher _passwordHasher;

    public UserAdminService(MasterDbContext db, IPasswordHasher passwordHasher)
    {
        _db = db;
        _passwordHasher = passwordHasher;
    }

    /// <summary>Lanza ArgumentException con el mensaje que se le muestra al usuario.</summary>
    public static void EnsureValidPassword(string? password)
    {
        // Null, empty or fewer than six characters is rejected, so "abc12" fails and "abc123"
        // passes. PasswordRecoveryService calls this same check, so both paths enforce one rule.
        if (string.IsNullOrEmpty(password) || password.Length < MinPasswordLength)
            throw new ArgumentException($"La contraseña debe tener al menos {MinPasswordLength} caracteres.");
    }

    public async Task<IReadOnlyList<UserSummary>> ListUsersAsync(CancellationToken cancellationToken = default)
    {
        // Users and all user-role pairs are read in two queries and matched in memory.
        var users = await _db.Users.AsNoTracking().OrderBy(u => u.Username).ToListAsync(cancellationToken);
        var roleNames = await _db.UserRoles
            .Join(_db.Roles, ur => ur.RoleId, r => r.Id, (ur, r) => new { ur.UserId, r.Name })
            .ToListAsync(cancellationToken);

        // A user with several roles shows the first one by name; one with none shows an empty name.
        return users.Select(u => new UserSummary
        {
            Id = u.Id,
            Username = u.Username,
            RoleName = roleNames.Where(x => x.UserId == u.Id).Select(x => x.Name).OrderBy(n => n).FirstOrDefault() ?? string.Empty,
            IsActive = u.IsActive
        }).ToList();
    }

    public async Task<Guid> CreateUserAsync(CreateUserRequest request, CancellationToken cancellationToken = default)
    {
        var username = (request.Username ?? string.Empty).Trim();
        if (username.Length == 0)
            throw new ArgumentException("Escribe el nombre de usuario.");
        EnsureValidPassword(request.Password);

        // The username is compared after trimming, but the role must match RoleName exactly, with
        // no trimming.
        if (await _db.Users.AnyAsync(u => u.Username == username, cancellationToken))
            throw new InvalidOperationException($"Ya existe un usuario «{username}».");
        var role = await _db.Roles.FirstOrDefaultAsync(r => r.Name == request.RoleName, cancellationToken)
            ?? throw new InvalidOperationException($"No existe el rol «{request.RoleName}».");

        var user = new User
        {
            Id = Guid.NewGuid(),
            Username = username,
            PasswordHash = _passwordHasher.Hash(request.Password),
            IsActive = true,
            CreatedAt = DateTime.UtcNow
        };
        // The user and its single role link are added together, so one save creates both or
        // neither.
        _db.Users.Add(user);
        _db.UserRoles.Add(new UserRole { UserId = user.Id, RoleId = role.Id });
        await _db.SaveChangesAsync(cancellationToken);
        return user.Id;
    }

    /// <summary>
    /// Deactivate and reactivate share SetActiveAsync and neither checks the current state.
    /// Repeating either one only refreshes UpdatedAt.
    /// </summary>
    public Task DeactivateUserAsync(Guid userId, CancellationToken cancellationToken = default)
        => SetActiveAsync(userId, false, cancellationToken);

    public Task ReactivateUserAsync(Guid userId, CancellationToken cancellationToken = default)
        => SetActiveAsync(userId, true, cancellationToken);

    public async Task ResetPasswordAsync(Guid userId, string newPassword, CancellationToken cancellationToken = default)
    {
        EnsureValidPassword(newPassword);
        // Only the password hash and UpdatedAt change; RecoveryCodeHash is left as it is.
        var user = await FindUserAsync(userId, cancellationToken);
        user.PasswordHash = _passwordHasher.Hash(newPassword);
        user.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(cancellationToken);
    }

    private async Task SetActiveAsync(Guid userId, bool active, CancellationToken cancellationToken)
    {
        var user = await FindUserAsync(userId, cancellationToken);
        user.IsActive = active;
        user.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// FindAsync matches by key whatever IsActive is. Because of that, inactive users can be
    /// reactivated or have their password reset here, unlike the lookup in the recovery service.
    /// </summary>
    private async Task<User> FindUserAsync(Guid userId, CancellationToken cancellationToken)
        => await _db.Users.FindAsync([userId], cancellationToken)
            ?? throw new InvalidOperationException("El usuario no existe.");
}
