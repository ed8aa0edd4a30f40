using Solvedex.Application.Reconciliation;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// El movimiento a conciliar + sus documentos (id + folio, sin NC) para resolver la
/// proporción por recibo. <see langword="record"/> con igualdad por miembros — la ofrece
/// el lenguaje, no <see cref="object.Equals(object?)"/> a mano.
/// </summary>
public sealed record MovementPanelRequest(
    TransactionCandidateDto Movement,
    IReadOnlyList<(Guid Id, string Folio)> Documents);
