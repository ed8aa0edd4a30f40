using System.Security.Cryptography;
using Solvedex.Application.Abstractions;

namespace Solvedex.Infrastructure.Security;

/// <summary>
/// PBKDF2 con HMAC-SHA256. El hash guardado es "iteraciones.salBase64.hashBase64"; Verify lee las
/// iteraciones del propio hash, así que los hashes viejos siguen valiendo si cambia el número.
/// </summary>
public sealed class Pbkdf2PasswordHasher : IPasswordHasher
{
    private const int Iterations = 100_000;
    private const int SaltSize = 16;
    private const int HashSize = 32;

    public string Hash(string plainPassword)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var hash = Rfc2898DeriveBytes.Pbkdf2(plainPassword, salt, Iterations, HashAlgorithmName.SHA256, HashSize);
        return $"{Iterations}.{Convert.ToBase64String(salt)}.{Convert.ToBase64String(hash)}";
    }

    /// <summary>
    /// A stored hash that is not in the three-part format (or has an empty hash part) never matches. The comparison takes the
    /// same time wherever the bytes differ.
    /// </summary>
    public bool Verify(string plainPassword, string hash)
    {
        var parts = (hash ?? string.Empty).Split('.');
        if (parts.Length != 3 || !int.TryParse(parts[0], out var iterations) || iterations <= 0)
            return false;

        byte[] salt, expected;
        try
        {
            salt = Convert.FromBase64String(parts[1]);
            expected = Convert.FromBase64String(parts[2]);
        }
        catch (FormatException)
        {
            return false;
        }
        if (expected.Length == 0)
            return false;

        var actual = Rfc2898DeriveBytes.Pbkdf2(plainPassword ?? string.Empty, salt, iterations, HashAlgorithmName.SHA256, expected.Length);
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }
}
