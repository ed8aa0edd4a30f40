/*
 * Carries a direct expense for a bank transaction, with no behaviour of its own.
 * SetDirectExpenseRequest is the input: it is keyed by BankTransactionId, has optional party,
 * document and rule fields, and lists its lines as DirectExpenseLineRequestDto. DirectExpenseDto
 * and DirectExpenseLineDto are the read side, adding account names.
 */
namespace Solvedex.Application.Reconciliation;

public class DirectExpenseDto
{
    public string AccountCode { get; init; } = string.Empty;
    public string? AccountName { get; init; }
    public string? PartyCode { get; init; }
    public string? PartyName { get; init; }
    public string? DocumentTypeCode { get; init; }
    public string? DocumentNumber { get; init; }
    public string? RuleName { get; init; }
    /// <summary>
    /// Defaults to an empty list, so readers can enumerate it without a null check; the request's
    /// Lines has no default and can be null.
    /// </summary>
    public IReadOnlyList<DirectExpenseLineDto> Lines { get; init; } = [];
}

public class DirectExpenseLineDto
{
    public string AccountCode { get; init; } = string.Empty;
    public string? AccountName { get; init; }
    public string? Description { get; init; }
    public decimal Amount { get; init; }
}

public class DirectExpenseLineRequestDto
{
    public string AccountCode { get; init; } = string.Empty;
    public string? Description { get; init; }
    public decimal Amount { get; init; }
}

public class SetDirectExpenseRequest
{
    public Guid BankTransactionId { get; init; }
    public string AccountCode { get; init; } = string.Empty;
    public string? PartyCode { get; init; }
    public string? PartyName { get; init; }
    public string? DocumentTypeCode { get; init; }
    public string? DocumentNumber { get; init; }
    public Guid? RuleId { get; init; }
    public string? RuleName { get; init; }
    public IReadOnlyList<DirectExpenseLineRequestDto>? Lines { get; init; }
}
