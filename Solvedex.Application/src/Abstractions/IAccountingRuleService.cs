/*
 * Declares the contract for accounting rules: listing, saving and deleting them, syncing a shared
 * set, and resolving a bank-movement description to a rule or an account code. Several members
 * have default bodies, so an implementation only has to supply the base methods. Without
 * overrides, the per-account variants drop their account id and call the base method, and the
 * per-transaction match and auto-sync return null.
 */
using Solvedex.Application.Accounting;

namespace Solvedex.Application.Abstractions;

public interface IAccountingRuleService
{
    Task<IReadOnlyList<AccountingRuleDto>> ListAsync(CancellationToken cancellationToken = default);
    Task<SaveAccountingRuleResult> SaveAsync(SaveAccountingRuleRequest request, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
    Task<SharedRuleSyncResult> DeleteEverywhereAsync(Guid id, CancellationToken cancellationToken = default);
    Task<SharedRuleSyncResult> PullSharedRulesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Sincroniza las reglas compartidas (bajar las nuevas del servidor + empujar las
    /// locales sin compartir). Por defecto es no-op y devuelve null.
    /// </summary>
    Task<SharedRuleSyncResult?> AutoSyncSharedRulesAsync(CancellationToken cancellationToken = default) => Task.FromResult<SharedRuleSyncResult?>(null);

    /// <summary>
    /// The default DetermineAccountCodeForAccountAsync forwards here and drops the bank account id,
    /// so without an override every account resolves a given description to the same code.
    /// </summary>
    Task<string?> DetermineAccountCodeAsync(string description, CancellationToken cancellationToken = default);

    /// <inheritdoc cref="DetermineAccountCodeAsync" />
    Task<string?> DetermineAccountCodeForAccountAsync(string description, Guid bankAccountId, CancellationToken cancellationToken = default) => DetermineAccountCodeAsync(description, cancellationToken);
    Task<AccountingRuleDto?> MatchRuleAsync(string description, CancellationToken cancellationToken = default);

    /// <summary>
    /// La regla que aplica a un movimiento bancario concreto. Por defecto devuelve null.
    /// </summary>
    Task<AccountingRuleDto?> MatchRuleForTransactionAsync(Guid bankTransactionId, CancellationToken cancellationToken = default) => Task.FromResult<AccountingRuleDto?>(null);
    /// <summary>
    /// The per-account variant below forwards here by default even when an id is given, so a null
    /// id and a specific account both get this call's result.
    /// </summary>
    Task<IReadOnlyList<RuleMatchGroupDto>> GetUnprocessedMatchesAsync(CancellationToken cancellationToken = default);

    /// <inheritdoc cref="GetUnprocessedMatchesAsync" />
    Task<IReadOnlyList<RuleMatchGroupDto>> GetUnprocessedMatchesForAccountAsync(Guid? bankAccountId, CancellationToken cancellationToken = default) => GetUnprocessedMatchesAsync(cancellationToken);
    /// <summary>
    /// Same default as above: the per-account overload ignores its id unless an implementation
    /// overrides it.
    /// </summary>
    Task<IReadOnlyList<NewRuleSuggestionDto>> GetNewRuleSuggestionsAsync(CancellationToken cancellationToken = default);

    /// <inheritdoc cref="GetNewRuleSuggestionsAsync" />
    Task<IReadOnlyList<NewRuleSuggestionDto>> GetNewRuleSuggestionsForAccountAsync(Guid? bankAccountId, CancellationToken cancellationToken = default) => GetNewRuleSuggestionsAsync(cancellationToken);
}
