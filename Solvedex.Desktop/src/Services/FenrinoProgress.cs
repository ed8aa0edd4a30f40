/*
 * Shows one shared progress window for long operations, counted by reference: each Begin raises a
 * depth counter on the UI thread, creates and shows the popup only when none exists, and returns a
 * Scope. Disposing that Scope calls End once, and the popup closes and its owner is re-enabled
 * only when the depth returns to zero. Overlapping operations therefore share one popup, whose
 * message is set by the latest Begin or Update. RunAsync wraps thread-pool work in such a scope,
 * and all static state is touched only through the dispatcher.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Serilog;

namespace Solvedex.Desktop.Services;

/// <summary>
/// Aviso de progreso de las operaciones con FENRINO. Son peticiones largas: sin
/// algo que aparezca, la ventana parece colgada y se cierra a la mitad.
///
/// Se muestra en una ventanita propia –con la barra, el mensaje y el tiempo
/// transcurrido–, centrada sobre la ventana desde donde se lanzó la operación, y
/// no en la barra de estado, que casi nadie mira y que además se atasca cuando
/// varias operaciones seguidas terminan en instantes distintos.
/// </summary>
public static class FenrinoProgress
{
    private static ProgressPopup? _popup;
    private static Window? _owner;
    /// <summary>
    /// Remembers whether the owner was enabled before the popup disabled it, so End re-enables only
    /// a window that this class itself disabled.
    /// </summary>
    private static bool _ownerWasEnabled;
    /// <summary>
    /// Number of open scopes. The popup exists only while this is above zero, unless creating it
    /// failed.
    /// </summary>
    private static int _depth;

    private static Dispatcher? UiDispatcher => System.Windows.Application.Current?.Dispatcher;

    /// <summary>
    /// Runs the action synchronously on the UI thread, blocking a background caller through Invoke.
    /// Without an Application the action is dropped, so Begin still returns a Scope and End has
    /// nothing to undo.
    /// </summary>
    private static void OnUi(Action action)
    {
        var ui = UiDispatcher;
        if (ui == null) return;
        if (ui.CheckAccess()) action();
        else ui.Invoke(action);
    }

    public static IDisposable Begin(string message)
    {
        OnUi(() =>
        {
            // The depth rises even when creating the popup fails, so the matching End keeps the
            // count balanced. A later Begin retries the creation because _popup is still null.
            _depth++;
            if (_popup == null)
            {
                try
                {
                    // Prefers the active window other than the popup itself and falls back to
                    // MainWindow. Either may be null.
                    _owner = System.Windows.Application.Current?.Windows.OfType<Window>()
                             .FirstOrDefault(w => w.IsActive && w is not ProgressPopup)
                             ?? System.Windows.Application.Current?.MainWindow;
                    _popup = new ProgressPopup();
                    // Only a loaded owner is set as Owner and disabled. Otherwise the popup is
                    // centred on the screen and no window is disabled.
                    if (_owner != null && _owner.IsLoaded)
                    {
                        _popup.Owner = _owner;
                        _popup.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                        _ownerWasEnabled = _owner.IsEnabled;
                        // Sin bloquearla, el usuario se ponía a tocar la ventana mientras se enviaba.
                        _owner.IsEnabled = false;
                    }
                    else _popup.WindowStartupLocation = WindowStartupLocation.CenterScreen;

                    _popup.Show();
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "No se pudo mostrar el aviso de progreso");
                    // _owner is kept on failure, so End can still re-enable the owner if it was
                    // disabled before Show threw.
                    _popup = null;
                }
            }
            _popup?.SetMessage(message);
        });
        return new Scope();
    }

    public static void Update(string message, int? current = null, int? total = null)
    {
        OnUi(() => _popup?.SetMessage(message, current, total));
    }

    /// <summary>Ejecuta una operación larga con su aviso de progreso.</summary>
    public static async Task<T> RunAsync<T>(string message, Func<Task<T>> work)
    {
        using (Begin(message))
        {
            // Task.Run keeps the work off the UI thread so the dispatcher can draw the popup and
            // tick its timer. The scope is disposed after the task completes or throws.
            return await Task.Run(work);
        }
    }

    public static async Task RunAsync(string message, Func<Task> work)
    {
        using (Begin(message))
        {
            await Task.Run(work);
        }
    }

    private static void End()
    {
        OnUi(() =>
        {
            // Example: two overlapping Begins give depth 2. The first disposal drops it to 1 and
            // leaves the popup open, and the second drops it to 0, which closes it.
            _depth = Math.Max(0, _depth - 1);
            if (_depth > 0) return;
            if (_owner != null && _ownerWasEnabled) _owner.IsEnabled = true;
            // CloseQuietly sets the flag the Closing handler checks, so this close is not
            // cancelled.
            try { _popup?.CloseQuietly(); } catch { }
            _popup = null;
            _owner?.Activate();
            _owner = null;
        });
    }

    private sealed class Scope : IDisposable
    {
        private int _disposed;
        public void Dispose()
        {
            // The exchange makes Dispose idempotent: disposing the same scope twice does not
            // decrement the depth again and close a popup that another open scope still needs.
            if (Interlocked.Exchange(ref _disposed, 1) == 0) End();
        }
    }

    /// <summary>Ventanita sin bordes, centrada sobre la pantalla de FENRINO.</summary>
    private sealed class ProgressPopup : Window
    {
        private readonly TextBlock _message;
        private readonly ProgressBar _bar;
        private readonly TextBlock _elapsed;
        private readonly DispatcherTimer _timer;
        private readonly DateTime _started;
        private bool _allowClose;

        public ProgressPopup()
        {
            _message = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                Margin = new Thickness(0, 6, 0, 10),
                MaxWidth = 360,
            };
            // The bar stays indeterminate until SetMessage receives a positive total.
            _bar = new ProgressBar
            {
                Height = 6,
                IsIndeterminate = true,
                Minimum = 0,
                Maximum = 1,
            };
            _elapsed = new TextBlock
            {
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
                Margin = new Thickness(0, 6, 0, 0),
            };
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _started = DateTime.Now;

            WindowStyle = WindowStyle.None;
            // none+false dejaba la ventana sin área usable: SizeToContent no se
            // completaba ("Height y Width must be non-negative") y — al haber
            // dueño deshabilitado — la ventana entera se ponía gris.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            SizeToContent = SizeToContent.WidthAndHeight;
            Topmost = false;
            ShowActivated = true;

            var title = new TextBlock
            {
                Text = "Enviando a FENRINO",
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
            };
            var panel = new StackPanel { Width = 380 };
            panel.Children.Add(title);
            panel.Children.Add(_message);
            panel.Children.Add(_bar);
            panel.Children.Add(_elapsed);
            panel.Children.Add(new TextBlock
            {
                Text = "No cierres Solvedex ni FENRINO mientras termina.",
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
                Margin = new Thickness(0, 2, 0, 0),
            });

            var border = new Border
            {
                Margin = new Thickness(12),
                Padding = new Thickness(20, 16, 20, 14),
                CornerRadius = new CornerRadius(8),
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(217, 222, 229)),
                BorderThickness = new Thickness(1),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Opacity = 0.22,
                    BlurRadius = 18,
                    ShadowDepth = 2,
                    Direction = 270,
                },
                Child = panel,
            };
            Content = border;

            // Shows whole seconds truncated, so 61.8 s elapsed reads "61 s".
            _timer.Tick += (_, _) => _elapsed.Text = $"{(int)(DateTime.Now - _started).TotalSeconds} s";
            _timer.Start();
            _elapsed.Text = "0 s";
            // Any close not made through CloseQuietly, such as Alt+F4, is cancelled.
            Closing += (_, e) => { if (!_allowClose) e.Cancel = true; };
            Closed += (_, _) => _timer.Stop();
        }

        public void SetMessage(string message, int? current = null, int? total = null)
        {
            _message.Text = message;
            // The bar becomes determinate only when current is given and total is positive. For
            // example, current 12 with total 10 gives Maximum 10 and Value 10 through the clamp.
            // Once determinate, the bar stays so even if later messages carry no numbers.
            if (current.HasValue && total is > 0)
            {
                _bar.IsIndeterminate = false;
                _bar.Maximum = total.Value;
                _bar.Value = Math.Clamp(current.Value, 0, total.Value);
            }
        }

        public void CloseQuietly()
        {
            _allowClose = true;
            Close();
        }
    }
}
