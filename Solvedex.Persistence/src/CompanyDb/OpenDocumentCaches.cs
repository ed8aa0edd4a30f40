using Solvedex.Application.Reconciliation;
using Solvedex.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.CompanyDb;

/// <summary>
/// Caches en proceso para <see cref="CompanyReconciliationRepository.GetOpenDocumentsAsync"/>,
/// alineadas con <see cref="OpenDocumentSearchOptions"/> (paginado + caché). La lista completa se
/// mantiene en memoria unos minutos; la cobertura (enlaces conciliados pendientes) se refresca
/// más seguido porque cambia con cada movimiento confirmado.
/// </summary>
internal static class OpenDocumentCaches
{
    /// <summary>
    /// Documents live up to 10 minutes; coverage only 2, so linked amounts catch up with confirmed
    /// movements sooner than the document list does.
    /// </summary>
    private static readonly TimeSpan DocumentsTtl = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan CoverageTtl = TimeSpan.FromMinutes(2);
    private static readonly object Gate = new();

    private static readonly Dictionary<(Guid CompanyId, ReconciliationTargetType Type),
            (DateTime UpdatedUtc, List<OpenDocumentSearchResultDto> Rows)> Documents = new();

    private static readonly Dictionary<(Guid CompanyId, ReconciliationTargetType Type), (DateTime UpdatedUtc,
        Dictionary<(ReconciliationTargetType, Guid), decimal> Coverage)> Coverage = new();

    /// <summary>
    /// Devuelve los documentos con saldo distinto de cero de <paramref name="type"/> para la empresa
    /// actual a partir de caché si está fresco; si no, vuelve a consultar la base y actualiza el caché.
    /// Nunca modifica <paramref name="db"/>; solo lee el proveedor configurado.
    /// </summary>
    public static async Task<(List<OpenDocumentSearchResultDto> Rows, bool FromCache)> GetDocumentsAsync(
        CompanyDbContext db, Guid company, ReconciliationTargetType type, CancellationToken cancellationToken)
    {
        // The lock covers only the dictionary lookups, never the awaited query, so two callers
        // that both miss may each query and the last write wins.
        lock (Gate)
        {
            if (Documents.TryGetValue((company, type), out var cached)
                && DateTime.UtcNow - cached.UpdatedUtc < DocumentsTtl)
            {
                // The cached list instance itself is returned; callers that need
                // AlreadyLinkedAmount go through Copy so the shared rows are never modified.
                return (cached.Rows, true);
            }
        }

        List<OpenDocumentSearchResultDto> rowsFresh;
        // Any type other than AccountReceivable is read from AccountsPayable.
        if (type == ReconciliationTargetType.AccountReceivable)
        {
            // Documents with zero balance are excluded; a negative balance still counts as open.
            rowsFresh = await db.AccountsReceivable
                .AsNoTracking()
                .Where(a => a.Balance != 0m)
                .Select(a => new OpenDocumentSearchResultDto
                {
                    DocumentId = a.Id,
                    TargetType = ReconciliationTargetType.AccountReceivable,
                    PartyName = a.CustomerName,
                    PartyCode = a.CustomerCode,
                    DocumentTypeCode = a.DocumentTypeCode,
                    DocumentNumber = a.DocumentNumber,
                    DueDate = a.DueDate,
                    IssueDate = a.IssueDate,
                    Balance = a.Balance,
                    Glosa = a.Glosa,
                    ChartAccountCode = a.ChartAccountCode ?? string.Empty,
                    CurrencyCode = a.CurrencyCode
                })
                .ToListAsync(cancellationToken);
        }
        else
        {
            rowsFresh = await db.AccountsPayable
                .AsNoTracking()
                .Where(a => a.Balance != 0m)
                .Select(a => new OpenDocumentSearchResultDto
                {
                    DocumentId = a.Id,
                    TargetType = ReconciliationTargetType.AccountPayable,
                    PartyName = a.SupplierName,
                    PartyCode = a.SupplierCode,
                    DocumentTypeCode = a.DocumentTypeCode,
                    DocumentNumber = a.DocumentNumber,
                    DueDate = a.DueDate,
                    IssueDate = a.IssueDate,
                    Balance = a.Balance,
                    Glosa = a.Glosa,
                    ChartAccountCode = a.ChartAccountCode ?? string.Empty,
                    CurrencyCode = a.CurrencyCode
                })
                .ToListAsync(cancellationToken);
        }

        lock (Gate)
        {
            // The timestamp is taken after the query completes, so the TTL counts from when the
            // data arrived, not from when it was requested.
            Documents[(company, type)] = (DateTime.UtcNow, rowsFresh);
        }

        return (rowsFresh, false);
    }

    public static async Task<Dictionary<(ReconciliationTargetType Type, Guid DocumentId), decimal>> GetCoverageAsync(
        CompanyDbContext db, Guid company, ReconciliationTargetType type, CancellationToken cancellationToken)
    {
        lock (Gate)
        {
            if (Coverage.TryGetValue((company, type), out var cached)
                && DateTime.UtcNow - cached.UpdatedUtc < CoverageTtl)
            {
                return cached.Coverage;
            }
        }

        // The coverage query is not filtered by company; the company only forms part of the cache
        // key.
        var computed = await PendingLinkCoverage.SumAsync(db, type, null, null, cancellationToken);

        lock (Gate)
        {
            // The same dictionary instance is handed to every caller until it expires, so callers
            // must not modify it.
            Coverage[(company, type)] = (DateTime.UtcNow, computed);
        }

        return computed;
    }

    /// <summary>
    /// Invalida la cobertura de enlaces pendientes para todas las empresas: cualquier cambio
    /// hecho con otra instancia de la aplicación cambia este dato sin haber pasado por
    /// <see cref="CompanyReconciliationRepository"/>.
    /// </summary>
    public static void ClearCoverage()
    {
        lock (Gate)
        {
            Coverage.Clear();
        }
    }

    /// <summary>
    /// Unlike ClearCoverage, this also drops document lists, forcing both queries on the next
    /// request.
    /// </summary>
    public static void ClearAll()
    {
        lock (Gate)
        {
            Documents.Clear();
            Coverage.Clear();
        }
    }

    /// <summary>
    /// Builds a fresh row so the per-request linked amount never leaks into the shared cached list.
    /// </summary>
    public static OpenDocumentSearchResultDto Copy(OpenDocumentSearchResultDto d, decimal alreadyLinked)
        => new()
        {
            DocumentId = d.DocumentId,
            TargetType = d.TargetType,
            PartyName = d.PartyName,
            PartyCode = d.PartyCode,
            DocumentTypeCode = d.DocumentTypeCode,
            DocumentNumber = d.DocumentNumber,
            DueDate = d.DueDate,
            IssueDate = d.IssueDate,
            Balance = d.Balance,
            Glosa = d.Glosa,
            ChartAccountCode = d.ChartAccountCode,
            CurrencyCode = d.CurrencyCode,
            AlreadyLinkedAmount = alreadyLinked
        };
}
