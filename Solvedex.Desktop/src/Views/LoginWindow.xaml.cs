using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Solvedex.Application.Abstractions;
using Solvedex.Desktop.Services;
using Solvedex.Desktop.ViewModels;
using CommunityToolkit.Mvvm.Input;
using FontAwesome6;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.Views;

public partial class LoginWindow : Window
{
    /// <summary>
    /// Tracks which of the two password boxes is on screen. The toggle, CurrentPassword and the
    /// focus after recovery all read it, so it must flip together with the visibility swap.
    /// </summary>
    private bool _passwordVisible;

    public LoginWindow(LoginViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // AppServices lo pone el arranque antes de mostrar la ventana, así que se
        // puede revisar la licencia de esta PC de una vez.
        Loaded += async (_, _) => await RefreshLicenseLineAsync();
    }

    /// Pinta la línea «💻 licencia de esta PC: …» de abajo del formulario: si la
    /// empresa con la que se va a entrar ya tiene llave en esta PC (el equipo
    /// recuerda las estaciones ya registradas). Muestra «no se pudo revisar» si la
    /// base no responde, para no dar por sentado un estado falso.
    private async Task RefreshLicenseLineAsync()
    {
        // No services means nothing to query, so the licence line is left as it is rather than
        // showing a guessed state.
        if (AppServices is null) return;
        try
        {
            // A fresh scope per refresh gives each check its own context and credential store,
            // disposed when the check ends.
            using var scope = AppServices.CreateScope();
            var match = await LicenseReuse.FindAsync(
                scope.ServiceProvider.GetRequiredService<Persistence.Master.MasterDbContext>(),
                scope.ServiceProvider.GetRequiredService<ICredentialStore>());
            // Any match counts as registered. Only a null result means this PC still needs a key.
            var registered = match is not null;
            LicenseStateRun.Text = registered ? "registrado ✓" : "falta registrarlo";
            LicenseStateRun.Foreground = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(registered ? "#15803D" : "#B45309"));
            LicenseActionRun.Text = registered ? "Cambiar" : "Registrar";
            LicenseLine.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            // No se cae por esto: la línea es informativa, no bloquea el login.
            Log.Warning(ex, "Login: no se pudo revisar la licencia de esta PC");
            // On failure the action offered is "Registrar", the same as the unregistered case, so
            // the user still has a way forward.
            LicenseStateRun.Text = "no se pudo revisar";
            LicenseActionRun.Text = "Registrar";
            LicenseLine.Visibility = Visibility.Visible;
        }
    }

    private async void LicenseLink_Click(object sender, RoutedEventArgs e)
    {
        if (AppServices is null) return;
        // The line is redrawn only when the licence window reports a change. A cancelled window
        // leaves it as it was.
        if (PcLicenseWindow.Open(this, AppServices)) await RefreshLicenseLineAsync();
    }

    private LoginViewModel ViewModel => (LoginViewModel)DataContext;

    /// <summary>
    /// Read from whichever box is visible at the moment. After a toggle both boxes hold the same
    /// text, so either would do.
    /// </summary>
    private string CurrentPassword =>
        _passwordVisible ? PasswordVisibleBox.Text : PasswordBox.Password;

    private void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.LoginCommand.Execute(CurrentPassword);
    }

    private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            ViewModel.LoginCommand.Execute(CurrentPassword);
        }
    }

    private void TogglePasswordVisibility_Click(object sender, RoutedEventArgs e)
    {
        // Each branch copies the text first and swaps visibility after, so the box that appears
        // already holds the current password.
        if (_passwordVisible)
        {
            // Ocultar: copia de vuelta a la caja protegida.
            PasswordBox.Password = PasswordVisibleBox.Text;
            PasswordVisibleBox.Visibility = Visibility.Collapsed;
            PasswordBox.Visibility = Visibility.Visible;
            EyeIcon.Icon = EFontAwesomeIcon.Solid_Eye;
        }
        else
        {
            // Mostrar: copia la contraseña tecleada a la caja visible.
            PasswordVisibleBox.Text = PasswordBox.Password;
            PasswordBox.Visibility = Visibility.Collapsed;
            PasswordVisibleBox.Visibility = Visibility.Visible;
            EyeIcon.Icon = EFontAwesomeIcon.Solid_EyeSlash;
        }
        // Flipped last, after both boxes and the icon agree, so CurrentPassword never reads from a
        // hidden box.
        _passwordVisible = !_passwordVisible;
    }

    /// Servicios de la aplicación. Mientras no estén puestos, el acceso lo resetea
    /// un usuario administrador desde Utilitarios.
    public IServiceProvider? AppServices { get; set; }

    /// Pide el correo de la cuenta, manda un código y lo usa para poner una
    /// contraseña nueva (ForgotPasswordWindow).
    private void ForgotPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        if (AppServices is null)
        {
            AppDialog.Info(this, "Pide a un administrador de tu empresa que te asigne una nueva contraseña " +
                "desde Utilitarios → Usuarios.", "Solvedex ERP");
            return;
        }

        var window = new ForgotPasswordWindow(AppServices, ViewModel.Username) { Owner = this };
        // The username and password fields are reset only when the dialog confirms and returns a
        // username. Cancelling keeps what was typed.
        if (window.ShowDialog() == true && window.RecoveredUsername is { } user)
        {
            ViewModel.Username = user;
            PasswordBox.Clear();
            PasswordVisibleBox.Clear();
            // Focus goes to the box that is visible. A collapsed control cannot take focus.
            if (_passwordVisible) PasswordVisibleBox.Focus(); else PasswordBox.Focus();
        }
    }

    private void RegisterLink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        try
        {
            // UseShellExecute lets the system's default browser open the URL. Without it,
            // Process.Start would try to run the address as an executable.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Login: no se pudo abrir {Url}", e.Uri);
            AppDialog.Info(this, $"No se pudo abrir el navegador. Copia esta dirección: {e.Uri.AbsoluteUri}", "Solvedex ERP");
        }
        // Marked handled even on failure, so the hyperlink does not try to navigate again on its
        // own.
        e.Handled = true;
    }

    private void MicrosoftLoginButton_Click(object sender, RoutedEventArgs e)
    {
        AppDialog.Info(this, "El inicio de sesión con Microsoft todavía no está disponible en esta versión — usa tu usuario y contraseña de Solvedex.", "Solvedex ERP");
    }
}
