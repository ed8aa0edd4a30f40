using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Solvedex.Application.Reconciliation;
using Solvedex.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Solvedex.Desktop.Views;

public partial class ReconciliationLinkWindow : Window
{
    private readonly IServiceScopeFactory _scopeFactory;

    public ReconciliationLinkWindow(ReconciliationLinkViewModel viewModel, IServiceScopeFactory scopeFactory)
    {
        InitializeComponent();
        DataContext = viewModel;
        _scopeFactory = scopeFactory;

        // Confirmaciones con esta ventana como propietaria.
        viewModel.ConfirmDirectMarks = message => AppDialog.Confirm(this, message, "Vincular marcados");
        viewModel.ConfirmDeleteLink = message => AppDialog.Confirm(this, message, "Quitar vínculo");
    }

    private ReconciliationLinkViewModel ViewModel => (ReconciliationLinkViewModel)DataContext;

    /// <summary>Enter en el importe de una línea adicional: confirma ese importe
    /// (fuerza la lectura del campo) y consume la tecla. Si la línea es la
    /// última, tiene importe y aún queda diferencia por repartir, abre una
    /// línea nueva.</summary>
    private void DirectExpenseLineAmount_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        if (sender is not System.Windows.Controls.TextBox textBox
            || textBox.DataContext is not DirectExpenseLineInputRow row)
        {
            return;
        }

        // Fuerza la propagación del contenido ANTES de que el ViewModel lo lea.
        textBox.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
        // The key is consumed after the value has been pushed, so Enter never reaches other
        // handlers such as a default button.
        e.Handled = true;

        var viewModel = ViewModel;
        // Only the last row may open a new line, and only when it has a positive amount. For
        // example, with 100 to distribute and 60 entered on the last row, a line is added. With 0
        // left, or a zero or negative amount, nothing is added.
        if (viewModel.DirectExpenseLines.LastOrDefault() == row
            && row.Amount > 0
            && viewModel.DirectExpenseLinesDifference != 0m)
        {
            viewModel.AddDirectExpenseLineCommand.Execute(null);
        }
    }

    private void ReconciliationLinkWindow_Closed(object? sender, EventArgs e)
    {
        // Releases the view model's change subscriptions so a closed window stops receiving
        // updates.
        ViewModel.UnsubscribeFromChanges();
    }

    private void AccountComboBox_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Si la tecla no cambia el texto, no filtramos.
        if (!ComboSearchKeys.ChangesText(e.Key))
        {
            return;
        }

        if (sender is System.Windows.Controls.ComboBox combo && combo.DataContext is DeductionInputRow row)
        {
            row.UpdateAccountSearch(combo.Text);
        }
    }

    private void AccountComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Tras escoger, el campo muestra la etiqueta de la cuenta, no el texto buscado.
        if (sender is System.Windows.Controls.ComboBox combo && combo.DataContext is DeductionInputRow row
            && row.SelectedAccountLabel is { } label)
        {
            combo.Text = label;
        }
    }

    private void DirectExpenseLineAccountComboBox_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (!ComboSearchKeys.ChangesText(e.Key))
        {
            return;
        }

        if (sender is System.Windows.Controls.ComboBox combo && combo.DataContext is DirectExpenseLineInputRow row)
        {
            row.UpdateAccountSearch(combo.Text);
        }
    }

    private void DirectExpenseLineAccountComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (sender is System.Windows.Controls.ComboBox combo && combo.DataContext is DirectExpenseLineInputRow row
            && row.SelectedAccountLabel is { } label)
        {
            combo.Text = label;
        }
    }

    private async void ReconciliationLinkWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // The title and the counterparty headers come from the view model, which already holds the
        // values passed in at construction.
        Title = ViewModel.WindowTitle;

        // Cabeceras con la etiqueta y el código de la contraparte.
        LinksPartyColumn.Header = ViewModel.PartyLabel;
        VouPartyHeaderText.Text = ViewModel.PartyLabel;
        VouPartyCodeHeaderText.Text = ViewModel.PartyCodeLabel;

        // The manual description is set up before the first yield, so it is ready before any data
        // loads.
        ViewModel.InitializeManualGlosa();

        // Cede al dispatcher para dejar pintar la ventana antes de
        // arrancar la primera búsqueda.
        await Dispatcher.Yield(DispatcherPriority.Background);

        await ViewModel.LoadCommand.ExecuteAsync(null);

        // El panel superior arranca en «Todos los pendientes», con el
        // enriquecimiento diferido.
        ViewModel.ShowAllPending = true;
        ViewModel.DeferVouEnrichment();
        await ViewModel.SearchCommand.ExecuteAsync(null);

        await ViewModel.LoadDirectExpenseCommand.ExecuteAsync(null);

        // Catálogos contables y etiqueta de la cuenta de la contraparte.
        await ViewModel.LoadCatalogsCommand.ExecuteAsync(null);
        await ViewModel.LoadAccountingAccountLabelCommand.ExecuteAsync(null);

        // Documento preseleccionado: si no está entre los resultados, se cargan
        // todos los pendientes antes de seleccionarlo.
        if (ViewModel.PreSelectedDocumentId is { } docId)
        {
            // If the document is still missing after loading all pending items, FirstOrDefault
            // returns null and the selection is cleared.
            if (!ViewModel.SearchResults.Any(r => r.DocumentId == docId))
            {
                await ViewModel.LoadAllPendingCommand.ExecuteAsync(null);
            }
            ViewModel.SelectedSearchResult =
                ViewModel.SearchResults.FirstOrDefault(r => r.DocumentId == docId);
        }
    }

    private void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
    {
    }

    private void VincularVouButton_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must hold the row's OpenDocumentSearchResultDto. Any other value makes
        // the cast throw.
        var candidate = (OpenDocumentSearchResultDto)((System.Windows.Controls.Button)sender).Tag;

        // Si ya no queda nada pendiente de vincular, se avisa en vez de abrir
        // la ventana de introducir importe.
        if (candidate.AlreadyLinkedAmount >= Math.Abs(candidate.Balance))
        {
            AppDialog.Info(this, $"Este documento ya tiene vinculado el 100% de su saldo ({candidate.AlreadyLinkedAmount:N2}) — no queda nada pendiente para vincular.", "Solvedex ERP");
            return;
        }

        // The candidate is stored before the dialog opens so the dialog and the view model work on
        // the same row.
        ViewModel.SelectedVouCandidate = candidate;
        var window = new VouLinkDialog(ViewModel, candidate, this);
        window.ShowDialog();
    }

    /// <summary>Marcar/desmarcar la casilla de varias filas: añade o
    /// quita la fila de la preparación para «Vincular marcados» sin abrir ninguna
    /// ventana.</summary>
    private void DirectMarkCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.CheckBox checkBox
            && checkBox.Tag is OpenDocumentSearchResultDto candidate)
        {
            // A null IsChecked, as with a three-state checkbox, counts as unmarked.
            ViewModel.ToggleDirectMark(candidate, checkBox.IsChecked == true);
        }
    }

    private void VincularAdvancedButton_Click(object sender, RoutedEventArgs e)
    {
        var searchResult = (OpenDocumentSearchResultDto)((System.Windows.Controls.Button)sender).Tag;

        // Mismo aviso que el vinculado directo de arriba (VincularVouButton_Click).
        if (searchResult.AlreadyLinkedAmount >= Math.Abs(searchResult.Balance))
        {
            AppDialog.Info(this, $"Este documento ya tiene vinculado el 100% de su saldo ({searchResult.AlreadyLinkedAmount:N2}) — no queda nada pendiente para vincular.", "Solvedex ERP");
            return;
        }

        // The row is selected before the window opens, because the window reads its document from
        // the view model.
        ViewModel.SelectedSearchResult = searchResult;
        var window = new LinkDeductionsWindow(ViewModel, this);
        window.ShowDialog();
    }

    private void ViewVouLinesButton_Click(object sender, RoutedEventArgs e)
    {
        var searchResult = (OpenDocumentSearchResultDto)((System.Windows.Controls.Button)sender).Tag;
        // A null list and an empty list are handled the same way: the view model's reason is shown
        // and no window opens.
        if (searchResult.VouRelatedLines is null || searchResult.VouRelatedLines.Count == 0)
        {
            AppDialog.Info(this, ViewModel.VouLinesUnavailableReason, "Solvedex ERP");
            return;
        }

        var window = new FenrinoVoucherLinesWindow(
            searchResult.VouRelatedLines,
            searchResult.PartyName,
            searchResult.DocumentNumber,
            _scopeFactory)
        {
            Owner = this
        };
        window.ShowDialog();
    }

    private void ViewJournalPreviewButton_Click(object sender, RoutedEventArgs e)
    {
        // The preview is built from the bank movement's transaction id, not from any selected
        // document.
        var viewModel = JournalPreviewViewModel.ForTransaction(_scopeFactory, ViewModel.Transaction.Id);
        new JournalPreviewWindow(viewModel) { Owner = this }.ShowDialog();
    }
}
