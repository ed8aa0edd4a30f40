/*
 * Stores the default accounting accounts and the tax profile of each client or supplier, keyed by
 * their trimmed RUC/DNI code, in the current company's database. Every public method opens its own
 * context for the current company id, does its work and disposes it, so no entity stays tracked
 * between calls. Account listings are loaded first and then joined in memory with names from the
 * chart of accounts through AccountNamesAsync. Both profile writers go through
 * FindOrAddProfileAsync, which returns a tracked row, new or existing, that the caller fills in
 * and then saves.
 */
using Solvedex.Application.Abstractions;
using Solvedex.Application.Parties;
using Solvedex.Domain.Entities;
using Solvedex.Domain.Interfaces;
using Solvedex.Persistence.Routing;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.CompanyDb;

/// <summary>
/// Cuentas contables por defecto y perfil tributario de clientes y proveedores, por su código
/// (RUC/DNI). Un perfil por código; cuentas, una por uso y moneda o las que se agreguen.
/// </summary>
public class PartyProfileService : IPartyProfileService
{
    private readonly ICompanyDbContextFactory _dbFactory;
    private readonly ICompanyContext _companyContext;

    public PartyProfileService(ICompanyDbContextFactory dbFactory, ICompanyContext companyContext)
    {
        _dbFactory = dbFactory;
        _companyContext = companyContext;
    }

    /// <summary>
    /// A null code means no filter, so every account of the company is returned.
    /// </summary>
    public Task<IReadOnlyList<PartyAccountingAccountDto>> ListAccountsAsync(CancellationToken cancellationToken = default)
        => ListAccountsWhereAsync(null, cancellationToken);

    /// <summary>
    /// A null code becomes an empty string, not null, so this filters on an empty party code
    /// instead of listing everything.
    /// </summary>
    public Task<IReadOnlyList<PartyAccountingAccountDto>> ListAccountsByPartyAsync(string partyCode, CancellationToken cancellationToken = default)
        => ListAccountsWhereAsync((partyCode ?? string.Empty).Trim(), cancellationToken);

    private async Task<IReadOnlyList<PartyAccountingAccountDto>> ListAccountsWhereAsync(string? partyCode, CancellationToken cancellationToken)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var query = db.PartyAccountingAccounts.AsNoTracking();
        if (partyCode is not null)
            query = query.Where(a => a.PartyCode == partyCode);
        // The rows are sorted after loading, by party, then usage, then currency.
        var rows = await query.ToListAsync(cancellationToken);
        // All account names come from a single lookup. An account whose code is not in the chart
        // of accounts gets an empty name in ToDto.
        var names = await AccountNamesAsync(db, rows.Select(r => r.AccountCode), cancellationToken);
        return rows
            .OrderBy(a => a.PartyCode).ThenBy(a => a.Usage).ThenBy(a => a.Currency)
            .Select(a => ToDto(a, names))
            .ToList();
    }

    public async Task<PartyAccountingAccountDto> SaveAccountAsync(SavePartyAccountingAccountRequest request, CancellationToken cancellationToken = default)
    {
        var partyCode = (request.PartyCode ?? string.Empty).Trim();
        var accountCode = (request.AccountCode ?? string.Empty).Trim();
        // The request is validated before any context is opened, so invalid input never touches
        // the database.
        if (partyCode.Length == 0)
            throw new InvalidOperationException("Falta el RUC/DNI del cliente o proveedor.");
        if (accountCode.Length == 0)
            throw new InvalidOperationException("Elige la cuenta contable.");

        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        // An empty Id creates a row. A non-empty Id that is not found also falls through to
        // creating a new row, and that row gets a fresh Id, not the requested one.
        var entity = request.Id == Guid.Empty
            ? null
            : await db.PartyAccountingAccounts.FirstOrDefaultAsync(a => a.Id == request.Id, cancellationToken);
        if (entity is null)
        {
            entity = new PartyAccountingAccount { Id = Guid.NewGuid(), CreatedAt = DateTime.UtcNow };
            db.PartyAccountingAccounts.Add(entity);
        }
        else
        {
            entity.UpdatedAt = DateTime.UtcNow;
        }

        // Every field is overwritten on both paths. Clean turns blank optional text into null, so
        // sending empty notes clears the stored notes.
        entity.PartyCode = partyCode;
        entity.PartyName = Clean(request.PartyName);
        entity.AccountCode = accountCode;
        entity.Usage = request.Usage;
        entity.Currency = Clean(request.Currency);
        entity.CostCenter = Clean(request.CostCenter);
        entity.Notes = Clean(request.Notes);
        await db.SaveChangesAsync(cancellationToken);

        // The name lookup reuses the same context after saving, so the returned DTO carries the
        // account's name, or an empty name if the code is not in the chart of accounts.
        return ToDto(entity, await AccountNamesAsync(db, [accountCode], cancellationToken));
    }

    public async Task DeleteAccountAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var entity = await db.PartyAccountingAccounts.FirstOrDefaultAsync(a => a.Id == id, cancellationToken);
        // Deleting an unknown id is a silent no-op.
        if (entity is null)
            return;
        db.PartyAccountingAccounts.Remove(entity);
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<PartyTaxProfileDto>> ListProfilesAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var rows = await db.PartyTaxProfiles.AsNoTracking().ToListAsync(cancellationToken);
        return rows.OrderBy(p => p.PartyCode).Select(ToDto).ToList();
    }

    /// <summary>Sin perfil guardado devuelve uno vacío (Id vacío) con el código pedido.</summary>
    public async Task<PartyTaxProfileDto> GetProfileAsync(string partyCode, CancellationToken cancellationToken = default)
    {
        var code = (partyCode ?? string.Empty).Trim();
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var entity = await db.PartyTaxProfiles.AsNoTracking().FirstOrDefaultAsync(p => p.PartyCode == code, cancellationToken);
        // The placeholder profile is never added to the context, so reading never creates a row.
        // Its Id is Guid.Empty, and every flag keeps its default.
        return ToDto(entity ?? new PartyTaxProfile { PartyCode = code });
    }

    /// <summary>
    /// This is a full overwrite: every field of the request replaces the stored value, booleans
    /// included. UpdateFromSunatAsync, by contrast, keeps stored flags when the lookup reports
    /// none.
    /// </summary>
    public async Task<PartyTaxProfileDto> SaveProfileAsync(SavePartyTaxProfileRequest request, CancellationToken cancellationToken = default)
    {
        var code = (request.PartyCode ?? string.Empty).Trim();
        if (code.Length == 0)
            throw new InvalidOperationException("Falta el RUC/DNI del cliente o proveedor.");

        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var entity = await FindOrAddProfileAsync(db, code, cancellationToken);
        entity.PartyName = Clean(request.PartyName);
        entity.IsDetraccionSubject = request.IsDetraccionSubject;
        entity.DetraccionCode = Clean(request.DetraccionCode);
        entity.DetraccionPercent = request.DetraccionPercent;
        entity.DetraccionAccountNumber = Clean(request.DetraccionAccountNumber);
        entity.IsRetentionAgent = request.IsRetentionAgent;
        entity.IsPerceptionAgent = request.IsPerceptionAgent;
        entity.SunatState = Clean(request.SunatState);
        entity.SunatCondition = Clean(request.SunatCondition);
        entity.Notes = Clean(request.Notes);
        await db.SaveChangesAsync(cancellationToken);
        return ToDto(entity);
    }

    /// <summary>
    /// Guarda lo que dio la consulta a SUNAT: estado, condición y fecha de consulta; los agentes
    /// solo si la consulta los informó. El nombre se pone solo si el perfil no tenía.
    /// </summary>
    public async Task<PartyTaxProfileDto> UpdateFromSunatAsync(string partyCode, string partyName, string state, string condition, bool? isRetentionAgent, bool? isPerceptionAgent, CancellationToken cancellationToken = default)
    {
        var code = (partyCode ?? string.Empty).Trim();
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var entity = await FindOrAddProfileAsync(db, code, cancellationToken);
        // The ??= keeps any name already stored. Because of Clean, a blank partyName on a profile
        // without a name leaves the name null.
        entity.PartyName ??= Clean(partyName);
        entity.SunatState = Clean(state);
        entity.SunatCondition = Clean(condition);
        entity.SunatCheckedAt = DateTime.UtcNow;
        // A null flag keeps the stored value. For example, isRetentionAgent null with a stored
        // true stays true, while false overwrites it.
        entity.IsRetentionAgent = isRetentionAgent ?? entity.IsRetentionAgent;
        entity.IsPerceptionAgent = isPerceptionAgent ?? entity.IsPerceptionAgent;
        await db.SaveChangesAsync(cancellationToken);
        return ToDto(entity);
    }

    /// <summary>
    /// The query is tracked, with no AsNoTracking, so the caller's edits are persisted by its
    /// SaveChangesAsync. A new entity is only added here, never saved, and has CreatedAt but no
    /// UpdatedAt.
    /// </summary>
    private static async Task<PartyTaxProfile> FindOrAddProfileAsync(CompanyDbContext db, string code, CancellationToken cancellationToken)
    {
        var entity = await db.PartyTaxProfiles.FirstOrDefaultAsync(p => p.PartyCode == code, cancellationToken);
        if (entity is not null)
        {
            entity.UpdatedAt = DateTime.UtcNow;
            return entity;
        }

        entity = new PartyTaxProfile { Id = Guid.NewGuid(), PartyCode = code, CreatedAt = DateTime.UtcNow };
        db.PartyTaxProfiles.Add(entity);
        return entity;
    }

    private static async Task<Dictionary<string, string>> AccountNamesAsync(CompanyDbContext db, IEnumerable<string> codes, CancellationToken cancellationToken)
    {
        // Distinct keeps repeated account codes out of the Contains list sent to the database.
        var wanted = codes.Distinct().ToList();
        var rows = await db.ChartOfAccounts.AsNoTracking()
            .Where(c => wanted.Contains(c.Code))
            .Select(c => new { c.Code, c.Name })
            .ToListAsync(cancellationToken);
        // Grouping by code before ToDictionary keeps duplicate codes in the chart of accounts from
        // throwing. The first name found wins.
        return rows.GroupBy(r => r.Code).ToDictionary(g => g.Key, g => g.First().Name);
    }

    /// <summary>
    /// Null, empty and whitespace-only values become null. Anything else is stored trimmed.
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static PartyAccountingAccountDto ToDto(PartyAccountingAccount a, IReadOnlyDictionary<string, string> names) => new()
    {
        Id = a.Id,
        PartyCode = a.PartyCode,
        PartyName = a.PartyName,
        AccountCode = a.AccountCode,
        AccountName = names.TryGetValue(a.AccountCode, out var name) ? name : string.Empty,
        Usage = a.Usage,
        Currency = a.Currency,
        CostCenter = a.CostCenter,
        Notes = a.Notes,
    };

    private static PartyTaxProfileDto ToDto(PartyTaxProfile p) => new()
    {
        Id = p.Id,
        PartyCode = p.PartyCode,
        PartyName = p.PartyName,
        IsDetraccionSubject = p.IsDetraccionSubject,
        DetraccionCode = p.DetraccionCode,
        DetraccionPercent = p.DetraccionPercent,
        DetraccionAccountNumber = p.DetraccionAccountNumber,
        IsRetentionAgent = p.IsRetentionAgent,
        IsPerceptionAgent = p.IsPerceptionAgent,
        SunatState = p.SunatState,
        SunatCondition = p.SunatCondition,
        SunatCheckedAt = p.SunatCheckedAt,
        Notes = p.Notes,
    };
}
