/*
 * Backs the received fee-receipts view by handing its view model callbacks that open modal SUNAT
 * login windows, either to capture pages from two menus into a folder or to run one fetch query
 * and return its status and text. Row actions work on the grid's current selection: the context
 * menu shows only the items that apply to it, and exclude, include and the data windows pass the
 * chosen rows to the view model. The view model sits in DataContext and every handler reads it
 * from there, so it must be set before any of them run. The initial load runs on the first Loaded
 * event only.
 */
using System.Windows;
using System.Windows.Controls;
using Solvedex.Application.Sunat;
using Solvedex.Desktop.ViewModels;
using Microsoft.Win32;

namespace Solvedex.Desktop.Views;

public partial class SunatHonorariosView : UserControl
{
    /// <summary>
    /// Loaded can fire again each time the control rejoins the visual tree, so this flag keeps the
    /// load command from running more than once.
    /// </summary>
    private bool _loaded;

    public SunatHonorariosView(SunatHonorariosViewModel viewModel)
    {
        InitializeComponent();
        KpiVisibility.AttachToggle(KpiToggle, "honorarios", KpiPanel);
        // The ViewModel property casts DataContext, so this assignment has to come before any
        // handler or callback uses it.
        DataContext = viewModel;
        viewModel.RequestSolCaptureAsync = OpenSolCaptureAsync;
        // Builds a single query, blocks on the modal login window, and then looks up that query's
        // key among the fetch results. It returns null when the window produced no result for the
        // key.
        viewModel.RequestSolFetchAsync = (ruc, user, password, body) =>
        {
            var query = new SolFetchQuery(
                "rhe_recibidos", "recibos por honorarios recibidos",
                new SolMenuTarget("Consulta Receptor", "11.5.1.1.14", "Consulta Receptor"),
                PagePath: "/ol-ti-itreciboelectronico/",
                Endpoint: "/ol-ti-itreciboelectronico/cpelec001Alias",
                Body: body,
                NextEndpoint: "/ol-ti-itreciboelectronico/listadobusquedarecep1.jsp",
                ScriptTimeoutSeconds: 90);
            var login = new SunatSolLoginWindow(ruc, user, password, [query]) { Owner = Window.GetWindow(this) };
            login.ShowDialog();
            // The cast to a nullable tuple gives both branches of the conditional a common type,
            // so the null branch compiles.
            return Task.FromResult(login.FetchResults.TryGetValue(query.Key, out var r) ? ((int, string)?)(r.Status, r.Text) : null);
        };
        viewModel.LlevarRequested += OpenLlevarAsync;
    }

    /// <summary>
    /// The dialog's result is ignored, so AfterLlevarAsync runs however the window was closed.
    /// </summary>
    private async Task OpenLlevarAsync(IReadOnlyList<HonorarioComparisonRow> rows)
    {
        var vm = ViewModel.CreateLlevarViewModel(rows);
        var dialog = new HonorarioLlevarWindow(vm) { Owner = Window.GetWindow(this) };
        dialog.ShowDialog();
        await ViewModel.AfterLlevarAsync(vm);
    }

    /// <summary>
    /// This cast throws if DataContext is replaced by an object of another type.
    /// </summary>
    private SunatHonorariosViewModel ViewModel => (SunatHonorariosViewModel)DataContext;

    private async void View_Loaded(object sender, RoutedEventArgs e)
    {
        if (_loaded) return;
        _loaded = true;
        await ViewModel.LoadCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// The folder and the two menus go to the login window, and the count it captured is read once
    /// the dialog has closed.
    /// </summary>
    private Task<int> OpenSolCaptureAsync(string ruc, string user, string password, string folder)
    {
        var menus = new[]
        {
            new SolMenuTarget("Recibidos (Consulta Receptor)", "11.5.1.1.14", "Consulta Receptor"),
            new SolMenuTarget("Emitidos (Consulta Emisor)", "11.5.1.1.13", "Consulta Emisor"),
        };
        var login = new SunatSolLoginWindow(ruc, user, password, folder, menus) { Owner = Window.GetWindow(this) };
        login.ShowDialog();
        return Task.FromResult(login.CapturedCount);
    }

    /// <summary>
    /// OfType drops any selected item that is not a comparison row.
    /// </summary>
    private List<HonorarioComparisonRow> ChosenRows()
        => RowsGrid.SelectedItems.OfType<HonorarioComparisonRow>().ToList();

    private void RowsGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        var chosen = ChosenRows();
        // Marking the event handled stops the menu from opening when no row is chosen.
        if (chosen.Count == 0) { e.Handled = true; return; }

        // A selection that mixes excluded and included rows shows both the exclude and the include
        // item.
        ExcludeItem.Visibility = chosen.Any(r => !r.Excluido) ? Visibility.Visible : Visibility.Collapsed;
        IncludeItem.Visibility = chosen.Any(r => r.Excluido) ? Visibility.Visible : Visibility.Collapsed;

        // The header follows this count. For example, 3 rows where CanLlevar is true give "estos 3
        // recibos…", and exactly 1 gives the singular text.
        var llevables = chosen.Count(r => r.CanLlevar);
        LlevarRowItem.Visibility = llevables > 0 ? Visibility.Visible : Visibility.Collapsed;
        LlevarRowItem.Header = llevables == 1
            ? "Llevar a FENRINO este recibo…"
            : $"Llevar a FENRINO estos {llevables} recibos…";
        DatosRowItem.Visibility = llevables > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void LlevarRow_Click(object sender, RoutedEventArgs e)
    {
        // Only rows that can be carried over are passed on. If none of the chosen rows qualify,
        // nothing opens.
        var rows = ChosenRows().Where(r => r.CanLlevar).ToList();
        if (rows.Count > 0) await OpenLlevarAsync(rows);
    }

    // --- acciones del botón «Datos» ---
    private void Datos_Click(object sender, RoutedEventArgs e) => OpenDatos(ViewModel.DatosTargets(ChosenRows()));

    /// <summary>
    /// Unlike the Datos button, which lets the view model pick targets through DatosTargets, this
    /// row action uses only the chosen rows that can be carried over.
    /// </summary>
    private void DatosRow_Click(object sender, RoutedEventArgs e)
        => OpenDatos(ChosenRows().Where(r => r.CanLlevar).ToList());

    private void OpenDatos(IReadOnlyList<HonorarioComparisonRow> rows)
    {
        // An empty list shows a hint and opens no window.
        if (rows.Count == 0)
        {
            AppDialog.Info(this, "Marca en la primera columna los recibos que faltan en FENRINO (o elige uno) y vuelve a pulsar «Datos».", "Solvedex ERP");
            return;
        }

        new HonorarioDatosWindow(ViewModel, rows) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private async void Exclude_Click(object sender, RoutedEventArgs e)
    {
        // Only rows that are not yet excluded are affected. The singular message names the first
        // row's Recibo and Nombre.
        var rows = ChosenRows().Where(r => !r.Excluido).ToList();
        if (rows.Count == 0) return;

        if (!AppDialog.Confirm(this,
            rows.Count == 1
                ? $"¿Excluir el recibo {rows[0].Recibo} ({rows[0].Nombre})?\n\nNo se verá en la lista, no contará en los totales ni se llevará a FENRINO, aunque SUNAT lo vuelva a traer. Con «Ver excluidos» puedes volver a incluirlo."
                : $"¿Excluir {rows.Count} recibos?\n\nNo se verán en la lista, no contarán en los totales ni se llevarán a FENRINO, aunque SUNAT los vuelva a traer. Con «Ver excluidos» puedes volver a incluirlos.",
            "Excluir"))
            return;

        // This runs only after the user confirms.
        await ViewModel.SetExcludedAsync(rows, true);
    }

    private async void Include_Click(object sender, RoutedEventArgs e)
    {
        // Unlike exclusion, re-including rows asks for no confirmation.
        var rows = ChosenRows().Where(r => r.Excluido).ToList();
        await ViewModel.SetExcludedAsync(rows, false);
    }

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        // The check uses the displayed rows, so the info message appears whenever the visible list
        // is empty.
        if (ViewModel.DisplayedRows.Count == 0)
        {
            AppDialog.Info(this, "No hay recibos para exportar.", "Solvedex ERP");
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Guardar recibos por honorarios",
            Filter = "Libro de Excel (*.xlsx)|*.xlsx",
            FileName = ViewModel.SuggestedExportFileName,
        };
        // ShowDialog returns a nullable bool, and both cancel (false) and close (null) skip the
        // export.
        if (dialog.ShowDialog() != true) return;

        await ViewModel.ExportAsync(dialog.FileName);
    }
}
