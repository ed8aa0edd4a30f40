using CommunityToolkit.Mvvm.ComponentModel;

namespace Solvedex.Desktop.ViewModels;

/// <summary>Opción en la lista de glosas sugeridas: el texto propuesto y si está seleccionada.</summary>
public partial class GlosaSuggestionOption : ObservableObject
{
    /// <summary>Texto de la glosa sugerida.</summary>
    public required string Text { get; init; }

    /// <summary>
    /// IsSelected notifies the view so the option's selection state stays in sync.
    /// </summary>
    [ObservableProperty]
    private bool isSelected;
}
