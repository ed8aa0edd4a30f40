using Solvedex.Application.Abstractions;
using Solvedex.Application.Parties;
using Solvedex.Domain.Entities;
using Solvedex.Persistence.Routing;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.CompanyDb;

/// <summary>Copia de las entidades de FENRINO (mdh_pc) a los clientes o proveedores de Solvedex.</summary>
internal static class FenrinoPartyImport
{
    /// <summary>
    /// Los nuevos se agregan y los existentes toman la razón social de FENRINO, salvo los que el
    /// usuario renombró a mano.
    /// </summary>
    public static async Task<ImportPartiesResult> ImportAsync<TParty>(
        IIntegrationConfigurationService integrationService,
        ICompanyDbContextFactory dbFactory,
        Guid companyId,
        int fenrinoTipo,
        Func<CompanyDbContext, DbSet<TParty>> parties,
        CancellationToken cancellationToken)
        where TParty : Party, new()
    {
        IReadOnlyList<(string Rut, string Nom)> rows;
        try
        {
            // Any read failure except cancellation becomes a failed result naming the accounting
            // system, and nothing is saved. Cancellation propagates.
            rows = await integrationService.FetchFenrinoPartiesRowsAsync(fenrinoTipo, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            var displayName = await integrationService.GetAccountingSystemDisplayNameAsync(cancellationToken);
            return new ImportPartiesResult { Succeeded = false, ErrorMessage = $"No se pudo leer {displayName}: {ex.Message}" };
        }

        await using var db = await dbFactory.CreateAsync(companyId, cancellationToken);
        var set = parties(db);
        // Existing parties are indexed by trimmed code, ignoring case. When several share a code,
        // only the first one loaded is matched and updated.
        var existing = (await set.ToListAsync(cancellationToken))
            .GroupBy(c => c.Code.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var now = DateTime.UtcNow;
        int imported = 0, updated = 0;
        // Rows with a blank RUT are skipped. Among rows whose trimmed RUTs match ignoring case,
        // only the first is used.
        foreach (var (rut, nom) in rows.Where(r => r.Rut.Trim().Length > 0).DistinctBy(r => r.Rut.Trim(), StringComparer.OrdinalIgnoreCase))
        {
            var code = rut.Trim();
            // Names are cut to 200 characters, so a 250-character name keeps its first 200. A
            // blank name is stored on new parties but never overwrites an existing one.
            var name = nom.Trim().Length > 200 ? nom.Trim()[..200] : nom.Trim();
            if (existing.TryGetValue(code, out var party))
            {
                if (!party.NameEditedManually && name.Length > 0 && party.Name != name)
                {
                    party.Name = name;
                    party.UpdatedAt = now;
                    updated++;
                }

                // LastSyncedAt advances on every matched party, including unchanged and manually
                // renamed ones.
                party.LastSyncedAt = now;
                continue;
            }

            set.Add(new TParty
            {
                Id = Guid.NewGuid(), Code = code, Name = name, IsActive = true,
                Source = DataSource.Erp, LastSyncedAt = now, CreatedAt = now,
            });
            imported++;
        }

        // A single save covers the whole batch. If it throws, nothing is stored and the exception
        // reaches the caller.
        await db.SaveChangesAsync(cancellationToken);
        return new ImportPartiesResult { Succeeded = true, Imported = imported, Updated = updated };
    }
}
