/*
 * Code-behind for a WPF database settings panel. It moves or relinks a company's database file,
 * moves the master database, picks the engine and Access file, and saves connection settings. Each
 * relocation handler follows the same path: ask the view model for a blocking reason, open a
 * folder or file dialog, confirm with AppDialog, then await a view model operation that returns
 * (ok, message) for display. All state lives in the view model held as DataContext. Saving can end
 * by starting a new process and shutting this one down.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Solvedex.Desktop.ViewModels;
using Solvedex.Persistence;
using Microsoft.Win32;
using Serilog;

namespace Solvedex.Desktop.Views;

public partial class DatabaseSettingsView : UserControl
{
    /// <summary>
    /// The view model becomes the DataContext. Every handler reaches it through the ViewModel cast,
    /// so a DataContext of another type would throw InvalidCastException on first use.
    /// </summary>
    public DatabaseSettingsView(DatabaseSettingsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private DatabaseSettingsViewModel ViewModel => (DatabaseSettingsViewModel)DataContext;

    /// <summary>
    /// Runs the load command whenever Loaded fires. WPF can raise Loaded again if the control is
    /// removed from the visual tree and added back.
    /// </summary>
    private async void DatabaseSettingsView_Loaded(object sender, RoutedEventArgs e)
    {
        await ViewModel.LoadCommand.ExecuteAsync(null);
    }

    private async void MoveCompanyDatabase_Click(object sender, RoutedEventArgs e)
    {
        // The row is taken from the clicked element's Tag. Any other sender or Tag type silently
        // does nothing.
        if ((sender as FrameworkElement)?.Tag is not CompanyDatabaseRow row) return;
        // A non-null result is a reason shown to the user, and it aborts the move before any
        // dialog opens.
        var blocker = ViewModel.RelocateBlocker(row);
        if (blocker != null) { AppDialog.Info(this, blocker, "Solvedex ERP"); return; }

        // GetDirectoryName can return null, and the folder may no longer exist. In either case
        // InitialDirectory is left empty so the dialog picks its own start folder.
        var current = Path.GetDirectoryName(row.Location);
        var dialog = new OpenFolderDialog
        {
            Title = $"Carpeta nueva para la base de {row.Name}",
            InitialDirectory = current != null && Directory.Exists(current) ? current : string.Empty
        };
        // ShowDialog returns bool?, and "!= true" treats both false and null as a cancel.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;

        var folder = dialog.FolderName;
        // "\\server\share" counts as network from the leading backslash alone. "Z:\data" depends
        // on IsNetworkDrive. The flag only changes how the warning text ends.
        var networkPath = folder.StartsWith("\\", StringComparison.Ordinal) || IsNetworkDrive(folder);
        // Why: the warning copy explains the fleet-wide effect -- the master is
        // shared by all PCs, so every PC will open this company from the new
        // place the moment the pointer moves.
        if (!AppDialog.Confirm(this,
            $"Se moverá la base de {row.Name}:\n\n• De: {row.Location}\n" +
            $"• A: {Path.Combine(folder, Path.GetFileName(row.Location))}\n\n" +
            "Solvedex copia el archivo, comprueba que la copia abre y recién entonces " +
            "cambia la ruta. La base maestra es compartida: desde ese momento TODAS " +
            "las PCs abrirán esa empresa desde la carpeta nueva, así que esa carpeta " +
            $"debe verse desde todas{(networkPath ? "." : " (si es una carpeta de esta PC, las demás no la verán: usa una carpeta de red \\\\servidor\\…).")}\n\n" +
            "Antes, cierra esa empresa en todas las PCs. El archivo anterior queda " +
            "como respaldo. ¿Mover?",
            "Mover la base de una empresa")) return;

        // The copy and check happen in the view model. A failure only shows its message as a
        // warning here.
        var (ok, message) = await ViewModel.MoveCompanyDatabaseAsync(row, folder);
        if (ok) AppDialog.Info(this, message, "Mover la base de una empresa");
        else AppDialog.Warning(this, message, "Solvedex ERP");
    }

    private async void MoveMasterDatabase_Click(object sender, RoutedEventArgs e)
    {
        // Same gate as the company move, but for the master database, so no row is involved.
        var blocker = ViewModel.MasterMoveBlocker();
        if (blocker != null) { AppDialog.Info(this, blocker, "Solvedex ERP"); return; }

        var current = Path.GetDirectoryName(ViewModel.CurrentMasterPath);
        var dialog = new OpenFolderDialog
        {
            Title = "Carpeta nueva para la base principal de Solvedex",
            InitialDirectory = current != null && Directory.Exists(current) ? current : string.Empty
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;

        var folder = dialog.FolderName;
        // Why: a non-local root tips the warning -- a master sitting on one PC's
        // disk looks fine until the next PC fails to start.
        var networkPath = folder.StartsWith("\\", StringComparison.Ordinal) || IsNetworkDrive(folder);
        // The target shown keeps the current file name. For example, folder "\\srv\db" with master
        // "C:\data\solvedex_master.accdb" shows "\\srv\db\solvedex_master.accdb".
        if (!AppDialog.Confirm(this,
            $"Se moverá la base principal de Solvedex (usuarios, empresas, permisos):\n\n" +
            $"• De: {ViewModel.CurrentMasterPath}\n" +
            $"• A: {Path.Combine(folder, Path.GetFileName(ViewModel.CurrentMasterPath))}\n\n" +
            "Antes, CIERRA SOLVEDEX EN TODAS LAS DEMÁS PCs (si alguna la tiene abierta, Solvedex no la mueve y te dice cuál).\n\n" +
            "Solvedex copia el archivo, comprueba que la copia abre, deja un aviso en la carpeta vieja para que las demás PCs pasen solas a la ruta nueva, " +
            "guarda el archivo viejo como respaldo y se reinicia." +
            (networkPath ? string.Empty : "\n\nOjo: esa carpeta parece de ESTA PC. Si las demás PCs no la ven (carpeta compartida \\\\servidor\\…), no podrán abrir Solvedex.") +
            "\n\n¿Mover?",
            "Mover base maestra")) return;

        var (ok, message) = await ViewModel.MoveMasterDatabaseAsync(folder);
        if (ok)
        {
            // Why: the move rewires the master connection, so restart rather
            // than continue on a half-rewired instance.
            AppDialog.Info(this, message + "\n\nSolvedex se va a reiniciar para usar la ubicación nueva.", "Mover base maestra");
            // The app shuts down only when RestartToLogin reports success. Otherwise this instance
            // keeps running after the move and the user is asked to reopen it.
            if (System.Windows.Application.Current is App app && app.RestartToLogin())
                System.Windows.Application.Current.Shutdown();
            else
                AppDialog.Info(this, "No se pudo reiniciar Solvedex solo: ciérralo y vuelve a abrirlo.", "Solvedex ERP");
        }
        else AppDialog.Warning(this, message, "Solvedex ERP");
    }

    /// <summary>
    /// Any exception from path parsing or DriveInfo yields false. This only means the local-folder
    /// warning wording is used.
    /// </summary>
    private static bool IsNetworkDrive(string path)
    {
        try
        {
            var root = Path.GetPathRoot(path);
            // A relative path has an empty root and returns false. For "Z:\x" the root is "Z:\",
            // and its drive type decides the result.
            return !string.IsNullOrEmpty(root) && new DriveInfo(root).DriveType == DriveType.Network;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Uses the same blocker check as the move, but picks an existing .accdb or .mdb file instead
    /// of a folder and passes its full path to the view model.
    /// </summary>
    private async void RelinkCompanyDatabase_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not CompanyDatabaseRow row) return;
        var blocker = ViewModel.RelocateBlocker(row);
        if (blocker != null) { AppDialog.Info(this, blocker, "Solvedex ERP"); return; }

        var currentFolder = Path.GetDirectoryName(row.Location);
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = $"Archivo de la base de {row.Name}",
            Filter = "Base de datos de Access (*.accdb;*.mdb)|*.accdb;*.mdb",
            InitialDirectory = currentFolder != null && Directory.Exists(currentFolder) ? currentFolder : string.Empty
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;

        if (!AppDialog.Confirm(this,
            $"{row.Name} usará este archivo:\n\n{dialog.FileName}\n\n" +
            "Solvedex comprobará que es una base de empresa de Solvedex que abre. Asegúrate de que sea la base de ESTA empresa (Solvedex no puede saber de qué empresa es). La base maestra es compartida: todas las PCs usarán ese archivo, así que debe verse desde todas. ¿Continuar?",
            "Usar otro archivo")) return;

        var (ok, message) = await ViewModel.RelinkCompanyDatabaseAsync(row, dialog.FileName);
        if (ok) AppDialog.Info(this, message, "Usar otro archivo");
        else AppDialog.Warning(this, message, "Solvedex ERP");
    }

    /// <summary>
    /// Each engine radio button only sets SelectedProvider. Nothing is saved until SaveButton_Click
    /// runs.
    /// </summary>
    private void MySqlRadio_Checked(object sender, RoutedEventArgs e) => ViewModel.SelectedProvider = DatabaseProvider.MySql;

    private void SqlServerRadio_Checked(object sender, RoutedEventArgs e) => ViewModel.SelectedProvider = DatabaseProvider.SqlServer;

    private void AccessRadio_Checked(object sender, RoutedEventArgs e) => ViewModel.SelectedProvider = DatabaseProvider.Access;

    /// <summary>
    /// Lets the user point to an Access file for the master settings. Only the path is stored; no
    /// file is written here.
    /// </summary>
    private void ChooseAccessFileButton_Click(object sender, RoutedEventArgs e)
    {
        // A blank FilePath gives a null folder, which sends the dialog to CommonApplicationData.
        var currentFolder = string.IsNullOrWhiteSpace(ViewModel.FilePath) ? null : Path.GetDirectoryName(ViewModel.FilePath);

        // A save dialog with OverwritePrompt off accepts either an existing file or a new name
        // without asking to overwrite.
        var dialog = new SaveFileDialog
        {
            Title = "Elegí (o creá) el archivo de base de datos",
            Filter = "Base de datos de Access (*.accdb)|*.accdb",
            FileName = string.IsNullOrWhiteSpace(ViewModel.FilePath) ? "solvedex_master.accdb" : Path.GetFileName(ViewModel.FilePath),
            InitialDirectory = currentFolder != null && Directory.Exists(currentFolder) ? currentFolder : Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            OverwritePrompt = false
        };

        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            // FilePath changes only when the dialog returns true; cancelling keeps the previous
            // path.
            ViewModel.FilePath = dialog.FileName;
        }
    }

    /// <summary>
    /// Saves settings, warning first when the location or engine changes, then restarts when either
    /// changed.
    /// </summary>
    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Both flags are captured before SaveAsync so the later restart decision uses the values
        // as they stood when Save was clicked.
        var willChangeProvider = ViewModel.IsChangingProvider;
        var willChangeLocation = ViewModel.IsChangingLocation;

        // The direct path runs when the engine cannot change, or when confirmation is required but
        // not given. It never shows a status message or restarts.
        if (!ViewModel.CanChangeEngine || (ViewModel.RequiresConfirmation && !ViewModel.ConfirmationOk))
        {
            // Why: no engine change -- save straight through, nothing to warn about.
            var directError = await ViewModel.SaveAsync(PasswordBox.Password);
            if (directError is not null) ViewModel.ErrorMessage = directError;
            return;
        }

        // Why: two separate confirmations because the two risks are separate --
        // "you are now pointing Solvedex at a DIFFERENT database" and "you are
        // switching dialects and nothing is copied" are both true but easy to
        // conflate. Pointing elsewhere comes first: it is the one that moves the
        // whole company population.
        if (willChangeLocation && !AppDialog.Confirm(this,
            "Vas a apuntar Solvedex a OTRA base (otro archivo u otro servidor). No se copia nada: al reiniciar, " +
            "Solvedex trabajará con lo que haya en esa base (o con una base vacía si no existe). Los usuarios, " +
            "empresas y vínculos de la base actual no se verán ahí. ¿Continuar?",
            "Cambiar ubicación de la base de datos")) return;

        if (willChangeProvider && !AppDialog.Confirm(this,
            "Vas a cambiar el motor de base de datos. Esto NO copia ningún dato: la próxima vez que abras Solvedex, " +
            "el motor nuevo va a arrancar con el esquema vacío (se crea solo) más los datos de ejemplo de la " +
            "instalación inicial — nada de lo que ya cargaste en el motor anterior va a aparecer ahí. " +
            "¿Confirmás que querés continuar?",
            "Cambiar motor de base de datos")) return;

        // The password is read straight from the PasswordBox and handed to SaveAsync. A non-null
        // return is an error text.
        var error = await ViewModel.SaveAsync(PasswordBox.Password);
        if (error is not null)
        {
            ViewModel.ErrorMessage = error;
            return;
        }

        // With neither change, the save stands alone and the user is told a restart may be needed
        // for other connection edits.
        if (!willChangeProvider && !willChangeLocation)
        {
            ViewModel.StatusMessage = "Guardado. Si cambiaste algún dato de conexión, reinicia Solvedex para que tome efecto.";
            return;
        }

        // Declining here leaves the settings already saved, but the running instance keeps its old
        // connection.
        if (!AppDialog.Confirm(this, willChangeProvider
                ? "Guardado. Solvedex se va a cerrar y volver a abrir para conectarse al motor nuevo. ¿Continuar?"
                : "Guardado. Solvedex se va a cerrar y volver a abrir para conectarse a la nueva ubicación. ¿Continuar?",
            "Solvedex ERP")) return;

        try
        {
            // Starts a fresh copy of the current executable through the shell. This instance exits
            // only after that start call returns without throwing.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = Environment.ProcessPath,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            // A failed start is logged, and the app stays open so the user can restart by hand.
            Log.Error(ex, "Error al reiniciar Solvedex después de cambiar el motor de base de datos");
            AppDialog.Info(this, "Se guardó, pero no se pudo reiniciar Solvedex automáticamente — cerrala y volvela a abrir a mano.", "Solvedex ERP");
            return;
        }

        // Shuts down the current instance once the new process has been launched.
        System.Windows.Application.Current.Shutdown();
    }
}
