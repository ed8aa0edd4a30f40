using Microsoft.Extensions.DependencyInjection;
using Solvedex.Application.Abstractions;
using Solvedex.Domain.Interfaces;
using Solvedex.Infrastructure.Security;

namespace Solvedex.Infrastructure;

public static class InfrastructureServices
{
    /// <summary>
    /// One session context for the whole application, served both as itself and as
    /// <see cref="ICompanyContext"/>. The credential store is the Windows one, so on another OS the
    /// caller registers its own <see cref="ICredentialStore"/>.
    /// </summary>
    public static IServiceCollection AddInfrastructure(this IServiceCollection services)
    {
        services.AddSingleton<SessionCompanyContext>();
        services.AddSingleton<ICompanyContext>(sp => sp.GetRequiredService<SessionCompanyContext>());
        services.AddSingleton<IPasswordHasher, Pbkdf2PasswordHasher>();
        if (OperatingSystem.IsWindows())
            services.AddSingleton<ICredentialStore, WindowsCredentialStore>();
        return services;
    }
}
