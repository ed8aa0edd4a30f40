/*
 * Code-behind for the integration outbox list. It turns button clicks and grid selection changes
 * into calls on IntegrationOutboxViewModel, and asks the user to confirm before sending,
 * re-sending or reverting. Each row reaches a handler through the clicked button's Tag, cast to
 * IntegrationOutboxDto. Actions on several rows read the grid's current selection instead. The
 * review and journal-preview windows are modal and get the shared scope factory plus the row's Id.
 * When a review reports a change, the list is refreshed and its message may replace the status
 * line.
 */
using System.Linq;
using System.Windows.Controls;
using Solvedex.Application.Accounting;
using Solvedex.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Solvedex.Desktop.Views;

public partial class IntegrationOutboxView : UserControl
{
    /// <summary>
    /// Passed to the review, preview and missing-items windows, which create their own service
    /// scopes from it.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    public IntegrationOutboxView(IntegrationOutboxViewModel viewModel, IServiceScopeFactory scopeFactory)
    {
        InitializeComponent();
        // Must be set before any handler runs: the ViewModel property casts DataContext back, so a
        // DataContext of another type makes every handler throw.
        DataContext = viewModel;
        _scopeFactory = scopeFactory;
    }

    private IntegrationOutboxViewModel ViewModel => (IntegrationOutboxViewModel)DataContext;

    private async void IntegrationOutboxView_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // Sent operations are verified first, then the list is loaded as stored.
        await ViewModel.VerifySentOperationsCommand.ExecuteAsync(null);
        await ViewModel.LoadCommand.ExecuteAsync(null);
    }

    private void ViewJournalPreviewButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The button's Tag carries the bound row; a Tag that is not an IntegrationOutboxDto makes
        // this cast throw.
        var item = (IntegrationOutboxDto)((Button)sender).Tag;
        var window = new JournalPreviewWindow(JournalPreviewViewModel.ForOutbox(_scopeFactory, item.Id))
        {
            Owner = System.Windows.Window.GetWindow(this),
        };
        // ShowDialog blocks until the preview closes, and nothing is reloaded afterwards.
        window.ShowDialog();
    }

    private async void ReviewButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var item = (IntegrationOutboxDto)((Button)sender).Tag;
        await OpenReviewAsync(item);
    }

    /// <summary>The banner's call-to-action: review the most urgent waiting operation.</summary>
    private async void ReviewFirstButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // FirstToReview is null when nothing is waiting, and then the click does nothing.
        var item = ViewModel.FirstToReview;
        if (item is not null)
        {
            await OpenReviewAsync(item);
        }
    }

    /// <summary>
    /// Shows the review modally and does nothing more unless the window reports Changed. If it
    /// does, RefreshCommand is awaited first, and only then is a non-empty ResultMessage copied to
    /// StatusMessage.
    /// </summary>
    private async System.Threading.Tasks.Task OpenReviewAsync(IntegrationOutboxDto item)
    {
        var window = new OutboxReviewWindow(_scopeFactory, item.Id)
        {
            Owner = System.Windows.Window.GetWindow(this),
        };
        window.ShowDialog();

        if (!window.Changed)
        {
            return; // nothing was done in the review — keep the current view
        }

        await ViewModel.RefreshCommand.ExecuteAsync(null);
        if (!string.IsNullOrEmpty(window.ResultMessage))
        {
            ViewModel.StatusMessage = window.ResultMessage;
        }
    }

    private async void ReopenButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var item = (IntegrationOutboxDto)((Button)sender).Tag;
        // The question embeds the row's Description and ErrorMessage; only a yes runs
        // ReopenAndSendCommand with that row.
        var confirmed = AppDialog.Confirm(
            this,
            $"Solvedex no envió «{item.Description}» porque encontró en FENRINO una línea del banco que calza:\n\n{item.ErrorMessage}\n\n" +
            "Revisa ese voucher en FENRINO. Si NO corresponde a este movimiento, ¿enviar ahora el asiento a FENRINO?",
            "Solvedex ERP");

        if (!confirmed)
        {
            return;
        }

        await ViewModel.ReopenAndSendCommand.ExecuteAsync(item);
    }

    private async void SendButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var item = (IntegrationOutboxDto)((Button)sender).Tag;

        // A voucher that waits for re-linking is reviewed, not sent straight away.
        if (item.NeedsReview)
        {
            await OpenReviewAsync(item);
            return;
        }

        var confirmed = AppDialog.Confirm(this, "¿Enviar \"" + item.Description + "\" al sistema contable? Esta acción queda registrada y no se puede deshacer.", "Solvedex ERP");
        if (!confirmed)
        {
            return;
        }

        await ViewModel.SendCommand.ExecuteAsync(item);
    }

    private async void ExportExcelButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // An empty displayed list is reported at once, without opening the save dialog.
        if (ViewModel.DisplayedItems.Count == 0)
        {
            AppDialog.Info(this, "No hay operaciones en la lista para exportar.", "Solvedex ERP");
            return;
        }

        // The suggested file name is stamped with the local date and time to the minute. Two
        // exports within the same minute therefore propose the same name, and OverwritePrompt asks
        // before replacing it.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Exportar la Cola de Integración a Excel",
            Filter = "Libro de Excel (*.xlsx)|*.xlsx",
            FileName = $"Cola de integracion {System.DateTime.Now:yyyy-MM-dd HHmm}.xlsx",
            OverwritePrompt = true,
        };

        // ShowDialog returns a nullable bool, and Cancel or closing the dialog both give something
        // other than true.
        if (dialog.ShowDialog(System.Windows.Window.GetWindow(this)) != true)
        {
            return;
        }

        // Only a successful export is opened, through the shell's default handler for .xlsx files.
        if (await ViewModel.ExportToExcelAsync(dialog.FileName))
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
            }
            catch
            {
                // The file is saved even if it cannot be opened directly.
            }
        }
    }

    private async void SendAllButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Counts only displayed rows whose CanSend is true. The count serves the empty check and
        // the confirmation text; SendAllCommand is run with no argument.
        var pendingCount = System.Linq.Enumerable.Count(ViewModel.DisplayedItems, i => i.CanSend);
        if (pendingCount == 0)
        {
            AppDialog.Info(this, "No hay operaciones pendientes de envío en la lista actual.", "Solvedex ERP");
            return;
        }

        var confirmed = AppDialog.Confirm(
            this,
            $"¿Enviar las {pendingCount} operaciones pendientes visibles en la lista al sistema contable? " +
            "Esta acción queda registrada y no se puede deshacer.",
            "Solvedex ERP");

        if (!confirmed)
        {
            return;
        }

        await ViewModel.SendAllCommand.ExecuteAsync(null);
    }

    private void OutboxGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Three-state header example with 10 rows: 0 selected gives false, 10 give true, and 4
        // give null, which shows as indeterminate.
        var selected = OutboxGrid.SelectedItems.Count;
        ViewModel.SelectedCount = selected;
        // Keep the header check in step: nothing, some or all of the rows chosen.
        SelectAllCheck.IsChecked = selected == 0 ? false : selected == OutboxGrid.Items.Count ? true : null;
    }

    /// <summary>Toggling the header check between “some” and “all” selects or clears them.</summary>
    private void SelectAllCheck_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // ToggleButton changes an indeterminate (null) check to false before Click is raised. So
        // false together with a partial, non-empty selection means the click started from the
        // "some" state.
        if (SelectAllCheck.IsChecked == false && OutboxGrid.SelectedItems.Count < OutboxGrid.Items.Count
            && OutboxGrid.SelectedItems.Count > 0)
        {
            // From “some” the first click means “all” rather than “clear the few”.
            OutboxGrid.SelectAll();
            return;
        }

        if (SelectAllCheck.IsChecked == true)
        {
            // SelectAll and UnselectAll raise SelectionChanged, which sets the header check again
            // from the new count.
            OutboxGrid.SelectAll();
        }
        else
        {
            OutboxGrid.UnselectAll();
        }
    }

    private async void Refresh_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The missing-items window is run and awaited first; only after it is the status cleared
        // and the list reloaded.
        await FenrinoMissingWindow.RunAsync(this, _scopeFactory);
        ViewModel.StatusMessage = string.Empty;
        await ViewModel.LoadCommand.ExecuteAsync(null);
    }

    private async void RevertSelectedButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Copied to a list so that later changes to the grid's selection do not alter the set that
        // is reverted.
        var selected = OutboxGrid.SelectedItems.Cast<IntegrationOutboxDto>().ToList();
        if (selected.Count == 0)
        {
            AppDialog.Info(this, "Marca primero las operaciones a revertir (casilla de la izquierda, o Ctrl / Mayús + clic).", "Solvedex ERP");
            return;
        }

        // Settled operations (processed or sent) are counted apart, so the dialog
        // can offer what applies to them.
        var settled = selected.Count(i => i.Status is "Procesado" or "Enviado");
        // For example, five selected rows with two in status Procesado or Enviado open the dialog
        // with 5 and 2.
        var dialog = new RevertQueueDialog(selected.Count, settled) { Owner = System.Windows.Window.GetWindow(this) };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The dialog's two choices are passed along with the copied rows.
        await ViewModel.RevertSelectedAsync(selected, dialog.ClearRule, dialog.RemoveDocumentLinks);
    }
}
