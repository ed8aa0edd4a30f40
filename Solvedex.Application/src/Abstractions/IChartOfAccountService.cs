/*
 * Declares chart-of-accounts operations: listing, saving, activating or deactivating, deleting,
 * and bulk import from CSV, Excel or Fenrino. The one default method, which lists active accounts
 * by code, builds its result from ListAsync alone.
 */
using Solvedex.Application.Accounting;

namespace Solvedex.Application.Abstractions;

public interface IChartOfAccountService
{
    Task<IReadOnlyList<ChartOfAccountDto>> ListAsync(CancellationToken cancellationToken = default);
    Task<Guid> SaveAsync(SaveChartOfAccountRequest request, CancellationToken cancellationToken = default);
    Task DeactivateAsync(Guid id, CancellationToken cancellationToken = default);
    Task ActivateAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Marca una cuenta como "apta para movimientos" (sí/no).
    /// </summary>
    Task SetPermiteMovimientosAsync(Guid id, bool permiteMovimientos, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
    Task<int> DeleteAllAsync(CancellationToken cancellationToken = default);
    Task<ImportChartOfAccountsResult> ImportFromCsvAsync(Stream csvStream, CancellationToken cancellationToken = default);
    Task<ImportChartOfAccountsResult> ImportFromExcelAsync(Stream excelStream, CancellationToken cancellationToken = default);
    Task<ImportChartOfAccountsResult> ImportFromFenrinoAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Lista plana (Code + Name) de las cuentas ACTIVAS, ordenada por código.
    /// </summary>
    async Task<IReadOnlyList<ChartAccountCodeName>> ListActiveCodeNamesAsync(CancellationToken cancellationToken = default)
    {
        // Loads every account, active or not, and filters in memory, so the cost grows with the
        // full chart rather than with the active subset.
        var todos = await ListAsync(cancellationToken);
        // Ordinal comparison sorts codes by character value, not by number: "10" comes before "9",
        // and "101" sits between "10" and "11".
        return todos
            .Where(a => a.IsActive)
            .OrderBy(a => a.Code, StringComparer.Ordinal)
            .Select(a => new ChartAccountCodeName(a.Code, a.Name))
            .ToList();
    }
}
