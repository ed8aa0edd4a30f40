/*
 * Code-behind for the accounts-payable screen: it ties a list/detail layout over the documents
 * grid to the view model's movement-match state. The detail toggle button's text and icons are
 * recomputed whenever the layout opens or closes or MovementMatch.IsActive changes. On load the
 * documents are fetched, and only the first load switches to the movements view. Import reads the
 * chosen file once, then may run the import command a second time with confirmation.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using Solvedex.Desktop.ViewModels;

namespace Solvedex.Desktop.Views;

public partial class AccountPayableView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Holds the open/closed state of the detail column, which DocumentDetailsVisible and the
    /// toggle logic read.
    /// </summary>
    private readonly DocumentDetailLayout _layout;

    /// <summary>
    /// Aplica el modo de inicio una sola vez, en la primera carga del control.
    /// </summary>
    private bool _startModeApplied;

    public AccountPayableView(AccountPayableViewModel viewModel)
    {
        InitializeComponent();
        KpiVisibility.AttachToggle(KpiToggle, "cxp", KpiPanel);
        DataContext = viewModel;

        var columns = DocumentsGrid.Columns;
        // Pairs display labels with grid columns 2 through 9, so the grid must define at least ten
        // columns or construction throws.
        _layout = new DocumentDetailLayout(
            ListDetailGrid, DocumentsGrid, SpacerColumn, DetailColumn, DetailCard, "cxp",
            ("RUC / DNI", columns[2]),
            ("Tipo", columns[3]),
            ("Número", columns[4]),
            ("Moneda", columns[5]),
            ("Vence", columns[6]),
            ("Saldo", columns[7]),
            ("Vinc. Solvedex", columns[8]),
            ("Pendiente", columns[9]));
        // The layout closing and MovementMatch.IsActive both feed UpdateDetailToggle, so the
        // button label follows whichever changed.
        _layout.ClosedChanged += (_, _) => UpdateDetailToggle();
        viewModel.MovementMatch.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(DocumentMovementMatchViewModel.IsActive))
            {
                UpdateDetailToggle();
            }
        };
        new DocumentLinkPanelController(this, viewModel.MovementMatch, LinkPanelHost, LinkPanelContent, _layout);
        // Link confirmations are shown as a dialog owned by this control, titled "Vincular".
        viewModel.MovementMatch.ConfirmLink = message =>
            AppDialog.Confirm(this, message, "Vincular");
    }

    private void ColumnsButton_Click(object sender, RoutedEventArgs e)
        => _layout.ShowColumnsMenu((System.Windows.FrameworkElement)sender);

    private void CloseDetailButton_Click(object sender, RoutedEventArgs e) => _layout.Close();

    /// <summary>
    /// True cuando la grilla de CxP es la que se muestra: el detalle está
    /// abierto y no es el control de Emparejamiento el que lo llenó.
    /// </summary>
    private bool DocumentDetailsVisible
        => !_layout.IsClosed && !ViewModel.MovementMatch.IsActive;

    /// <summary>
    /// Alterna entre mostrar detalles (abre el detalle del documento) y
    /// ocultarlos (vuelve a los movimientos).
    /// </summary>
    private void ShowDetailButton_Click(object sender, RoutedEventArgs e)
    {
        // When document details are showing, the click returns to movements; otherwise the layout
        // is opened before the document is shown in it.
        if (DocumentDetailsVisible)
        {
            ViewModel.MovementMatch.ShowMovementsCommand.Execute(null);
        }
        else
        {
            _layout.Open();
            ViewModel.MovementMatch.ShowDocumentCommand.Execute(null);
        }

        UpdateDetailToggle();
    }

    private void UpdateDetailToggle()
    {
        // DocumentDetailsVisible casts DataContext and reads MovementMatch, which would throw
        // while no view model is attached.
        if (DataContext is null)
        {
            return;
        }

        var showing = DocumentDetailsVisible;
        // For example, an open layout with matching inactive gives "Ocultar detalles" with the
        // hide icon visible.
        DetailToggleText.Text = showing ? "Ocultar detalles" : "Mostrar detalles";
        DetailShowIcon.Visibility = showing ? Visibility.Collapsed : Visibility.Visible;
        DetailHideIcon.Visibility = showing ? Visibility.Visible : Visibility.Collapsed;
    }

    private void DocumentsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Doble clic con el panel cerrado: abre el detalle.
        if (_layout.IsClosed)
        {
            _layout.Open();
        }
    }

    private AccountPayableViewModel ViewModel => (AccountPayableViewModel)DataContext;

    /// <summary>
    /// WPF raises Loaded each time the control re-enters the visual tree, so data reloads every
    /// time, but the start mode is applied once.
    /// </summary>
    private async void AccountPayableView_Loaded(object sender, RoutedEventArgs e)
    {
        await ViewModel.LoadCommand.ExecuteAsync(null);

        if (!_startModeApplied)
        {
            _startModeApplied = true;
            // Arranca mostrando los movimientos.
            ViewModel.MovementMatch.ShowMovementsCommand.Execute(null);
            UpdateDetailToggle();
        }
    }

    private async void ImportButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "CSV o Excel (*.csv;*.xlsx)|*.csv;*.xlsx|Archivos CSV (*.csv)|*.csv|Archivos Excel (*.xlsx)|*.xlsx|Todos los archivos (*.*)|*.*",
            Title = "Importar Cuentas por Pagar (partidas abiertas de FENRINO)"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        byte[] bytes;
        try
        {
            // The bytes are read once so the same buffer can be passed to both import attempts; a
            // locked file raises IOException and aborts with a warning.
            bytes = await File.ReadAllBytesAsync(dialog.FileName);
        }
        catch (IOException)
        {
            AppDialog.Warning(this,
                "No se pudo abrir el archivo porque está siendo usado por otro programa. Ciérralo e intenta de nuevo.",
                "Solvedex ERP");
            return;
        }
        // The third tuple element is false on the first pass; if the view model then sets
        // ImportRequiresConfirmation, its ErrorMessage becomes the question, and a yes re-runs the
        // import with true.
        await ViewModel.ImportFileCommand.ExecuteAsync((bytes, dialog.FileName, false));

        if (ViewModel.ImportRequiresConfirmation && AppDialog.Confirm(this,
            ViewModel.ErrorMessage, "Solvedex ERP"))
        {
            await ViewModel.ImportFileCommand.ExecuteAsync((bytes, dialog.FileName, true));
        }
    }

    private void ImportFromFenrinoButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.ImportFromFenrinoCommand.Execute(null);
    }

    private void DeleteAllButton_Click(object sender, RoutedEventArgs e)
    {
        // The count comes from the loaded Documents collection; with zero documents an info
        // message is shown and nothing is deleted.
        var count = ViewModel.Documents.Count;

        if (count == 0)
        {
            AppDialog.Info(this, "No hay documentos por pagar.", "Solvedex ERP");
            return;
        }

        var confirmed = AppDialog.Confirm(this,
            $"¿Eliminar los {count} documentos por pagar? " +
            "Esta acción NO se puede deshacer. Útil si quieres reiniciar limpio antes de reimportar.",
            "Solvedex ERP");

        if (confirmed)
        {
            ViewModel.DeleteAllCommand.Execute(null);
        }
    }
}
