using Solvedex.Desktop.ViewModels;
using Solvedex.Infrastructure.Security;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.Services;

/// <summary>
/// Lectura directa (desde fuera del <see cref="MainViewModel"/>) de los módulos incluidos en la
/// licencia. Sirve para las ventanas auxiliares que se construyen sin esa sesión (por ejemplo la
/// sincronización de cuentas).
/// </summary>
public static class LicenseModules
{
    /// <summary>
    /// Any failure creating the scope or reading the session means the module is treated as not
    /// licensed, and the error is logged.
    /// </summary>
    public static bool BancosVinculaciones(IServiceScopeFactory scopeFactory)
    {
        try
        {
            using var scope = scopeFactory.CreateScope();
            return BancosVinculaciones(scope.ServiceProvider);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Licencia: no se pudo comprobar el módulo Bancos");
            return false;
        }
    }

    /// <summary>
    /// A missing session in the new scope counts as not licensed rather than as an error.
    /// </summary>
    public static bool Sire(IServiceScopeFactory scopeFactory)
    {
        try
        {
            using var scope = scopeFactory.CreateScope();
            var session = scope.ServiceProvider.GetService<SessionCompanyContext>();
            return session is not null && MainViewModel.IsLicensed(session.LicenseModulos, "SUNAT", "SIRE");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Licencia: no se pudo comprobar el módulo SIRE");
            return false;
        }
    }

    public static bool BancosVinculaciones(IServiceProvider services)
    {
        var session = services.GetService<SessionCompanyContext>();
        if (session is null)
        {
            return false;
        }

        // The user needs both the Bancos permission and the Bancos/Vinculaciones module in the
        // licence.
        return session.HasPermission("Bancos")
            && MainViewModel.IsLicensed(session.LicenseModulos, "Bancos", "Vinculaciones");
    }
}
