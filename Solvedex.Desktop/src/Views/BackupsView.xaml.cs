/*
 * Code-behind for backup settings. On Loaded it runs LoadCommand, and its folder pickers pass
 * chosen paths to the view model as a local or network destination or a Google Drive location.
 * Run-now requires a saved job and warns about unsaved edits before RunNowAsync. Double-clicking a
 * history row opens Explorer at the backup file or its folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Solvedex.Application.Backups;
using Solvedex.Desktop.ViewModels;
using Microsoft.Win32;

namespace Solvedex.Desktop.Views;

public partial class BackupsView : System.Windows.Controls.UserControl
{
    public BackupsView(BackupsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private BackupsViewModel ViewModel => (BackupsViewModel)DataContext;

    private async void BackupsView_Loaded(object sender, RoutedEventArgs e)
    {
        // Runs on every Loaded event, with no once-only guard.
        await ViewModel.LoadCommand.ExecuteAsync(null);
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        // El destino puede ser una carpeta de esta PC o de otra PC de la red (ruta UNC).
        var dialog = new OpenFolderDialog
        {
            Title = "Carpeta donde guardar los backups (de esta PC o de otra PC de la red)",
            Multiselect = false,
        };

        // The dialog opens at the current destination only when it is non-blank and still exists;
        // otherwise it keeps its default start folder.
        if (!string.IsNullOrWhiteSpace(ViewModel.DestinationFolder)
            && Directory.Exists(ViewModel.DestinationFolder))
        {
            dialog.InitialDirectory = ViewModel.DestinationFolder;
        }

        // ShowDialog returns bool?, and only true applies the choice; cancel or null leaves the
        // destination unchanged.
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            ViewModel.SetDestination(dialog.FolderName);
        }
    }

    // Elegir la opción de carpeta propia desactiva el destino de Google Drive.
    private void DestFolder_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.UseGoogleDrive = false;
    }

    private void DriveBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Carpeta «Mi unidad» de Google Drive para escritorio",
            Multiselect = false,
        };

        var current = ViewModel.SelectedDriveLocation;
        // A null location or a missing folder leaves the dialog at its default start.
        if (current is not null && Directory.Exists(current.Path))
        {
            dialog.InitialDirectory = current.Path;
        }

        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            // Adds the chosen folder as a Drive location rather than replacing the current one.
            ViewModel.AddDriveLocation(dialog.FolderName);
        }
    }

    private async void RunNow_Click(object sender, RoutedEventArgs e)
    {
        // Without a saved job there is nothing to run, so the user only gets instructions.
        if (!ViewModel.HasSavedJob)
        {
            AppDialog.Info(this,
                "Primero marca las bases, elige la carpeta de destino y pulsa «Guardar configuración».",
                "Backups de base de datos");
            return;
        }

        // Con cambios sin guardar el backup usa la configuración guardada: avisarlo antes.
        var unsaved = ViewModel.UnsavedChanges;
        // The confirmation appears only if UnsavedChanges is non-empty. Its items are joined with
        // "; ", so ["a", "b"] shows as "a; b".
        if (unsaved.Count > 0 && !AppDialog.Confirm(
            this,
            "Cambiaste y no guardaste: " + string.Join("; ", unsaved) + ".\n\n" +
            "El backup de ahora se hará con la configuración GUARDADA, sin esos cambios. Si los " +
            "necesitas, cancela y pulsa «Guardar configuración» primero.\n\n¿Hacer el backup igual?",
            "Backups de base de datos"))
        {
            return;
        }

        await ViewModel.RunNowAsync();
    }

    private void HistoryGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // The pattern needs a selected BackupRecord with a non-empty FilePath; a null or "" path
        // returns silently.
        if (HistoryGrid.SelectedItem is not BackupRecord { FilePath: { Length: > 0 } path })
        {
            return;
        }

        try
        {
            // The /select argument quotes the path so that paths containing spaces stay one
            // argument.
            if (File.Exists(path))
            {
                // Resalta el archivo dentro de su carpeta.
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
            }
            else
            {
                // Si se borró el archivo, abrir al menos la carpeta donde estaba.
                var folder = Path.GetDirectoryName(path);
                // GetDirectoryName can return null, for example for a root path, and an
                // unreachable folder also falls through to the message.
                if (folder is not null && Directory.Exists(folder))
                {
                    Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
                }
                else
                {
                    AppDialog.Info(this, $"El archivo ya no existe (se borró o la carpeta no está disponible):\n{path}", "Backups de base de datos");
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure to start Explorer is reported to the user and not rethrown.
            AppDialog.Info(this, $"No se pudo abrir la carpeta: {ex.Message}", "Backups de base de datos");
        }
    }
}
