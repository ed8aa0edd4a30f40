using System.Diagnostics;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Auditing;
using Solvedex.Application.Banking;
using Solvedex.Domain.Entities;
using Solvedex.Domain.Interfaces;
using Solvedex.Persistence.Routing;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace Solvedex.Persistence.CompanyDb;

/// <summary>
/// Implementación de <see cref="IBankFenrinoCheckService"/> sobre Jet/OLE DB.
///
/// Ventana de las líneas FENRINO (cache compartido entre cuentas). Fenrino copia
/// vouchers de otros meses/años al mes contable, así que no sirve traer solo el
/// rango exacto de la grilla. En vez de eso se trae una ventana más ancha que la
/// grilla: 10 días antes y después del mínimo y máximo de los movimientos cargados.
/// Si la grilla se corre fuera de la ventana cacheada, se vuelve a consultar.
/// </summary>
public sealed class BankFenrinoCheckService : IBankFenrinoCheckService
{
    /// <summary>10 días antes y después: cubre el traslado de vouchers de otro mes.</summary>
    private const int TransferWindowDays = 10;

    private readonly ICompanyDbContextFactory _dbFactory;
    private readonly ICompanyContext _companyContext;
    private readonly IIntegrationConfigurationService _integrationService;

    public BankFenrinoCheckService(
        ICompanyDbContextFactory dbFactory,
        ICompanyContext companyContext,
        IIntegrationConfigurationService integrationService)
    {
        _dbFactory = dbFactory;
        _companyContext = companyContext;
        _integrationService = integrationService;
    }

    // Datos de FENRINO casi no cambian entre refrescos de la grilla: cache corto
    // por (empresa, cuenta bancaria) para que el re-chequeo sea instantáneo.
    private static readonly TimeSpan LinesTtl = TimeSpan.FromMinutes(3);
    /// <summary>
    /// Estados que este chequeo puede pasar a Procesado.
    /// MAG (magnético), DIF y los ya asentados quedan afuera.
    /// </summary>
    private static readonly BankTransactionStatus[] MarkableStatuses =
    [
        BankTransactionStatus.Pending,
        BankTransactionStatus.Linked,
        BankTransactionStatus.Protected
    ];

    private static readonly object Gate = new();
    private static readonly Dictionary<(Guid CompanyId, Guid BankAccountId), (DateTime At, DateTime Min, DateTime Max, HashSet<Guid> Ids, IReadOnlyList<FenrinoVoucherRawRow> Rows)> LinesCache = [];

    public async Task<(IReadOnlyDictionary<Guid, FenrinoMatch> Matches, int Marked, int FenrinoMarked)> CheckAsync(
        Guid bankAccountId,
        IReadOnlyList<BankTransactionDto> movements,
        CancellationToken cancellationToken = default)
    {
        if (movements.Count == 0)
            return (new Dictionary<Guid, FenrinoMatch>(), 0, 0);

        var sw = Stopwatch.StartNew();
        var minDate = movements.Min(m => m.TransactionDate).Date;
        var maxDate = movements.Max(m => m.TransactionDate).Date;
        // 10 días antes y después: cubre vouchers trasladados por Fenrino a otro mes/año.
        var loadMin = minDate.AddDays(-TransferWindowDays);
        var loadMax = maxDate.AddDays(TransferWindowDays);
        // Only Processed movements are tracked here, so a movement that turned Processed after the
        // cache was filled forces a reload.
        var ids = movements.Where(m => m.Status == BankTransactionStatus.Processed).Select(m => m.Id).ToHashSet();
        IReadOnlyList<FenrinoVoucherRawRow>? rows = null;

        // Cache compartido por empresa y cuenta bancaria. Sirve si el rango pedido
        // queda cubierto. Si los procesados cargados no están todos entre los ids
        // cacheados, las líneas pueden ser incompletas para esta grilla: entonces
        // no se reusa.
        lock (Gate)
        {
            // Reuse needs four things at once: same company and account, younger than three
            // minutes, a cached window that fully covers the requested one, and every loaded
            // Processed id already seen by the cached load. For example, a cache for 1–30 June
            // serves a grid needing 5–25 June, but not one needing 5 July.
            if (LinesCache.TryGetValue((_companyContext.CompanyId, bankAccountId), out var cached)
                && DateTime.UtcNow - cached.At < LinesTtl
                && cached.Min <= loadMin && cached.Max >= loadMax
                && ids.IsSubsetOf(cached.Ids))
            {
                rows = cached.Rows;
            }
        }

        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        // Un vinculado sin vínculos ni gasto directo vuelve a «No vinculado» antes
        // del cruce.
        var orphansFixed = 0;
        try
        {
            var orphanIds = movements
                .Where(m => m.Status == BankTransactionStatus.Linked || m.Status == BankTransactionStatus.Protected)
                .Select(m => m.Id)
                .ToList();
            // Runs before the match so that MarkableStatuses is applied after statuses are
            // repaired; a failure here is logged and the check goes on.
            orphansFixed = await BankTransactionRealStatus.RepairOrphansAsync(db, orphanIds, cancellationToken);
            if (orphansFixed > 0)
            {
                await db.SaveChangesAsync(cancellationToken);
                Log.Information("Movimientos: {Count} «Vinculado» sin vínculos ni gasto directo pasaron a «No vinculado»", orphansFixed);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // No debe tumbar el chequeo FENRINO — el cruce se revisa igual.
            Log.Warning(ex, "Movimientos: no se pudo revisar el estado de los vinculados sin vínculos");
        }

        if (rows is null)
        {
            var account = await db.BankAccounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == bankAccountId, cancellationToken);
            // Unknown account gives no matches, but orphans repaired above are still reported in
            // the third slot.
            if (account is null)
                return (new Dictionary<Guid, FenrinoMatch>(), 0, orphansFixed);
            rows = await _integrationService.FetchFenrinoBankLinesAsync(account.ChartAccountCode, loadMin, loadMax, cancellationToken);

            lock (Gate)
            {
                // Last writer wins; a narrower window can replace a wider one, and the stored ids
                // belong only to this grid.
                LinesCache[(_companyContext.CompanyId, bankAccountId)] = (DateTime.UtcNow, loadMin, loadMax, ids, rows);
            }
        }

        var readMs = sw.ElapsedMilliseconds;

        var matches = BankFenrinoMatcher.Match(movements, rows);

        // Días donde el mismo medio pagó varias veces por el mismo importe: el cruce
        // sin número de operación ni mesc no puede distinguir el original de las copias.
        var repeated = movements
            .GroupBy(m => (m.TransactionDate.Date, m.Credit, m.Debit))
            .Where(g => g.Count() > 1)
            .SelectMany(g => g.Select(m => m.Id))
            .ToHashSet();

        // Marcado automático: si FENRINO tiene el movimiento vinculado de forma fuerte
        // pasa a Procesado. Un movimiento repetido el mismo día solo pasa si el cruce
        // fue por número de operación o por mesc.
        var markIds = movements
            .Where(m => matches.TryGetValue(m.Id, out var sm)
                && sm.Kind == FenrinoMatchKind.TieradoPe
                && (sm.ByOperationNumber || sm.Mesc.Length > 0 || !repeated.Contains(m.Id))
                && MarkableStatuses.Contains(m.Status))
            .Select(m => m.Id)
            .ToList();

        var marked = 0;
        if (markIds.Count > 0)
        {
            // Loads tracked entities in batches of 200 to keep each IN list short; 450 ids run as
            // 200, 200 and 50.
            foreach (var chunk in markIds.Chunk(200))
            {
                var chunkIds = chunk.ToList();
                var entities = await db.BankTransactions.Where(t => chunkIds.Contains(t.Id)).ToListAsync(cancellationToken);
                // Status is checked again on the stored row, because the DTO may be stale and the
                // row may have left a markable status since.
                foreach (var e in entities.Where(e => MarkableStatuses.Contains(e.Status)))
                {
                    e.Status = BankTransactionStatus.Processed;
                    e.UpdatedAt = DateTime.UtcNow;
                    marked++;
                }
            }

            // One save for all chunks, so the marks land together or not at all.
            await db.SaveChangesAsync(cancellationToken);

            // The audit entry is recorded even when marked is zero, because the database rows no
            // longer matched.
            AuditTrail.Record(
                "Bancos.Vincular",
                $"{marked} movimiento(s) pasaron a Procesado: ya están asentados en FENRINO (columna Detalles «Ya está conciliado»)",
                bankAccountId.ToString());
        }

        Log.Information(
            "Movimientos: cruce con FENRINO de {Count} movimientos con {Lines} líneas — {Full} conciliados, {Partial} parciales, {Marked} pasan a Procesado · leer {Read} ms · total {Ms} ms",
            movements.Count, rows.Count,
            matches.Values.Count(x => x.Kind == FenrinoMatchKind.TieradoPe),
            matches.Values.Count(x => x.Kind == FenrinoMatchKind.TieradoCaja),
            marked, readMs, sw.ElapsedMilliseconds);

        // The third value carries the orphan repair count, not a count of FENRINO marks.
        return (matches, marked, orphansFixed);
    }
}
