using Solvedex.Application.Abstractions;
using Solvedex.Domain.Entities;
using Solvedex.Persistence.Licensing;
using Solvedex.Persistence.Master;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace Solvedex.Desktop.Services;

/// <summary>
/// Reutilización de la licencia ya activada en esta PC.
/// </summary>
public static class LicenseReuse
{
    /// <summary>Credencial de la licencia activada en esta PC.</summary>
    public const string PcLicenseKey = "Solvedex.Licencia.PC";

    /// <summary>Guarda el token de la licencia recién activada como licencia de esta PC.</summary>
    public static Task SavePcLicenseAsync(ICredentialStore store, string token, CancellationToken cancellationToken = default)
        => store.SetSecretAsync(PcLicenseKey, token, cancellationToken);

    /// <summary>
    /// Busca el token de alguna licencia ya activada en esta PC: primero la de esta PC
    /// (<see cref="PcLicenseKey"/>) y, como respaldo, el de cada empresa guardada en el Master.
    /// </summary>
    public static async Task<(string Url, string Token)?> FindAsync(
        MasterDbContext db, ICredentialStore store, Guid? excludeCompanyId = null, CancellationToken cancellationToken = default)
    {
        // A failure reading the PC credential is only logged, so the per-company fallback below
        // still runs.
        try
        {
            string key = await store.GetSecretAsync(PcLicenseKey, cancellationToken);
            if (!string.IsNullOrWhiteSpace(key)) return ("https://coreapi.licencias.example", key);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "No se pudo leer la licencia de esta PC");
        }

        // Oldest companies first, so the first stored token found comes from the earliest-created
        // company.
        var companies = await db.Companies.AsNoTracking()
            .OrderBy(c => c.CreatedAt)
            .Select(c => new { c.Id, c.LicenseApiUrl })
            .ToListAsync(cancellationToken);

        foreach (var c in companies)
        {
            // Lets a caller skip a given company, such as the one being set up, so it cannot
            // supply its own token.
            if (excludeCompanyId != null && c.Id == excludeCompanyId) continue;
            try
            {
                string key = await store.GetSecretAsync(CompanyAdminService.GetLicenseCredentialKey(c.Id), cancellationToken);
                if (!string.IsNullOrWhiteSpace(key))
                {
                    // A company with no API URL of its own gets the same default URL as the PC
                    // license.
                    string url = string.IsNullOrWhiteSpace(c.LicenseApiUrl) ? "https://coreapi.licencias.example" : c.LicenseApiUrl;
                    return (url, key);
                }
            }
            catch (Exception ex)
            {
                // One unreadable company credential does not stop the search; the next company is
                // tried.
                Log.Warning(ex, "No se pudo leer el token de licencia de la empresa {CompanyId}", c.Id);
            }
        }

        // Null means no PC license and no company with a non-blank stored token.
        return null;
    }

    /// <summary>
    /// La licencia con la que se valida una empresa, por la regla de LicenseValidationService: la suya
    /// (su LicenseApiUrl y su token) o, si no tiene, la de esta PC (<see cref="FindAsync"/>).
    /// </summary>
    public static async Task<(string Url, string Token)?> FindForCompanyAsync(
        MasterDbContext db, ICredentialStore store, Guid companyId, CancellationToken cancellationToken = default)
    {
        var url = await db.Companies.AsNoTracking().Where(c => c.Id == companyId)
            .Select(c => c.LicenseApiUrl).FirstOrDefaultAsync(cancellationToken);
        return await LicenseValidationService.FindLicenceAsync(store, companyId, url,
            ct => FindAsync(db, store, null, ct), cancellationToken);
    }

    /// <summary>
    /// Borra el token indicado de todas las credenciales donde esté guardado: la licencia de esta PC
    /// y la de cada empresa del Master.
    /// </summary>
    public static async Task RemoveTokenEverywhereAsync(
        MasterDbContext db, ICredentialStore store, string token, CancellationToken cancellationToken = default)
    {
        try
        {
            // Only deleted when it holds exactly this token (ordinal comparison), so a PC license
            // replaced by a different token survives.
            if (string.Equals(await store.GetSecretAsync(PcLicenseKey, cancellationToken), token, StringComparison.Ordinal))
            {
                await store.DeleteSecretAsync(PcLicenseKey, cancellationToken);
                Log.Warning("Licencia rechazada por el API: se borró la licencia de esta PC");
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "No se pudo borrar la licencia de esta PC");
        }

        // Every company is checked, with no exclusion, because any of them may hold a copy of the
        // rejected token.
        var companyIds = await db.Companies.AsNoTracking()
            .Select(c => c.Id)
            .ToListAsync(cancellationToken);

        foreach (var id in companyIds)
        {
            string key = CompanyAdminService.GetLicenseCredentialKey(id);
            // Each company is handled in its own try so a failure on one still lets the rest be
            // cleaned.
            try
            {
                if (string.Equals(await store.GetSecretAsync(key, cancellationToken), token, StringComparison.Ordinal))
                {
                    await store.DeleteSecretAsync(key, cancellationToken);
                    Log.Warning("Licencia rechazada por el API: se borró el token guardado de la empresa {CompanyId}", id);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "No se pudo borrar el token de licencia de la empresa {CompanyId}", id);
            }
        }
    }
}
