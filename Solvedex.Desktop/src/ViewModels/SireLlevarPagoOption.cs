/*
 * Wraps an optional payment candidate as a selectable option, shown by its label or "Sin pago"
 * when absent.
 */
using Solvedex.Application.Sunat;

namespace Solvedex.Desktop.ViewModels;

public sealed record SireLlevarPagoOption(SirePagoCandidate? Candidate)
{
    /// <summary>
    /// The cast keeps null from matching the record's copy constructor.
    /// </summary>
    public static SireLlevarPagoOption None { get; } = new((SirePagoCandidate?)null);

    public string Label => Candidate?.Label ?? "Sin pago";

    public override string ToString() => Label;
}
