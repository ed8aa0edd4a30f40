using Solvedex.Persistence.CompanyDb;

namespace Solvedex.Persistence.Routing;

/// <summary>
/// Abre el <see cref="CompanyDbContext"/> de una empresa registrada en la BD Maestra.
/// </summary>
public interface ICompanyDbContextFactory
{
    Task<CompanyDbContext> CreateAsync(Guid companyId, CancellationToken cancellationToken = default);
}
