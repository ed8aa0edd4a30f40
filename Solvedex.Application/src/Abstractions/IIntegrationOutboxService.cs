using Solvedex.Application.Accounting;

namespace Solvedex.Application.Abstractions;

/// <summary>
/// Contract over the queue of bank operations waiting to be posted to FenriNo. Each entry is
/// addressed by its outbox id, while the bank account and bank transaction methods address it
/// indirectly.
/// </summary>
public interface IIntegrationOutboxService
{
    Task<OutboxReviewInfo> GetReviewAsync(Guid outboxId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the voucher from the caller rather than reading it from FenriNo. It returns a string
    /// instead of throwing, so callers must show or check that text.
    /// </summary>
    Task<string> MarkAsInFenrinoAsync(Guid outboxId, string voucher, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a message string like the other state-changing calls here, not a result object.
    /// </summary>
    Task<string> ReopenDetectedAsync(Guid outboxId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Keyed by bank account, not by outbox entry, so the chart account code applies to every
    /// operation of that account.
    /// </summary>
    Task<string> SetBankChartAccountAsync(Guid bankAccountId, string chartAccountCode, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<IntegrationOutboxDto>> ListAsync(CancellationToken cancellationToken = default);
    Task CancelAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Cancels by the bank transaction rather than by outbox id, for callers that only hold the
    /// transaction.
    /// </summary>
    Task CancelByBankTransactionIdAsync(Guid bankTransactionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The returned count is a number of operations, not a success flag; zero is a valid result.
    /// </summary>
    Task<int> VerifySentOperationsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the same result type as IJournalPreparationService previews, so one view can render
    /// both.
    /// </summary>
    Task<JournalPreviewResult> GetPreparedLinesAsync(Guid outboxId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Revierte una operación al estado previo a /pasar/ (líneas sin /pasar/, queda en cola).
    /// clearRule: también quita la regla guardada. removeDocumentLinks: quita Pagado/SaldoPendiente agregados.
    /// </summary>
    Task<OutboxRevertResult> RevertAsync(Guid outboxId, bool clearRule, bool removeDocumentLinks, CancellationToken cancellationToken = default);

    /// <summary>
    /// A null bank account id means no account filter.
    /// </summary>
    Task<IReadOnlyList<IntegrationOutboxDto>> ListDeletedInFenrinoAsync(Guid? bankAccountId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Agrupa (o desagrupa) operaciones para registrarlas en FenriNo como una sola. El VOU resultante
    /// se ve igual, pero en Solvedex cada operación conserva su glosa y sus líneas: se generan líneas
    /// auxiliares por operación. Las operaciones agrupadas dejan de enviarse a FenriNo por separado.
    /// </summary>
    Task<IReadOnlyList<OutboxGroup>> GroupAsync(IReadOnlyList<Guid> outboxIds, CancellationToken cancellationToken = default);

    /// <summary>
    /// Busca las operaciones que se creyeron enviadas a FenriNo pero cuyo voucher ya no existe.
    /// </summary>
    Task<IReadOnlyList<FenrinoMissingOperation>> FindMissingInFenrinoAsync(Guid? bankAccountId, IProgress<string>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deshace el registro en FenriNo de las operaciones indicadas (delete VOU + soft-cancel del
    /// registro), dejándolas otra vez conciliables. No depende de la fecha de modificación del VOU.
    /// </summary>
    Task<int> RevertMissingInFenrinoAsync(IReadOnlyList<Guid> outboxIds, IProgress<string>? progress = null, CancellationToken cancellationToken = default);
}
