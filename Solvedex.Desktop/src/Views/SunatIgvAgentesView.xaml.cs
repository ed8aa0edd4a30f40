/*
 * Backs the IGV retention and perception view by giving its view model four hooks: capture from
 * three SUNAT menus into a folder, a batch fetch built from view-model requests, a carry-over
 * dialog, and a yes/no overwrite prompt. Each login window opens modally and is read after it
 * closes, and the result is wrapped in a completed task. The load command runs on the first Loaded
 * event only, and export runs only when rows are displayed.
 */
using System.Windows;
using System.Windows.Controls;
using Solvedex.Application.Sunat;
using Solvedex.Desktop.ViewModels;
using Microsoft.Win32;

namespace Solvedex.Desktop.Views;

public partial class SunatIgvAgentesView : UserControl
{
    /// <summary>
    /// This flag keeps repeat Loaded events from reloading the view.
    /// </summary>
    private bool _loaded;

    public SunatIgvAgentesView(SunatIgvAgentesViewModel viewModel)
    {
        InitializeComponent();
        KpiVisibility.AttachToggle(KpiToggle, "igv-agentes", KpiPanel);
        DataContext = viewModel;
        viewModel.RequestSolCaptureAsync = OpenSolCaptureAsync;
        viewModel.RequestSolFetchAsync = OpenSolFetchAsync;
        viewModel.LlevarRequested += OpenLlevarAsync;
        // The view model passes the existing name, and the result is the user's yes/no answer.
        viewModel.ConfirmOverwrite = name => AppDialog.Confirm(this, "Ya existe " + name + ". ¿Reemplazarlo?", "Excel");
    }

    private SunatIgvAgentesViewModel ViewModel => (SunatIgvAgentesViewModel)DataContext;

    private async void View_Loaded(object sender, RoutedEventArgs e)
    {
        if (_loaded) return;
        _loaded = true;
        await ViewModel.LoadCommand.ExecuteAsync(null);
    }

    private Task<int> OpenSolCaptureAsync(string ruc, string user, string password, string folder)
    {
        var menus = new[]
        {
            new SolMenuTarget("Mis retenciones y percepciones", "12.8.2.1.2",
                "Consulto mis Retenciones y Percepciones IGV - Sujeto retenido o percibido"),
            new SolMenuTarget("Comprob. de retención", "11.9.7.1.1", "Consulta de Comprobante de Retención"),
            new SolMenuTarget("Comprob. de percepción", "11.9.8.1.1", "Consulta de Comprobante de Percepción"),
        };
        var login = new SunatSolLoginWindow(ruc, user, password, folder, menus) { Owner = Window.GetWindow(this) };
        login.ShowDialog();
        return Task.FromResult(login.CapturedCount);
    }

    /// <summary>
    /// Each request becomes a query under the same key, with a 90-second script timeout. Once the
    /// window closes, an empty result set becomes null. Otherwise the results are copied into a
    /// dictionary of status and text, which can hold fewer keys than there were requests. For
    /// example, 3 requests with 2 results give 2 entries.
    /// </summary>
    private Task<IReadOnlyDictionary<string, (int, string)>?> OpenSolFetchAsync(
        string ruc, string user, string password, IReadOnlyList<SunatAgentRequest> requests)
    {
        var queries = requests.Select(r => new SolFetchQuery(
            r.Key, r.Description,
            new SolMenuTarget(r.Description, r.MenuCode, r.MenuText),
            PagePath: r.PagePath, Endpoint: r.Endpoint, Body: r.Body, ScriptTimeoutSeconds: 90)).ToList();
        var login = new SunatSolLoginWindow(ruc, user, password, queries) { Owner = Window.GetWindow(this) };
        login.ShowDialog();
        return Task.FromResult<IReadOnlyDictionary<string, (int, string)>?>(
            login.FetchResults.Count == 0 ? null
                : login.FetchResults.ToDictionary(kv => kv.Key, kv => (kv.Value.Status, kv.Value.Text)));
    }

    /// <summary>
    /// The view model builds the carry-over model itself, and AfterLlevarAsync runs however the
    /// dialog was closed.
    /// </summary>
    private async Task OpenLlevarAsync()
    {
        var vm = ViewModel.CreateLlevarViewModel();
        var dialog = new IgvAgentLlevarWindow(vm) { Owner = Window.GetWindow(this) };
        dialog.ShowDialog();
        await ViewModel.AfterLlevarAsync(vm);
    }

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        // With nothing displayed, the user gets an info message and no save dialog opens.
        if (ViewModel.DisplayedRows.Count == 0)
        {
            AppDialog.Info(this, "No hay movimientos para exportar.", "Solvedex ERP");
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Guardar retenciones / percepciones",
            Filter = "Libro de Excel (*.xlsx)|*.xlsx",
            FileName = ViewModel.SuggestedExportFileName,
        };
        // Cancelling or closing the save dialog skips the export.
        if (dialog.ShowDialog() != true) return;

        await ViewModel.ExportAsync(dialog.FileName);
    }
}
