/*
 * Defines an immutable positional record that holds one party document's codes, dates, amounts and
 * currency, compared by value.
 */
namespace Solvedex.Persistence.CompanyDb;

/// <summary>
/// Amount and the three dates may be null, but Balance always holds a decimal value.
/// </summary>
internal record NormalizedPartyDocumentRow(
    string PartyCode,
    string PartyName,
    string ChartAccountCode,
    string DocumentTypeCode,
    string DocumentNumber,
    DateTime? IssueDate,
    DateTime? DueDate,
    DateTime? VoucherDate,
    string VoucherNumber,
    string Glosa,
    decimal? Amount,
    decimal Balance,
    string CurrencyCode);
