using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Solvedex.Desktop.ViewModels;
using Microsoft.Win32;

namespace Solvedex.Desktop.Views;

/// Submenú «Registro (log)» de Utilitarios: ve, copia y manda a soporte la bitácora
/// del programa, de la que depende un diagnóstico. Esta vista solo la lee.
public partial class LogViewerView : UserControl
{
    public LogViewerView(LogViewerViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private LogViewerViewModel ViewModel => (LogViewerViewModel)DataContext;

    private void LogViewerView_Loaded(object sender, RoutedEventArgs e)
    {
        ViewModel.LoadCommand.Execute(null);
    }

    /// Cada vez que se recarga el texto, la caja se va al fondo: los renglones nuevos
    /// del día son los que sirven al leer un log (lo último que pasó al final).
    private void LogText_TextChanged(object sender, TextChangedEventArgs e)
    {
        // This also fires on the first load, so the view always opens at the newest entries.
        LogText.ScrollToEnd();
    }

    private void CopyButton_Click(object sender, RoutedEventArgs e)
    {
        // With nothing shown there is nothing to copy, so no message is raised either.
        if (string.IsNullOrEmpty(ViewModel.DisplayedText))
        {
            return;
        }

        try
        {
            // The clipboard can be held by another process and throw. The message then points to
            // «Guardar copia» as the fallback.
            Clipboard.SetText(ViewModel.DisplayedText);
            AppDialog.Info(this, "Se copió lo que se ve en pantalla.", "Solvedex ERP");
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Registro (log): no se pudo copiar al portapapeles");
            AppDialog.Warning(this, "No se pudo copiar: otro programa está usando el portapapeles. " +
                "Usa «Guardar copia».", "Solvedex ERP");
        }
    }

    private void SaveCopyButton_Click(object sender, RoutedEventArgs e)
    {
        // Saving needs a selected file, because both the default name and the copy come from it.
        if (ViewModel.SelectedFile is null)
        {
            return;
        }

        // Example of the default name: machine PC01 and a file dated 5 March 2024 give
        // "Solvedex-log-PC01-20240305.log".
        var dialog = new SaveFileDialog
        {
            Title = "Guardar copia del log",
            FileName = $"Solvedex-log-{Environment.MachineName}-{ViewModel.SelectedFile.Date:yyyyMMdd}.log",
            Filter = "Archivo de log (*.log)|*.log|Texto (*.txt)|*.txt"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            ViewModel.SaveCopy(dialog.FileName);
            AppDialog.Info(this, "Copia guardada. Puedes enviarla a soporte.", "Solvedex ERP");
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Registro (log): no se pudo guardar la copia");
            AppDialog.Warning(this, $"No se pudo guardar la copia: {ex.Message}", "Solvedex ERP");
        }
    }

    private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute opens the folder in the system file explorer. A directory path
            // cannot be started as a process without it.
            Process.Start(new ProcessStartInfo
            {
                FileName = ViewModel.LogsDirectory,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Registro (log): no se pudo abrir la carpeta");
            AppDialog.Warning(this, $"No se pudo abrir la carpeta: {ex.Message}", "Solvedex ERP");
        }
    }
}
