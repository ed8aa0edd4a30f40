using System.Security.Cryptography;
using Solvedex.Application.Abstractions;
using Solvedex.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.Master;

/// <summary>
/// Implementación de <see cref="IPasswordRecoveryService"/> contra la Maestra. El código personal
/// tiene la forma XXXX-XXXX-XXXX-XXXX; en la base queda solo su hash (formato de
/// <see cref="IPasswordHasher"/>), calculado sobre sus 16 caracteres sin guiones.
/// </summary>
public class PasswordRecoveryService : IPasswordRecoveryService
{
    // Sin 0/O ni 1/I/L, que se confunden al dictarlos o copiarlos a mano.
    private const string CodeAlphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

    private readonly MasterDbContext _db;
    private readonly IPasswordHasher _passwordHasher;

    public PasswordRecoveryService(MasterDbContext db, IPasswordHasher passwordHasher)
    {
        _db = db;
        _passwordHasher = passwordHasher;
    }

    public async Task<PasswordRecoveryAccount?> FindAccountAsync(string usernameOrEmail, CancellationToken cancellationToken = default)
    {
        var key = (usernameOrEmail ?? string.Empty).Trim();
        if (key.Length == 0) return null;
        var user = await _db.Users.AsNoTracking()
            .FirstOrDefaultAsync(u => u.IsActive && (u.Username == key || u.Email == key), cancellationToken);
        return user is null ? null : new PasswordRecoveryAccount
        {
            UserId = user.Id,
            Username = user.Username,
            Email = user.Email,
            HasRecoveryCode = user.RecoveryCodeHash != null
        };
    }

    public async Task<string> GenerateRecoveryCodeAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        var user = await FindUserAsync(userId, cancellationToken);
        var raw = RandomNumberGenerator.GetString(CodeAlphabet, 16);
        user.RecoveryCodeHash = _passwordHasher.Hash(raw);
        user.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(cancellationToken);
        return string.Join('-', raw.Chunk(4).Select(c => new string(c)));
    }

    public async Task<bool> HasRecoveryCodeAsync(Guid userId, CancellationToken cancellationToken = default)
        => await _db.Users.AnyAsync(u => u.Id == userId && u.RecoveryCodeHash != null, cancellationToken);

    public async Task ResetWithRecoveryCodeAsync(Guid userId, string recoveryCode, string newPassword, CancellationToken cancellationToken = default)
    {
        UserAdminService.EnsureValidPassword(newPassword);
        var user = await FindUserAsync(userId, cancellationToken);
        // Guiones, espacios y minúsculas no cuentan: "abcd efgh-..." vale igual que "ABCD-EFGH-...".
        var typed = new string((recoveryCode ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        if (user.RecoveryCodeHash is null || !_passwordHasher.Verify(typed, user.RecoveryCodeHash))
            throw new ArgumentException("El código de recuperación no es correcto.");
        SetPassword(user, newPassword);
        // Un código sirve una sola vez: ya restableció la contraseña.
        user.RecoveryCodeHash = null;
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task ResetAfterEmailVerificationAsync(Guid userId, string newPassword, CancellationToken cancellationToken = default)
    {
        UserAdminService.EnsureValidPassword(newPassword);
        var user = await FindUserAsync(userId, cancellationToken);
        SetPassword(user, newPassword);
        await _db.SaveChangesAsync(cancellationToken);
    }

    private void SetPassword(User user, string newPassword)
    {
        user.PasswordHash = _passwordHasher.Hash(newPassword);
        user.UpdatedAt = DateTime.UtcNow;
    }

    // Un inactivo no se reactiva con un código: para la recuperación no existe.
    private async Task<User> FindUserAsync(Guid userId, CancellationToken cancellationToken)
        => await _db.Users.FirstOrDefaultAsync(u => u.Id == userId && u.IsActive, cancellationToken)
            ?? throw new ArgumentException("No encontramos un usuario activo con ese nombre.");
}
