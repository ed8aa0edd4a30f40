using System.Windows;
using System.Windows.Media;
using Solvedex.Desktop.ViewModels;

namespace Solvedex.Desktop.Views;

/// <summary>Vista previa del asiento armado para FENRINO: solo muestra, no escribe nada.</summary>
public partial class SireAsientoPreviewWindow : Window
{
    public SireAsientoPreviewWindow(SireAsientoPreview preview)
    {
        InitializeComponent();
        DataContext = preview;
        CuadreRun.Foreground = preview.Cuadra ? Brushes.ForestGreen : Brushes.Firebrick;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
