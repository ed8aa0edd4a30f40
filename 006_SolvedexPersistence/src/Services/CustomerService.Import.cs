using Solvedex.Application.Abstractions;
using Solvedex.Application.Parties;
using Solvedex.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.Services;

public partial class CustomerService : ICustomerService
{
    /// <summary>Entidades de FENRINO de tipo cliente (mdh_pc.TIPO = 2).</summary>
    private const int FenrinoCustomerTipo = 2;

    /// <summary>
    /// Copia los clientes de FENRINO a la lista de Solvedex: los nuevos se agregan y los existentes toman
    /// la razón social de FENRINO, salvo los que el usuario renombró a mano.
    /// </summary>
    public async Task<ImportPartiesResult> ImportFromFenrinoAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlyList<(string Rut, string Nom)> rows;
        try
        {
            rows = await _integrationService.FetchFenrinoPartiesRowsAsync(FenrinoCustomerTipo, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            var displayName = await _integrationService.GetAccountingSystemDisplayNameAsync(cancellationToken);
            return new ImportPartiesResult { Succeeded = false, ErrorMessage = $"No se pudo leer {displayName}: {ex.Message}" };
        }

        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var existing = (await db.Customers.ToListAsync(cancellationToken))
            .GroupBy(c => c.Code.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var now = DateTime.UtcNow;
        int imported = 0, updated = 0;
        foreach (var (rut, nom) in rows.Where(r => r.Rut.Trim().Length > 0).DistinctBy(r => r.Rut.Trim(), StringComparer.OrdinalIgnoreCase))
        {
            var code = rut.Trim();
            var name = nom.Trim().Length > 200 ? nom.Trim()[..200] : nom.Trim();
            if (existing.TryGetValue(code, out var customer))
            {
                if (!customer.NameEditedManually && name.Length > 0 && customer.Name != name)
                {
                    customer.Name = name;
                    customer.UpdatedAt = now;
                    updated++;
                }

                customer.LastSyncedAt = now;
                continue;
            }

            db.Customers.Add(new Customer
            {
                Id = Guid.NewGuid(), Code = code, Name = name, IsActive = true,
                Source = DataSource.Erp, LastSyncedAt = now, CreatedAt = now,
            });
            imported++;
        }

        await db.SaveChangesAsync(cancellationToken);
        return new ImportPartiesResult { Succeeded = true, Imported = imported, Updated = updated };
    }
}
