using System.Windows;
using System.Windows.Input;
using Solvedex.Desktop.ViewModels;

namespace Solvedex.Desktop.Views;

// Ventana del registro manual de comprobantes: el modelo pide cerrarla e indica
// si se guardó.
public partial class SireManualWindow : Window
{
    public SireManualWindow(SireManualViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // Setting DialogResult closes a modal window and gives ShowDialog's caller whether it was
        // saved; it only works when the window was opened with ShowDialog.
        viewModel.CloseRequested += saved => Dispatcher.BeginInvoke(() =>
        {
            DialogResult = saved;
        });
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Closing with Escape leaves DialogResult unset, so the caller's ShowDialog returns false.
        if (e.Key != Key.Escape)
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
