/*
 * Code-behind for the chart of accounts screen: it sets a ChartOfAccountViewModel as DataContext
 * and turns each button click into a call to one of its commands. Before some calls it shows a
 * file dialog or asks for confirmation. Import opens the chosen file, copies it into memory and
 * passes the copy with its path to ImportFileCommand. Template download copies an embedded
 * workbook to a path the user picks. Delete-all asks first and does nothing when the list is
 * already empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Solvedex.Desktop.ViewModels;
using Microsoft.Win32;

namespace Solvedex.Desktop.Views;

public partial class ChartOfAccountsView : UserControl
{
    public ChartOfAccountsView(ChartOfAccountViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        KpiVisibility.AttachToggle(KpiToggle, "plan-cuentas", KpiPanel);
    }

    /// <summary>
    /// Every handler reads the view model through this cast, so the DataContext must stay a
    /// ChartOfAccountViewModel or they throw InvalidCastException.
    /// </summary>
    private ChartOfAccountViewModel ViewModel => (ChartOfAccountViewModel)DataContext;

    private void PresupuestoButton_Click(object sender, RoutedEventArgs e)
    {
        var presupuestoVm = ViewModel.CreatePresupuestoViewModel();
        var window = new PresupuestoWindow(presupuestoVm)
        {
            Owner = Window.GetWindow(this)
        };
        // ShowDialog blocks until the budget window closes, and Owner keeps it above the window
        // hosting this control.
        window.ShowDialog();
    }

    private async void ChartOfAccountsView_Loaded(object sender, RoutedEventArgs e)
    {
        // Loading runs when the control is shown, not in the constructor.
        await ViewModel.LoadCommand.ExecuteAsync(null);
    }

    private async void ImportButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "CSV o Excel (*.csv;*.xlsx)|*.csv;*.xlsx|Archivos CSV (*.csv)|*.csv|Archivos Excel (*.xlsx)|*.xlsx|Todos los archivos (*.*)|*.*",
            Title = "Importar Plan de Cuentas"
        };

        // ShowDialog returns bool?, so both a cancel (false) and null end the import here.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        Stream? openedFile = null;
        try
        {
            // FileShare.ReadWrite lets the read open even while another program holds the file for
            // writing. Any IOException still raised goes to the warning below.
            openedFile = File.Open(dialog.FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }
        catch (IOException)
        {
            AppDialog.Warning(this,
                "No se pudo abrir el archivo porque está siendo usado por otro programa (por ejemplo, si lo tienes abierto en Excel). Ciérralo e intenta de nuevo.",
                "Solvedex ERP");
            return;
        }

        await using (openedFile)
        {
            // Se copia a memoria para que el import trabaje sobre una copia independiente del archivo.
            using var memoryStream = new MemoryStream();
            await openedFile.CopyToAsync(memoryStream);
            // CopyToAsync leaves the memory stream positioned at its end. Without rewinding to 0,
            // the import would read no bytes.
            memoryStream.Position = 0;

            // The memory stream is disposed when this block ends, so the import has to finish
            // reading before the awaited command returns.
            await ViewModel.ImportFileCommand.ExecuteAsync((memoryStream, dialog.FileName));
        }
    }

    private void DownloadTemplateButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Filter = "Archivos Excel (*.xlsx)|*.xlsx",
            FileName = "PlanDeCuentas_FENRINO.xlsx",
            Title = "Guardar plantilla de Plan de Cuentas"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var resource = System.Windows.Application.GetResourceStream(
            new Uri("pack://application:,,,/Resources/Templates/PlanDeCuentas_FENRINO.xlsx"));
        // This pattern rejects both a null resource and a null Stream, and it binds the stream for
        // disposal below.
        if (resource?.Stream is not Stream stream)
        {
            throw new InvalidOperationException("No se encontró la plantilla embebida PlanDeCuentas_FENRINO.xlsx.");
        }

        // File.Create overwrites any existing file at the chosen path.
        using (stream)
        using (var file = File.Create(dialog.FileName))
        {
            stream.CopyTo(file);
        }

        AppDialog.Info(this,
            "Plantilla guardada. Columnas: CUENTA, NOMBRE, BD, RNF. Es el mismo formato que usa el import, así que la " +
            "plantilla siempre pasa la validación.", "Solvedex ERP");
    }

    private async void LoadFromFenrinoButton_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.LoadFromFenrinoCommand.ExecuteAsync(null);
    }

    private void DeleteAllButton_Click(object sender, RoutedEventArgs e)
    {
        // The count comes from the loaded Accounts collection. It serves both the empty check and
        // the number shown in the confirmation text.
        var count = ViewModel.Accounts.Count;
        if (count == 0)
        {
            AppDialog.Info(this, "El plan de cuentas ya está vacío.", "Solvedex ERP");
            return;
        }

        var confirm = AppDialog.Confirm(this,
            $"¿Eliminar las {count} cuentas del plan de cuentas? Esta acción NO se puede deshacer. " +
            "Útil si quieres reiniciar limpio antes de reimportar un archivo.",
            "Solvedex ERP");

        if (!confirm)
        {
            return;
        }

        ViewModel.DeleteAllCommand.Execute(null);
    }
}
