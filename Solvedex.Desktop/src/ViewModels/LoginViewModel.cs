using Solvedex.Application.Abstractions;
using Solvedex.Application.Security;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Solvedex.Desktop.ViewModels;

public partial class LoginViewModel : ObservableObject
{
    private readonly IAuthenticationService _authenticationService;

    [ObservableProperty]
    private string username = string.Empty;

    [ObservableProperty]
    private string errorMessage = string.Empty;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private bool rememberMe;

    public event EventHandler<AuthResult>? LoginSucceeded;

    public LoginViewModel(IAuthenticationService authenticationService)
    {
        _authenticationService = authenticationService;
        LoadRememberedUsername();
    }

    /// <param name="password">Contraseña en texto plano — el código-behind la captura del PasswordBox en el momento del click,
    /// nunca la guarda en el ViewModel.</param>
    [RelayCommand]
    private async Task LoginAsync(string password)
    {
        // Both fields are checked before IsBusy is set, so an empty submission never shows the
        // busy state or calls the service.
        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(password))
        {
            ErrorMessage = "Ingresa usuario y contraseña.";
            return;
        }

        IsBusy = true;
        ErrorMessage = string.Empty;

        try
        {
            var result = await _authenticationService.AuthenticateAsync(Username, password);

            if (result.Success)
            {
                // The remembered user is written only after a successful sign-in, so a mistyped
                // name is never saved.
                PersistRememberedUsername();
                LoginSucceeded?.Invoke(this, result);
            }
            else
            {
                // A failed result without its own message still shows a generic Spanish error.
                ErrorMessage = result.ErrorMessage ?? "No se pudo iniciar sesión.";
            }
        }
        catch (Exception ex)
        {
            // Any exception, such as a connection failure, is logged and turned into a user
            // message; finally always clears IsBusy.
            Serilog.Log.Error(ex, "Error durante el login");
            ErrorMessage = "Ocurrió un error al conectar. Revisa la configuración de conexión.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    // El último usuario que entró vive en %AppData%, FUERA del appsettings que reemplaza cada actualización.
    private static string RememberedUserFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Solvedex", "last-user.txt");

    private void LoadRememberedUsername()
    {
        try
        {
            if (File.Exists(RememberedUserFilePath))
            {
                Username = File.ReadAllText(RememberedUserFilePath).Trim();
                // RememberMe starts checked only when the saved file holds a non-blank name.
                RememberMe = !string.IsNullOrWhiteSpace(Username);
            }
        }
        catch { /* preferencia local, nunca traba el login */ }
    }

    private void PersistRememberedUsername()
    {
        try
        {
            string? dir = Path.GetDirectoryName(RememberedUserFilePath);
            // Unchecking RememberMe, or a blank name, deletes the stored file so the next start
            // shows an empty username.
            if (RememberMe && !string.IsNullOrWhiteSpace(Username))
            {
                // The folder is created first because WriteAllText fails when the Solvedex directory
                // does not exist yet.
                Directory.CreateDirectory(dir!);
                File.WriteAllText(RememberedUserFilePath, Username.Trim());
            }
            else if (File.Exists(RememberedUserFilePath))
            {
                File.Delete(RememberedUserFilePath);
            }
        }
        catch { /* preferencia local, nunca traba el login */ }
    }
}
