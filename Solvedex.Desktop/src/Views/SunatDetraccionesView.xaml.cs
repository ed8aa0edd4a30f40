/*
 * Connects the detracciones view model to modal SOL login windows. The constructor hands it two
 * callbacks: one captures the session for the detracciones query, and the other runs a scripted
 * fetch for a tax period. Both windows navigate through the platform menu and block until they are
 * closed, and their results are returned as completed tasks. Loading runs once, and export goes
 * through a save dialog.
 */
using System.Windows;
using System.Windows.Controls;
using Solvedex.Application.Sunat;
using Microsoft.Win32;
using Solvedex.Desktop.ViewModels;

namespace Solvedex.Desktop.Views;

/// <summary>
/// «Detracciones» del portal SUNAT. Abre la sesión SOL, consulta los depósitos de
/// detracciones del periodo y exporta los comprobantes a Excel.
/// </summary>
public partial class SunatDetraccionesView : UserControl
{
    /// <summary>
    /// Only the first Loaded event runs the load command, so showing the control again does not
    /// reload.
    /// </summary>
    private bool _loaded;

    public SunatDetraccionesView(SunatDetraccionesViewModel viewModel)
    {
        InitializeComponent();
        KpiVisibility.AttachToggle(KpiToggle, "igv-detracciones", KpiPanel);
        DataContext = viewModel;
        viewModel.RequestSolCaptureAsync = OpenSolCaptureAsync;
        viewModel.RequestSolFetchAsync = OpenSolFetchAsync;
    }

    private SunatDetraccionesViewModel ViewModel => (SunatDetraccionesViewModel)DataContext;

    private async void View_Loaded(object sender, RoutedEventArgs e)
    {
        if (_loaded)
        {
            return;
        }

        _loaded = true;
        await ViewModel.LoadCommand.ExecuteAsync(null);
    }

    private Task<int> OpenSolCaptureAsync(string ruc, string user, string password, string folder)
    {
        var targets = new[] { new SolMenuTarget("Consulta de detracciones", "55.2.1.1.4", "Consulta de Pago de Detracciones") };
        var window = new SunatSolLoginWindow(ruc, user, password, folder, targets)
        {
            Owner = Window.GetWindow(this),
            // La consulta se alcanza por el menú de la plataforma, así que se deja desplegarse.
            UsePlatformMenu = true
        };
        window.ShowDialog();
        return Task.FromResult(window.CapturedCount);
    }

    // Abre la consulta SOL del periodo indicado y devuelve la respuesta capturada, si la hubo.
    private Task<(int Status, string Text)?> OpenSolFetchAsync(string ruc, string user, string password, string perTributario)
    {
        // Endpoint and body stay empty, and the period reaches the window only through the script
        // built by ScriptForPeriod; the key detracciones must match the TryGetValue lookup below.
        var openQuery = new SolFetchQuery(
            "detracciones",
            "depósitos de detracciones del periodo",
            new SolMenuTarget("Consulta de detracciones", "55.2.1.1.4", "Consulta de Pago de Detracciones"),
            "carrito.html",
            string.Empty,
            string.Empty,
            NextEndpoint: null,
            Method: "POST",
            JsonPages: false,
            Script: SunatDetraccionRequests.ScriptForPeriod(perTributario));
        var window = new SunatSolLoginWindow(ruc, user, password, [openQuery])
        {
            Owner = Window.GetWindow(this),
            UsePlatformMenu = true
        };
        // Once the modal window closes, a missing detracciones entry gives null, so callers can
        // tell "no response" apart from a response with any status.
        window.ShowDialog();
        (int Status, string Text)? result = window.FetchResults.TryGetValue("detracciones", out var fetched)
            ? (fetched.Status, fetched.Text)
            : null;
        return Task.FromResult(result);
    }

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel.DisplayedRows.Count == 0)
        {
            AppDialog.Info(this, "No hay comprobantes para exportar.", "Solvedex ERP");
            return;
        }

        // The suggested file name comes from the view model, and cancelling the dialog returns
        // without exporting.
        var dialog = new SaveFileDialog
        {
            Title = "Guardar detracciones",
            Filter = "Libro de Excel (*.xlsx)|*.xlsx",
            FileName = ViewModel.SuggestedExportFileName
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        await ViewModel.ExportAsync(dialog.FileName);
    }
}
