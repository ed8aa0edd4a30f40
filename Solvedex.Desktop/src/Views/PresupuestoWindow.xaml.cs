/*
 * Code-behind that binds the window to its PresupuestoViewModel, fits the window to the screen,
 * closes it on Escape, starts the view model's load command on Loaded and lets the user drag it by
 * the header.
 */
using System.Windows;
using System.Windows.Input;
using Solvedex.Desktop.ViewModels;
namespace Solvedex.Desktop.Views {
    public partial class PresupuestoWindow : System.Windows.Window {
        public PresupuestoWindow(PresupuestoViewModel viewModel) {
            InitializeComponent();
            base.DataContext = viewModel;
            var WorkArea = SystemParameters.WorkArea;

            // Example: with a work area 900 high and MinHeight 500, a height of 1000 becomes 860.
            // If the work area is smaller than MinHeight, MinHeight is used.
            Height = Math.Min(Height, Math.Max(MinHeight, WorkArea.Height - 40));
            Width = Math.Min(Width, Math.Max(MinWidth, WorkArea.Width - 40));
            base.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; Close(); } };
        }
        PresupuestoViewModel ViewModel => (PresupuestoViewModel)DataContext;
        private async void PresupuestoWindow_Loaded(object sender, RoutedEventArgs e) => await ViewModel.LoadCommand.ExecuteAsync(null);
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
