/*
 * A WPF dialog that takes a user through resetting a forgotten password in four panels: username,
 * recovery method, code plus new password, and done. FindUser_Click looks the account up through a
 * scoped IPasswordRecoveryService and, for accounts with an email, reads the mail credentials from
 * the license. PrepareMethods then enables only the methods that can work. For email, the window
 * mails a random six-digit code and keeps only its SHA-256 hash and an expiry, checking it locally
 * before asking the service to reset. For a recovery code, the service itself judges the code.
 * RunAsync wraps every remote call, and RecoveredUsername is set only after a successful reset.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.Views;

public partial class ForgotPasswordWindow : Window
{
    /// <summary>Intentos incorrectos con el código antes de anularlo (contra adivinación).</summary>
    private const int MaxAttempts = 5;

    /// <summary>Vigencia de un código enviado por correo.</summary>
    private static readonly TimeSpan EmailCodeLifetime = TimeSpan.FromMinutes(10);

    /// <summary>
    /// The root provider; each operation creates and disposes its own scope so scoped services
    /// don't outlive the call.
    /// </summary>
    private readonly IServiceProvider _services;
    private PasswordRecoveryAccount? _account;
    /// <summary>
    /// The email address and app password used to send mail. It is set only when the found account
    /// has an email, and email recovery stays disabled while it is null.
    /// </summary>
    private (string Email, string AppPassword)? _license;
    /// <summary>
    /// Chosen in MethodContinue_Click; it decides both how Reset_Click verifies the code and which
    /// service reset it calls.
    /// </summary>
    private bool _useEmail;

    /// <summary>Huella del código enviado por correo; solo se guarda la huella.</summary>
    private byte[]? _emailCodeHash;
    /// <summary>
    /// A UTC deadline, checked only while a hash exists.
    /// </summary>
    private DateTime _emailCodeExpires;
    /// <summary>
    /// Drives the 60-second cooldown in Resend_Click, measured from the last successful send.
    /// </summary>
    private DateTime _lastSent;
    /// <summary>
    /// Failed tries against MaxAttempts. It is reset on entering the reset step and after a
    /// successful resend.
    /// </summary>
    private int _attempts;

    /// <summary>Usuario que creó una nueva contraseña (null si se canceló).</summary>
    public string? RecoveredUsername { get; private set; }

    public ForgotPasswordWindow(IServiceProvider services, string username)
    {
        InitializeComponent();
        _services = services;
        // A null username gives an empty box rather than an exception.
        UserBox.Text = username?.Trim() ?? string.Empty;
        ShowStep(StepUser);
        // Focus and selection wait for Loaded, so a prefilled name is selected and typing replaces
        // it.
        Loaded += (_, _) =>
        {
            UserBox.Focus();
            UserBox.SelectAll();
        };
    }

    private void ShowStep(FrameworkElement step)
    {
        // Exactly one panel ends up visible: the one passed in.
        foreach (FrameworkElement s in new FrameworkElement[] { StepUser, StepMethod, StepReset, StepDone })
        {
            s.Visibility = ReferenceEquals(s, step) ? Visibility.Visible : Visibility.Collapsed;
        }

        // Enter ejecuta el botón del paso actual.
        FindButton.IsDefault = ReferenceEquals(step, StepUser);
        MethodContinueButton.IsDefault = ReferenceEquals(step, StepMethod);
        ResetButton.IsDefault = ReferenceEquals(step, StepReset);
        DoneButton.IsDefault = ReferenceEquals(step, StepDone);

        // Changing step clears any message left from the previous one.
        ErrorBox.Visibility = Visibility.Collapsed;
        StatusBox.Visibility = Visibility.Collapsed;
    }

    private async void FindUser_Click(object sender, RoutedEventArgs e)
    {
        string username = UserBox.Text.Trim();
        if (username.Length == 0)
        {
            ShowError("Escribe tu usuario.");
            return;
        }

        PasswordRecoveryAccount? account = null;
        // RunAsync returns false when the lookup throws, and it has already shown the error. The
        // closure assigns account, which stays null when the user isn't found.
        if (!await RunAsync("Buscando…", async () =>
        {
            using IServiceScope scope = _services.CreateScope();
            account = await scope.ServiceProvider.GetRequiredService<IPasswordRecoveryService>().FindAccountAsync(username);
            if (account != null && account.HasEmail)
            {
                _license = await LicenseRecoveryMailer.FindLicenseAsync(_services);
            }
        }))
        {
            return; // falló: ya se mostró el error
        }

        if (account == null)
        {
            ShowError("No encontramos un usuario activo con ese nombre. Revisa cómo lo escribiste (o pregunta a tu administrador).");
            return;
        }

        _account = account;
        PrepareMethods(account);
        ShowStep(StepMethod);
    }

    /// <summary>
    /// Deja elegibles solo los caminos que la cuenta tiene: el correo necesita la dirección y la
    /// licencia de esta PC; el código, que el usuario lo haya generado. Marca el primero posible.
    /// </summary>
    private void PrepareMethods(PasswordRecoveryAccount account)
    {
        // For example, an account with an email but a null _license gets email disabled with a
        // note. If it has a recovery code, that option is checked instead.
        var canEmail = account.HasEmail && _license != null;
        MethodEmail.IsEnabled = canEmail;
        MethodEmailText.Text = account.HasEmail ? $"Enviar un código a {account.MaskedEmail}" : "Enviar un código a mi correo";
        MethodEmailNote.Text = !account.HasEmail ? "Este usuario no tiene correo registrado."
            : _license == null ? "No se pudo leer la licencia de esta PC, así que no se puede enviar el correo."
            : string.Empty;
        MethodCode.IsEnabled = account.HasRecoveryCode;
        MethodCodeNote.Text = account.HasRecoveryCode ? string.Empty : "Este usuario no tiene código de recuperación.";
        MethodEmail.IsChecked = canEmail;
        MethodCode.IsChecked = !canEmail && account.HasRecoveryCode;
        // With neither method available, the warning is shown and Continue is disabled, so the
        // user can only go back.
        NoMethodBox.Visibility = canEmail || account.HasRecoveryCode ? Visibility.Collapsed : Visibility.Visible;
        MethodContinueButton.IsEnabled = canEmail || account.HasRecoveryCode;
    }

    private async void MethodContinue_Click(object sender, RoutedEventArgs e)
    {
        if (_account == null)
        {
            return;
        }

        if (MethodEmail.IsChecked == true)
        {
            _useEmail = true;
            // If sending fails, the window stays on the method step with the mail error showing.
            if (!await SendEmailCodeAsync())
            {
                return;
            }

            CodeLabel.Text = $"Código de 6 dígitos enviado a {_account.MaskedEmail} (revisa también el correo no deseado)";
            ResendButton.Visibility = Visibility.Visible;
        }
        else if (MethodCode.IsChecked == true)
        {
            _useEmail = false;
            CodeLabel.Text = "Tu código de recuperación (XXXX-XXXX-XXXX-XXXX)";
            ResendButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            ShowError("Elige cómo quieres recuperarla.");
            return;
        }

        // Each entry to the reset step starts a fresh attempt budget and empty inputs.
        _attempts = 0;
        CodeBox.Clear();
        NewPasswordBox.Clear();
        ConfirmPasswordBox.Clear();
        ShowStep(StepReset);
        if (_useEmail)
        {
            ShowStatus("Código enviado.");
        }

        CodeBox.Focus();
    }

    /// <summary>Genera un código, lo hashea y lo envía por correo al usuario. Devuelve false si falló (el error ya se mostró).</summary>
    private async Task<bool> SendEmailCodeAsync()
    {
        string? email = _account?.Email;
        if (email == null)
        {
            return false;
        }

        // The upper bound is exclusive, so values run from 0 to 999999, zero-padded (42 becomes
        // "000042").
        string code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("000000");
        (string Email, string AppPassword) license;
        if (_license is { } l)
        {
            license = l;
        }
        else
        {
            return false;
        }

        // Explain turns mail exceptions into a message. The hash is replaced only after a
        // successful send, so a failed resend leaves the previous code valid.
        if (!await RunAsync("Enviando el código…", () => LicenseRecoveryMailer.SendCodeAsync(license, email, _account!.Username, code),
            LicenseRecoveryMailer.Explain))
        {
            return false;
        }

        // Overwriting the hash makes any earlier code stop matching.
        _emailCodeHash = HashEmailCode(code);
        _emailCodeExpires = DateTime.UtcNow + EmailCodeLifetime;
        _lastSent = DateTime.UtcNow;
        Log.Information("Recuperar contraseña: código enviado por correo al usuario {Username}", _account!.Username);
        return true;
    }

    private async void Resend_Click(object sender, RoutedEventArgs e)
    {
        // For example, if the last send was 45.3 s ago, the wait is 14.7 s and the message shows
        // 15.
        TimeSpan wait = TimeSpan.FromSeconds(60) - (DateTime.UtcNow - _lastSent);
        if (wait > TimeSpan.Zero)
        {
            ShowError($"Espera {Math.Ceiling(wait.TotalSeconds)} segundos para pedir otro código.");
            return;
        }

        if (await SendEmailCodeAsync())
        {
            _attempts = 0;
            CodeBox.Clear();
            ShowStatus("Te enviamos un código nuevo; el anterior ya no vale.");
        }
    }

    private async void Reset_Click(object sender, RoutedEventArgs e)
    {
        if (_account == null)
        {
            return;
        }

        string code = CodeBox.Text.Trim();
        string newPassword = NewPasswordBox.Password;

        if (code.Length == 0)
        {
            ShowError("Escribe el código.");
            return;
        }
        if (newPassword.Length < 6)
        {
            ShowError("La nueva contraseña debe tener al menos 6 caracteres.");
            return;
        }
        if (newPassword != ConfirmPasswordBox.Password)
        {
            ShowError("La nueva contraseña y su confirmación no coinciden.");
            return;
        }
        // This check comes before any comparison, so once the limit is hit no further guesses are
        // evaluated until the attempts are reset.
        if (_attempts >= MaxAttempts)
        {
            ShowError(_useEmail
                ? "Demasiados intentos. Pide un código nuevo con «Reenviar código»."
                : "Demasiados intentos. Cierra esta ventana y vuelve a intentarlo.");
            return;
        }

        if (_useEmail)
        {
            // An expired hash is dropped, so every later try gives the same message until a
            // resend.
            if (_emailCodeHash != null && DateTime.UtcNow > _emailCodeExpires)
            {
                _emailCodeHash = null;
            }
            if (_emailCodeHash == null)
            {
                ShowError("El código venció (dura 10 minutos) o ya no es válido. Pide uno nuevo con «Reenviar código».");
                return;
            }

            // Non-digits are stripped before hashing, so "123 456" and "123-456" both match
            // "123456". FixedTimeEquals takes the same time wherever the bytes differ.
            byte[] typed = HashEmailCode(new string(code.Where(char.IsDigit).ToArray()));
            if (!CryptographicOperations.FixedTimeEquals(typed, _emailCodeHash))
            {
                _attempts++;
                if (_attempts >= MaxAttempts)
                {
                    // On the fifth failure the hash is discarded, so even the right code fails
                    // until a resend.
                    _emailCodeHash = null;
                    Log.Warning("Recuperar contraseña: código anulado por {Intentos} intentos fallidos (usuario {Username})", _attempts, _account.Username);
                    ShowError("El código no es correcto y se anuló por demasiados intentos. Pide uno nuevo con «Reenviar código».");
                }
                else
                {
                    ShowError($"El código no es correcto. Te quedan {MaxAttempts - _attempts} intento(s).");
                }
                return;
            }
        }

        Guid accountId = _account.UserId;
        string? userError = null;
        if (!await RunAsync("Cambiando la contraseña…", async () =>
        {
            using IServiceScope scope = _services.CreateScope();
            IPasswordRecoveryService service = scope.ServiceProvider.GetRequiredService<IPasswordRecoveryService>();
            try
            {
                if (_useEmail)
                {
                    await service.ResetAfterEmailVerificationAsync(accountId, newPassword);
                }
                else
                {
                    await service.ResetWithRecoveryCodeAsync(accountId, code, newPassword);
                }
            }
            catch (ArgumentException ex)
            {
                userError = ex.Message;
            }
        }))
        {
            return;
        }

        if (userError != null)
        {
            // Only the recovery-code path counts service rejections as attempts, because the email
            // code was already verified. For example, a third rejection appends "Te quedan 2
            // intento(s)".
            if (!_useEmail)
            {
                _attempts++;
            }
            ShowError(_useEmail || _attempts >= MaxAttempts
                ? userError
                : $"{userError} Te quedan {MaxAttempts - _attempts} intento(s).");
            return;
        }

        // A used email code can't be replayed.
        _emailCodeHash = null;
        Log.Information(
            "Recuperar contraseña: el usuario {Username} creó una nueva contraseña ({Metodo})",
            _account.Username, _useEmail ? "código por correo" : "código de recuperación");
        RecoveredUsername = _account.Username;
        DoneText.Text = _useEmail
            ? "Ya puedes iniciar sesión con tu nueva contraseña."
            : "Ya puedes iniciar sesión con tu nueva contraseña. Tu código de recuperación ya se usó: genera uno nuevo en Mi perfil → Recuperación y guárdalo.";
        ShowStep(StepDone);
    }

    private void Done_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // From the reset step, Back rebuilds the method choices and returns there. From any other
        // step it goes back to the username step.
        if (StepReset.Visibility == Visibility.Visible && _account != null)
        {
            PrepareMethods(_account);
            ShowStep(StepMethod);
            return;
        }

        SubtitleText.Text = "Crea una nueva contraseña sin ayuda del administrador";

        ShowStep(StepUser);
        UserBox.Focus();
    }

    /// <summary>Huella del código de 6 dígitos: se guarda solo la huella, nunca el código.</summary>
    private static byte[] HashEmailCode(string code) =>
        SHA256.HashData(Encoding.UTF8.GetBytes("solvedex-recuperar:" + code));

    /// <summary>Ejecuta una operación con un indicador de "trabajando". Devuelve false si falla.</summary>
    private async Task<bool> RunAsync(string busyText, Func<Task> action, Func<Exception, string>? explain = null)
    {
        ErrorBox.Visibility = Visibility.Collapsed;
        StatusBox.Visibility = Visibility.Collapsed;
        BusyText.Text = busyText;
        BusyOverlay.Visibility = Visibility.Visible;
        // Disabling the whole window blocks repeat clicks while the action is awaited. The finally
        // block re-enables it even after a failure.
        IsEnabled = false;
        try
        {
            await action();
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Recuperar contraseña: error ({Paso})", busyText);
            // If explain is absent or returns null, the generic database message is shown.
            ShowError(explain?.Invoke(ex)
                ?? "No se pudo completar. Revisa la conexión con la base de datos e inténtalo de nuevo.");
            return false;
        }
        finally
        {
            BusyOverlay.Visibility = Visibility.Collapsed;
            IsEnabled = true;
        }
    }

    private void ShowError(string message)
    {
        StatusBox.Visibility = Visibility.Collapsed;
        ErrorText.Text = message;
        ErrorBox.Visibility = Visibility.Visible;
    }

    private void ShowStatus(string message)
    {
        ErrorBox.Visibility = Visibility.Collapsed;
        StatusText.Text = message;
        StatusBox.Visibility = Visibility.Visible;
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The window is dragged from the header, except when the press lands on a button. DragMove
        // throws InvalidOperationException if the button is no longer pressed, and that is
        // swallowed.
        if (e.ButtonState == MouseButtonState.Pressed
            && e.OriginalSource is not System.Windows.Controls.Primitives.ButtonBase)
        {
            try { DragMove(); } catch (InvalidOperationException) { }
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
