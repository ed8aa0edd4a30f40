/*
 * Batch-deposit dialog that works on the purchases ViewModel it is given. It sizes and centres
 * itself within the screen work area. For its lifetime, it routes the ViewModel's `Confirm`
 * callback to dialogs owned by this window. It restores the previous callback on close, and it
 * refuses to close while the ViewModel is busy.
 */
using System.Windows;
using System.Windows.Input;
using Solvedex.Desktop.ViewModels;

namespace Solvedex.Desktop.Views;

public partial class DetraccionLoteWindow {
    private readonly DetraccionesComprasViewModel _viewModel;

    public DetraccionLoteWindow(DetraccionesComprasViewModel viewModel) {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;

        var workArea = SystemParameters.WorkArea;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // On a 1920x1040 work area, the width is min(1150, 1536) = 1150 and the height is min(760,
        // 884) = 760. Neither is allowed below `MinWidth` or `MinHeight`.
        Width = Math.Max(MinWidth, Math.Min(1150, workArea.Width * 0.8));
        Height = Math.Max(MinHeight, Math.Min(760, workArea.Height * 0.85));
        Left = workArea.Left + (workArea.Width - Width) / 2;
        Top = workArea.Top + (workArea.Height - Height) / 2;

        // Saved so that, after this dialog closes, confirmations go back to the delegate the
        // hosting view installed.
        var previousConfirm = viewModel.Confirm;
        viewModel.Confirm = message => AppDialog.Confirm(this, message, "Depositar en lote");
        Closed += (_, _) => viewModel.Confirm = previousConfirm;
        Closing += (_, e) => {
            if (_viewModel.IsBusy) e.Cancel = true;
        };
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e) {
        if (e.Key != Key.Escape) return;
        Close();
        e.Handled = true;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
