/*
 * Asynchronous store that maps string keys to secret strings, with read, write and delete
 * operations.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Solvedex.Application.Abstractions;

/// <summary>
/// Almacenamiento de secretos.
/// </summary>
public interface ICredentialStore
{
    /// <summary>
    /// The result is nullable, so callers must handle a missing secret.
    /// </summary>
    Task<string?> GetSecretAsync(string key, CancellationToken cancellationToken = default);
    Task SetSecretAsync(string key, string secret, CancellationToken cancellationToken = default);
    Task DeleteSecretAsync(string key, CancellationToken cancellationToken = default);
}
