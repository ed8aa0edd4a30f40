/*
 * Wraps a detraction charge candidate, exposing its label and reason for display.
 */
namespace Solvedex.Desktop.ViewModels;

using Solvedex.Application.Sunat;

public sealed record DetraccionCargoOption(DetraccionCargoCandidate Candidate)
{
    public string Label => Candidate.Label;

    public string Reason => Candidate.Reason;
}
