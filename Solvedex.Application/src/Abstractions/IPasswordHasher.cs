/*
 * Contract for hashing a plain password and checking one against a stored hash.
 */
namespace Solvedex.Application.Abstractions;

public interface IPasswordHasher
{
    string Hash(string plainPassword);
    bool Verify(string plainPassword, string hash);
}
