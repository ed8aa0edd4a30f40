/*
 * Purchase detraction view that connects its ViewModel's UI callbacks and events to windows and
 * dialogs. These cover the single-period SOL fetch, the multi-period fetch and progress via
 * `DetraccionAnualUi`, a SOL window for payments with a capture folder, confirmations, a save-file
 * dialog, and the Llevar and Lote dialogs. All callbacks are set in the constructor, before the
 * ViewModel is loaded. Loading runs only on the first `Loaded` event.
 */
using System.Windows;
using Solvedex.Desktop.ViewModels;
using Microsoft.Win32;

namespace Solvedex.Desktop.Views;

public partial class DetraccionesComprasView {
    /// <summary>
    /// WPF can raise `Loaded` more than once when the view is re-attached, so this flag keeps
    /// `LoadCommand` to a single run.
    /// </summary>
    private bool _loaded;

    public DetraccionesComprasView(DetraccionesComprasViewModel viewModel) {
        InitializeComponent();
        KpiVisibility.AttachToggle(KpiToggle, "detracciones-compras", KpiPanel);
        DataContext = viewModel;
        viewModel.LlevarAsientoRequested += OpenLlevarAsientoAsync;
        viewModel.RequestSolFetchAsync = (ruc, user, password, perTributario) => OpenSolFetchAsync(ruc, user, password, perTributario);
        viewModel.RequestSolFetchManyAsync = (ruc, user, password, periods) => DetraccionAnualUi.FetchManyAsync(this, ruc, user, password, periods);
        viewModel.RunWithProgressAsync = (title, work) => DetraccionAnualUi.RunWithProgressAsync(this, title, work);
        viewModel.RequestSolOpenAsync = (ruc, user, password, captureFolder) => OpenSolForPaymentAsync(ruc, user, password, captureFolder);
        viewModel.Confirm = message => AppDialog.Confirm(this, message, "Detracciones");
        viewModel.RequestSavePath = AskSavePath;
        viewModel.LoteRequested += OpenLote;
    }

    DetraccionesComprasViewModel ViewModel => (DetraccionesComprasViewModel)DataContext;

    private async Task OpenLlevarAsientoAsync() {
        var llevar = ViewModel.CreateDetraccionLlevarViewModel();
        new DetraccionLlevarWindow(llevar) { Owner = Window.GetWindow(this) }.ShowDialog();
        // Runs after the modal dialog closes, handing back the same instance so the ViewModel can
        // read what the dialog did.
        await ViewModel.AfterLlevarAsientoAsync(llevar);
    }

    private async void View_Loaded(object sender, RoutedEventArgs e) {
        if (_loaded) return;
        _loaded = true;
        await ViewModel.LoadCommand.ExecuteAsync(null);
    }

    private void OpenLote() {
        new DetraccionLoteWindow(ViewModel) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    /// <summary>
    /// The query id "detracciones" is the key looked up below; the result is null when the window
    /// closes without that key.
    /// </summary>
    private Task<(int Status, string Text)?> OpenSolFetchAsync(string ruc, string user, string password, string perTributario) {
        var fetch = new SolFetchQuery("detracciones", "depósitos de detracciones del periodo",
            new SolMenuTarget("Consulta de detracciones", "55.2.1.1.4", "Consulta de Pago de Detracciones"),
            "carrito.html", string.Empty, string.Empty, null, "POST",
            false, Application.Sunat.SunatDetraccionRequests.ScriptForPeriod(perTributario), 90);
        var owner = System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Window.GetWindow(this);
        var window = new SunatSolLoginWindow(ruc, user, password, [fetch]) { Owner = owner, UsePlatformMenu = true };
        window.ShowDialog();
        return Task.FromResult<(int, string)?>(window.FetchResults.TryGetValue("detracciones", out var result)
            ? (result.Status, result.Text)
            : null);
    }

    private Task OpenSolForPaymentAsync(string ruc, string user, string password, string captureFolder) {
        // Offers both the bulk-payment menu and the payment query. This constructor takes a
        // capture folder instead of fetch queries.
        SolMenuTarget[] menus = [
            new("Pago masivo de detracciones", "#detracciones-pago-masivo", "Pago Masivo de Detracciones"),
            new("Consulta de detracciones", "55.2.1.1.4", "Consulta de Pago de Detracciones")
        ];
        var owner = System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Window.GetWindow(this);
        new SunatSolLoginWindow(ruc, user, password, captureFolder, menus) { Owner = owner, UsePlatformMenu = true }.ShowDialog();
        return Task.CompletedTask;
    }

    private string? AskSavePath(string fileName, string folder) {
        var dialog = new SaveFileDialog {
            Title = "Guardar el archivo de pago masivo de detracciones",
            Filter = "Archivo de texto (*.txt)|*.txt",
            FileName = fileName,
            InitialDirectory = folder
        };

        // `ShowDialog` returns a nullable bool; only true yields a path, so cancelling or closing
        // gives null.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }
}
