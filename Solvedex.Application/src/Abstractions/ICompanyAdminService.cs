using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Solvedex.Application.Security;

namespace Solvedex.Application.Abstractions;

public interface ICompanyAdminService
{
    /// <summary>Crea una empresa nueva.</summary>
    Task<Guid> CreateCompanyAsync(CreateCompanyRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// The API URL and token change together in one call.
    /// </summary>
    Task UpdateLicenseCredentialsAsync(Guid companyId, string apiUrl, string token, CancellationToken cancellationToken = default);

    /// <summary>Lee los identificadores de la empresa.</summary>
    Task<(string? Ruc, string? Name)> GetCompanyIdentifiersAsync(Guid companyId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Changes only the razon social. Identifiers are read through GetCompanyIdentifiersAsync.
    /// </summary>
    Task UpdateRazonSocialAsync(Guid companyId, string razonSocial, CancellationToken cancellationToken = default);

    /// <summary>Cambia la ruta de la base de datos de la empresa.</summary>
    Task UpdateCompanyDatabasePathAsync(Guid companyId, string newPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Both ids are Guids in user-then-company order. Swapping them still compiles, so pass them by
    /// name.
    /// </summary>
    Task GrantAccessAsync(Guid userId, Guid companyId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Same user-then-company order as GrantAccessAsync. Swapped arguments compile silently.
    /// </summary>
    Task RevokeAccessAsync(Guid userId, Guid companyId, CancellationToken cancellationToken = default);

    /// <summary>Ids de empresas a las que el usuario tiene acceso.</summary>
    Task<IReadOnlySet<Guid>> GetAccessibleCompanyIdsAsync(Guid userId, CancellationToken cancellationToken = default);

    /// <summary>Todas las empresas, sin filtrar por pertenencia.</summary>
    Task<IReadOnlyList<CompanySummary>> ListAllCompaniesAsync(CancellationToken cancellationToken = default);

    /// <summary>Da de baja una empresa.</summary>
    Task DeactivateCompanyAsync(Guid companyId, CancellationToken cancellationToken = default);

    /// <summary>Reactiva una empresa dada de baja.</summary>
    Task ReactivateCompanyAsync(Guid companyId, CancellationToken cancellationToken = default);

    /// <summary>Empresas dadas de baja a las que el usuario tiene acceso.</summary>
    Task<IReadOnlyList<CompanySummary>> ListInactiveCompaniesAsync(Guid userId, CancellationToken cancellationToken = default);
}
