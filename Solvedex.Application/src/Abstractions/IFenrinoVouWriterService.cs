using Solvedex.Application.Accounting;

namespace Solvedex.Application.Abstractions;

/// <summary>
/// Writes vouchers of outbox entries into FenriNo.
/// </summary>
public interface IFenrinoVouWriterService
{
    /// <summary>
    /// Separate from SendAsync, for entries already confirmed by the user.
    /// </summary>
    Task<SendToFenrinoResult> SendConfirmedAsync(Guid outboxId, CancellationToken cancellationToken = default);

    Task<SendToFenrinoResult> SendAsync(Guid outboxId, CancellationToken cancellationToken = default);
}
