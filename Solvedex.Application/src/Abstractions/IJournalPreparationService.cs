using Solvedex.Application.Accounting;

namespace Solvedex.Application.Abstractions;

/// <summary>
/// Builds journal entries for bank transactions. Preparing and previewing both take the bank
/// transaction id, not an outbox id.
/// </summary>
public interface IJournalPreparationService
{
    /// <summary>
    /// Differs from PreviewAsync by its result type; PreviewAsync returns a preview, not a prepared
    /// entry.
    /// </summary>
    Task<PrepareJournalResult> PrepareAsync(Guid bankTransactionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Previews with only the links already stored; use PreviewWithLinksAsync to include unsaved
    /// links.
    /// </summary>
    Task<JournalPreviewResult> PreviewAsync(Guid bankTransactionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Vista previa del asiento asumiendo que <paramref name="proposedLinks"/> se persisten como
    /// vínculos. Permite mostrar al usuario los saldos y cuentas que se generarían ANTES de
    /// confirmar. No toca la base ni /pasar/.
    /// </summary>
    Task<JournalPreviewResult> PreviewWithLinksAsync(
        Guid bankTransactionId,
        IReadOnlyList<Reconciliation.CreateReconciliationLinkRequest> proposedLinks,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Vista previa con ajustes configurados por el usuario para el registro en /pasar/;
    /// con <paramref name="overrides"/> se pueden pasar para que preview = confirmar.
    /// </summary>
    Task<JournalPreviewResult> PreviewWithLinksAsync(
        Guid bankTransactionId,
        IReadOnlyList<Reconciliation.CreateReconciliationLinkRequest> proposedLinks,
        JournalPreviewOverrides overrides,
        CancellationToken cancellationToken = default);
}
