namespace Solvedex.Application.Banking;

/// <summary>
/// A transaction row read from a statement, BEFORE duplicate detection and any
/// bank-specific classification. The Source* columns keep the movement traceable to
/// the exact statement line it came from.
/// </summary>
public record RawBankTransactionRow(
    DateTime TransactionDate,
    DateTime? ValueDate,
    string Description,
    string? Reference,
    string? DocumentNumber,
    decimal Amount,
    decimal? Balance,
    int SourceRow,
    decimal? ItfAmount = null);
