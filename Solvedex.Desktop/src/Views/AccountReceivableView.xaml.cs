/*
 * Runs the receivables document tray. The constructor binds the view model and builds a
 * DocumentDetailLayout that manages the list/detail split and the column menu. It also wires a
 * link panel controller to the view model's MovementMatch. Whether document details count as shown
 * depends on two things: the layout's closed state and MovementMatch.IsActive. Changes to either
 * one refresh the toggle button. Loading always reloads the data, but switches to movements mode
 * only on the first load. Import reads the file once and may run the import twice, the second time
 * after the user confirms.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Solvedex.Desktop;
using Solvedex.Desktop.ViewModels;
using Microsoft.Win32;

namespace Solvedex.Desktop.Views;

/// <summary>Bandeja de documentos por cobrar (partidas de CXC de FENRINO).</summary>
public partial class AccountReceivableView : UserControl
{
    private readonly DocumentDetailLayout _layout;
    /// <summary>
    /// Set on the first Loaded, so later Loaded events (each time the view is shown again) only
    /// reload data and keep whatever mode the user picked.
    /// </summary>
    private bool _startModeApplied;

    public AccountReceivableView(AccountReceivableViewModel viewModel)
    {
        InitializeComponent();
        KpiVisibility.AttachToggle(KpiToggle, "cxc", KpiPanel);
        DataContext = viewModel;
        // The indexes 2 to 9 must match the column order in the XAML. If the columns are reordered
        // there, the menu labels will point at the wrong columns.
        var c = DocumentsGrid.Columns;
        _layout = new DocumentDetailLayout(
            ListDetailGrid,
            DocumentsGrid,
            SpacerColumn,
            DetailColumn,
            DetailCard,
            "cxc",
            ("RUC / DNI", c[2]), ("Tipo", c[3]), ("Número", c[4]), ("Moneda", c[5]),
            ("Vence", c[6]), ("Saldo", c[7]), ("Vinc. Solvedex", c[8]), ("Pendiente", c[9]));
        // Details visibility depends on both the layout state and the match mode, so a change in
        // either must update the button.
        _layout.ClosedChanged += (_, _) => UpdateDetailToggle();
        viewModel.MovementMatch.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(DocumentMovementMatchViewModel.IsActive))
                UpdateDetailToggle();
        };
        // The controller is not kept in a field. It is created only to connect the view,
        // MovementMatch, the panel elements and the layout.
        _ = new DocumentLinkPanelController(this, viewModel.MovementMatch, LinkPanelHost, LinkPanelContent, _layout);
        // Lets the view model ask the user a yes/no question through the styled dialog, titled
        // "Vincular", and act on the returned bool.
        viewModel.MovementMatch.ConfirmLink = message => AppDialog.Confirm(this, message, "Vincular");
    }

    private void ColumnsButton_Click(object sender, RoutedEventArgs e)
        => _layout.ShowColumnsMenu((FrameworkElement)sender);

    private void CloseDetailButton_Click(object sender, RoutedEventArgs e) => _layout.Close();

    /// <summary>
    /// Example: the layout is open but movement matching is active, so this is false and the button
    /// reads "Mostrar detalles".
    /// </summary>
    private bool DocumentDetailsVisible => !_layout.IsClosed && !ViewModel.MovementMatch.IsActive;

    private void ShowDetailButton_Click(object sender, RoutedEventArgs e)
    {
        if (DocumentDetailsVisible)
            ViewModel.MovementMatch.ShowMovementsCommand.Execute(null);
        else
        {
            _layout.Open();
            ViewModel.MovementMatch.ShowDocumentCommand.Execute(null);
        }
        // Called here as well because opening an already open layout, or running a command that
        // changes nothing, may raise no event.
        UpdateDetailToggle();
    }

    private void UpdateDetailToggle()
    {
        // Without a DataContext, DocumentDetailsVisible would read MovementMatch from a null view
        // model.
        if (DataContext == null) return;
        var documentVisible = DocumentDetailsVisible;
        DetailToggleText.Text = documentVisible ? "Ocultar detalles" : "Mostrar detalles";
        DetailShowIcon.Visibility = documentVisible ? Visibility.Collapsed : Visibility.Visible;
        DetailHideIcon.Visibility = documentVisible ? Visibility.Visible : Visibility.Collapsed;
    }

    private void DocumentsGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_layout.IsClosed) _layout.Open();
    }

    private AccountReceivableViewModel ViewModel => (AccountReceivableViewModel)DataContext;

    private async void AccountReceivableView_Loaded(object sender, RoutedEventArgs e)
    {
        await ViewModel.LoadCommand.ExecuteAsync(null);
        if (!_startModeApplied)
        {
            _startModeApplied = true; // se aplica UNA vez, no en cada visita
            ViewModel.MovementMatch.ShowMovementsCommand.Execute(null);
            UpdateDetailToggle();
        }
    }

    private async void ImportButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "CSV o Excel (*.csv;*.xlsx)|*.csv;*.xlsx|Archivos CSV (*.csv)|*.csv|Archivos Excel (*.xlsx)|*.xlsx|Todos los archivos (*.*)|*.*",
            Title = "Importar Cuentas por Cobrar (partidas abiertas de FENRINO)"
        };

        // ShowDialog returns bool?, so both cancel (false) and null stop here.
        if (dialog.ShowDialog() != true) return;

        byte[] bytes;
        try
        {
            bytes = await File.ReadAllBytesAsync(dialog.FileName);
        }
        catch (IOException)
        {
            AppDialog.Warning(this,
                "No se pudo abrir el archivo porque está siendo usado por otro programa. Ciérralo e intenta de nuevo.");
            return;
        }

        // The third tuple item is false on the first run. The same bytes are reused if a second
        // run with true is needed, so the file is not read again.
        await ViewModel.ImportFileCommand.ExecuteAsync((bytes, dialog.FileName, false));

        // When confirmation is required, ErrorMessage is used as the question shown to the user.
        if (ViewModel.ImportRequiresConfirmation
            && AppDialog.Confirm(this, ViewModel.ErrorMessage))
        {
            await ViewModel.ImportFileCommand.ExecuteAsync((bytes, dialog.FileName, true));
        }
    }

    private void ImportFromFenrinoButton_Click(object sender, RoutedEventArgs e)
        => ViewModel.ImportFromFenrinoCommand.Execute(null);

    private void DeleteAllButton_Click(object sender, RoutedEventArgs e)
    {
        // Counts the documents currently loaded. With zero, an info message replaces the
        // confirmation and nothing is deleted.
        var count = ViewModel.Documents.Count;
        if (count == 0)
        {
            AppDialog.Info(this, "No hay documentos por cobrar.");
            return;
        }

        if (!AppDialog.Confirm(this,
                $"¿Eliminar los {count} documentos por cobrar? Esta acción NO se puede deshacer. " +
                "Útil si quieres reiniciar limpio antes de reimportar."))
            return;

        ViewModel.DeleteAllCommand.Execute(null);
    }
}
