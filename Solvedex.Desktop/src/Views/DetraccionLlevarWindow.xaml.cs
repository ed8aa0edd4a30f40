/*
 * Dialog that carries detraction entries into FENRINO. It paints first, then loads the ViewModel
 * and fills the bank-account picker. The picker's code is pushed to `CuentaBanco` on every change,
 * on losing focus and again before writing. Writing needs a prepared plan and a user confirmation,
 * plus a second confirmation when FENRINO is open elsewhere. Closing is refused while the
 * ViewModel is busy.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Solvedex.Desktop.ViewModels;

namespace Solvedex.Desktop.Views;

public partial class DetraccionLlevarWindow {
    public DetraccionLlevarWindow(DetraccionLlevarViewModel viewModel) {
        InitializeComponent();
        DataContext = viewModel;
        Loaded += async (_, _) => {
            // Pinta la ventana antes de cargar.
            await Dispatcher.Yield(DispatcherPriority.Background);
            await viewModel.LoadCommand.ExecuteAsync(null);
            // Options are assigned before `SetCode`, and only after loading, so the saved code can
            // match an entry in the loaded chart.
            BancoPicker.Options = viewModel.ChartOptions;
            BancoPicker.SetCode(viewModel.CuentaBanco);
        };
        // El código se vuelca al cambiar y también al perder foco.
        BancoPicker.CodeChanged += (_, _) => viewModel.CuentaBanco = BancoPicker.Code;
        BancoPicker.LostFocus += (_, _) => viewModel.CuentaBanco = BancoPicker.Code;
        Closing += (_, e) => {
            // This also blocks Escape and the close button, because both go through `Close`.
            if (viewModel.IsBusy) e.Cancel = true;
        };
    }

    DetraccionLlevarViewModel ViewModel => (DetraccionLlevarViewModel)DataContext;

    private async void Write_Click(object sender, RoutedEventArgs e) {
        // Re-reads the picker so an edit that has not fired either event is still used for the
        // plan.
        ViewModel.CuentaBanco = BancoPicker.Code;
        var plan = await ViewModel.PrepareWriteAsync();
        // A null plan ends the click without showing any dialog.
        if (plan is null) return;
        if (!AppDialog.Confirm(this, plan.ConfirmMessage, "Grabar en FENRINO"))
            return;
        var writeEvenIfOpen = false;
        if (plan.OpenElsewhere.Count > 0) {
            if (!AppDialog.Confirm(this, $"FENRINO está abierto en: {string.Join(", ", plan.OpenElsewhere)}.{Environment.NewLine}{Environment.NewLine}" +
                    "Es más seguro cerrarlo antes de grabar. ¿Grabar igual?",
                    "FENRINO está abierto"))
                return;
            // The write may proceed while FENRINO is open only after this second explicit
            // confirmation.
            writeEvenIfOpen = true;
        }
        await ViewModel.WriteAsync(plan, writeEvenIfOpen);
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
