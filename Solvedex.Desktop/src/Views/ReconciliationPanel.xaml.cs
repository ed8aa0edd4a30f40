/*
 * Runs the side panel that links the transaction held by ReconciliationLinkViewModel to the rows
 * the user has marked. Most of its logic lives in LinkAndNext_Click. When SIRE rows are marked,
 * RegisterSireAsync first writes them to FENRINO. It groups them with Groups and drives one
 * HonorarioLlevarViewModel or SireLlevarViewModel per group, then checks that they show up among
 * the pendings. Only after that does the view model's link command run. The rest are row-toggle,
 * mouse-wheel and account-search handlers, plus events the hosting frame listens to.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Solvedex.Application.Sunat;
using Solvedex.Desktop.ViewModels;
using Solvedex.Domain.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace Solvedex.Desktop.Views;

public partial class ReconciliationPanel : UserControl
{
    /// <summary>
    /// Passed to every llevar view model and to the journal preview, and used to open short scopes
    /// to resolve ICompanyContext.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    public ReconciliationPanel(ReconciliationLinkViewModel viewModel, IServiceScopeFactory scopeFactory)
    {
        InitializeComponent();
        DataContext = viewModel;
        _scopeFactory = scopeFactory;
        // The view model gets a callback, so its delete confirmation shows as a dialog owned by
        // this panel and returns the user's answer.
        viewModel.ConfirmDeleteLink = message => AppDialog.Confirm(this, message, "Quitar vínculo");
        // The view model raises this event to have the panel open the «Llevar a FENRINO» windows
        // for given rows.
        viewModel.SireRevisarRequested += OpenSireLlevarAsync;
    }

    /// <summary>
    /// Agrupa las filas marcadas por tipo (Honorarios o SIRE), libro y periodo.
    /// </summary>
    private static IEnumerable<IGrouping<(bool Honorario, SireBook Book, string Periodo), PanelSireRow>> Groups(
        IReadOnlyList<PanelSireRow> rows)
        => rows.GroupBy(r => (Honorario: r.Honorario != null, r.Book, r.Periodo));

    /// <summary>Abre la ventana de llevar que corresponde al grupo, preseleccionado el movimiento.</summary>
    private async Task OpenSireLlevarAsync(IReadOnlyList<PanelSireRow> rows)
    {
        // The groups are shown one after another as modal windows, and their write flags are
        // OR'ed. A write in any single group makes this true.
        var changed = false;
        try
        {
            foreach (var group in Groups(rows))
            {
                // Rows in a group share Periodo and Book through the grouping key. PeriodDisplay
                // is taken from the first row.
                var first = group.First();
                if (group.Key.Honorario)
                {
                    // The current transaction's id is preselected in the window.
                    var vm = new HonorarioLlevarViewModel(_scopeFactory, first.Periodo, first.PeriodDisplay,
                        group.Select(r => r.Honorario!).ToList())
                    { PreselectedTransactionId = ViewModel.Transaction.Id };
                    var window = new HonorarioLlevarWindow(vm) { Owner = Window.GetWindow(this) };
                    window.ShowDialog();
                    changed |= vm.Wrote;
                }
                else
                {
                    // ICompanyContext is resolved from a scope that is disposed right away, and
                    // the resolved reference is used after that.
                    ICompanyContext company;
                    using (var scope = _scopeFactory.CreateScope())
                        company = scope.ServiceProvider.GetRequiredService<ICompanyContext>();
                    var vm = new SireLlevarViewModel(_scopeFactory, company, first.Book, first.Periodo,
                        first.PeriodDisplay, group.Select(r => r.Row).ToList())
                    { PreselectedTransactionId = ViewModel.Transaction.Id };
                    var window = new SireLlevarWindow(vm) { Owner = Window.GetWindow(this) };
                    window.ShowDialog();
                    changed |= vm.WroteSomething;
                }
            }
        }
        catch (System.Exception ex)
        {
            // An exception stops the remaining groups from opening. The user sees the message, and
            // the code still falls through to the refresh below.
            Serilog.Log.Error(ex, "Vinculación: no se pudo llevar el comprobante de SIRE");
            AppDialog.Info(this, "No se pudo abrir «Llevar a FENRINO»: " + ex.Message, "Solvedex ERP");
        }
        // Runs on both the success and the failure path, with whatever was written before any
        // failure.
        await ViewModel.AfterSireLlevarAsync(changed);
    }

    /// <summary>
    /// Registra en FENRINO lo marcado de SIRE que aún no existe, antes de vincularlo. Usa las mismas
    /// primitivas que el flujo de «Llevar a FENRINO», sin el envío directo.
    /// </summary>
    private async Task<bool> RegisterSireAsync(IReadOnlyList<PanelSireRow> rows)
    {
        // Every group is loaded and prepared first. Nothing is written until all groups have a
        // plan and the user has confirmed.
        var vm = ViewModel;
        vm.IsBusy = true;
        vm.BusyText = "Preparando los comprobantes de SIRE marcados…";
        var groups = new List<RegisterGroup>();
        // Each progress handler adds its unsubscribe step here. The finally block detaches all of
        // them on every exit path, early returns included.
        var cleanups = new List<Action>();
        try
        {
            foreach (var group in Groups(rows))
            {
                var first = group.First();
                var groupRows = group.ToList();
                if (group.Key.Honorario)
                {
                    var honorario = new HonorarioLlevarViewModel(_scopeFactory, first.Periodo, first.PeriodDisplay,
                        group.Select(r => r.Honorario!).ToList())
                    { RegisterOnly = true, SkipDirectSend = true };
                    // Forwards the view model's progress to the panel's busy text. Empty messages
                    // are ignored, so the previous text stays on screen.
                    PropertyChangedEventHandler onProgress = (_, e) =>
                    {
                        if (e.PropertyName == nameof(HonorarioLlevarViewModel.ProgressMessage)
                            && honorario.ProgressMessage.Length > 0)
                            vm.BusyText = honorario.ProgressMessage;
                    };
                    honorario.PropertyChanged += onProgress;
                    cleanups.Add(() => honorario.PropertyChanged -= onProgress);
                    // The load must finish before DirectWriteProblem and PrepareWriteAsync are
                    // consulted.
                    await honorario.LoadCommand.ExecuteAsync(null);
                    // A missing piece of data in any group abandons the whole registration,
                    // including groups already prepared. All marked rows, not only this group's,
                    // are then handed to the «Llevar» windows, and false means nothing gets
                    // linked.
                    var problem = honorario.DirectWriteProblem();
                    if (problem != null)
                    {
                        vm.IsBusy = false;
                        AppDialog.Info(this,
                            "Antes de vincular hay que registrarlo en FENRINO, y falta un dato: " + problem
                            + Environment.NewLine + Environment.NewLine
                            + "Se abre «Llevar a FENRINO» con los marcados para completarlo.", "Vincular");
                        await OpenSireLlevarAsync(rows);
                        return false;
                    }
                    vm.BusyText = "Preparando los asientos…";
                    // A null plan means preparation failed. The view model's status message is
                    // shown, or a generic text if it is empty.
                    var honorarioPlan = await honorario.PrepareWriteAsync();
                    if (honorarioPlan == null)
                    {
                        vm.IsBusy = false;
                        AppDialog.Warning(this, honorario.StatusMessage.Length > 0
                            ? honorario.StatusMessage : "No se pudo preparar el asiento.", "Vincular");
                        return false;
                    }
                    // Stores the group's write delegate together with a getter. After the write,
                    // the getter reads the status message, the error flag and the Wrote flag.
                    groups.Add(new RegisterGroup(groupRows, honorario.DirectSummary, honorarioPlan,
                        honorario.WriteAsync, () => (honorario.StatusMessage, honorario.StatusIsError, honorario.Wrote)));
                }
                else
                {
                    // Same sequence as the Honorarios branch, but for a SIRE book group. The
                    // company context is needed by this view model, and completion is read from
                    // WroteSomething.
                    ICompanyContext company;
                    using (var scope = _scopeFactory.CreateScope())
                        company = scope.ServiceProvider.GetRequiredService<ICompanyContext>();
                    var llevar = new SireLlevarViewModel(_scopeFactory, company, first.Book,
                            first.Periodo, first.PeriodDisplay, group.Select(r => r.Row).ToList())
                    { RegisterOnly = true, SkipDirectSend = true };
                    PropertyChangedEventHandler onProgress = (_, e) =>
                    {
                        if (e.PropertyName == nameof(SireLlevarViewModel.ProgressMessage)
                            && llevar.ProgressMessage.Length > 0)
                            vm.BusyText = llevar.ProgressMessage;
                    };
                    llevar.PropertyChanged += onProgress;
                    cleanups.Add(() => llevar.PropertyChanged -= onProgress);
                    await llevar.LoadCommand.ExecuteAsync(null);
                    var problem = llevar.DirectWriteProblem();
                    if (problem != null)
                    {
                        vm.IsBusy = false;
                        AppDialog.Info(this,
                            "Antes de vincular hay que registrarlo en FENRINO, y falta un dato: " + problem
                            + Environment.NewLine + Environment.NewLine
                            + "Se abre «Llevar a FENRINO» con los marcados para completarlo.", "Vincular");
                        await OpenSireLlevarAsync(rows);
                        return false;
                    }
                    vm.BusyText = "Preparando los asientos…";
                    var plan = await llevar.PrepareWriteAsync();
                    if (plan == null)
                    {
                        vm.IsBusy = false;
                        AppDialog.Warning(this, llevar.StatusMessage.Length > 0
                            ? llevar.StatusMessage : "No se pudo preparar el asiento.", "Vincular");
                        return false;
                    }
                    groups.Add(new RegisterGroup(groupRows, llevar.DirectSummary, plan,
                        llevar.WriteAsync, () => (llevar.StatusMessage, llevar.StatusIsError, llevar.WroteSomething)));
                }
            }
            // Busy is cleared so that the confirmation dialogs are not shown over a busy panel.
            vm.IsBusy = false;

            // Groups may report the same place where FENRINO is open, so each place is listed only
            // once.
            var opened = groups.SelectMany(g => g.Plan.OpenElsewhere).Distinct().ToList();
            // Lists each group's summary and the panel balance. Declining returns false before
            // anything is written.
            if (!AppDialog.Confirm(this,
                    "Estos comprobantes aún no están en FENRINO. Se registrarán y luego se vincularán a "
                    + "este movimiento junto con lo demás marcado:"
                    + Environment.NewLine + Environment.NewLine
                    + string.Join(Environment.NewLine, groups.Select(g => g.Summary))
                    + Environment.NewLine + Environment.NewLine
                    + vm.PanelBalanceText
                    + Environment.NewLine + Environment.NewLine + "¿Registrar en FENRINO y vincular?", "Vincular"))
                return false;
            // Write receives true only after the user has confirmed saving while FENRINO is open
            // elsewhere.
            var acknowledged = false;
            // A second confirmation appears only when some plan reports FENRINO open elsewhere.
            // Declining it also leaves everything unwritten.
            if (opened.Count > 0)
            {
                if (!AppDialog.Confirm(this,
                        $"FENRINO está abierto en: {string.Join(", ", opened)}.{Environment.NewLine}{Environment.NewLine}"
                        + "Es más seguro cerrarlo antes de grabar. ¿Grabar igual?", "FENRINO está abierto"))
                    return false;
                acknowledged = true;
            }

            vm.IsBusy = true;
            vm.BusyText = "Registrando en FENRINO…";
            var registered = new List<PanelSireRow>();
            var errors = new List<string>();
            // Groups are written in order, and a failing group does not stop the ones after it.
            foreach (var group in groups)
            {
                await group.Write(group.Plan, acknowledged);
                var (message, isError, done) = group.Result();
                if (done)
                    registered.AddRange(group.Rows);
                // A group counts as registered when done, and as an error when flagged or not
                // done. Example: group one done, group two not done gives registered = group one's
                // rows, one error, and a false return later on.
                if (isError || !done)
                    errors.Add(message.Length > 0 ? message : "No se registró.");
            }

            // With nothing written, only the collected errors are shown.
            if (registered.Count == 0)
            {
                vm.IsBusy = false;
                AppDialog.Warning(this, string.Join(Environment.NewLine + Environment.NewLine, errors), "Vincular");
                return false;
            }

            vm.BusyText = "Trayendo los pendientes de FENRINO…";
            // Registered rows must appear among the FENRINO pendings before linking. Any that are
            // still missing block the link even though the others were written.
            var missing = await vm.CheckRegisteredSireAsync(registered);
            vm.IsBusy = false;
            // Any error or missing row returns false, even though some rows are already in
            // FENRINO. The user then reviews the list and links again.
            if (errors.Count > 0 || missing.Count > 0)
            {
                AppDialog.Warning(this, string.Join(Environment.NewLine + Environment.NewLine,
                    errors.Concat(missing.Count > 0
                        ? new[] { "Se registraron, pero no aparecen aún en los pendientes: "
                            + string.Join(", ", missing) + ". Revisa la lista antes de vincular." }
                        : [])), "Vincular");
                return false;
            }
            // Reached only when every group wrote and every registered row was found among the
            // pendings.
            return true;
        }
        catch (System.Exception ex)
        {
            Serilog.Log.Error(ex, "Vinculación: no se pudieron registrar en FENRINO los comprobantes de SIRE");
            vm.IsBusy = false;
            AppDialog.Warning(this, "No se pudo registrar en FENRINO: " + ex.Message, "Vincular");
            return false;
        }
        finally
        {
            // Restores the default busy text and clears busy whatever path ended the method.
            foreach (var cleanup in cleanups)
                cleanup();
            vm.IsBusy = false;
            vm.BusyText = "Procesando…";
        }
    }

    /// <summary>Hacer clic en cualquier parte de la fila la marca o la desmarca.</summary>
    private void SireRow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the clicked element to the row. If a CheckBox lies on the way, the
        // checkbox keeps its own click, so the row is not toggled twice.
        for (DependencyObject? d = e.OriginalSource as DependencyObject; d != null && d != sender; d = ParentOf(d))
            if (d is CheckBox)
                return;
        // Marked as handled so that parent elements do not react to the same click.
        if (sender is FrameworkElement { DataContext: PanelSireRow row })
        {
            row.IsSelected = !row.IsSelected;
            e.Handled = true;
        }

        // Content elements such as a Run are not Visuals, and VisualTreeHelper.GetParent throws
        // for them. For those elements the logical tree is used instead.
        static DependencyObject? ParentOf(DependencyObject d)
            => d is Visual || d is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(d)
                : LogicalTreeHelper.GetParent(d);
    }

    /// <summary>Menú contextual de la fila: revisar el comprobante.</summary>
    private async void SireRowRevisar_Click(object sender, RoutedEventArgs e)
    {
        // The row comes from the menu item's DataContext.
        if (sender is FrameworkElement { DataContext: PanelSireRow row })
            await ViewModel.RevisarSireCommand.ExecuteAsync(row);
    }

    /// <summary>
    /// Casts DataContext, so setting any other DataContext type makes every ViewModel access throw
    /// InvalidCastException.
    /// </summary>
    public ReconciliationLinkViewModel ViewModel => (ReconciliationLinkViewModel)DataContext;

    /// <summary>El marco quiso volver a la lista.</summary>
    public event EventHandler? CloseRequested;

    /// <summary>Vinculó y pide el siguiente; <c>true</c> si hubo vínculo.</summary>
    public event EventHandler<bool>? NextRequested;

    public event EventHandler? FullWindowRequested;

    public event EventHandler? MultiMovementRequested;

    public Task InitializeAsync() => ViewModel.InitializePanelAsync();

    public void Detach() => ViewModel.UnsubscribeFromChanges();

    private void Close_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// La fila entera es el botón de marcar: el checkbox ocupa poco sitio.
    /// </summary>
    private void CandidateRow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // El checkbox recibe su propio clic; marcarlo dos veces lo dejaría como estaba.
        for (DependencyObject? d = e.OriginalSource as DependencyObject; d != null && d != sender; d = ParentOf(d))
            if (d is CheckBox)
                return;
        // Toggles the document row's mark, with the same CheckBox guard as the SIRE rows.
        if (sender is FrameworkElement { DataContext: PanelDocumentRow row })
        {
            row.IsChecked = !row.IsChecked;
            e.Handled = true;
        }

        static DependencyObject? ParentOf(DependencyObject d)
            => d is Visual || d is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(d)
                : LogicalTreeHelper.GetParent(d);
    }

    /// <summary>
    /// Moves on without linking. The false argument tells the host that no link was made.
    /// </summary>
    private void Skip_Click(object sender, RoutedEventArgs e) => NextRequested?.Invoke(this, false);

    private void FullWindow_Click(object sender, RoutedEventArgs e) => FullWindowRequested?.Invoke(this, EventArgs.Empty);

    private void MultiMovement_Click(object sender, RoutedEventArgs e) => MultiMovementRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Vincula lo marcado y pide el siguiente; lo marcado de SIRE que falta se registra antes en FENRINO.
    /// </summary>
    private async void LinkAndNext_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks while registration or linking is running, so a second run cannot start.
        if (ViewModel.IsBusy)
            return;
        // Si lo marcado es de SIRE, primero se registra en FENRINO; de ahí sigue el vínculo.
        var sire = ViewModel.SelectedSireRows;
        // SIRE rows must exist in FENRINO before they can be linked. If registration fails, is
        // cancelled or is handed off to the «Llevar» window, nothing is linked and the panel stays
        // on this movement.
        if (sire.Count > 0 && !await RegisterSireAsync(sire))
            return;
        var ssco = await ViewModel.PanelSscoWarningAsync();
        // The outcome question is skipped when SIRE rows were marked, because the registration
        // dialog already showed PanelBalanceText.
        var outcome = sire.Count == 0 ? ViewModel.PanelOutcomeConfirmation : null;
        if (ssco != null || outcome != null)
        {
            // With only the SSCO warning, a question is appended. With only the outcome, it is
            // shown as is. With both, the warning comes first, followed by the outcome.
            var message = ssco == null ? outcome
                : outcome == null ? ssco + Environment.NewLine + Environment.NewLine + "¿Vincular el pago igual?"
                : ssco + Environment.NewLine + Environment.NewLine + outcome;
            if (!AppDialog.Confirm(this, message, "Vincular"))
                return;
        }
        await ViewModel.PanelLinkCommand.ExecuteAsync(null);
        // The panel advances only when the link command reports success. Otherwise it stays on
        // this transaction.
        if (ViewModel.PanelLinkSucceeded)
            NextRequested?.Invoke(this, true);
    }

    private async void SaveExpenseAndNext_Click(object sender, RoutedEventArgs e)
    {
        // Same advance rule as linking, applied after saving a direct expense.
        await ViewModel.PanelSaveDirectExpenseCommand.ExecuteAsync(null);
        if (ViewModel.PanelLinkSucceeded)
            NextRequested?.Invoke(this, true);
    }

    private void ExpenseAccountCombo_KeyUp(object sender, KeyEventArgs e)
    {
        // Only keys that ComboSearchKeys reports as changing the text refresh the account search.
        if (!ComboSearchKeys.ChangesText(e.Key))
            return;
        if (sender is ComboBox combo)
            ViewModel.UpdatePanelExpenseAccountSearch(combo.Text);
    }

    private void ExpenseAccountCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Once an account is picked, the editable text is replaced by the view model's label, if
        // it has one.
        if (sender is ComboBox { SelectedItem: not null } combo && ViewModel.PanelExpenseAccountLabel is { } label)
            combo.Text = label;
    }

    private void ViewJournal_Click(object sender, RoutedEventArgs e)
    {
        // Opens a modal journal preview for the current transaction.
        var journal = JournalPreviewViewModel.ForTransaction(_scopeFactory, ViewModel.Transaction.Id);
        new JournalPreviewWindow(journal) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private void AddAdjustment_Click(object sender, RoutedEventArgs e)
    {
        // Adds an adjustment only when the command allows it. The Adjustments tab is selected
        // either way.
        if (ViewModel.AddPanelAdjustmentCommand.CanExecute(null))
            ViewModel.AddPanelAdjustmentCommand.Execute(null);
        TabAdjustments.IsChecked = true;
    }


    /// <summary>
    /// La rueda la toma el scroll de dentro mientras pueda seguir avanzando; al llegar a su límite, pasa
    /// al panel.
    /// </summary>
    private void Scroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Does nothing if another handler has already taken the wheel or if the sender is not a
        // ScrollViewer.
        if (e.Handled || sender is not ScrollViewer outer)
            return;
        // Walks up from the element under the pointer to the outer viewer, using the same tree
        // switch as the row handlers.
        for (DependencyObject? d = e.OriginalSource as DependencyObject; d != null && d != outer;
            d = d is Visual || d is System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(d)
                : System.Windows.LogicalTreeHelper.GetParent(d))
        {
            // Only the nearest inner viewer with scrollable content decides. A positive Delta
            // scrolls up, so it is at its limit at offset 0 going up or at ScrollableHeight going
            // down. Otherwise the inner viewer keeps the wheel.
            if (d is ScrollViewer inner && inner.ScrollableHeight > 0)
            {
                var atLimit = e.Delta > 0 ? inner.VerticalOffset <= 0 : inner.VerticalOffset >= inner.ScrollableHeight;
                if (atLimit)
                    break;
                return;
            }
        }
        // With nothing to scroll, the event is left for others.
        if (outer.ScrollableHeight <= 0)
            return;
        // A standard 120-unit notch moves 40 units. A positive (upward) Delta lowers the offset.
        outer.ScrollToVerticalOffset(outer.VerticalOffset - e.Delta / 3.0);
        // Marking the event handled stops the same wheel step from scrolling again further on.
        e.Handled = true;
    }

    private void AccountComboBox_KeyUp(object sender, KeyEventArgs e)
    {
        if (!ComboSearchKeys.ChangesText(e.Key))
            return;
        // Each deduction row keeps its own account search, refreshed from the typed text.
        if (sender is ComboBox { DataContext: DeductionInputRow row } combo)
            row.UpdateAccountSearch(combo.Text);
    }

    private void AccountComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // After a pick, the combo shows the row's account label instead of the typed search.
        if (sender is ComboBox { DataContext: DeductionInputRow row } combo &&
            row.SelectedAccountLabel is { } label)
            combo.Text = label;
    }

    /// <summary>Un registro del grupo de Honorarios o del de SIRE, con lo necesario para grabarlo.</summary>
    private sealed record RegisterGroup(IReadOnlyList<PanelSireRow> Rows, string Summary, FenrinoSendPlan Plan,
        Func<FenrinoSendPlan, bool, Task> Write, Func<(string Message, bool IsError, bool Done)> Result);
}
