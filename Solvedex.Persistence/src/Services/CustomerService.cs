/*
 * Lists a company's customers and renames one, opening a context for the current company on each
 * call through the factory. Renaming also copies the new name into the customer's
 * accounts-receivable rows, which hold their own copy of it keyed by customer code. Both changes
 * are saved in one SaveChangesAsync call.
 */
using System.Collections.Concurrent;
using Solvedex.Application.Abstractions;
using Solvedex.Domain.Entities;
using Solvedex.Domain.Interfaces;
using Solvedex.Persistence.CompanyDb;
using Solvedex.Persistence.Routing;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.Services;

public partial class CustomerService : ICustomerService
{
    private readonly ICompanyDbContextFactory _dbFactory;
    private readonly ICompanyContext _companyContext;
    private readonly IIntegrationConfigurationService _integrationService;

    public CustomerService(
        ICompanyDbContextFactory dbFactory,
        ICompanyContext companyContext,
        IIntegrationConfigurationService integrationService)
    {
        _dbFactory = dbFactory;
        _companyContext = companyContext;
        _integrationService = integrationService;
    }

    public async Task<IReadOnlyList<Application.Parties.CustomerDto>> ListAsync(
        CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        // Sorted by name and projected inside the query, so only the DTO columns are read.
        return await db.Customers
            .OrderBy(c => c.Name)
            .Select(c => new Application.Parties.CustomerDto
            {
                Id = c.Id,
                Code = c.Code,
                Name = c.Name,
                IsActive = c.IsActive,
                LastSyncedAt = c.LastSyncedAt,
            })
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Renombra un cliente y actualiza el nombre en todas sus cuentas por cobrar.
    /// El nombre queda marcado como editado a mano (`NameEditedManually`).
    /// </summary>
    public async Task UpdateNameAsync(Guid id, string name, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        // The lookup comes before the name checks, so an unknown id throws
        // InvalidOperationException even when the name is blank.
        var customer = await db.Customers.FindAsync([id], cancellationToken)
            ?? throw new InvalidOperationException("El cliente no existe.");

        var trimmed = name.Trim();
        if (string.IsNullOrEmpty(trimmed))
            throw new ArgumentException("El nombre no puede quedar vacío.");

        // Names are capped at 200 characters: a 250-character input keeps its first 200.
        var finalName = trimmed.Length > 200 ? trimmed[..200] : trimmed;

        customer.Name = finalName;
        customer.NameEditedManually = true;
        customer.UpdatedAt = DateTime.UtcNow;

        // Rows are matched by customer code, not by id, so every receivable with this code gets
        // the new name.
        var receivables = await db.AccountsReceivable
            .Where(a => a.CustomerCode == customer.Code)
            .ToListAsync(cancellationToken);

        foreach (var row in receivables)
        {
            row.CustomerName = finalName;
            row.UpdatedAt = DateTime.UtcNow;
        }

        // Customer and receivable changes go out in this single call, and nothing is written if an
        // earlier check throws.
        await db.SaveChangesAsync(cancellationToken);
    }
}
