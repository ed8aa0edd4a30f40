/*
 * Searches the active company's open receivables and payables for manual matching, and reduces
 * suggested candidates by amounts already held in pending links. SearchOpenDocumentsAsync queries
 * each document set separately and merges the results. It then fetches per-document linked sums
 * from PendingLinkCoverage and attaches them to each result. ApplyPendingCoverageAsync instead
 * reads coverage for one target type through OpenDocumentCaches and subtracts it from each
 * candidate's balance. Both methods look up linked amounts by the same (target type, document id)
 * key.
 */
using Solvedex.Application.Abstractions;
using Solvedex.Domain.Entities;
using Solvedex.Application.Reconciliation;
using Microsoft.Extensions.Configuration;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Solvedex.Persistence.CompanyDb;

/// <summary>
/// Servicio de coincidencias (conciliación bancaria) para el contexto de la compañía activa.
///
/// Responsabilidades:
/// - Gestionar reglas de matching (campo bancario → campo contable).
/// - Aplicar reglas a transacciones pendientes y generar candidatos con score.
/// - Confirmar coincidencias: registrar ledger entry y saldar la transacción.
///
/// Cada compañía tiene su propio BD → la conciliación es completamente aislada por compañía.
/// </summary>
public partial class ReconciliationService : IReconciliationService
{
    /// <summary>
    /// Devuelve documentos contables abiertos (CxC/CxP) del tenant activo para búsqueda manual
    /// cuando no hay candidatos sugeridos o el usuario quiere escoger otro documento.
    /// </summary>
    public async Task<IReadOnlyList<OpenDocumentSearchResultDto>> SearchOpenDocumentsAsync(
        string? searchText,
        ReconciliationTargetType? restrictToType,
        DateTime? issuedBefore = null,
        CancellationToken cancellationToken = default)
    {
        // The context is disposed when the method returns, so every query below is fully
        // materialized with ToListAsync before then.
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var list = new List<OpenDocumentSearchResultDto>();

        // A null restriction runs both the receivables block and the payables block; Receipt alone
        // skips the payables block.
        if (restrictToType is null or ReconciliationTargetType.Receipt)
        {
            // Any nonzero balance counts as open, so negative balances are returned too.
            var q = db.AccountsReceivable.Where(a => a.Balance != 0);
            if (issuedBefore.HasValue)
            {
                var cutR = issuedBefore.Value;
                // Documents with no issue date are kept rather than excluded by the cutoff.
                q = q.Where(a => a.IssueDate == null || a.IssueDate < cutR);
            }
            // Blank or whitespace-only text applies no text filter; otherwise a match in name,
            // code or document number is enough.
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                q = q.Where(a =>
                    a.CustomerName.Contains(searchText) ||
                    a.CustomerCode.Contains(searchText) ||
                    a.DocumentNumber.Contains(searchText));
            }

            // Only the 500 largest balances are kept for this type, so the merged list holds at
            // most 1000 documents.
            var cxc = await q
                .OrderByDescending(a => a.Balance)
                .Select(a => new OpenDocumentSearchResultDto
                {
                    DocumentId = a.Id,
                    TargetType = ReconciliationTargetType.Receipt,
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
                .Take(500)
                .ToListAsync(cancellationToken);
            list.AddRange(cxc);
        }

        if (restrictToType is null or ReconciliationTargetType.Payment)
        {
            var q = db.AccountsPayable.Where(a => a.Balance != 0);
            if (issuedBefore.HasValue)
            {
                var cutP = issuedBefore.Value;
                q = q.Where(a => a.IssueDate == null || a.IssueDate < cutP);
            }
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                q = q.Where(a =>
                    a.SupplierName.Contains(searchText) ||
                    a.SupplierCode.Contains(searchText) ||
                    a.DocumentNumber.Contains(searchText));
            }

            var cxp = await q
                .OrderByDescending(a => a.Balance)
                .Select(a => new OpenDocumentSearchResultDto
                {
                    DocumentId = a.Id,
                    TargetType = ReconciliationTargetType.Payment,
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
                .Take(500)
                .ToListAsync(cancellationToken);
            list.AddRange(cxp);
        }

        // Returning early on an empty list skips the coverage query.
        if (list.Count == 0)
            return list;

        // Coverage is restricted to the documents actually found, and restrictToType is passed
        // through, so null asks for both types.
        var ids = list.Select(d => d.DocumentId).ToList();
        var linkedByKey = await PendingLinkCoverage.SumAsync(
            db, targetType: restrictToType, documentIds: ids, excludeBankMovementId: null, cancellationToken);

        // El PendingAmount coherente emerge de Balance − Σ(links pendientes),
        // calculado en Search vía `linkedByKey`.
        return list
            .Select(d =>
            {
                // A document with no pending links gets 0 here and ends with LinkedAmount null.
                // For example, Balance 1000 with 300 pending yields LinkedAmount 300.
                decimal linked = linkedByKey.GetValueOrDefault((d.TargetType, d.DocumentId));
                return d with { LinkedAmount = linked != 0m ? linked : null };
            })
            .OrderBy(d => d.PartyName)
            .ToList();
    }

    /// <summary>
    /// Descuenta de cada candidato sugerido los montos ya vinculados en links pendientes;
    /// descarta los que quedan prácticamente saldados.
    /// </summary>
    private async Task<IReadOnlyList<SuggestionCandidate>> ApplyPendingCoverageAsync(
        IReadOnlyList<SuggestionCandidate> candidates,
        CompanyDbContext db,
        ReconciliationTargetType targetType,
        CancellationToken cancellationToken)
    {
        // Returns the same list instance, so callers get their input back unchanged.
        if (candidates.Count == 0)
            return candidates;

        var coverage = await OpenDocumentCaches.GetCoverageAsync(
            db, _companyContext.CompanyId, targetType, cancellationToken);
        // With no pending links for this target type, every candidate is returned as is.
        if (coverage.Count == 0)
            return candidates;

        var result = new List<SuggestionCandidate>(candidates.Count);
        foreach (var candidate in candidates)
        {
            // A missing key counts as 0, so the candidate is kept with its original balance.
            decimal linked = coverage.GetValueOrDefault((targetType, candidate.Id));
            if (linked == 0m)
            {
                result.Add(candidate);
                continue;
            }

            // For example, Balance 150.00 with 100.00 linked gives 50.00, which is kept as the new
            // Balance. With 149.997 linked, the remainder is 0.003 and the candidate is dropped.
            // Any candidate whose remainder is zero or negative is also dropped.
            var remaining = candidate.Balance - linked;
            if (remaining > 0.004m)
                result.Add(candidate with { Balance = remaining });
        }

        return result;
    }
}
