/*
 * Code-behind for the profile dialog, which shares MainViewModel with the rest of the app. The
 * constructor fills the name and email boxes from the view model and can preselect the password or
 * recovery tab. Each action handler passes its work through RunAsync, which locks the window while
 * the view-model call runs. RunAsync then shows the returned error or status message. A newly
 * generated recovery code is kept only in RecoveryCodeText, and the copy and save handlers read it
 * from there.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Solvedex.Desktop.ViewModels;
using Microsoft.Win32;
using Serilog;

namespace Solvedex.Desktop.Views;

/// <summary>
/// Ventana «Mis datos»: editar nombre/correo, cambiar contraseña y foto del usuario activo.
/// </summary>
public partial class ProfileWindow : Window
{
    /// <summary>
    /// Does all the persistence and is also the DataContext, so XAML bindings and these handlers
    /// read the same state.
    /// </summary>
    private readonly MainViewModel _viewModel;

    public ProfileWindow(MainViewModel viewModel, bool openPasswordTab = false, bool openRecoveryTab = false)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;

        FullNameBox.Text = viewModel.UserFullName;
        EmailBox.Text = viewModel.UserEmail;
        // Fills the recovery texts right away from cached flags, so the tab has content before the
        // refresh in Loaded finishes.
        UpdateRecoveryTexts();
        if (openPasswordTab)
            TabPassword.IsChecked = true;
        if (openRecoveryTab)
            TabRecovery.IsChecked = true;

        // Focus is set once the window is loaded. When the recovery tab was requested, no box gets
        // focus. The texts are rebuilt after the refresh because UserHasRecoveryCode may have
        // changed.
        Loaded += async (_, _) =>
        {
            if (openPasswordTab)
                CurrentPasswordBox.Focus();
            else if (!openRecoveryTab)
                FullNameBox.Focus();
            await _viewModel.RefreshRecoveryStatusAsync();
            UpdateRecoveryTexts();
        };
    }

    /// <summary>Refresca los textos de la pestaña «Recuperación» según el correo del perfil y si ya hay código.</summary>
    private void UpdateRecoveryTexts()
    {
        // Shows the saved email, trimmed. SaveData_Click calls this again, so the text follows an
        // edited address.
        RecoveryEmailText.Text = string.IsNullOrWhiteSpace(_viewModel.UserEmail)
            ? "Por correo: tu perfil no tiene correo. Agrégalo en «Mis datos» para recibir ahí un código (lo envía Solvedex desde no-reply@mailer.example)."
            : $"Por correo: te enviamos un código a {_viewModel.UserEmail.Trim()} (el de «Mis datos»).";
        // The label tells apart replacing an existing code from creating the first one.
        GenerateRecoveryText.Text = _viewModel.UserHasRecoveryCode
            ? "Generar un código nuevo"
            : "Generar código de recuperación";
    }

    private async void GenerateRecoveryCode_Click(object sender, RoutedEventArgs e)
    {
        // Confirms before replacing an existing code. Declining returns without calling the view
        // model.
        if (_viewModel.UserHasRecoveryCode && !AppDialog.Confirm(this, "Ya tienes un código de recuperación. Si generas uno nuevo, el anterior deja de valer. ¿Continuar?", "Solvedex ERP"))
            return;

        // The lambda captures code so it can be shown after RunAsync re-enables the window. If
        // generation fails, code stays null and RunAsync has already shown the error.
        string? code = null;
        await RunAsync(async () =>
        {
            var (c, error) = await _viewModel.GenerateRecoveryCodeAsync();
            code = c;
            return (error, error == null ? "Código generado. Guárdalo ahora: no se vuelve a mostrar." : null);
        });

        if (code == null)
            return;

        RecoveryCodeText.Text = code;
        RecoveryCodePanel.Visibility = Visibility.Visible;
        // Switches the button label to the new-code wording.
        UpdateRecoveryTexts();
    }

    private void CopyRecoveryCode_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clipboard errors are only logged, and the message boxes are left as they were.
            Clipboard.SetText(RecoveryCodeText.Text);
            ErrorBox.Visibility = Visibility.Collapsed;
            StatusText.Text = "Código copiado. Pégalo en un lugar seguro.";
            StatusBox.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "No se pudo copiar el código de recuperación");
        }
    }

    private void SaveRecoveryCode_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Guardar el código de recuperación",
            FileName = $"Solvedex - codigo de recuperacion - {_viewModel.Session.Username}.txt",
            Filter = "Texto (*.txt)|*.txt"
        };
        if (dialog.ShowDialog(this) != true)
            return;

        try
        {
            // Writes the username, the code, the local time as dd/MM/yyyy HH:mm and how to use the
            // code. A write error is shown in the error box instead of propagating.
            File.WriteAllText(dialog.FileName,
                $"Solvedex - código de recuperación{Environment.NewLine}" +
                $"Usuario: {_viewModel.Session.Username}{Environment.NewLine}" +
                $"Código: {RecoveryCodeText.Text}{Environment.NewLine}" +
                $"Generado: {DateTime.Now:dd/MM/yyyy HH:mm}{Environment.NewLine}{Environment.NewLine}" +
                $"Úsalo en el inicio de sesión → «¿Olvidaste tu contraseña?». Sirve una sola vez.{Environment.NewLine}");
            ErrorBox.Visibility = Visibility.Collapsed;
            StatusText.Text = $"Código guardado en {dialog.FileName}";
            StatusBox.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "No se pudo guardar el código de recuperación en {Path}", dialog.FileName);
            StatusBox.Visibility = Visibility.Collapsed;
            ErrorText.Text = $"No se pudo guardar el archivo: {ex.Message}";
            ErrorBox.Visibility = Visibility.Visible;
        }
    }

    /// <summary>Abre el selector de imagen para la foto de perfil; devuelve la ruta o null si se cancela.</summary>
    public static string? PickAvatarFile(Window owner)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Elegir foto de perfil",
            Filter = "Imágenes (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp|Todos los archivos (*.*)|*.*"
        };
        // Because of the all-files filter, the path may point to a non-image; nothing here checks
        // the extension.
        return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
    }

    private async void ChangePhoto_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling returns before RunAsync, so the window is not locked and current messages
        // stay.
        var path = PickAvatarFile(this);
        if (path == null)
            return;
        await RunAsync(async () =>
        {
            var error = await _viewModel.SetUserAvatarFromFileAsync(path);
            return (error, error == null ? "Foto actualizada." : null);
        });
    }

    private async void RemovePhoto_Click(object sender, RoutedEventArgs e)
    {
        if (!AppDialog.Confirm(this, "¿Quitar tu foto de perfil?", "Solvedex ERP")) return;
        await RunAsync(async () =>
        {
            var error = await _viewModel.RemoveUserAvatarAsync();
            return (error, error == null ? "Foto quitada." : null);
        });
    }

    private async void SaveData_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync(async () =>
        {
            // Passes the box text as typed. UpdateRecoveryTexts runs even when saving fails, and
            // reads whatever UserEmail the view model now holds.
            var error = await _viewModel.SaveUserProfileAsync(FullNameBox.Text, EmailBox.Text);
            UpdateRecoveryTexts();
            return (error, error == null ? "Datos guardados." : null);
        });
    }

    private async void ChangePassword_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync(async () =>
        {
            var error = await _viewModel.ChangeUserPasswordAsync(
                CurrentPasswordBox.Password, NewPasswordBox.Password, ConfirmPasswordBox.Password);
            // The password boxes are cleared only on success, so the user can correct a failed
            // attempt.
            if (error == null)
            {
                CurrentPasswordBox.Clear();
                NewPasswordBox.Clear();
                ConfirmPasswordBox.Clear();
            }
            return (error, error == null ? "Contraseña cambiada. Úsala la próxima vez que inicies sesión." : null);
        });
    }

    /// <summary>Deshabilita la ventana, oculta los mensajes y muestra el estado de error o de éxito devuelto por la operación.</summary>
    private async Task RunAsync(Func<Task<(string? Error, string? Status)>> action)
    {
        // Hides both boxes first so an old message does not linger. An error wins over a status,
        // and a null status with no error shows nothing.
        ErrorBox.Visibility = Visibility.Collapsed;
        StatusBox.Visibility = Visibility.Collapsed;
        BusyOverlay.Visibility = Visibility.Visible;
        IsEnabled = false;
        try
        {
            var (error, status) = await action();
            if (error != null)
            {
                ErrorText.Text = error;
                ErrorBox.Visibility = Visibility.Visible;
            }
            else if (status != null)
            {
                StatusText.Text = status;
                StatusBox.Visibility = Visibility.Visible;
            }
        }
        finally
        {
            BusyOverlay.Visibility = Visibility.Collapsed;
            IsEnabled = true;
        }
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks that start on a header button are ignored so the button still works, and a drag
        // starts only while the left button is pressed.
        if (e.ButtonState != MouseButtonState.Pressed || e.OriginalSource is System.Windows.Controls.Primitives.ButtonBase)
            return;
        // DragMove throws InvalidOperationException when the left button is no longer down, and
        // that case is ignored.
        try { DragMove(); } catch (InvalidOperationException) { }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
