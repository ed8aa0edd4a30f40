using Solvedex.Domain.Entities;

namespace Solvedex.Application.Accounting;

/// <summary>
/// Un movimiento de caja del mismo origen bancario que el anclado, con su estado de contabilización.
/// </summary>
public sealed record OutboxReviewMovement(
    Guid Id,
    DateTime Date,
    string Description,
    string Reference,
    decimal Amount,
    string Status,
    bool IsThis);

/// <summary>
/// Una sugerencia de cuenta para un grupo del lote, con cuántos movimientos coinciden sobre el total.
/// </summary>
public sealed record OutboxAccountSuggestion(
    string Code,
    string Name,
    int Matched,
    int Total);

/// <summary>
/// Información para el revisor de un outbox: líneas Fenrino que se generarían, movimientos del
/// mismo origen bancario y sugerencias de cuenta.
/// </summary>
public sealed class OutboxReviewInfo
{
    /// <summary>
    /// Kind, OutboxId and BankAccountId must be set when the object is created. Every other member
    /// defaults to an empty string or an empty array, never null, so reviewers can read them
    /// without null checks.
    /// </summary>
    public required OutboxReviewKind Kind { get; init; }
    public required Guid OutboxId { get; init; }
    public required Guid BankAccountId { get; init; }
    /// <summary>
    /// Message stays empty unless set, so display code can show it directly.
    /// </summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>Cuenta bancaria del outbox.</summary>
    public string BankAccountName { get; init; } = string.Empty;

    /// <summary>Descripción del movimiento anclado, para mostrar a qué hecho corresponde este outbox.</summary>
    public string MovementText { get; init; } = string.Empty;

    /// <summary>Líneas Fenrino que se generarían sobre el movimiento anclado.</summary>
    public IReadOnlyList<OutboxReviewLine> FenrinoLines { get; init; } = Array.Empty<OutboxReviewLine>();

    /// <summary>Movimientos del mismo origen bancario, para comparar.</summary>
    public IReadOnlyList<OutboxReviewMovement> SameMovements { get; init; } = Array.Empty<OutboxReviewMovement>();

    /// <summary>Sugerencias de cuenta para el lote.</summary>
    public IReadOnlyList<OutboxAccountSuggestion> AccountSuggestions { get; init; } = Array.Empty<OutboxAccountSuggestion>();
}
