namespace Solvedex.Desktop.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;

/// <summary>Chip de estado de las detracciones: <c>Matches</c> dice qué filas le tocan,
/// <c>Count</c> cuántas son e <c>IsSelected</c> si está elegido; <c>Tone</c> es su tono.</summary>
public sealed partial class DetraccionChip : ObservableObject
{
    /// <summary>
    /// matches decides which rows belong to this chip. Count and IsSelected start at 0 and false,
    /// and are set by the chip's owner.
    /// </summary>
    public DetraccionChip(string label, Func<DetraccionCompraRow, bool> matches, string tone = "")
    {
        Label = label;
        Matches = matches;
        Tone = tone;
    }

    public string Label { get; }

    public Func<DetraccionCompraRow, bool> Matches { get; }

    public string Tone { get; }

    /// <summary>
    /// The toolkit generates observable Count and IsSelected properties from these fields, and it
    /// is those generated properties that raise change notifications.
    /// </summary>
    [ObservableProperty]
    private int count;

    [ObservableProperty]
    private bool isSelected;
}
