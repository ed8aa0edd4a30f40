/*
 * Groups outbox ids under an optional key with one voucher date.
 */
namespace Solvedex.Application.Abstractions;

public sealed record OutboxGroup(Guid? GroupKey, IReadOnlyList<Guid> OutboxIds, DateTime VoucherDate);
