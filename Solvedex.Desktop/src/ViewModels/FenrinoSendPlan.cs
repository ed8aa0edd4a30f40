using Solvedex.Application.Utilities.FenrinoWrite;

namespace Solvedex.Desktop.ViewModels;

// Plan de envío a FENRINO: la solicitud, el mensaje de confirmación y dónde está abierto en otro lugar.

public sealed record FenrinoSendPlan(
    FenrinoWriteRequest Request,
    string ConfirmMessage,
    IReadOnlyList<string> OpenElsewhere)
{
    /// <summary>
    /// Builds a fresh request copying every field of Request except the acknowledgement flag, which
    /// comes from the argument; a field added to the request must be copied here too or it is lost.
    /// </summary>
    public FenrinoWriteRequest WithAcknowledgement(bool acknowledgedOpenElsewhere) => new()
    {
        Description = Request.Description,
        Vouchers = Request.Vouchers,
        Parties = Request.Parties,
        DuplicateRule = Request.DuplicateRule,
        AcknowledgedOpenElsewhere = acknowledgedOpenElsewhere
    };
}
