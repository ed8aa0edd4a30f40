/*
 * Init-only results for journal preparation and sending: a success flag, an optional outbox id or
 * external voucher number, and error text.
 */
namespace Solvedex.Application.Accounting;

public class PrepareJournalResult
{
    public bool Succeeded { get; init; }
    public Guid? OutboxId { get; init; }
    public string? ErrorMessage { get; init; }
}

public class SendToFenrinoResult
{
    public bool Succeeded { get; init; }
    public int? ExternalVou { get; init; }
    public string? ErrorMessage { get; init; }
}
