using Solvedex.Application.Abstractions;
using Solvedex.Application.Parties;

namespace Solvedex.Persistence.CompanyDb;

public partial class SupplierService : ISupplierService
{
    /// <summary>Entidades de FENRINO de tipo proveedor (mdh_pc.TIPO = 1).</summary>
    private const int FenrinoSupplierTipo = 1;

    /// <summary>Copia los proveedores de FENRINO a la lista de Solvedex (<see cref="FenrinoPartyImport"/>).</summary>
    public Task<ImportPartiesResult> ImportFromFenrinoAsync(CancellationToken cancellationToken = default)
        => FenrinoPartyImport.ImportAsync(_integrationService, _dbFactory, _companyContext.CompanyId, FenrinoSupplierTipo, db => db.Suppliers, cancellationToken);
}
