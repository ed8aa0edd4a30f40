using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Solvedex.Desktop.Services;
using Serilog;

namespace Solvedex.Desktop.Views;

/// <summary>
/// Ventana de actualización en lenguaje simple: explica qué pasa, enseña
/// una barra de progreso y, si algo falla, muestra el motivo con un
/// reintento.
/// </summary>
public partial class UpdateWindow : Window
{
    private readonly AppUpdateService _updater;
    private readonly AppUpdateInfo _info;
    private readonly Action _releaseSingleInstance;
    private readonly Action _reacquireSingleInstance;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Guards StartAsync against running twice, since both the Update click and the automatic
    /// Loaded start call it. Window_Closing also cancels every close while it is true.
    /// </summary>
    private bool _busy;

    public UpdateWindow(AppUpdateService updater, AppUpdateInfo info,
        Action releaseSingleInstance, Action reacquireSingleInstance)
    {
        InitializeComponent();
        _updater = updater;
        _info = info;
        _releaseSingleInstance = releaseSingleInstance;
        _reacquireSingleInstance = reacquireSingleInstance;

        TitleText.Text = info.Obligatoria
            ? "Actualización obligatoria de Solvedex"
            : "Hay una nueva versión de Solvedex";
        VersionText.Text =
            $"Tienes la versión {AppUpdateService.CurrentVersion}. La nueva es la {info.UltimaVersion}."
            + (info.Obligatoria ? " Esta actualización es obligatoria: se instala ahora." : string.Empty);

        if (info.Notas.Length > 0)
        {
            NotesText.Text = info.Notas;
        }
        else
        {
            NotesLabel.Visibility = Visibility.Collapsed;
            NotesBox.Visibility = Visibility.Collapsed;
        }

        // El botón «Ahora no» solo existe cuando la actualización es voluntaria.
        LaterButton.Visibility = info.Obligatoria ? Visibility.Collapsed : Visibility.Visible;

        if (info.Obligatoria)
        {
            // Si es obligatoria, al abrir la ventana se empieza sola.
            Loaded += async (_, _) => await StartAsync();
        }

        Closing += Window_Closing;
    }

    /// <summary>True si el usuario aceptó y Solvedex debe cerrarse para actualizar.</summary>
    public bool ExitApp { get; private set; }

    private async void Update_Click(object sender, RoutedEventArgs e) => await StartAsync();

    private void Later_Click(object sender, RoutedEventArgs e)
    {
        ExitApp = false;
        Close();
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        ExitApp = true;
        Close();
    }

    /// <summary>
    /// Descarga el instalador y lo abre. UAC se pide aquí, junto a la
    /// decisión que el usuario acaba de tomar.
    /// </summary>
    private async Task StartAsync()
    {
        if (_busy) return;
        _busy = true;
        ErrorText.Visibility = Visibility.Collapsed;
        UpdateButton.IsEnabled = false;
        LaterButton.IsEnabled = false;
        ExitButton.Visibility = Visibility.Collapsed;
        ProgressPanel.Visibility = Visibility.Visible;
        Progress.IsIndeterminate = true;
        ProgressText.Text = "Descargando la versión " + _info.UltimaVersion + "…";

        _cts = new CancellationTokenSource();
        try
        {
            // Progress<T> runs this callback on the UI thread it was created on, so it may touch
            // controls directly. A null value means the total size is unknown, so the bar switches
            // to indeterminate.
            var progress = new Progress<double?>(p =>
            {
                Progress.IsIndeterminate = p is null;
                if (p is { } value)
                {
                    Progress.Value = value;
                    ProgressText.Text = $"Descargando la versión {_info.UltimaVersion}… {value:0}%";
                }
            });

            var installer = await _updater.DownloadAsync(_info, progress, _cts.Token);

            Progress.IsIndeterminate = true;
            ProgressText.Text = "Abriendo el instalador… acepta el aviso de Windows para continuar.";
            // The single-instance hold is released before launching so the installer does not find
            // this process still holding it. It is taken back only if the launch fails.
            _releaseSingleInstance();
            // False means the installer never started, for example because the Windows elevation
            // prompt was declined.
            if (!AppUpdateService.LaunchInstaller(installer))
            {
                // El usuario canceló UAC: el instalador no arrancó, así que
                // se recupera la instancia única.
                _reacquireSingleInstance();
                ShowError("No se dio el permiso de administrador, así que no se instaló la nueva versión.");
                return;
            }

            Log.Information("Actualización: instalador de la versión {Version} abierto; Solvedex se cierra", _info.UltimaVersion);
            ExitApp = true;
            // _busy must be cleared before Close, because Window_Closing cancels any close while
            // it is true and the window would otherwise stay open.
            _busy = false;
            Close();
        }
        catch (Exception exception)
        {
            // Download failures and launch exceptions end up here. ShowError turns the main button
            // into «Reintentar» so the user can run StartAsync again.
            Log.Error(exception, "Actualización: no se pudo descargar o abrir el instalador");
            ShowError("No se pudo actualizar: " + exception.Message);
        }
        finally
        {
            _busy = false;
        }
    }

    private void ShowError(string message)
    {
        ProgressPanel.Visibility = Visibility.Collapsed;
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
        UpdateButton.IsEnabled = true;
        UpdateButtonText.Text = "Reintentar";
        LaterButton.IsEnabled = true;
        // A mandatory update hides «Ahora no», so «Cerrar Solvedex» is the only way out after an
        // error.
        ExitButton.Visibility = _info.Obligatoria ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (_busy)
        {
            // No se cierra a mitad de la descarga: dejaría un archivo a medias.
            e.Cancel = true;
            return;
        }

        // Es obligatoria: cerrar la ventana por la X equivale a decir «Cerrar Solvedex».
        if (_info.Obligatoria)
        {
            // Only reached when not busy. For a voluntary update, ExitApp keeps whatever the
            // buttons set, which is false unless the installer was opened.
            ExitApp = true;
        }

        // Each attempt creates a new source in StartAsync. Only the one from the last attempt is
        // disposed here.
        _cts?.Dispose();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
}
