using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Solvedex.Desktop.ViewModels;

public partial class ThemeOption : ObservableObject
{
    /// <summary>Clave del tema en App.xaml (p. ej. "Light", "Dark", "Emerald").</summary>
    public required string Key { get; init; }

    /// <summary>Nombre que ve el usuario.</summary>
    public required string DisplayName { get; init; }

    /// <summary>Color principal para la muestra en los ajustes (tomado del propio tema).</summary>
    public required Brush PrimaryPreview { get; init; }

    /// <summary>Color de acento para la muestra en los ajustes (tomado del propio tema).</summary>
    public required Brush AccentPreview { get; init; }

    /// <summary>Color «sky» para la muestra en los ajustes (tomado del propio tema).</summary>
    public required Brush SkyPreview { get; init; }

    /// <summary>
    /// IsSelected raises change notifications so the list can mark the chosen theme. Setting it
    /// does not apply the theme.
    /// </summary>
    [ObservableProperty]
    private bool isSelected;
}
