using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Solvedex.Desktop.ViewModels;
using Microsoft.Win32;

namespace Solvedex.Desktop.Views;

/// <summary>
/// Asistente del Excel de ventas: archivo, columnas, cuentas y revisión de las ventas
/// antes de exportarlas en el formato de FENRINO o enviarlas a FENRINO.
/// </summary>
public partial class SalesImportView
{
    public SalesImportView(SalesImportViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private SalesImportViewModel ViewModel => (SalesImportViewModel)DataContext;

    private async void SalesImportView_Loaded(object sender, RoutedEventArgs e)
    {
        // The view model loads its templates only once, so returning to the tab does nothing more.
        await ViewModel.LoadCommand.ExecuteAsync(null);
    }

    private async Task ChooseFileAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Elegir el Excel de ventas",
            Filter = "Libro de Excel o texto (*.xlsx;*.xlsm;*.xls;*.csv;*.txt)|*.xlsx;*.xlsm;*.xls;*.csv;*.txt|Todos los archivos (*.*)|*.*"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        await ViewModel.LoadSourceAsync(dialog.FileName);
    }

    private void StepHeader_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement element && element.DataContext is WizardStepItem item)
        {
            ViewModel.GoToStepCommand.Execute(item);
        }
    }

    private async void DropZone_Click(object sender, MouseButtonEventArgs e) => await ChooseFileAsync();

    private void DropZone_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void DropZone_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length <= 0)
        {
            return;
        }

        // Only the first dropped file is read, and only in a format the sales reader knows.
        string first = paths[0];
        string extension = Path.GetExtension(first).ToLowerInvariant();
        if (extension is not (".xlsx" or ".xlsm" or ".xls" or ".csv" or ".txt"))
        {
            AppDialog.Info(this, "Arrastra un archivo de Excel (.xlsx o .xls) o de texto (.csv).", "Solvedex ERP");
            return;
        }

        await ViewModel.LoadSourceAsync(first);
    }

    private void SalesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // «Siguiente pendiente» can select a row outside the visible part of the grid.
        if (SalesGrid.SelectedItem is { } selected)
        {
            SalesGrid.ScrollIntoView(selected);
        }
    }

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Guardar el Excel de ventas para FENRINO",
            Filter = "Libro de Excel (*.xlsx)|*.xlsx",
            FileName = ViewModel.SuggestedExportFileName
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        await ViewModel.ExportAsync(dialog.FileName);
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        FenrinoSendPlan? plan = await ViewModel.PrepareSendAsync();
        if (plan is null)
        {
            return;
        }

        if (!AppDialog.Confirm(this, plan.ConfirmMessage, "Enviar a Fenrino"))
        {
            return;
        }

        // FENRINO abierto en otra PC se advierte y se confirma; no se rechaza.
        bool forceWhileOpen = false;
        if (plan.OpenElsewhere.Count > 0)
        {
            string warning =
                $"FENRINO está abierto en: {string.Join(", ", plan.OpenElsewhere)}.{Environment.NewLine}{Environment.NewLine}"
                + "Es más seguro cerrarlo antes de grabar. ¿Grabar igual?";
            if (!AppDialog.Confirm(this, warning, "FENRINO está abierto"))
            {
                return;
            }

            forceWhileOpen = true;
        }

        await ViewModel.SendAsync(plan, forceWhileOpen);
    }
}
