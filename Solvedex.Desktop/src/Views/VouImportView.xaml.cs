/*
 * Lets the user load a Journal Excel file, either by picking it in a dialog or by dropping it on
 * the drop zone. Both paths end in the view model's LoadSourceAsync. Wizard step clicks, export
 * and send are also passed on to the view model. Sending is three steps: the view model prepares a
 * plan, the user confirms it, and the user confirms again when FENRINO is open elsewhere.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Solvedex.Desktop.ViewModels;
using Microsoft.Win32;

namespace Solvedex.Desktop.Views;

/// <summary>
/// Carga del Excel del Libro Diario (PLE) y revisión de los vouchers listados
/// antes de exportarlos o enviarlos a FENRINO.
/// </summary>
public partial class VouImportView
{
    public VouImportView(VouImportViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private VouImportViewModel ViewModel => (VouImportViewModel)DataContext;

    /// <summary>
    /// Runs the view model's load command each time the view raises Loaded, not just the first
    /// time.
    /// </summary>
    private async void VouImportView_Loaded(object sender, RoutedEventArgs e)
    {
        await ViewModel.LoadCommand.ExecuteAsync(null);
    }

    private async void ChooseFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Elegir el Excel del Libro Diario (PLE)",
            Filter = "Libro de Excel (*.xlsx;*.xls)|*.xlsx;*.xls|Todos los archivos (*.*)|*.*"
        };
        // ShowDialog returns a nullable bool, so a cancelled dialog and a null result both end
        // here without loading anything.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        await ViewModel.LoadSourceAsync(dialog.FileName);
    }

    private void StepHeader_Click(object sender, MouseButtonEventArgs e)
    {
        // Only headers bound to a WizardStepItem go to the step command; a click on any other
        // element does nothing.
        if (sender is FrameworkElement element && element.DataContext is WizardStepItem item)
        {
            ViewModel.GoToStepCommand.Execute(item);
        }
    }

    private void DropZone_Click(object sender, MouseButtonEventArgs e)
    {
        // Clicking the drop zone opens the same file picker as the button, so both follow one
        // loading path.
        ChooseFile_Click(sender, e);
    }

    private void DropZone_DragOver(object sender, DragEventArgs e)
    {
        // Shows the copy cursor only for file drops, so dragged text or other data is refused
        // before it can be dropped.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void DropZone_Drop(object sender, DragEventArgs e)
    {
        // Drops with no file list, or an empty one, return without a message.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length <= 0)
        {
            return;
        }

        // Only the first path is used; any other dropped files are ignored.
        string first = paths[0];
        string extension = Path.GetExtension(first);
        // The extension check ignores case, so "Diario.XLSX" is accepted, while "Diario.csv" gets
        // the info dialog.
        if (!string.Equals(extension, ".xlsx", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(extension, ".xls", StringComparison.OrdinalIgnoreCase))
        {
            AppDialog.Info(this, "Arrastra un archivo de Excel (.xlsx o .xls).", "Solvedex ERP");
            return;
        }

        await ViewModel.LoadSourceAsync(first);
    }

    private void VouchersGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        object selected = VouchersGrid.SelectedItem;
        if (selected is not null)
        {
            VouchersGrid.ScrollIntoView(selected);
        }
    }

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        // El Excel se guarda donde el usuario indique, con el nombre sugerido.
        var dialog = new SaveFileDialog
        {
            Title = "Guardar el Excel de vouchers para FENRINO",
            Filter = "Libro de Excel (*.xlsx)|*.xlsx",
            FileName = ViewModel.SuggestedExportFileName
        };
        // A cancelled save dialog skips the export entirely.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        await ViewModel.ExportAsync(dialog.FileName);
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        // A null plan ends the send before any confirmation dialog appears.
        FenrinoSendPlan? plan = await ViewModel.PrepareSendAsync();
        if (plan is null)
        {
            return;
        }

        if (!AppDialog.Confirm(this, plan.ConfirmMessage, "Enviar a Fenrino"))
        {
            return;
        }

        // FENRINO abierto es un bloqueo blando: se advierte y se confirma, no se rechaza.
        bool forceWhileOpen = false;
        // The extra warning appears only when FENRINO is reported open on other machines.
        // Declining it cancels the send.
        if (plan.OpenElsewhere.Count > 0)
        {
            // Joins the machine names with commas, so two machines show as "A, B" in the warning.
            string warning =
                $"FENRINO está abierto en: {string.Join(", ", plan.OpenElsewhere)}.{Environment.NewLine}{Environment.NewLine}"
                + "Es más seguro cerrarlo antes de grabar. ¿Grabar igual?";
            if (!AppDialog.Confirm(this, warning, "FENRINO está abierto"))
            {
                return;
            }

            forceWhileOpen = true;
        }

        // forceWhileOpen is true only when the user accepted the "FENRINO está abierto" warning.
        await ViewModel.SendAsync(plan, forceWhileOpen);
    }
}
