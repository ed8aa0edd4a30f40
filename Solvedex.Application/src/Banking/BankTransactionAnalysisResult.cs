/*
 * Immutable record holding a bank transaction's analysis: optional document, target type and
 * amount, plus a summary.
 */
using Solvedex.Domain.Entities;

namespace Solvedex.Application.Banking;

public sealed record BankTransactionAnalysisResult(
    Guid BankTransactionId,
    Guid? DocumentId,
    ReconciliationTargetType? TargetType,
    decimal? Amount,
    string Summary);
