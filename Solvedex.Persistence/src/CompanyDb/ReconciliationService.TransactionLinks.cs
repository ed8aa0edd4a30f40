using Solvedex.Application;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Reconciliation;
using Solvedex.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.CompanyDb;

/// <summary>
/// Gestiona vinculaciones de reconciliación bancaria.
/// Siempre usa CurrentCompanyContext para determinar la empresa, nunca el token.
/// </summary>
public partial class ReconciliationService : IReconciliationService
{
    public async Task<IReadOnlyList<ReconciliationLinkDto>> GetLinksForTransactionAsync(
        Guid bankTransactionId, CancellationToken cancellationToken = default)
    {
        // Usa el companyId del CurrentCompanyContext, no del token
        await using var context = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        // Newest link first; deductions are loaded with the links so each link's list is complete.
        var links = await context.BankReconciliationLinks
            .Include(l => l.Deductions)
            .Where(l => l.BankTransactionId == bankTransactionId)
            .OrderByDescending(l => l.CreatedAt)
            .ToListAsync(cancellationToken);

        // Returns early so no document or account queries run for a transaction without links.
        if (links.Count == 0)
            return Array.Empty<ReconciliationLinkDto>();

        // Batch load related entities by type
        var receivableIds = links.Where(l => l.TargetType == ReconciliationTargetType.AccountReceivable)
            .Select(l => l.DocumentId).ToList();
        // Links of any other target type fall into neither list and get no document data.
        var payableIds = links.Where(l => l.TargetType == ReconciliationTargetType.AccountPayable)
            .Select(l => l.DocumentId).ToList();

        // One query per target type rather than one per link; an empty id list still issues a
        // query and yields an empty dictionary.
        var receivables = await context.AccountsReceivable
            .Where(a => receivableIds.Contains(a.Id))
            .ToDictionaryAsync(a => a.Id, cancellationToken);

        var payables = await context.AccountsPayable
            .Where(a => payableIds.Contains(a.Id))
            .ToDictionaryAsync(a => a.Id, cancellationToken);

        // Load chart of accounts for deductions in batch
        var deductionAccountCodes = links
            .SelectMany(l => l.Deductions)
            .Select(d => d.AccountCode)
            .Distinct()
            .ToList();

        // Keyed by Code, so ToDictionaryAsync throws if the chart holds two accounts with the same
        // code.
        var chartAccountNames = await context.ChartOfAccounts
            .Where(a => deductionAccountCodes.Contains(a.Code))
            .ToDictionaryAsync(a => a.Code, a => a.Name, cancellationToken);

        // A deduction whose account code has no chart-of-accounts entry shows the code itself as
        // its name, so a deleted or mistyped account still displays. Party, document, due date and
        // balance come from whichever dictionary matches the link's target type.
        return links.Select(l =>
        {
            var ar = l.TargetType == ReconciliationTargetType.AccountReceivable ? receivables.GetValueOrDefault(l.DocumentId) : null;
            var ap = l.TargetType == ReconciliationTargetType.AccountPayable ? payables.GetValueOrDefault(l.DocumentId) : null;
            return new ReconciliationLinkDto
            {
                Id = l.Id,
                BankTransactionId = l.BankTransactionId,
                TargetType = l.TargetType,
                DocumentId = l.DocumentId,
                Amount = l.Amount,
                Notes = l.Notes,
                CreatedAt = l.CreatedAt,
                PartyName = ar?.CustomerName ?? ap?.SupplierName ?? string.Empty,
                PartyCode = ar?.CustomerCode ?? ap?.SupplierCode ?? string.Empty,
                DocumentTypeCode = ar?.DocumentTypeCode ?? ap?.DocumentTypeCode ?? string.Empty,
                DocumentNumber = ar?.DocumentNumber ?? ap?.DocumentNumber ?? string.Empty,
                DueDate = ar?.DueDate ?? ap?.DueDate,
                Balance = ar?.Balance ?? ap?.Balance ?? 0m,
                CurrencyCode = ar?.CurrencyCode ?? ap?.CurrencyCode,
                Deductions = l.Deductions.Select(d => new DeductionDto
                {
                    Id = d.Id,
                    AccountCode = d.AccountCode,
                    AccountName = chartAccountNames.TryGetValue(d.AccountCode, out var name) ? name : d.AccountCode,
                    Description = d.Description,
                    Amount = d.Amount,
                    IncludesIgv = d.IncludesIgv,
                    IgvRate = d.IgvRate,
                    IsCredit = d.IsCredit,
                }).ToList(),
            };
        }).ToList();
    }
}
