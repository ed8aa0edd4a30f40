/*
 * Sales detraction view that connects its ViewModel to SOL fetches, progress, confirmations and
 * the Llevar dialog. It mirrors the purchases view without the payment, save-file and batch
 * callbacks. The ViewModel is loaded once, on the first `Loaded` event.
 */
using System.Windows;
using Solvedex.Desktop.ViewModels;

namespace Solvedex.Desktop.Views;

public partial class DetraccionesVentasView {
    /// <summary>
    /// Guards against repeated `Loaded` events so the load command runs only once.
    /// </summary>
    private bool _loaded;

    public DetraccionesVentasView(DetraccionesVentasViewModel viewModel) {
        InitializeComponent();
        KpiVisibility.AttachToggle(KpiToggle, "detracciones-ventas", KpiPanel);
        DataContext = viewModel;
        viewModel.LlevarAsientoRequested += OpenLlevarAsientoAsync;
        viewModel.RequestSolFetchAsync = (ruc, user, password, perTributario) => OpenSolFetchAsync(ruc, user, password, perTributario);
        viewModel.RequestSolFetchManyAsync = (ruc, user, password, periods) => DetraccionAnualUi.FetchManyAsync(this, ruc, user, password, periods);
        viewModel.RunWithProgressAsync = (title, work) => DetraccionAnualUi.RunWithProgressAsync(this, title, work);
        viewModel.Confirm = message => AppDialog.Confirm(this, message, "Detracciones de ventas");
    }

    DetraccionesVentasViewModel ViewModel => (DetraccionesVentasViewModel)DataContext;

    private async Task OpenLlevarAsientoAsync() {
        var llevar = ViewModel.CreateDetraccionLlevarViewModel();
        new DetraccionLlevarWindow(llevar) { Owner = Window.GetWindow(this) }.ShowDialog();
        // The ViewModel receives the dialog's instance after it closes, to act on its outcome.
        await ViewModel.AfterLlevarAsientoAsync(llevar);
    }

    private async void View_Loaded(object sender, RoutedEventArgs e) {
        if (_loaded) return;
        _loaded = true;
        await ViewModel.LoadCommand.ExecuteAsync(null);
    }

    private Task<(int Status, string Text)?> OpenSolFetchAsync(string ruc, string user, string password, string perTributario) {
        var fetch = new SolFetchQuery("detracciones", "depósitos de detracciones del periodo",
            new SolMenuTarget("Consulta de detracciones", "55.2.1.1.4", "Consulta de Pago de Detracciones"),
            "carrito.html", string.Empty, string.Empty, null, "POST",
            false, Application.Sunat.SunatDetraccionRequests.ScriptForPeriod(perTributario), 90);
        // Unlike the purchases view, the owner is always the window hosting this view, not the
        // active window.
        var window = new SunatSolLoginWindow(ruc, user, password, [fetch]) { Owner = Window.GetWindow(this), UsePlatformMenu = true };
        window.ShowDialog();
        // Returns null when the window closed without producing the "detracciones" result.
        return Task.FromResult<(int, string)?>(window.FetchResults.TryGetValue("detracciones", out var result)
            ? (result.Status, result.Text)
            : null);
    }
}
