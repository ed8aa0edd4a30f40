/*
 * Declares the reconciliation operations that tie bank transactions to open receivable and payable
 * documents: searching and ranking documents, listing candidate movements, creating, editing and
 * deleting links with deductions, recording direct expenses, and producing suggestions. Several
 * members have default bodies, so an implementation may leave them out. The ranked search falls
 * back to the plain search with empty text and ignores amount, description and max. Account codes,
 * currency codes, transaction candidates and pending movements default to empty results.
 */
using Solvedex.Application.Reconciliation;
using Solvedex.Domain.Entities;

namespace Solvedex.Application.Abstractions;

public interface IReconciliationService
{
    /// <summary>
    /// The cancellation token comes before issuedBefore, so a caller that sets the date
    /// positionally must also pass a token; the default ranked search forwards both in this order.
    /// </summary>
    Task<IReadOnlyList<OpenDocumentSearchResultDto>> SearchOpenDocumentsAsync(
        string searchText,
        ReconciliationTargetType? restrictToType = null,
        CancellationToken cancellationToken = default,
        DateTime? issuedBefore = null);

    /// <summary>
    /// Like <see cref="SearchOpenDocumentsAsync"/>, for ranking documents against a bank
    /// movement's amount and description.
    /// </summary>
    Task<IReadOnlyList<OpenDocumentSearchResultDto>> SearchOpenDocumentsRankedAsync(
        ReconciliationTargetType targetType,
        decimal amount,
        string bankDescription,
        int max = 500,
        CancellationToken cancellationToken = default,
        DateTime? issuedBefore = null)
        => SearchOpenDocumentsAsync(string.Empty, targetType, cancellationToken, issuedBefore);

    /// <summary>
    /// Resolves the accounting-account code for a batch of receivables and payables.
    /// Keyed by document id; documents with no account assigned are absent from the
    /// returned dictionary.
    /// </summary>
    Task<IReadOnlyDictionary<Guid, string>> GetDocumentAccountCodesAsync(
        IReadOnlyCollection<Guid> receivableIds,
        IReadOnlyCollection<Guid> payableIds,
        CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyDictionary<Guid, string>>(new Dictionary<Guid, string>());

    /// <summary>
    /// Open bank-movement candidates for a document.
    /// </summary>
    Task<IReadOnlyList<TransactionCandidateDto>> GetTransactionCandidatesForDocumentAsync(
        ReconciliationTargetType targetType,
        Guid documentId,
        Guid? bankAccountId = null,
        int max = 50,
        CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<TransactionCandidateDto>>(Array.Empty<TransactionCandidateDto>());

    /// <summary>Every processed, not-yet-fully-paid bank movement of the requested sign.</summary>
    Task<IReadOnlyList<TransactionCandidateDto>> GetPendingMovementsAsync(
        ReconciliationTargetType targetType,
        Guid? bankAccountId = null,
        int max = 2000,
        CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<TransactionCandidateDto>>(Array.Empty<TransactionCandidateDto>());

    /// <summary>Resolves the stored ISO currency code for a batch of documents; absent = pesos.</summary>
    Task<IReadOnlyDictionary<Guid, string>> GetDocumentCurrencyCodesAsync(
        IReadOnlyCollection<Guid> receivableIds,
        IReadOnlyCollection<Guid> payableIds,
        CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyDictionary<Guid, string>>(new Dictionary<Guid, string>());

    /// <summary>
    /// Returns the links recorded for one bank transaction; the next member gathers linked amounts
    /// into a dictionary keyed by Guid for a single target type.
    /// </summary>
    Task<IReadOnlyList<ReconciliationLinkDto>> GetLinksForTransactionAsync(
        Guid bankTransactionId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyDictionary<Guid, decimal>> GetLinkedAmountsByDocumentAsync(
        ReconciliationTargetType targetType,
        CancellationToken cancellationToken = default);

    Task CreateLinkAsync(CreateReconciliationLinkRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a nullable note and a complete deduction list for an existing link id; creating and
    /// deleting links are separate calls.
    /// </summary>
    Task UpdateLinkAsync(
        Guid linkId,
        string? notes,
        IReadOnlyList<DeductionRequestDto> deductions,
        CancellationToken cancellationToken = default);

    Task DeleteLinkAsync(Guid linkId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The direct-expense members are keyed by bank transaction id, and the getter's nullable
    /// result allows for a transaction that has none.
    /// </summary>
    Task<DirectExpenseDto?> GetDirectExpenseAsync(Guid bankTransactionId, CancellationToken cancellationToken = default);

    Task RevertProcessedAsync(Guid bankTransactionId, CancellationToken cancellationToken = default);

    Task SetDirectExpenseAsync(SetDirectExpenseRequest request, CancellationToken cancellationToken = default);

    Task ClearDirectExpenseAsync(Guid bankTransactionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Suggestions come in two scopes: here for one bank account as a whole, and below for a single
    /// transaction.
    /// </summary>
    Task<IReadOnlyList<ReconciliationSuggestionDto>> GetSuggestionsAsync(
        Guid bankAccountId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ReconciliationSuggestionDto>> GetSuggestionsForTransactionAsync(
        Guid bankTransactionId,
        CancellationToken cancellationToken = default);
}
