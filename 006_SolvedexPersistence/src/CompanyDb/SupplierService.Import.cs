using Solvedex.Application.Abstractions;
using Solvedex.Application.Parties;
using Solvedex.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.CompanyDb;

public partial class SupplierService : ISupplierService
{
    /// <summary>Entidades de FENRINO de tipo proveedor (mdh_pc.TIPO = 1).</summary>
    private const int FenrinoSupplierTipo = 1;

    /// <summary>
    /// Copia los proveedores de FENRINO a la lista de Solvedex: los nuevos se agregan y los existentes toman
    /// la razón social de FENRINO, salvo los que el usuario renombró a mano.
    /// </summary>
    public async Task<ImportPartiesResult> ImportFromFenrinoAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlyList<(string Rut, string Nom)> rows;
        try
        {
            rows = await _integrationService.FetchFenrinoPartiesRowsAsync(FenrinoSupplierTipo, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            var displayName = await _integrationService.GetAccountingSystemDisplayNameAsync(cancellationToken);
            return new ImportPartiesResult { Succeeded = false, ErrorMessage = $"No se pudo leer {displayName}: {ex.Message}" };
        }

        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var existing = (await db.Suppliers.ToListAsync(cancellationToken))
            .GroupBy(c => c.Code.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var now = DateTime.UtcNow;
        int imported = 0, updated = 0;
        foreach (var (rut, nom) in rows.Where(r => r.Rut.Trim().Length > 0).DistinctBy(r => r.Rut.Trim(), StringComparer.OrdinalIgnoreCase))
        {
            var code = rut.Trim();
            var name = nom.Trim().Length > 200 ? nom.Trim()[..200] : nom.Trim();
            if (existing.TryGetValue(code, out var supplier))
            {
                if (!supplier.NameEditedManually && name.Length > 0 && supplier.Name != name)
                {
                    supplier.Name = name;
                    supplier.UpdatedAt = now;
                    updated++;
                }

                supplier.LastSyncedAt = now;
                continue;
            }

            db.Suppliers.Add(new Supplier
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
