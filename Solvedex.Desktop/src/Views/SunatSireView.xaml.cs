/*
 * Code-behind for the SIRE comparison screen. The constructor plugs callbacks and event handlers
 * into the view model so it can ask for the SOL login, confirmations, other menu screens and
 * column-move decisions without knowing about windows. Row actions read the grid's selected rows
 * and open a child window. After the modal ones close, they call back into the view model so it
 * can refresh. The cierre and receipt viewers open modeless, and all Excel exports share one
 * save-dialog helper that does nothing when the dialog is cancelled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Solvedex.Application.Sunat;
using Solvedex.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace Solvedex.Desktop.Views;

/// <summary>
/// SIRE (SUNAT): propuesta del periodo comparada con FENRINO. Las ventanas que el view model
/// no abre por sí mismo (SOL, llevar, a mano, cierre, visor del comprobante...) se abren aquí.
/// </summary>
public partial class SunatSireView : UserControl
{
    /// <summary>
    /// Needed only to build the cierre view, which takes the factory in its own constructor.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    /// <summary>
    /// Loaded fires again each time the control re-enters the visual tree, so the first load runs once.
    /// </summary>
    private bool _loaded;

    public SunatSireView(SunatSireViewModel viewModel, IServiceScopeFactory scopeFactory)
    {
        InitializeComponent();
        _scopeFactory = scopeFactory;
        DataContext = viewModel;
        // The SOL login returns the portal session token the XML, CDR and PDF downloads need; null
        // when the window closed without one.
        viewModel.RequestSolSessionAsync = (ruc, user, password) =>
        {
            var login = new SunatSolLoginWindow(ruc, user, password) { Owner = Window.GetWindow(this) };
            login.ShowDialog();
            // ShowDialog has already returned here, so the token is final and an already-completed
            // task is enough.
            return Task.FromResult(login.Token);
        };
        viewModel.Confirm = message => AppDialog.Confirm(this, message);
        // The view model's own request passes no explicit rows, the same as the Llevar button.
        viewModel.LlevarRequested += async () => await OpenLlevarAsync(null);
        viewModel.CierreRequested += OpenCierre;
        viewModel.OpenIntegrationsRequested += () => OpenScreen("FENRINO Conexión");
        viewModel.OpenIntegrationOutboxRequested += () => OpenScreen("Cola de integración");
        viewModel.ColumnMovesToConfirm += async proposals => await ConfirmColumnMovesAsync(proposals);
    }

    private SunatSireViewModel ViewModel => (SunatSireViewModel)DataContext;

    private async void View_Loaded(object sender, RoutedEventArgs e)
    {
        if (_loaded) return;
        _loaded = true;
        await ViewModel.LoadCommand.ExecuteAsync(null);
    }

    /// <summary>Abre otra pantalla del menú principal, buscada por su ruta («FENRINO > Conexión»).</summary>
    private void OpenScreen(string path)
    {
        // Nothing opens unless the hosting window's DataContext is the MainViewModel; when the
        // search finds several screens, only the first is activated.
        if (Window.GetWindow(this)?.DataContext is MainViewModel main)
            main.SearchFlat(path).FirstOrDefault()?.Item.ActivateCommand.Execute(null);
    }

    /// <summary>
    /// Items that are not SireComparisonRow are dropped; the list is empty when nothing is
    /// selected.
    /// </summary>
    private List<SireComparisonRow> ChosenRows() => RowsGrid.SelectedItems.OfType<SireComparisonRow>().ToList();

    /// <summary>Sin filas: las faltantes marcadas en la primera columna.</summary>
    private async Task OpenLlevarAsync(IReadOnlyList<SireComparisonRow>? rows)
    {
        // A null view model means nothing can be carried; the view model already said why.
        var vm = ViewModel.CreateLlevarViewModel(rows);
        if (vm is null) return;
        new SireLlevarWindow(vm) { Owner = Window.GetWindow(this) }.ShowDialog();
        // Runs whether the dialog was accepted or cancelled, since ShowDialog's result is ignored,
        // and receives the same view model the window worked on.
        await ViewModel.AfterLlevarAsync(vm);
    }

    private async void Llevar_Click(object sender, RoutedEventArgs e) => await OpenLlevarAsync(null);

    private async void LlevarRows_Click(object sender, RoutedEventArgs e) => await OpenLlevarAsync(ChosenRows());

    private void Cierre_Click(object sender, RoutedEventArgs e) => OpenCierre();

    /// <summary>La revisión del cierre del periodo abierto, en su propia ventana.</summary>
    private void OpenCierre()
    {
        // Without a selected month there is no period to review, so no window opens.
        if (ViewModel.SelectedMonth is not { } month) return;
        var cierre = new SireCierreView(_scopeFactory);
        // The combos mirror the current period, so pressing Review inside the new window
        // recomputes that same period with a fresh view model.
        cierre.MonthCombo.SelectedIndex = month.Number - 1;
        cierre.YearCombo.SelectedItem = ViewModel.SelectedYear;
        var vm = ViewModel.CreateCierreViewModel();
        // This first view model comes from the SIRE view model rather than from Review_Click.
        cierre.ResultPanel.DataContext = vm;
        new Window
        {
            Title = "Cierre SIRE — " + ViewModel.PeriodDisplay,
            Content = cierre,
            Owner = Window.GetWindow(this),
            Width = 1000,
            Height = 700,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        }.Show();
        // Started after Show so the window is visible while the checks run; the task is not
        // awaited.
        _ = vm.LoadCommand.ExecuteAsync(null);
    }

    private async void AddManual_Click(object sender, RoutedEventArgs e) => await OpenManualAsync(null);

    private async void EditManual_Click(object sender, RoutedEventArgs e)
    {
        // Only the first manual row among the selected ones is edited; rows that are not manual
        // are ignored.
        if (ChosenRows().FirstOrDefault(r => r.Manual) is { } row) await OpenManualAsync(row);
    }

    private async Task OpenManualAsync(SireComparisonRow? row)
    {
        var vm = ViewModel.CreateManualViewModel(row);
        if (vm is null) return;
        // The view model refreshes only when the dialog returns true, with a message that depends
        // on whether a row was edited or added.
        if (new SireManualWindow(vm) { Owner = Window.GetWindow(this) }.ShowDialog() == true)
            await ViewModel.AfterManualChangedAsync(vm.IsEdit ? "Comprobante corregido." : "Comprobante agregado.");
    }

    private async void RemoveManual_Click(object sender, RoutedEventArgs e)
    {
        // Same first-manual-row rule as editing; the confirmation names that row's type and
        // document.
        if (ChosenRows().FirstOrDefault(r => r.Manual) is not { } row) return;
        if (!AppDialog.Confirm(this, $"¿Quitar {row.TipoCp} {row.Documento}, que se agregó a mano?", "Quitar")) return;
        await ViewModel.RemoveManualAsync(row);
    }

    private void ViewCpe_Click(object sender, RoutedEventArgs e) => _ = OpenCpeAsync();

    /// <summary>
    /// With no current column the check is false and the viewer does not open.
    /// </summary>
    private void RowsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double click in an editable cell edits it; elsewhere on a row it opens the receipt.
        if (RowsGrid.CurrentColumn?.IsReadOnly == true) _ = OpenCpeAsync();
    }

    /// <summary>Visor del comprobante elegido, con los de la grilla para pasar de uno a otro.</summary>
    private async Task OpenCpeAsync()
    {
        // Snapshot of the displayed rows, so the viewer steps through what the grid showed when it
        // opened.
        var rows = ViewModel.DisplayedRows.ToList();
        if (ViewModel.SelectedRow is not { } row || rows.Count == 0) return;
        // The callbacks let the viewer open files and propose or save glosas and item accounts
        // through the SIRE view model; the option lists are awaited before the window is created.
        var vm = new CpeViewerViewModel(rows, rows.IndexOf(row), ViewModel.IsVentas,
            path => ViewModel.OpenFileCommand.Execute(path),
            ViewModel.ProposeGlosaAsync, ViewModel.SaveGlosaAsync, ViewModel.SaveItemAccountsAsync)
        {
            ChartOptions = await ViewModel.AccountOptionsForBookAsync(),
            AllChartOptions = await ViewModel.ChartOptionsCachedAsync(),
            CostCenterOptions = await ViewModel.CostCenterOptionsCachedAsync(),
        };
        // Modeless, so each click opens another viewer beside the grid.
        new CpeViewerWindow(vm) { Owner = Window.GetWindow(this) }.Show();
    }

    private void PartyAccounts_Click(object sender, RoutedEventArgs e)
    {
        // An empty list only shows a hint; checked rows without RUC are passed to the window
        // separately.
        var targets = ViewModel.CheckedParties();
        if (targets.Count == 0)
        {
            AppDialog.Info(this, "Marca en la primera columna los comprobantes que faltan en FENRINO y vuelve a pulsar.", "Solvedex ERP");
            return;
        }
        new SirePartyAccountsWindow(ViewModel, targets, ViewModel.CheckedWithoutRut(), Window.GetWindow(this)).ShowDialog();
    }

    private void CostCenter_Click(object sender, RoutedEventArgs e) => OpenCostCenter(ViewModel.CostCenterTargets());

    /// <summary>
    /// The other button uses the view model's own targets; this one derives them from the grid
    /// selection.
    /// </summary>
    private void CostCenterRows_Click(object sender, RoutedEventArgs e) => OpenCostCenter(ViewModel.CostCenterTargets(ChosenRows()));

    private void OpenCostCenter(IReadOnlyList<SireComparisonRow> rows)
    {
        if (rows.Count == 0)
        {
            AppDialog.Info(this, "Marca (o elige) comprobantes que faltan en FENRINO y vuelve a pulsar.", "Solvedex ERP");
            return;
        }
        new SireCostCenterWindow(ViewModel, rows, Window.GetWindow(this)).ShowDialog();
    }

    /// <summary>
    /// Both buttons share one call; the flag says whether the selected rows become no gravado
    /// (true) or gravado (false).
    /// </summary>
    private async void NoGravado_Click(object sender, RoutedEventArgs e) => await ViewModel.SetNoGravadoAsync(ChosenRows(), true);

    private async void Gravado_Click(object sender, RoutedEventArgs e) => await ViewModel.SetNoGravadoAsync(ChosenRows(), false);

    private async void Exclude_Click(object sender, RoutedEventArgs e)
    {
        // Already excluded rows are skipped, so the count in the question matches what will
        // change; with none left, nothing is asked.
        var rows = ChosenRows().Where(r => !r.Excluido).ToList();
        if (rows.Count == 0) return;
        if (!AppDialog.Confirm(this,
                $"¿Excluir {rows.Count} comprobante(s)?\n\nNo se verán en la lista ni se llevarán a FENRINO. Con «Ver excluidos» puedes volver a incluirlos.",
                "Excluir"))
            return;
        await ViewModel.SetExcludedAsync(rows, true);
    }

    /// <summary>
    /// Including needs no confirmation; only the selected rows that are excluded are passed,
    /// possibly none.
    /// </summary>
    private async void Include_Click(object sender, RoutedEventArgs e)
        => await ViewModel.SetExcludedAsync(ChosenRows().Where(r => r.Excluido).ToList(), false);

    private async void UseOtherDocAccount_Click(object sender, RoutedEventArgs e)
    {
        // The boxes are cleared only when the view model reports success, so rejected input stays
        // for correction.
        if (await ViewModel.UseOtherDocAccountAsync(OtherAccountBox.Text, OtherCostCenterBox.Text, SaveAsDefaultBox.IsChecked == true))
        {
            OtherAccountBox.Clear();
            OtherCostCenterBox.Clear();
        }
    }

    private void JournalPreview_Click(object sender, RoutedEventArgs e)
    {
        // No window opens when no preview comes back.
        if (ViewModel.CreateLinkedJournalPreview() is { } vm)
            new JournalPreviewWindow(vm) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    /// <summary>
    /// Goes through the view model rather than calling OpenScreen here.
    /// </summary>
    private void Outbox_Click(object sender, RoutedEventArgs e) => ViewModel.RequestOpenIntegrationOutbox();

    /// <summary>Cambios de columnas recordados para el proveedor/cliente: se aplican todos o ninguno.</summary>
    private async Task ConfirmColumnMovesAsync(IReadOnlyList<SunatSireViewModel.ColumnMoveProposal> proposals)
    {
        // At most ten lines are listed; with fourteen proposals the text shows ten and then an
        // ellipsis, while the count still says 14.
        var lines = proposals.Take(10).Select(p =>
            $"• {p.Row.Documento} {p.Row.RazonSocial.Trim()}: {SireColumnMoves.Describe(p.Moves, ViewModel.IsVentas)}");
        var apply = AppDialog.Confirm(this,
            $"Hay {proposals.Count} comprobante(s) con columnas movidas recordadas para su proveedor/cliente:\n\n"
            + string.Join("\n", lines) + (proposals.Count > 10 ? "\n…" : string.Empty)
            + "\n\n¿Aplicarlas? («No» los deja como los manda SUNAT).",
            "Columnas recordadas");
        // All or nothing: Yes passes every proposal as applied and none rejected, and No passes
        // none applied and every proposal rejected.
        await ViewModel.ResolveColumnMoveProposalsAsync(apply ? proposals : [], apply ? [] : proposals);
    }

    private async void ImportCpe_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Importar XML, PDF y CDR de los comprobantes",
            Filter = "Comprobantes (*.xml;*.pdf;*.zip)|*.xml;*.pdf;*.zip|Todos los archivos (*.*)|*.*",
            Multiselect = true,
        };
        if (dialog.ShowDialog() != true) return;
        // Multiselect, so every chosen XML, PDF or ZIP path goes to the view model in one call.
        await ViewModel.ImportCpeAsync(dialog.FileNames);
    }

    private async void Export_Click(object sender, RoutedEventArgs e)
        => await SaveExcelAsync("Guardar la comparación SIRE", ViewModel.SuggestedExportFileName, ViewModel.ExportAsync);

    private async void ExportMissing_Click(object sender, RoutedEventArgs e)
        => await SaveExcelAsync("Guardar los faltantes", ViewModel.SuggestedMissingFileName, ViewModel.ExportMissingAsync);

    private async void ExportMissingApp_Click(object sender, RoutedEventArgs e)
        => await SaveExcelAsync("Guardar el Excel de importación de FENRINO", ViewModel.SuggestedMissingAppFileName, ViewModel.ExportMissingFenrinoAppAsync);

    private async void ExportMissingSire_Click(object sender, RoutedEventArgs e)
        => await SaveExcelAsync("Guardar en el formato «Sire» de FENRINO", ViewModel.SuggestedMissingSireFileName, ViewModel.ExportMissingSireFormatAsync);

    /// <summary>
    /// Shared by the four export buttons: the suggested name seeds the dialog and save gets the
    /// chosen path; a cancelled dialog saves nothing.
    /// </summary>
    private static async Task SaveExcelAsync(string title, string fileName, Func<string, Task> save)
    {
        var dialog = new SaveFileDialog { Title = title, Filter = "Libro de Excel (*.xlsx)|*.xlsx", FileName = fileName };
        if (dialog.ShowDialog() != true) return;
        await save(dialog.FileName);
    }
}
