/*
 * Carries the success flag, message, catalog flag and partida rows of a presupuesto query.
 */
using System.Collections.Generic;

namespace Solvedex.Application.Abstractions;

public sealed class PresupuestoResult
{
    public bool Succeeded { get; init; }
    public string Message { get; init; } = string.Empty;
    public bool HasCatalog { get; init; }
    /// <summary>
    /// Starts as an empty array, so a result whose Rows are never set enumerates nothing.
    /// </summary>
    public IReadOnlyList<PresupuestoPartidaRow> Rows { get; init; } = System.Array.Empty<PresupuestoPartidaRow>();
}
