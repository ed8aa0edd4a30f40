/*
 * Code-behind for the bank movements view. On load it subscribes the view model, loads the
 * movement list and starts a background outbox check. Its handlers import PDF or Excel statements,
 * export the grid to Excel and run bulk linking actions. A side reconciliation panel links one
 * movement at a time. OpenPanelAsync sets the panel state in _panel and _panelTransactionId,
 * ClosePanel clears it, and SetCompactLayout swaps the grid columns between full and compact mode.
 * The _openingPanel flag keeps SelectionChanged from rebuilding the panel while one is being built
 * or while the code itself sets the selection. Bulk and modal actions close the panel first, call
 * view-model commands or modal windows, and then reload.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using ClosedXML.Excel;
using Microsoft.Win32;
using Solvedex.Application.Banking;
using Solvedex.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.Views;

/// <summary>
/// Movimientos bancarios: lista, filtra y vincula los movimientos. Al vincular uno (botón «Vincular»
/// de la fila o doble clic) se despliega un panel lateral y el movimiento sigue visible en la grilla.
/// </summary>
public partial class BankMovementsView : UserControl
{
    /// <summary>
    /// Passed to every reconciliation view model and window built here, and used to create a
    /// separate DI scope for the background verification.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Resolves the receivable or payable view that the multi-movement window hosts.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// The panel currently shown in PanelHost, or null while the grid is in full layout.
    /// </summary>
    private ReconciliationPanel? _panel;
    /// <summary>
    /// Id of the movement the panel was opened for. SelectionChanged compares against it, so
    /// reselecting the same row does not rebuild the panel.
    /// </summary>
    private Guid? _panelTransactionId;
    /// <summary>
    /// Re-entry flag. It is set while a panel is built and around code-driven selection changes, so
    /// SelectionChanged ignores those changes and a second OpenPanelAsync call returns at once.
    /// </summary>
    private bool _openingPanel;
    /// <summary>
    /// Panel width to reuse on the next open. It starts at 470 and is updated by ClosePanel from
    /// the width the user left.
    /// </summary>
    private double _panelWidth = DefaultPanelWidth;
    private const double DefaultPanelWidth = 470;

    public BankMovementsView(BankAccountsViewModel viewModel, IServiceScopeFactory scopeFactory, IServiceProvider serviceProvider)
    {
        InitializeComponent();
        KpiVisibility.AttachToggle(KpiToggle, "movimientos", KpiPanel);
        // Esta vista carga los movimientos en BankMovementsView_Loaded; el ViewModel no carga el análisis de comprobantes.
        viewModel.LoadsVoucherAnalysis = false;
        // Must be assigned before anything reads the ViewModel property, which casts DataContext.
        DataContext = viewModel;
        _scopeFactory = scopeFactory;
        _serviceProvider = serviceProvider;
        // Finds the owner window's MainViewModel, searches its navigation for "Cola de
        // integración" and activates the first match. Each null-conditional turns a missing
        // window, view model or item into a no-op.
        viewModel.OpenIntegrationOutboxRequested += () => (Window.GetWindow(this)?.DataContext as MainViewModel)?
            .SearchFlat("Cola de integración").FirstOrDefault()?.Item.ActivateCommand.Execute(null);
    }

    /// <summary>
    /// Casts DataContext on every access, so it throws if DataContext holds another type.
    /// </summary>
    private BankAccountsViewModel ViewModel => (BankAccountsViewModel)DataContext;

    private async void BankMovementsView_Loaded(object sender, RoutedEventArgs e)
    {
        // La lista de movimientos se carga primero; la verificación de operaciones enviadas corre
        // aparte, sin bloquear la carga.
        ViewModel.SubscribeToChanges();
        // The load is awaited before the verification starts, so the list is on screen first.
        await ViewModel.LoadCommand.ExecuteAsync(null);
        // The task is discarded on purpose; VerifySentOperationsInBackgroundAsync catches and logs
        // its own exceptions.
        _ = VerifySentOperationsInBackgroundAsync();
    }

    private async Task VerifySentOperationsInBackgroundAsync()
    {
        try
        {
            // Runs on a thread-pool thread inside its own scope, which is disposed when
            // VerifySentOperationsAsync completes.
            await Task.Run(async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                var outbox = scope.ServiceProvider.GetRequiredService<Solvedex.Application.Abstractions.IIntegrationOutboxService>();
                await outbox.VerifySentOperationsAsync();
            });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al verificar operaciones enviadas contra FENRINO desde Movimientos");
        }
    }

    private void BankMovementsView_Unloaded(object sender, RoutedEventArgs e)
    {
        // Undoes the Loaded subscription and detaches the panel; the panel fields themselves are
        // left as they are.
        ViewModel.UnsubscribeFromChanges();
        _panel?.Detach();
    }

    private async void ImportPdfButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Archivos PDF (*.pdf)|*.pdf", Title = "Importar estado de cuenta" };
        // ShowDialog returns bool?, so both cancel and close (false or null) abort here.
        if (dialog.ShowDialog() != true) return;
        byte[] content;
        try
        {
            // The whole file is read into memory; the import command receives the bytes plus the
            // bare file name without its path.
            content = await File.ReadAllBytesAsync(dialog.FileName);
        }
        catch (IOException)
        {
            AppDialog.Warning(this, "No se pudo abrir el archivo porque está siendo usado por otro programa. Ciérralo e intenta de nuevo.", "Solvedex ERP");
            return;
        }
        await ViewModel.ImportStatementCommand.ExecuteAsync((content, Path.GetFileName(dialog.FileName)));
        // Runs after the awaited command, so LastImportResult describes this import.
        ShowImportAuditIfNeeded();
    }

    private async void ImportExcelButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Excel de la banca por internet (*.xls;*.xlsx)|*.xls;*.xlsx|Todos los archivos (*.*)|*.*",
            Title = "Importar estado de cuenta desde Excel",
        };
        if (dialog.ShowDialog() != true) return;
        byte[] content;
        try
        {
            content = await File.ReadAllBytesAsync(dialog.FileName);
        }
        catch (IOException)
        {
            AppDialog.Warning(this, "No se pudo abrir el archivo porque está siendo usado por otro programa (¿está abierto en Excel?). Ciérralo e intenta de nuevo.", "Solvedex ERP");
            return;
        }

        // The check runs on the raw bytes before importing. That format has no account number or
        // company identifier, so the user must confirm the selected account before the import goes
        // ahead.
        if (Solvedex.Persistence.Banking.BcpExcelStatementImporter.IsSimpleFormat(content))
        {
            var ok = AppDialog.Confirm(this,
                "Este Excel de BCP es el formato simple (Fecha, Descripción, Moneda, Monto y N.º de operación): " +
                "no trae el número de cuenta ni el RUC o la razón social de la empresa.\n\n" +
                "Nota: Solvedex no puede comprobar que los movimientos sean de esta empresa ni de la cuenta bancaria elegida. " +
                "Si el archivo es de otra cuenta, los movimientos quedarán registrados en la cuenta equivocada.\n\nRevisa que la cuenta seleccionada sea la correcta. ¿Deseas importar igual?",
                "Importar Excel sin validación de cuenta");
            if (!ok) return;
        }

        await ViewModel.ImportStatementCommand.ExecuteAsync((content, Path.GetFileName(dialog.FileName)));
        ShowImportAuditIfNeeded();
    }

    // Si la importación encontró movimientos que ya estaban registrados, muestra la auditoría: desde ahí
    // se pueden reemplazar esos movimientos o ir a la Cola de Integración.
    private void ShowImportAuditIfNeeded()
    {
        var result = ViewModel.LastImportResult;
        // The audit appears only for a successful result with at least one movement already
        // registered.
        if (result is null || !result.Succeeded || result.AlreadyInSolvedex.Count == 0) return;

        // The audit receives the view model's replace method as a callback. After it closes, a
        // navigation request goes through the same event wired in the constructor.
        var audit = new BankImportAuditWindow(
            result,
            ViewModel.ReplaceExistingMovementsAsync,
            Window.GetWindow(this)
        );
        audit.ShowDialog();
        if (audit.OpenIntegrationOutboxRequested)
            ViewModel.RequestOpenIntegrationOutbox();
    }

    /// <summary>Sugerencias de conciliación de la cuenta elegida; al cerrarlas se recargan los movimientos.</summary>
    private async void SuggestionsButton_Click(object sender, RoutedEventArgs e)
    {
        // The pattern both checks for null and unwraps the nullable account id.
        if (ViewModel.SelectedAccountForTransactions is not { } accountId)
        {
            AppDialog.Info(this, "Selecciona una cuenta bancaria primero.", "Solvedex ERP");
            return;
        }
        // Modal, so the reload below runs only after the suggestions window closes.
        new ReconciliationSuggestionsWindow(new ReconciliationSuggestionsViewModel(_scopeFactory, accountId), _scopeFactory)
            { Owner = Window.GetWindow(this) }.ShowDialog();
        await ViewModel.LoadTransactionsCommand.ExecuteAsync(null);
    }

    private void DeleteAllTransactionsButton_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel.SelectedAccountForTransactions is not { } accountId)
        {
            AppDialog.Info(this, "Selecciona una cuenta bancaria primero.", "Solvedex ERP");
            return;
        }
        var selectedAccount = ViewModel.BankAccounts.FirstOrDefault(a => a.Id == accountId);
        // The count comes from Transactions, not the filtered DisplayedTransactions. If the
        // account is missing from BankAccounts, the label falls back to "esta cuenta".
        var transactionCount = ViewModel.Transactions.Count;
        if (transactionCount == 0)
        {
            AppDialog.Info(this, "Esta cuenta no tiene movimientos importados todavía.", "Solvedex ERP");
            return;
        }
        var accountLabel = selectedAccount is null ? "esta cuenta" : $"'{selectedAccount.Alias}' ({selectedAccount.BankName})";
        if (AppDialog.Confirm(this,
                $"¿Eliminar los {transactionCount} movimientos de {accountLabel}? Esta acción NO se puede deshacer, y solo afecta " +
                $"a esta cuenta bancaria — el resto de tus cuentas/bancos no se tocan. Útil si quieres reimportar el mismo " +
                $"estado de cuenta desde cero (por ejemplo, después de un cambio en las reglas de import).",
            "Solvedex ERP"))
        {
            ViewModel.DeleteAllTransactionsCommand.Execute(null);
        }
    }

    // Exporta solo lo que está visible en la grilla ahora mismo (respeta los filtros activos).
    private void ExportToExcelButton_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel.DisplayedTransactions.Count == 0)
        {
            AppDialog.Info(this, "No hay movimientos para exportar con los filtros actuales.", "Solvedex ERP");
            return;
        }

        // The file name uses the selected account's alias, or "Movimientos" when none is selected
        // or found, plus a local timestamp. For example, alias Main gives
        // Main_<yyyyMMdd>_<HHmm>.xlsx.
        var accountAlias = ViewModel.ActiveBankAccountsForSelection
            .FirstOrDefault(a => ViewModel.SelectedAccountForTransactions is { } selected && a.Id == selected)
            ?.Alias ?? "Movimientos";
        var dialog = new SaveFileDialog
        {
            Filter = "Libro de Excel (*.xlsx)|*.xlsx",
            FileName = $"{accountAlias}_{DateTime.Now:yyyyMMdd_HHmm}.xlsx",
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            // Row 1 holds seven bold headers and each displayed movement follows from row 2.
            // ClosedXML cells are 1-based, hence c + 1.
            using var workbook = new XLWorkbook();
            var sheet = workbook.Worksheets.Add("Movimientos");
            var headers = new[] { "Fecha", "Descripción", "Egreso", "Ingreso", "ITF", "Saldo", "Estado" };
            for (var c = 0; c < headers.Length; c++)
            {
                var cell = sheet.Cell(1, c + 1);
                cell.Value = headers[c];
                cell.Style.Font.Bold = true;
            }
            var row = 2;
            foreach (var t in ViewModel.DisplayedTransactions)
            {
                sheet.Cell(row, 1).Value = t.TransactionDate;
                sheet.Cell(row, 1).Style.DateFormat.Format = "dd/MM/yyyy";
                sheet.Cell(row, 2).Value = t.Description;
                sheet.Cell(row, 3).Value = t.Debit;
                sheet.Cell(row, 4).Value = t.Credit;
                // A missing ITF or balance is written as 0 rather than left blank.
                sheet.Cell(row, 5).Value = t.ItfAmount ?? 0m;
                sheet.Cell(row, 6).Value = t.Balance ?? 0m;
                sheet.Cell(row, 7).Value = t.StatusLabel;
                row++;
            }
            // Widths are fitted after all rows are written, so they match the data.
            sheet.Columns().AdjustToContents();
            workbook.SaveAs(dialog.FileName);
            AppDialog.Info(this, $"Exportado — {ViewModel.DisplayedTransactions.Count} movimientos en \"{Path.GetFileName(dialog.FileName)}\".", "Solvedex ERP");
        }
        catch (Exception ex)
        {
            // Any exception from building or saving the workbook is logged and reported with a
            // generic message.
            Log.Error(ex, "Error al exportar movimientos a Excel");
            AppDialog.Info(this, "No se pudo exportar el archivo — revisa que no esté abierto en otro programa.", "Solvedex ERP");
        }
    }

    private async void VincularRowButton_Click(object sender, RoutedEventArgs e)
    {
        // Tag is expected to hold the row's BankTransactionDto. Selecting it first keeps the grid
        // selection in step with the panel.
        var transaction = (BankTransactionDto)((FrameworkElement)sender).Tag;
        ViewModel.SelectedTransaction = transaction;
        await OpenPanelAsync(transaction);
    }

    private async void TransactionsDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Ignores double clicks outside a row, such as on headers or empty space, by walking up
        // the visual tree from the click source.
        if (FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject) is null) return;
        if (ViewModel.SelectedTransaction is not { } transaction) return;
        await OpenPanelAsync(transaction);
    }

    private async void TransactionsDataGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // With a panel open, the panel follows the selection and reopens for the newly selected
        // row. It does not reopen while a panel is being built, when the row is already shown, or
        // when the row has no link button.
        if (_panel is null || _openingPanel) return;
        if (ViewModel.SelectedTransaction is { } current && _panelTransactionId == current.Id) return;
        if (ViewModel.SelectedTransaction is not { ShowVincularButton: true } transaction) return;
        await OpenPanelAsync(transaction);
    }

    private async Task OpenPanelAsync(BankTransactionDto transaction)
    {
        // Sent or queued movements are refused before any state changes, so the current panel
        // stays as it is.
        if (transaction.Status is Solvedex.Domain.Entities.BankTransactionStatus.EnviadoAContabilidad or Solvedex.Domain.Entities.BankTransactionStatus.EnviadoAnticipado)
        {
            AppDialog.Info(this, "Este movimiento ya está en la Cola de Integración (o ya se envió al sistema contable) — no se puede volver a vincular.", "Solvedex ERP");
            return;
        }

        if (_openingPanel) return;
        _openingPanel = true;
        try
        {
            // Closes the previous panel without reloading; its width is remembered for the new
            // one.
            ClosePanel(reload: false);
            var selectedAccount = ViewModel.BankAccounts.FirstOrDefault(a => ViewModel.SelectedAccountForTransactions is { } selected && a.Id == selected);
            var linkVm = new ReconciliationLinkViewModel(_scopeFactory, transaction, null, selectedAccount);
            var panel = new ReconciliationPanel(linkVm, _scopeFactory);
            // The handlers work as follows: Close reloads and keeps the selection, Next moves to
            // another pending row, and the other two hand off to modal windows. The multi-movement
            // handler captures this transaction, not whatever is selected later.
            panel.CloseRequested += async (_, _) => { ClosePanel(reload: false); await ReloadKeepingSelectionAsync(); };
            panel.NextRequested += async (_, linked) => await GoToNextAsync(linked);
            panel.FullWindowRequested += async (_, _) => await OpenFullWindowFromPanelAsync();
            panel.MultiMovementRequested += async (_, _) => await OpenMultiMovementFromPanelAsync(transaction);
            _panel = panel;
            _panelTransactionId = transaction.Id;
            PanelHost.Content = panel;
            // Switches to compact layout before scrolling, so ScrollIntoView measures against the
            // narrowed grid.
            SetCompactLayout(true);
            TransactionsDataGrid.ScrollIntoView(transaction);
            // Yielding at Background priority lets the layout change and the panel render before
            // InitializeAsync starts loading.
            await Dispatcher.Yield(DispatcherPriority.Background);
            await panel.InitializeAsync();
        }
        catch (Exception ex)
        {
            // Failures while building or initializing are logged and shown with the exception
            // message. The finally block always clears the re-entry flag.
            Log.Error(ex, "Movimientos: no se pudo abrir el panel de vinculación");
            AppDialog.Info(this, "No se pudo abrir el panel de vinculación: " + ex.Message, "Solvedex ERP");
        }
        finally { _openingPanel = false; }
    }

    private void ClosePanel(bool reload)
    {
        if (_panel is not null)
        {
            _panel.Detach();
            // The width is saved only when it exceeds 200, so a collapsed or unrendered column
            // keeps the stored value. For example, a user drag to 600 makes the next panel open at
            // 600.
            if (PanelColumn.ActualWidth > 200) _panelWidth = PanelColumn.ActualWidth;
        }
        _panel = null;
        _panelTransactionId = null;
        PanelHost.Content = null;
        SetCompactLayout(false);
        // The reload is not awaited; callers continue at once.
        if (reload) _ = ViewModel.LoadTransactionsCommand.ExecuteAsync(null);
    }

    private void SetCompactLayout(bool compact)
    {
        // Compact mode gives the panel the remembered width (minimum 380) and an 8 px splitter. A
        // single Amount column replaces the Debit, Credit, ITF and Actions columns; full mode
        // reverses this.
        PanelColumn.Width  = compact ? new GridLength(_panelWidth) : new GridLength(0);
        PanelColumn.MinWidth = compact ? 380 : 0;
        SplitterColumn.Width = compact ? new GridLength(8) : new GridLength(0);
        AmountColumn.Visibility  = compact ? Visibility.Visible : Visibility.Collapsed;
        DebitColumn.Visibility   = compact ? Visibility.Collapsed : Visibility.Visible;
        CreditColumn.Visibility  = compact ? Visibility.Collapsed : Visibility.Visible;
        ItfColumn.Visibility     = compact ? Visibility.Collapsed : Visibility.Visible;
        ActionsColumn.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
    }

    // Recarga la lista por dentro de la MISMA vista — el resto de la app se queda donde está — y vuelve a
    // seleccionar y desplazar hasta el movimiento que estaba seleccionado.
    private async Task ReloadKeepingSelectionAsync()
    {
        // The id is captured because the reload replaces the DTO instances; the row is found again
        // by id in the new list.
        var keepId = ViewModel.SelectedTransaction?.Id;
        await ReloadKeepingScrollAsync();
        if (keepId is { } id && ViewModel.DisplayedTransactions.FirstOrDefault(t => t.Id == id) is { } refreshed)
        {
            // The flag is raised around the assignment so the SelectionChanged it triggers does
            // not open a panel.
            _openingPanel = true;
            ViewModel.SelectedTransaction = refreshed;
            _openingPanel = false;
            TransactionsDataGrid.ScrollIntoView(refreshed);
        }
    }

    // Recarga la lista sobre el mismo lugar de la grilla donde el usuario estaba — guarda antes y
    // restaura después la posición de desplazamiento, que de otro modo volvería al tope en cada
    // recarga y obligaría a bajar toda la página de nuevo.
    private async Task ReloadKeepingScrollAsync()
    {
        var scroll = FindVisualChild<ScrollViewer>(TransactionsDataGrid);
        // A missing ScrollViewer counts as offset 0; at the top there is nothing to restore.
        var offset = scroll?.VerticalOffset ?? 0;
        await ViewModel.LoadTransactionsCommand.ExecuteAsync(null);
        if (scroll is null || offset <= 0) return;
        // Definir la altura de las filas nuevas y el rango de desplazamiento ANTES de volver a
        // posicionar — de lo contrario ScrollToVerticalOffset se aplica contra el rango VIEJO
        // (más chico que el nuevo), el ScrollViewer lo acota y el usuario se queda en el tope.
        TransactionsDataGrid.UpdateLayout();
        // The offset is clamped to the new range. For example, an offset of 900 with a new
        // ScrollableHeight of 600 scrolls to 600.
        scroll.ScrollToVerticalOffset(Math.Min(offset, scroll.ScrollableHeight));
        // A second layout pass realizes the rows at the new offset before callers continue, for
        // example before ScrollIntoView in ReloadKeepingSelectionAsync.
        TransactionsDataGrid.UpdateLayout();
    }

    /// <summary>
    /// Depth-first search that tests each child before its subtree and returns the first descendant
    /// of type T, or null. On the DataGrid this finds the ScrollViewer from its template.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T typed) return typed;
            var found = FindVisualChild<T>(child);
            if (found is not null) return found;
        }
        return null;
    }

    private async Task GoToNextAsync(bool linked)
    {
        var currentId = _panelTransactionId;
        var list = ViewModel.DisplayedTransactions.ToList();
        // The index is taken before any reload, so it stays usable if the current row leaves the
        // list.
        var currentIndex = list.FindIndex(t => currentId.HasValue && t.Id == currentId.Value);
        if (linked)
        {
            await ReloadKeepingScrollAsync();
            list = ViewModel.DisplayedTransactions.ToList();
        }
        // The search goes forward from the row after the current one, then wraps to the rows
        // before it. The current movement is always skipped, so the panel never reopens on the
        // same row.
        // If the current row left the list on reload, the row that followed it now sits at its old index.
        var reloadedIndex = list.FindIndex(t => currentId.HasValue && t.Id == currentId.Value);
        // Worked example with five rows and the current row at index 2. Unlinked, start is 3, so
        // rows 3 and 4 are searched, then rows 0 to 2, skipping the current one. Linked with the
        // current row gone after the reload, start is the old index 2, which now holds the row
        // that followed it. If the row was never found, start is 0.
        var start = reloadedIndex >= 0 ? reloadedIndex + 1 : Math.Max(0, currentIndex);
        var next = list.Skip(start).FirstOrDefault(t => t.ShowVincularAction && (!currentId.HasValue || t.Id != currentId.Value))
                   ?? list.Take(start).FirstOrDefault(t => t.ShowVincularAction && (!currentId.HasValue || t.Id != currentId.Value));
        if (next is null)
        {
            // When nothing is pending the panel closes. Only the unlinked path reloads, since a
            // link already reloaded the list above.
            ClosePanel(reload: !linked);
            AppDialog.Info(this, linked
                ? "Listo: no quedan movimientos pendientes de vincular con los filtros actuales."
                : "No hay otro movimiento pendiente con los filtros actuales.", "Solvedex ERP");
            return;
        }

        // The flag keeps SelectionChanged from opening its own panel ahead of the explicit call
        // below.
        _openingPanel = true;
        ViewModel.SelectedTransaction = next;
        _openingPanel = false;
        await OpenPanelAsync(next);
    }

    private async Task OpenFullWindowFromPanelAsync()
    {
        // A new view model and window are built for the same movement, and link signatures are
        // compared before and after. Refreshes happen only when the signature changed, and the
        // panel is refreshed only if it is still the same instance after the modal closes.
        if (_panel is not { } panel) return;
        var transaction = panel.ViewModel.Transaction;
        var snapshot = LinkSignature(panel.ViewModel);
        var selectedAccount = ViewModel.BankAccounts.FirstOrDefault(a => ViewModel.SelectedAccountForTransactions is { } selected && a.Id == selected);
        var linkVm = new ReconciliationLinkViewModel(_scopeFactory, transaction, null, selectedAccount);
        var window = new ReconciliationLinkWindow(linkVm, _scopeFactory) { Owner = Window.GetWindow(this) };
        window.ShowDialog();
        if (LinkSignature(linkVm) == snapshot) return;
        if (ReferenceEquals(_panel, panel)) await panel.ViewModel.RefreshAfterExternalEditAsync();
        await ViewModel.RefreshTransactionsQuietlyAsync();
    }

    /// <summary>
    /// Sorts links by id and joins id:amount:notes:deduction count:deduction sum with "|", then
    /// appends "#" and the direct-expense summary. For example, one link with deductions of 10 and
    /// 5 gives "&lt;id&gt;:&lt;amount&gt;:&lt;notes&gt;:2:15#". Sorting makes the result
    /// independent of list order.
    /// </summary>
    private static string LinkSignature(ReconciliationLinkViewModel vm)
        => string.Join("|", vm.Links.OrderBy(l => l.Id).Select(l => $"{l.Id}:{l.Amount}:{l.Notes}:{l.Deductions.Count}:{l.Deductions.Sum(d => d.Amount)}"))
           + "#" + (vm.HasDirectExpense ? vm.DirectExpenseSummaryText : string.Empty);

    private async void LinkMarkedToDocument_Click(object sender, RoutedEventArgs e)
    {
        var marked = ViewModel.MarkedTransactionsForLink();
        // The view model validates the marked set; any non-empty problem text is shown and stops
        // the action.
        var problem = ViewModel.MarkedForLinkProblem(marked);
        if (problem.Length > 0)
        {
            AppDialog.Info(this, problem, "Solvedex ERP");
            return;
        }
        await OpenMultiMovementWindowAsync(marked);
    }

    // El botón «Vincular varios» del panel arranca con el movimiento abierto en ese momento y suma
    // los movimientos tildados del mismo sentido (cobro o pago).
    private async Task OpenMultiMovementFromPanelAsync(BankTransactionDto panelTransaction)
    {
        // Prefers the instance in Transactions with the same id and falls back to the panel's
        // copy. Credit > 0 sets the direction, and only marked movements of that direction are
        // added after the current one, without repeating it.
        var current = ViewModel.Transactions.FirstOrDefault(t => t.Id == panelTransaction.Id) ?? panelTransaction;
        var receivable = current.Credit > 0;
        var marked = new List<BankTransactionDto> { current };
        marked.AddRange(ViewModel.MarkedTransactionsForLink().Where(t => t.Id != current.Id && (t.Credit > 0) == receivable));
        await OpenMultiMovementWindowAsync(marked);
    }

    private async Task OpenMultiMovementWindowAsync(List<BankTransactionDto> marked)
    {
        // The first movement decides the direction for the whole set, and callers put the current
        // one first. An empty list would throw here.
        var receivable = marked[0].Credit > 0;
        // Al abrir esta ventana se cierra el panel de vinculación individual.
        ClosePanel(reload: false);
        var ids = marked.Select(t => t.Id).ToList();
        UserControl host;
        if (receivable)
        {
            // The view comes from DI and has the ids and account preselected on its MovementMatch
            // before the modal window hosts it.
            var receivableView = _serviceProvider.GetRequiredService<AccountReceivableView>();
            ((AccountReceivableViewModel)receivableView.DataContext).MovementMatch.PreselectMovements(ids, ViewModel.SelectedAccountForTransactions);
            host = receivableView;
        }
        else
        {
            var payableView = _serviceProvider.GetRequiredService<AccountPayableView>();
            ((AccountPayableViewModel)payableView.DataContext).MovementMatch.PreselectMovements(ids, ViewModel.SelectedAccountForTransactions);
            host = payableView;
        }

        // Each movement adds its credit if positive, otherwise its debit. For example, credits of
        // 100 and 250 show "2 movimiento(s) por 350.00", with separators following the current
        // culture.
        var sum = marked.Sum(t => t.Credit > 0 ? t.Credit : t.Debit);
        var window = new DocumentLinkHostWindow(host, receivable ? "Vincular a documentos por cobrar" : "Vincular a documentos por pagar",
            $"{marked.Count} movimiento(s) por {sum:N2}", Window.GetWindow(this));
        window.ShowDialog();
        // Once the window closes, every unidentified mark is cleared and the counter reset,
        // whatever was done inside.
        foreach (var t in ViewModel.Transactions) t.IsMarkedUnidentified = false;
        ViewModel.UnidentifiedMarkedCount = 0;

        await ReloadKeepingSelectionAsync();
    }

    private async void AssignUnidentified_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel.UnidentifiedMarkedCount == 0) return;
        // The view model supplies both the missing-defaults message and the confirmation text; the
        // command runs only when the first is empty and the user confirms.
        var missingDefaults = ViewModel.UnidentifiedMissingDefaults();
        if (missingDefaults.Length > 0)
        {
            AppDialog.Info(this, missingDefaults, "Solvedex ERP");
            return;
        }
        if (!AppDialog.Confirm(this, ViewModel.UnidentifiedConfirmationText(), "Movimientos no identificados"))
            return;
        await ViewModel.AssignUnidentifiedCommand.ExecuteAsync(null);
    }

    private async void AcceptAllSafe_Click(object sender, RoutedEventArgs e)
    {
        // Counts across all Transactions, not only the filtered rows.
        var count = ViewModel.Transactions.Count(t => t.ShowAcceptAction);
        if (count == 0) return;
        if (!AppDialog.Confirm(this, $"Se van a vincular {count} movimientos con su sugerencia segura: un solo documento del mismo RUC y por el monto exacto, " +
                                      $"sin ajustes, con el Flujo Efectivo y el Medio de Pago predeterminados (si hay; si no, quedan vacíos). " +
                                      $"Puedes revisar o quitar cada vínculo después. ¿Continuar?", "Aceptar sugerencias seguras"))
            return;
        // Closing first means no panel stays open on a movement the bulk command changes.
        ClosePanel(reload: false);
        await ViewModel.AcceptAllSafeSuggestionsCommand.ExecuteAsync(null);
    }

    private async void SendAllLinked_Click(object sender, RoutedEventArgs e)
    {
        var count = ViewModel.Transactions.Count(t => t.ShowEnviarAction);
        if (count == 0) return;
        // The confirmation text depends on this setting: the entries are either sent immediately
        // or queued for review.
        var direct = Solvedex.Desktop.Services.DirectFenrinoDispatch.IsEnabled;
        if (!AppDialog.Confirm(this, direct
                ? $"Se van a armar y ENVIAR a FENRINO los asientos de {count} movimientos vinculados («Enviar directo a FENRINO» está activo). ¿Continuar?"
                : $"Se van a armar los asientos de {count} movimientos vinculados y quedarán en Contabilidad → Cola de Integración para que los revises y envíes. ¿Continuar?", "Enviar vinculados"))
            return;
        ClosePanel(reload: false);
        await ViewModel.SendAllLinkedCommand.ExecuteAsync(null);
    }

    private async Task OpenReconciliationWindowAsync()
    {
        if (ViewModel.SelectedTransaction is not { } transaction)
        {
            AppDialog.Info(this, "Selecciona un movimiento del grid primero.", "Solvedex ERP");
            return;
        }
        // Uses the same sent-status guard as OpenPanelAsync; the list reloads after the modal
        // closes.
        if (transaction.Status is Solvedex.Domain.Entities.BankTransactionStatus.EnviadoAContabilidad or Solvedex.Domain.Entities.BankTransactionStatus.EnviadoAnticipado)
        {
            AppDialog.Info(this, "Este movimiento ya está en la Cola de Integración (o ya se envió al sistema contable) — no se puede volver a vincular.", "Solvedex ERP");
            return;
        }
        var selectedAccount = ViewModel.BankAccounts.FirstOrDefault(a => ViewModel.SelectedAccountForTransactions is { } selected && a.Id == selected);
        var linkVm = new ReconciliationLinkViewModel(_scopeFactory, transaction, null, selectedAccount);
        var window = new ReconciliationLinkWindow(linkVm, _scopeFactory) { Owner = Window.GetWindow(this) };
        window.ShowDialog();
        await ViewModel.LoadTransactionsCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Walks up the parents from current, including current itself, and returns the first T found.
    /// It returns null at the root or when current is null.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current is not null)
        {
            if (current is T typed) return typed;
            current = VisualTreeHelper.GetParent(current);
        }
        return null;
    }
}
