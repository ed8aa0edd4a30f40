/*
 * Connects the Buzón view model to SOL login windows. The constructor hands the view model four
 * callbacks, which it uses to capture a session, fetch the notification and message lists, or open
 * a browsing window for the Buzón or the SUNAFIL casilla. Capture and fetch open a modal window
 * that this view owns and block until it closes, then wrap its results in an already completed
 * task. Browsing windows are modeless and held in static fields, so every instance of this view
 * shares one browsing window per casilla. Grid double clicks and the export button pass through to
 * view model commands.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Solvedex.Application.Sunat;
using Microsoft.Win32;
using Solvedex.Desktop.ViewModels;

namespace Solvedex.Desktop.Views;

/// <summary>
/// «Buzón Electrónico» del portal SUNAT. Abre la sesión SOL, consulta notificaciones y
/// mensajes del buzón y los exporta a Excel.
/// </summary>
public partial class SunatBuzonView : UserControl
{
    // Portal de la Casilla Electrónica de SUNAFIL, al que se entra con la clave SOL.
    private const string SunafilUrl = "https://casillaelectronica.sunafil.gob.pe/";

    /// <summary>
    /// Set on the first Loaded event, so later Loaded events (which fire again whenever the control
    /// rejoins the visual tree) do not rerun the load command.
    /// </summary>
    private bool _loaded;

    // Cada casilla tiene su propia ventana no modal; si ya está abierta, se trae al frente.
    private static SunatSolLoginWindow? _browseWindow;
    private static SunatSolLoginWindow? _sunafilWindow;

    public SunatBuzonView(SunatBuzonViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // The view model reaches the login windows only through these delegates, and they are
        // assigned here, before Loaded runs the load command.
        viewModel.RequestSolCaptureAsync = OpenSolCaptureAsync;
        viewModel.RequestBuzonFetchAsync = OpenBuzonFetchAsync;
        viewModel.RequestBuzonBrowseAsync = OpenBuzonBrowseAsync;
        viewModel.RequestSunafilBrowseAsync = OpenSunafilBrowseAsync;
    }

    /// <summary>
    /// Casts DataContext back to the view model set in the constructor, so replacing DataContext
    /// with another type makes this property throw.
    /// </summary>
    private SunatBuzonViewModel ViewModel => (SunatBuzonViewModel)DataContext;

    private async void View_Loaded(object sender, RoutedEventArgs e)
    {
        if (_loaded)
        {
            return;
        }

        _loaded = true;
        await ViewModel.LoadCommand.ExecuteAsync(null);
    }

    private Task<IReadOnlyDictionary<string, (int Status, string Text)>?> OpenBuzonFetchAsync(string ruc, string user, string password)
    {
        var target = new SolMenuTarget(
            Label: "Buzón Electrónico",
            Code: "#aOpcionBuzon",
            MenuText: null);
        // Both queries share the same menu target and page path and differ only in key and in the
        // ListUrl argument: 2 for notifications, 1 for messages.
        var queries = new[]
        {
            new SolFetchQuery(
                Key: "buzon_notificaciones",
                Description: "notificaciones del Buzón SOL",
                Target: target,
                PagePath: "/ol-ti-itvisornoti/visor/",
                Endpoint: BuzonRequests.ListUrl(2),
                Body: string.Empty),
            new SolFetchQuery(
                Key: "buzon_mensajes",
                Description: "mensajes del Buzón SOL",
                Target: target,
                PagePath: "/ol-ti-itvisornoti/visor/",
                Endpoint: BuzonRequests.ListUrl(1),
                Body: string.Empty)
        };
        var window = new SunatSolLoginWindow(ruc, user, password, queries)
        {
            Owner = Window.GetWindow(this)
        };
        // ShowDialog blocks until the login window closes, so FetchResults is final when it is
        // read below and the returned task is already complete.
        window.ShowDialog();
        // An empty result set becomes null rather than an empty dictionary; otherwise each entry
        // is copied into a new dictionary keyed by query key, such as buzon_notificaciones.
        return Task.FromResult<IReadOnlyDictionary<string, (int Status, string Text)>?>(
            window.FetchResults.Count == 0
                ? null
                : window.FetchResults.ToDictionary(kv => kv.Key, kv => (kv.Value.Status, kv.Value.Text)));
    }

    private Task OpenBuzonBrowseAsync(string ruc, string user, string password)
    {
        // Checks IsLoaded, not just null, so a stored window that is no longer loaded is replaced
        // instead of activated.
        if (_browseWindow is { IsLoaded: true })
        {
            if (_browseWindow.WindowState == WindowState.Minimized)
            {
                _browseWindow.WindowState = WindowState.Normal;
            }

            _browseWindow.Activate();
            return Task.CompletedTask;
        }

        var window = SunatSolLoginWindow.ForBrowsing(ruc, user, password, new SolMenuTarget(
            Label: "Buzón Electrónico",
            Code: "#aOpcionBuzon",
            MenuText: null));
        // The identity check stops a late Closed event from an older window from clearing the
        // reference to a newer one.
        window.Closed += (_, _) =>
        {
            if (ReferenceEquals(_browseWindow, window))
            {
                _browseWindow = null;
            }
        };
        _browseWindow = window;
        // Show returns at once, unlike ShowDialog, so the task completes while the window stays
        // open, and the window has no Owner.
        window.Show();
        return Task.CompletedTask;
    }

    private async void MessagesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source)
        {
            return;
        }

        // ContainerFromElement walks up from the clicked element to its row; clicks on headers, on
        // blank space or on rows whose item is not a BuzonMessage find nothing and are ignored.
        if (ItemsControl.ContainerFromElement(MessagesGrid, source) is DataGridRow { Item: BuzonMessage message })
        {
            await ViewModel.OpenMessageCommand.ExecuteAsync(message);
        }
    }

    private Task OpenSunafilBrowseAsync(string ruc, string user, string password)
    {
        // Follows the same single-window rule as the Buzón browser, but uses its own static field,
        // so both casillas can be open at the same time.
        if (_sunafilWindow is { IsLoaded: true })
        {
            if (_sunafilWindow.WindowState == WindowState.Minimized)
            {
                _sunafilWindow.WindowState = WindowState.Normal;
            }

            _sunafilWindow.Activate();
            return Task.CompletedTask;
        }

        var window = SunatSolLoginWindow.ForBrowsing(ruc, user, password, new SolMenuTarget(
            Label: "Casilla SUNAFIL",
            Code: SunafilUrl,
            MenuText: null));
        window.Closed += (_, _) =>
        {
            if (ReferenceEquals(_sunafilWindow, window))
            {
                _sunafilWindow = null;
            }
        };
        _sunafilWindow = window;
        window.Show();
        return Task.CompletedTask;
    }

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        // With no rows, the user is told to run the check first and no save dialog appears.
        if (ViewModel.DisplayedRows.Count == 0)
        {
            AppDialog.Info(this, "No hay notificaciones para exportar. Pulsa «Revisar buzón».", "Solvedex ERP");
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Guardar bandeja del Buzón SOL",
            Filter = "Libro de Excel (*.xlsx)|*.xlsx",
            FileName = $"BuzonSOL_{DateTime.Now:yyyyMMdd}.xlsx"
        };
        // ShowDialog returns false or null on cancel, and only an explicit true goes on to export.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        await ViewModel.ExportAsync(dialog.FileName);
    }

    // Captura la sesión SOL del buzón o, si se pide el área "sunafil", de la casilla SUNAFIL.
    private Task<int> OpenSolCaptureAsync(string ruc, string user, string password, string folder, string area)
    {
        // The comparison is exact and case-sensitive, so any other area value, including null,
        // selects the Buzón target.
        var targets = area == "sunafil"
            ? new[] { new SolMenuTarget("Casilla SUNAFIL", SunafilUrl, null) }
            : new[] { new SolMenuTarget("Buzón Electrónico", "#aOpcionBuzon", null) };
        var window = new SunatSolLoginWindow(ruc, user, password, folder, targets)
        {
            Owner = Window.GetWindow(this)
        };
        window.ShowDialog();
        return Task.FromResult(window.CapturedCount);
    }
}
