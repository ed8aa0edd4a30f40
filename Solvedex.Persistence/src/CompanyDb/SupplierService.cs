/*
 * Reads and edits the supplier catalogue of the company currently in context. Each method opens
 * its own database context for that company through the factory and disposes it before returning.
 * Renaming a supplier also rewrites the supplier name stored on that supplier's payables, and both
 * changes are saved together in one call.
 */
using Solvedex.Application.Abstractions;
using Solvedex.Application.Parties;
using Solvedex.Domain.Entities;
using Solvedex.Domain.Interfaces;
using Solvedex.Persistence.Routing;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.CompanyDb
{
    public partial class SupplierService : ISupplierService
    {
        /// <summary>
        /// Gives each call a context bound to the company ID passed in. Nothing is held between
        /// calls.
        /// </summary>
        private readonly ICompanyDbContextFactory _dbFactory;
        private readonly ICompanyContext _companyContext;
        private readonly IIntegrationConfigurationService _integrationService;

        public SupplierService(ICompanyDbContextFactory dbFactory, ICompanyContext companyContext, IIntegrationConfigurationService integrationService)
        {
            _dbFactory = dbFactory;
            _companyContext = companyContext;
            _integrationService = integrationService;
        }

        public async Task<IReadOnlyList<SupplierDto>> ListAsync(CancellationToken cancellationToken = default)
        {
            await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

            // Name ordering is applied in the query, so the database does the sorting.
            return await db.Suppliers
                .OrderBy(s => s.Name)
                .Select(s => new SupplierDto
                {
                    Id = s.Id,
                    Code = s.Code,
                    Name = s.Name,
                    IsActive = s.IsActive,
                    LastSyncedAt = s.LastSyncedAt
                })
                .ToListAsync(cancellationToken);
        }

        public async Task UpdateNameAsync(Guid id, string name, CancellationToken cancellationToken = default)
        {
            await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
            // The lookup comes before name validation, so a missing supplier is reported even when
            // the name is blank.
            var supplier = await db.Suppliers.FindAsync(new object[] { id }, cancellationToken)
                ?? throw new InvalidOperationException("El proveedor no existe.");

            var trimmed = name.Trim();
            if (string.IsNullOrEmpty(trimmed))
                throw new ArgumentException("El nombre no puede quedar vacío.");
            // Example: a 250-character name is stored as its first 200 characters.
            var finalName = trimmed.Length > 200 ? trimmed[..200] : trimmed;

            supplier.Name = finalName;
            // The flag records that a person set this name.
            supplier.NameEditedManually = true;
            supplier.UpdatedAt = DateTime.UtcNow;

            // Las cuentas por pagar copian el nombre del proveedor; se actualizan
            // junto con el catálogo para que no queden textos distintos.
            var renamedPayables = await db.AccountsPayable
                .Where(a => a.SupplierCode == supplier.Code)
                .ToListAsync(cancellationToken);
            // Payables are matched by supplier code, not by ID, so every row with that code gets
            // the new name.
            foreach (var row in renamedPayables)
            {
                row.SupplierName = finalName;
                row.UpdatedAt = DateTime.UtcNow;
            }

            // One save covers the supplier and its payables, so both updates are written together.
            await db.SaveChangesAsync(cancellationToken);
        }
    }
}
