using System.Windows;
using System.Windows.Input;
using Solvedex.Desktop.ViewModels;

namespace Solvedex.Desktop.Views;

// Ítems del XML de UN comprobante. Se abre desde "Llevar a FENRINO" en cada fila
// del registro.
public partial class SireItemsWindow : Window
{
    public SireItemsWindow(SireItemsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // BeginInvoke lets the view model finish its own call before the window closes, and
        // marshals the close onto the UI thread.
        viewModel.CloseRequested += () => Dispatcher.BeginInvoke(Close);
    }

    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Any other key passes through to the controls; Escape always closes.
        if (e.Key != System.Windows.Input.Key.Escape)
            return;
        Close();
        e.Handled = true;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }
}
