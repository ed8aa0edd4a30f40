/*
 * Pairs a display label with an optional match status for filtering.
 */
using Solvedex.Application.Sunat;

namespace Solvedex.Desktop.ViewModels;

public sealed record HonorarioStatusFilter(string Label, HonorarioMatchStatus? Status)
{
    /// <summary>
    /// List controls without a template show this label.
    /// </summary>
    public override string ToString() => this.Label;
}
