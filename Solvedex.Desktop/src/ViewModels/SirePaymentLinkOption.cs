using CommunityToolkit.Mvvm.ComponentModel;
using Solvedex.Application.Sunat;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Un candidato al que se puede vincular un pago. <see cref="IsBest"/> marca el sugerido, que el
/// usuario puede cambiar.
/// </summary>
public sealed partial class SirePaymentLinkOption : ObservableObject
{
    /// <summary>
    /// The candidate is fixed for the option's lifetime; only IsBest changes.
    /// </summary>
    public SirePaymentLinkOption(SirePagoCandidate candidate)
    {
        Candidate = candidate;
    }

    public SirePagoCandidate Candidate { get; }

    public string Label => Candidate.Label;

    public string Reason => Candidate.Reason;

    public string Description => Candidate.Movement.Description;

    /// <summary>
    /// True only when the movement's description has non-whitespace text.
    /// </summary>
    public bool HasDescription => !string.IsNullOrWhiteSpace(Candidate.Movement.Description);

    /// <summary>
    /// Observable so the view follows when the user moves the suggestion to another candidate.
    /// </summary>
    [ObservableProperty]
    private bool isBest;
}
