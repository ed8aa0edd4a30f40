/*
 * Checks a username and password pair asynchronously and reports the outcome as an AuthResult.
 */
using System.Threading;
using System.Threading.Tasks;
using Solvedex.Application.Security;

namespace Solvedex.Application.Abstractions;
public interface IAuthenticationService
{
    Task<AuthResult> AuthenticateAsync(string username, string password, CancellationToken cancellationToken = default);
}
