/*
 * Stores the open company's keyword rules, which assign an accounting account to bank movements,
 * and picks the rule that wins for a description or a pending movement. It also keeps shared
 * copies of a rule in step across the user's other active companies. Each operation opens its own
 * context for the current company through the factory. Cross-company work lists the other
 * companies from the master database, opens each one in turn, and reports any company that fails.
 * Every match takes rules from UsableRulesAsync, so all matches use one ordering. Sharing state
 * lives in SharedRuleId, in each copy's Stamp and in tombstones that stop a deleted or unshared
 * rule from coming back.
 */
using System.Text.RegularExpressions;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Accounting;
using Solvedex.Domain.Entities;
using Solvedex.Domain.Interfaces;
using Solvedex.Persistence.Master;
using Solvedex.Persistence.Routing;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace Solvedex.Persistence.CompanyDb;

/// <summary>
/// Reglas de la empresa abierta que asignan una cuenta a los movimientos cuyo texto contiene
/// una palabra clave. Gana la de menor prioridad; a igual prioridad, la palabra más larga.
///
/// <para>Una regla compartida lleva un <see cref="AccountingRule.SharedRuleId"/> común a sus
/// copias: cada otra empresa activa del usuario (BD Maestra) guarda la suya, con su propia
/// cuenta. Guardar o borrar la regla llega a las copias de las empresas que se pueden abrir;
/// las demás se ponen al día al traer las reglas compartidas desde ellas. Un borrado o un
/// dejar de compartir deja un <see cref="SharedRuleTombstone"/> para que no se vuelva a traer.</para>
/// </summary>
public class AccountingRuleService : IAccountingRuleService
{
    /// <summary>
    /// Becomes the Notice of a push when the saved rule itself has no account code, since copies
    /// then cannot take one either.
    /// </summary>
    private const string PendingAccountNotice = "la regla no tiene cuenta contable: elígela antes de procesar sus movimientos";

    /// <summary>
    /// Opens a context per company id, both for the current company and for each other company
    /// during sync.
    /// </summary>
    private readonly ICompanyDbContextFactory _dbFactory;
    private readonly ICompanyContext _companyContext;
    /// <summary>
    /// Master database, read only to list the other active companies that the session user can
    /// reach.
    /// </summary>
    private readonly MasterDbContext _master;

    public AccountingRuleService(ICompanyDbContextFactory dbFactory, ICompanyContext companyContext, MasterDbContext master)
    {
        _dbFactory = dbFactory;
        _companyContext = companyContext;
        _master = master;
    }

    /// <summary>
    /// Returns every rule, including inactive ones and ones without an account, sorted in the same
    /// order they compete in when matching.
    /// </summary>
    public async Task<IReadOnlyList<AccountingRuleDto>> ListAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await OpenAsync(cancellationToken);
        var rules = await db.AccountingRules.AsNoTracking().ToListAsync(cancellationToken);
        return Ordered(rules).Select(ToDto).ToList();
    }

    /// <summary>
    /// Validates first: an empty or whitespace keyword is rejected with a message and nothing is
    /// opened, and an empty name falls back to the keyword.
    /// </summary>
    public async Task<SaveAccountingRuleResult> SaveAsync(SaveAccountingRuleRequest request, CancellationToken cancellationToken = default)
    {
        var keyword = (request.DescriptionContains ?? string.Empty).Trim();
        var name = (request.Name ?? string.Empty).Trim();
        if (keyword.Length == 0)
            return new SaveAccountingRuleResult { ErrorMessage = "Escribe el texto que debe contener la descripción." };
        if (name.Length == 0)
            name = keyword;

        await using var db = await OpenAsync(cancellationToken);
        AccountingRule? rule = null;
        // An Id that no longer exists throws rather than silently creating a new rule, so a stale
        // edit form cannot duplicate a rule.
        if (request.Id is { } id)
            rule = await db.AccountingRules.FirstOrDefaultAsync(r => r.Id == id, cancellationToken)
                   ?? throw new InvalidOperationException("La regla ya no existe.");
        if (rule is null)
        {
            rule = new AccountingRule { Id = Guid.NewGuid(), CreatedAt = DateTime.UtcNow };
            db.AccountingRules.Add(rule);
        }
        else
        {
            rule.UpdatedAt = DateTime.UtcNow;
        }

        // The old shared id must be captured before SharedRuleId is overwritten, because later
        // steps need it to decide between pushing and unlinking.
        var wasShared = rule.SharedRuleId;
        rule.Name = name;
        rule.DescriptionContains = keyword;
        // The account code is kept even when empty; such a rule is saved but UsableRulesAsync
        // leaves it out of matching.
        rule.AccountCode = (request.AccountCode ?? string.Empty).Trim();
        rule.Priority = request.Priority;
        rule.IsActive = request.IsActive;
        rule.FlujoEfectivoCode = request.FlujoEfectivoCode;
        rule.MedioPagoCode = request.MedioPagoCode;
        rule.BankShortCode = string.IsNullOrWhiteSpace(request.BankShortCode) ? null : request.BankShortCode.Trim();
        rule.BankAccountTypeFilter = request.BankAccountTypeFilter;
        rule.GroupIntoSingleEntry = request.GroupIntoSingleEntry;
        // Sharing keeps the existing shared id, so copies stay linked, or makes a new one the
        // first time; unsharing clears it.
        rule.SharedRuleId = request.IsShared ? wasShared ?? Guid.NewGuid() : null;
        // Unsharing records a tombstone with WasDeleted false here, so a later pull does not
        // recreate the link from another company's copy.
        if (wasShared is { } unshared && !request.IsShared)
            AddTombstone(db, unshared, false, rule.Name);
        // The local save happens before any other company is touched, so the rule is stored even
        // if every other company then fails.
        await db.SaveChangesAsync(cancellationToken);

        SharedRuleSyncResult? shared = null;
        // Still shared means push this rule to the copies; just unshared means visit each other
        // company to unlink its copies and tombstone the id there too.
        if (rule.SharedRuleId is { } sharedId)
            shared = await PushCopiesAsync(rule, sharedId, cancellationToken);
        else if (wasShared is { } formerId)
            shared = await ForEachOtherCompanyAsync(false, async other =>
            {
                // Cada empresa se queda con su copia, ya sin enlace.
                var copies = await other.AccountingRules.Where(r => r.SharedRuleId == formerId).ToListAsync(cancellationToken);
                copies.ForEach(c => c.SharedRuleId = null);
                AddTombstone(other, formerId, false, rule.Name);
                await other.SaveChangesAsync(cancellationToken);
                return copies.Count > 0 ? CompanyOutcome.Updated : CompanyOutcome.None;
            }, cancellationToken);

        return new SaveAccountingRuleResult { Succeeded = true, Shared = shared };
    }

    /// <summary>
    /// Deletes only in the current company; a missing id is a no-op. A shared rule leaves a deleted
    /// tombstone, which makes a later pull here skip the id.
    /// </summary>
    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = await OpenAsync(cancellationToken);
        var rule = await db.AccountingRules.FirstOrDefaultAsync(r => r.Id == id, cancellationToken);
        if (rule is null)
            return;
        if (rule.SharedRuleId is { } sharedId)
            AddTombstone(db, sharedId, true, rule.Name);
        db.AccountingRules.Remove(rule);
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// The shared id and name are read in a separate, short-lived context first, because
    /// DeleteAsync removes the row that holds them.
    /// </summary>
    public async Task<SharedRuleSyncResult> DeleteEverywhereAsync(Guid id, CancellationToken cancellationToken = default)
    {
        Guid? sharedId;
        string ruleName;
        await using (var db = await OpenAsync(cancellationToken))
        {
            var rule = await db.AccountingRules.AsNoTracking().FirstOrDefaultAsync(r => r.Id == id, cancellationToken);
            sharedId = rule?.SharedRuleId;
            ruleName = rule?.Name ?? string.Empty;
        }

        await DeleteAsync(id, cancellationToken);
        // A rule that was not shared, or did not exist, ends here with an empty delete result and
        // no other company is opened.
        if (sharedId is not { } removedId)
            return new SharedRuleSyncResult { IsDelete = true };

        // In each other company, every copy with that shared id is removed and a deleted tombstone
        // is written. Later pulls from this company also remove copies in companies that failed
        // now.
        return await ForEachOtherCompanyAsync(true, async other =>
        {
            var copies = await other.AccountingRules.Where(r => r.SharedRuleId == removedId).ToListAsync(cancellationToken);
            other.AccountingRules.RemoveRange(copies);
            AddTombstone(other, removedId, true, ruleName);
            await other.SaveChangesAsync(cancellationToken);
            return copies.Count > 0 ? CompanyOutcome.Updated : CompanyOutcome.None;
        }, cancellationToken);
    }

    /// <summary>
    /// Trae a esta empresa las reglas compartidas de las otras: crea las que faltan (salvo las
    /// borradas o descompartidas aquí), pone al día las copias más viejas y quita las copias cuya
    /// regla se borró en otra empresa.
    /// </summary>
    public async Task<SharedRuleSyncResult> PullSharedRulesAsync(CancellationToken cancellationToken = default)
    {
        // Keyed by shared id, holds the copy with the latest Stamp across all other companies; for
        // example, a copy updated later beats one only created earlier.
        var newest = new Dictionary<Guid, AccountingRule>();
        // Shared ids that some other company tombstoned as deleted; an unshare tombstone there
        // (WasDeleted false) does not count.
        var deletedElsewhere = new HashSet<Guid>();
        var failed = new List<string>();
        foreach (var (companyId, companyName) in await OtherCompaniesAsync(cancellationToken))
        {
            try
            {
                // A company that cannot be read is skipped, logged and listed as failed, while the
                // rest still contribute; cancellation is not caught.
                await using var other = await _dbFactory.CreateAsync(companyId, cancellationToken);
                foreach (var copy in await other.AccountingRules.AsNoTracking().Where(r => r.SharedRuleId != null).ToListAsync(cancellationToken))
                {
                    if (!newest.TryGetValue(copy.SharedRuleId!.Value, out var seen) || Stamp(copy) > Stamp(seen))
                        newest[copy.SharedRuleId.Value] = copy;
                }
                deletedElsewhere.UnionWith(await other.SharedRuleTombstones.AsNoTracking()
                    .Where(t => t.WasDeleted).Select(t => t.SharedRuleId).ToListAsync(cancellationToken));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log.Warning(ex, "Reglas compartidas: no se pudo leer la empresa {Company}", companyName);
                failed.Add($"{companyName}: {ex.GetBaseException().Message}");
            }
        }

        await using var db = await OpenAsync(cancellationToken);
        // Local shared copies are tracked, so the updates and removals below are saved by the
        // single SaveChanges at the end.
        var local = await db.AccountingRules.Where(r => r.SharedRuleId != null).ToListAsync(cancellationToken);
        // Holds every local tombstone, whether for deletion or unsharing; either one stops a
        // missing copy from being recreated here.
        var tombstoned = (await db.SharedRuleTombstones.AsNoTracking().Select(t => t.SharedRuleId).ToListAsync(cancellationToken)).ToHashSet();
        var chart = await ChartCodesAsync(db, cancellationToken);
        int created = 0, updated = 0, removed = 0;

        // A copy whose shared id was deleted elsewhere is removed, tombstoned here and added to
        // the local set, so the loop below cannot recreate it.
        foreach (var copy in local.Where(r => deletedElsewhere.Contains(r.SharedRuleId!.Value)))
        {
            db.AccountingRules.Remove(copy);
            AddTombstone(db, copy.SharedRuleId!.Value, true, copy.Name);
            tombstoned.Add(copy.SharedRuleId.Value);
            removed++;
        }

        foreach (var (sharedId, source) in newest)
        {
            if (deletedElsewhere.Contains(sharedId))
                continue;
            // If several local copies share one id, only the first found is compared and updated;
            // AutoSyncSharedRulesAsync removes the extras.
            var mine = local.FirstOrDefault(r => r.SharedRuleId == sharedId);
            if (mine is null)
            {
                if (tombstoned.Contains(sharedId))
                    continue;
                mine = new AccountingRule
                {
                    Id = Guid.NewGuid(),
                    SharedRuleId = sharedId,
                    AccountCode = chart.Contains(source.AccountCode) ? source.AccountCode : string.Empty,
                    CreatedAt = DateTime.UtcNow
                };
                CopyShared(source, mine);
                db.AccountingRules.Add(mine);
                created++;
            }
            else if (Stamp(source) > Stamp(mine))
            {
                CopyShared(source, mine);
                mine.UpdatedAt = DateTime.UtcNow;
                updated++;
            }
        }

        // One save applies removals, creations and updates together; the counts report what was
        // staged, and failed companies are flagged to catch up later.
        await db.SaveChangesAsync(cancellationToken);
        return new SharedRuleSyncResult
        {
            IsPull = true,
            RulesCreated = created,
            RulesUpdated = updated,
            CopiesRemoved = removed,
            CompaniesFailed = failed,
            CompaniesWillCatchUp = failed.Count > 0
        };
    }

    /// <summary>Trae las compartidas y deja una sola copia por regla compartida (la más reciente).</summary>
    public async Task<SharedRuleSyncResult?> AutoSyncSharedRulesAsync(CancellationToken cancellationToken = default)
    {
        // The pull is saved in its own context first, so this second context sees the rules it
        // created.
        var pulled = await PullSharedRulesAsync(cancellationToken);
        await using var db = await OpenAsync(cancellationToken);
        // Groups local copies by shared id and keeps the one with the latest Stamp in each group;
        // with three copies of one id, two are removed and added to CopiesRemoved.
        var duplicates = (await db.AccountingRules.Where(r => r.SharedRuleId != null).ToListAsync(cancellationToken))
            .GroupBy(r => r.SharedRuleId)
            .SelectMany(g => g.OrderByDescending(Stamp).Skip(1))
            .ToList();
        db.AccountingRules.RemoveRange(duplicates);
        await db.SaveChangesAsync(cancellationToken);
        return new SharedRuleSyncResult
        {
            IsPull = true,
            RulesCreated = pulled.RulesCreated,
            RulesUpdated = pulled.RulesUpdated,
            CopiesRemoved = pulled.CopiesRemoved + duplicates.Count,
            CompaniesFailed = pulled.CompaniesFailed,
            CompaniesWillCatchUp = pulled.CompaniesWillCatchUp
        };
    }

    /// <summary>
    /// Goes through MatchRuleAsync, so bank and account-type filters are ignored for this plain
    /// description.
    /// </summary>
    public async Task<string?> DetermineAccountCodeAsync(string description, CancellationToken cancellationToken = default)
        => (await MatchRuleAsync(description, cancellationToken))?.AccountCode;

    public async Task<string?> DetermineAccountCodeForAccountAsync(string description, Guid bankAccountId, CancellationToken cancellationToken = default)
    {
        await using var db = await OpenAsync(cancellationToken);
        // An account id missing from the scopes map gives null, and Match then ignores the filters
        // instead of rejecting every filtered rule.
        var scope = await AccountScopesAsync(db, cancellationToken);
        var rules = await UsableRulesAsync(db, cancellationToken);
        return Match(rules, description, scope.GetValueOrDefault(bankAccountId))?.AccountCode;
    }

    /// <summary>
    /// Matches with a null scope: rules restricted to a bank or account type can still win for any
    /// description.
    /// </summary>
    public async Task<AccountingRuleDto?> MatchRuleAsync(string description, CancellationToken cancellationToken = default)
    {
        await using var db = await OpenAsync(cancellationToken);
        var rule = Match(await UsableRulesAsync(db, cancellationToken), description, null);
        return rule is null ? null : ToDto(rule);
    }

    public async Task<AccountingRuleDto?> MatchRuleForTransactionAsync(Guid bankTransactionId, CancellationToken cancellationToken = default)
    {
        await using var db = await OpenAsync(cancellationToken);
        var tx = await db.BankTransactions.AsNoTracking()
            .Where(t => t.Id == bankTransactionId)
            .Select(t => new { t.Description, t.BankAccountId })
            .FirstOrDefaultAsync(cancellationToken);
        // An unknown movement id gives null rather than an error.
        if (tx is null)
            return null;
        var scope = await AccountScopesAsync(db, cancellationToken);
        var rule = Match(await UsableRulesAsync(db, cancellationToken), tx.Description, scope.GetValueOrDefault(tx.BankAccountId));
        return rule is null ? null : ToDto(rule);
    }

    /// <summary>
    /// Passing null means no account filter, so pending movements of all accounts are grouped.
    /// </summary>
    public Task<IReadOnlyList<RuleMatchGroupDto>> GetUnprocessedMatchesAsync(CancellationToken cancellationToken = default)
        => GetUnprocessedMatchesForAccountAsync(null, cancellationToken);

    /// <summary>Movimientos pendientes que casan con una regla, agrupados por la regla que gana en cada uno.</summary>
    public async Task<IReadOnlyList<RuleMatchGroupDto>> GetUnprocessedMatchesForAccountAsync(Guid? bankAccountId, CancellationToken cancellationToken = default)
    {
        // Each pending movement is matched against its own account's bank and type, and only
        // movements where some rule wins are kept.
        await using var db = await OpenAsync(cancellationToken);
        var rules = await UsableRulesAsync(db, cancellationToken);
        var scope = await AccountScopesAsync(db, cancellationToken);
        var pending = await PendingTransactionsAsync(db, bankAccountId, cancellationToken);
        return pending
            .Select(t => (Tx: t, Rule: Match(rules, t.Description, scope.GetValueOrDefault(t.BankAccountId))))
            .Where(x => x.Rule is not null)
            .GroupBy(x => x.Rule!)
            .OrderBy(g => g.Key.Priority).ThenBy(g => g.Key.Name)
            .Select(g => new RuleMatchGroupDto
            {
                Rule = ToDto(g.Key),
                Candidates = g.OrderBy(x => x.Tx.TransactionDate).Select(x => new RuleMatchCandidateDto
                {
                    BankTransactionId = x.Tx.Id,
                    TransactionDate = x.Tx.TransactionDate,
                    Description = x.Tx.Description,
                    Debit = x.Tx.Debit,
                    Credit = x.Tx.Credit,
                    Currency = x.Tx.Currency
                }).ToList()
            })
            .ToList();
    }

    /// <summary>
    /// Passing null means no account filter, so suggestions come from pending movements of all
    /// accounts.
    /// </summary>
    public Task<IReadOnlyList<NewRuleSuggestionDto>> GetNewRuleSuggestionsAsync(CancellationToken cancellationToken = default)
        => GetNewRuleSuggestionsForAccountAsync(null, cancellationToken);

    /// <summary>
    /// Cargos pendientes que ninguna regla cubre y cuya descripción, sin números, se repite: cada
    /// texto repetido es una posible regla nueva, la más frecuente primero.
    /// </summary>
    public async Task<IReadOnlyList<NewRuleSuggestionDto>> GetNewRuleSuggestionsForAccountAsync(Guid? bankAccountId, CancellationToken cancellationToken = default)
    {
        await using var db = await OpenAsync(cancellationToken);
        var rules = await UsableRulesAsync(db, cancellationToken);
        var scope = await AccountScopesAsync(db, cancellationToken);
        var pending = await PendingTransactionsAsync(db, bankAccountId, cancellationToken);
        // Only charges (Debit above zero) count. Credits and movements already caught by a rule
        // are left out before grouping.
        return pending
            .Where(t => t.Debit > 0m && Match(rules, t.Description, scope.GetValueOrDefault(t.BankAccountId)) is null)
            .GroupBy(t => SuggestionKey(t.Description))
            .Where(g => g.Key.Length > 0 && g.Count() > 1)
            .OrderByDescending(g => g.Count()).ThenBy(g => g.Key)
            .Select(g => new NewRuleSuggestionDto
            {
                Description = g.Key,
                Count = g.Count(),
                TotalDebit = g.Sum(t => t.Debit),
                BankTransactionIds = g.Select(t => t.Id).ToList()
            })
            .ToList();
    }

    /// <summary>
    /// Every call opens a new context for the company currently selected in the session context.
    /// </summary>
    private Task<CompanyDbContext> OpenAsync(CancellationToken cancellationToken)
        => _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

    /// <summary>Reglas activas y con cuenta, en el orden en que compiten.</summary>
    private static async Task<List<AccountingRule>> UsableRulesAsync(CompanyDbContext db, CancellationToken cancellationToken)
    {
        // The filter drops inactive rules and rules whose account code or keyword is an empty
        // string, so a rule waiting for its account never matches.
        var rules = await db.AccountingRules.AsNoTracking()
            .Where(r => r.IsActive && r.AccountCode != "" && r.DescriptionContains != "")
            .ToListAsync(cancellationToken);
        return Ordered(rules).ToList();
    }

    /// <summary>
    /// Lower Priority wins first, then the longer keyword, then name. At equal priority, "PAGO
    /// SERV" (9 characters) beats "PAGO" (4) for "PAGO SERV LUZ".
    /// </summary>
    private static IEnumerable<AccountingRule> Ordered(IEnumerable<AccountingRule> rules)
        => rules.OrderBy(r => r.Priority).ThenByDescending(r => r.DescriptionContains.Length).ThenBy(r => r.Name);

    /// <summary>
    /// Primera regla (ya ordenadas) cuyo texto está en la descripción, sin distinguir mayúsculas.
    /// Con <paramref name="scope"/> nulo no se miran los filtros de banco y tipo de cuenta.
    /// </summary>
    private static AccountingRule? Match(IEnumerable<AccountingRule> rules, string? description, (string? Bank, BankAccountType Type)? scope)
    {
        // Both sides are upper-cased with the invariant culture and compared ordinally, so "pago
        // serv" matches a rule for "PAGO SERV"; a null description matches nothing.
        var text = (description ?? string.Empty).ToUpperInvariant();
        return rules.FirstOrDefault(r =>
            text.Contains(r.DescriptionContains.Trim().ToUpperInvariant(), StringComparison.Ordinal)
            && (scope is not { } s
                || ((r.BankShortCode is null || string.Equals(r.BankShortCode, s.Bank, StringComparison.OrdinalIgnoreCase))
                    && (r.BankAccountTypeFilter is null || r.BankAccountTypeFilter == s.Type))));
    }

    /// <summary>Banco (código corto) y tipo de cada cuenta bancaria, para los filtros de las reglas.</summary>
    private static async Task<Dictionary<Guid, (string? Bank, BankAccountType Type)?>> AccountScopesAsync(CompanyDbContext db, CancellationToken cancellationToken)
    {
        // Inner join with banks: an account whose bank row is missing gets no entry, so its
        // movements are matched without filters.
        var rows = await db.BankAccounts.AsNoTracking()
            .Join(db.Banks, a => a.BankId, b => b.Id, (a, b) => new { a.Id, b.ShortCode, a.AccountType })
            .ToListAsync(cancellationToken);
        return rows.ToDictionary(r => r.Id, r => ((string? Bank, BankAccountType Type)?)(r.ShortCode, r.AccountType));
    }

    /// <summary>
    /// Movimientos aún sin procesar: importados o pendientes y sin gasto directo. El ITF no filtra:
    /// los lectores lo dejan vacío en las filas comunes y la fila del ITF la toman las reglas de ITF.
    /// </summary>
    private static async Task<List<BankTransaction>> PendingTransactionsAsync(CompanyDbContext db, Guid? bankAccountId, CancellationToken cancellationToken)
    {
        // Only Imported or Pending movements whose direct expense account is null or empty count
        // as pending.
        var query = db.BankTransactions.AsNoTracking()
            .Where(t => (t.Status == BankTransactionStatus.Imported || t.Status == BankTransactionStatus.Pending)
                        && (t.DirectExpenseAccountCode == null || t.DirectExpenseAccountCode == ""));
        // A given account id narrows the query to that account; null keeps every account.
        if (bankAccountId is { } accountId)
            query = query.Where(t => t.BankAccountId == accountId);
        return await query.ToListAsync(cancellationToken);
    }

    /// <summary>"PAGO SERV 00123 LUZ" y "PAGO SERV 00456 LUZ" dan la misma clave: "PAGO SERV LUZ".</summary>
    private static string SuggestionKey(string description)
        => Regex.Replace(Regex.Replace(description.ToUpperInvariant(), @"[0-9]+", " "), @"\s+", " ").Trim();

    private static AccountingRuleDto ToDto(AccountingRule rule) => new()
    {
        Id = rule.Id,
        Name = rule.Name,
        DescriptionContains = rule.DescriptionContains,
        AccountCode = rule.AccountCode,
        Priority = rule.Priority,
        IsActive = rule.IsActive,
        FlujoEfectivoCode = rule.FlujoEfectivoCode,
        MedioPagoCode = rule.MedioPagoCode,
        SharedRuleId = rule.SharedRuleId,
        BankShortCode = rule.BankShortCode,
        BankAccountTypeFilter = rule.BankAccountTypeFilter,
        GroupIntoSingleEntry = rule.GroupIntoSingleEntry,
    };

    /// <summary>
    /// Version used for all newest-wins decisions: the last update time, or the creation time for a
    /// rule never updated.
    /// </summary>
    private static DateTime Stamp(AccountingRule rule) => rule.UpdatedAt ?? rule.CreatedAt;

    /// <summary>Todo lo compartido de la regla; la cuenta no, que es del plan de cada empresa.</summary>
    private static void CopyShared(AccountingRule from, AccountingRule to)
    {
        // AccountCode and the ids are left alone, so each company keeps its own chart account and
        // its own row identity.
        to.Name = from.Name;
        to.DescriptionContains = from.DescriptionContains;
        to.Priority = from.Priority;
        to.IsActive = from.IsActive;
        to.FlujoEfectivoCode = from.FlujoEfectivoCode;
        to.MedioPagoCode = from.MedioPagoCode;
        to.BankShortCode = from.BankShortCode;
        to.BankAccountTypeFilter = from.BankAccountTypeFilter;
        to.GroupIntoSingleEntry = from.GroupIntoSingleEntry;
    }

    private static void AddTombstone(CompanyDbContext db, Guid sharedRuleId, bool wasDeleted, string ruleName)
    {
        // Tracked entities are checked first, so two calls in one unit of work before saving
        // update one tombstone instead of adding two for the same id.
        var existing = db.SharedRuleTombstones.Local.FirstOrDefault(t => t.SharedRuleId == sharedRuleId)
                       ?? db.SharedRuleTombstones.FirstOrDefault(t => t.SharedRuleId == sharedRuleId);
        if (existing is null)
        {
            db.SharedRuleTombstones.Add(new SharedRuleTombstone { SharedRuleId = sharedRuleId, WasDeleted = wasDeleted, At = DateTime.UtcNow, RuleName = ruleName });
            return;
        }
        // WasDeleted is OR-ed in: once a shared id is marked deleted, a later unshare cannot turn
        // that mark back into a plain unshare.
        existing.WasDeleted |= wasDeleted;
        existing.At = DateTime.UtcNow;
        existing.RuleName = ruleName;
    }

    /// <summary>
    /// Case-insensitive, so a source account "70.1a" still counts as present in a chart that holds
    /// "70.1A".
    /// </summary>
    private static async Task<HashSet<string>> ChartCodesAsync(CompanyDbContext db, CancellationToken cancellationToken)
        => (await db.ChartOfAccounts.AsNoTracking().Select(c => c.Code).ToListAsync(cancellationToken)).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>Lleva la regla a las copias de las otras empresas, o la crea allí si no la borraron.</summary>
    private Task<SharedRuleSyncResult> PushCopiesAsync(AccountingRule rule, Guid sharedId, CancellationToken cancellationToken)
        => ForEachOtherCompanyAsync(false, async other =>
        {
            // If copies were duplicated, only the first one found is updated here.
            var copy = await other.AccountingRules.FirstOrDefaultAsync(r => r.SharedRuleId == sharedId, cancellationToken);
            if (copy is null)
            {
                // Any tombstone in that company, deleted or unshared, stops the copy from being
                // recreated there, and the company counts as unchanged.
                if (await other.SharedRuleTombstones.AnyAsync(t => t.SharedRuleId == sharedId, cancellationToken))
                    return CompanyOutcome.None;
                var chart = await ChartCodesAsync(other, cancellationToken);
                copy = new AccountingRule
                {
                    Id = Guid.NewGuid(),
                    SharedRuleId = sharedId,
                    AccountCode = chart.Contains(rule.AccountCode) ? rule.AccountCode : string.Empty,
                    CreatedAt = DateTime.UtcNow
                };
                other.AccountingRules.Add(copy);
            }
            else
            {
                copy.UpdatedAt = DateTime.UtcNow;
            }

            // Applied to both new and existing copies; an existing copy keeps its own account
            // code.
            CopyShared(rule, copy);
            await other.SaveChangesAsync(cancellationToken);
            // A copy left without an account still counts as updated but also names its company as
            // pending an account.
            return copy.AccountCode.Length == 0 ? CompanyOutcome.PendingAccount : CompanyOutcome.Updated;
        }, cancellationToken, rule.AccountCode.Length == 0 ? PendingAccountNotice : null);

    /// <summary>
    /// None leaves the counts unchanged; Updated adds one; PendingAccount adds one and records the
    /// company name.
    /// </summary>
    private enum CompanyOutcome { None, Updated, PendingAccount }

    /// <summary>Aplica el cambio en cada otra empresa del usuario; las que no se pueden abrir se cuentan como fallidas.</summary>
    private async Task<SharedRuleSyncResult> ForEachOtherCompanyAsync(
        bool isDelete, Func<CompanyDbContext, Task<CompanyOutcome>> apply, CancellationToken cancellationToken, string? notice = null)
    {
        // Companies are visited one by one and each apply saves on its own. A failure in one
        // company leaves the changes already saved in earlier companies in place.
        int updated = 0;
        var pending = new List<string>();
        var failed = new List<string>();
        foreach (var (companyId, companyName) in await OtherCompaniesAsync(cancellationToken))
        {
            try
            {
                await using var other = await _dbFactory.CreateAsync(companyId, cancellationToken);
                switch (await apply(other))
                {
                    case CompanyOutcome.Updated: updated++; break;
                    case CompanyOutcome.PendingAccount: updated++; pending.Add(companyName); break;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log.Warning(ex, "Reglas compartidas: no se pudo actualizar la empresa {Company}", companyName);
                failed.Add($"{companyName}: {ex.GetBaseException().Message}");
            }
        }

        return new SharedRuleSyncResult
        {
            IsDelete = isDelete,
            CompaniesUpdated = updated,
            CompaniesPendingAccount = pending,
            CompaniesFailed = failed,
            CompaniesWillCatchUp = failed.Count > 0,
            Notice = notice
        };
    }

    /// <summary>Las otras empresas activas a las que entra el usuario de la sesión.</summary>
    private async Task<List<(Guid Id, string Name)>> OtherCompaniesAsync(CancellationToken cancellationToken)
    {
        // Lists only active companies linked to the session user, excluding the current one, with
        // RazonSocial as the display name.
        var userId = _companyContext.CurrentUserId;
        var currentId = _companyContext.CompanyId;
        var rows = await _master.UserCompanies.AsNoTracking()
            .Where(uc => uc.UserId == userId && uc.CompanyId != currentId)
            .Join(_master.Companies.Where(c => c.IsActive), uc => uc.CompanyId, c => c.Id, (uc, c) => new { c.Id, c.RazonSocial })
            .ToListAsync(cancellationToken);
        return rows.Select(r => (r.Id, r.RazonSocial)).ToList();
    }
}
