using Solvedex.Application.Abstractions;
using Solvedex.Application.Parties;
using Solvedex.Persistence.CompanyDb;

namespace Solvedex.Persistence.Services;

public partial class CustomerService : ICustomerService
{
    /// <summary>Entidades de FENRINO de tipo cliente (mdh_pc.TIPO = 2).</summary>
    private const int FenrinoCustomerTipo = 2;

    /// <summary>Copia los clientes de FENRINO a la lista de Solvedex (<see cref="FenrinoPartyImport"/>).</summary>
    public Task<ImportPartiesResult> ImportFromFenrinoAsync(CancellationToken cancellationToken = default)
        => FenrinoPartyImport.ImportAsync(_integrationService, _dbFactory, _companyContext.CompanyId, FenrinoCustomerTipo, db => db.Customers, cancellationToken);
}
