namespace Solvedex.Application.Banking;

/// <summary>
/// The Rows list is empty unless parsing succeeded; when RequiresPassword is true the caller should
/// retry with a password.
/// </summary>
public class BankStatementParseResult
{
    public bool Succeeded { get; init; }
    public bool RequiresPassword { get; init; }
    public string? ErrorMessage { get; init; }
    public IReadOnlyList<RawBankTransactionRow> Rows { get; init; } = [];

    /// <summary>
    /// Optional validation note. Non-null does not mean the parse failed.
    /// </summary>
    public string? ValidationWarning { get; init; }

    /// <summary>
    /// Type of account detected from the statement; null when none was identified.
    /// </summary>
    public Domain.Entities.BankAccountType? DetectedAccountType { get; init; }

    /// <summary>
    /// Currency detected in the statement, otherwise null.
    /// </summary>
    public string? DetectedCurrency { get; init; }
}
