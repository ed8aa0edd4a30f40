using CommunityToolkit.Mvvm.ComponentModel;

namespace Solvedex.Desktop.ViewModels;

public partial class FontOption : ObservableObject
{
    /// <summary>Clave del tipo de letra (p. ej. "Segoe", "Calibri", "Times").</summary>
    public required string Key { get; init; }

    /// <summary>Nombre que ve el usuario.</summary>
    public required string DisplayName { get; init; }

    /// <summary>Tamaño con el que se muestra este tipo en su propia muestra, para que tipos de distinto
    /// tamaño real se vean parejos. Sólo afecta a la vista previa.</summary>
    public required double PreviewFontSize { get; init; }

    /// <summary>
    /// IsSelected raises change notifications so the list can mark the chosen font. It does not
    /// apply the font.
    /// </summary>
    [ObservableProperty]
    private bool isSelected;
}
