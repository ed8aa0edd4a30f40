namespace Solvedex.Application.Abstractions;

/// <summary>
/// An outbox row whose bank transaction doesn't resolve to an importable operation
/// (deleted, or no importable receivable/payable link) — listed in the send preview
/// rather than silently dropped.
/// </summary>
public sealed record FenrinoMissingOperation(
    Guid OutboxId,
    Guid BankTransactionId,
    Guid BankAccountId,
    DateTime Date,
    string Description,
    decimal Amount,
    string Voucher,
    string Reason);
