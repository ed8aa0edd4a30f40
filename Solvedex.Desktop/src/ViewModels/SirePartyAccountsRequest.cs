namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Una misma cuenta para varios RUT: o se les define la principal (si todavía no la tienen), o se
/// les añade la contraparte (sin tocar la que ya tengan).
/// </summary>
public sealed class SirePartyAccountsRequest
{
    /// <summary>
    /// SetMain and SetCounterpart are separate flags; both or neither may be set.
    /// </summary>
    public bool SetMain { get; init; }

    public string MainAccount { get; init; } = string.Empty;

    /// <summary>La moneda de los comprobantes del grupo.</summary>
    public string MainCurrency { get; init; } = string.Empty;

    public string CostCenter { get; init; } = string.Empty;

    public bool SetCounterpart { get; init; }

    public string CounterpartAccount { get; init; } = string.Empty;

    /// <summary>La contraparte suele ser en soles aunque el comprobante sea en dólares.</summary>
    public string CounterpartCurrency { get; init; } = "PEN";

    /// <summary>
    /// Si la contraparte que ya tuviera se sustituye (lo habitual al corregirse una cuenta) o se
    /// deja como está.
    /// </summary>
    public bool Replace { get; init; } = true;
}
