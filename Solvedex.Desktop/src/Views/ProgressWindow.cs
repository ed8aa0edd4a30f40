/*
 * Shows a small modeless window with an indeterminate bar and a step line that callers update
 * through Progress while long work runs elsewhere. Open shows it and disables the owner. The
 * Closing handler cancels every close until this class's Close sets _done. Close then re-enables
 * the owner and closes the window, so callers must always end with Close, as the finally blocks in
 * FenrinoMissingWindow do.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Solvedex.Desktop.Views;

/// <summary>
/// Pequeña ventana de progreso para operaciones largas. Se abre antes de una llamada costosa
/// y muestra un paso a paso que el llamador actualiza por <see cref="Progress"/>.
/// </summary>
internal sealed class ProgressWindow : Window
{
    private readonly TextBlock _step;
    /// <summary>
    /// Stays false until Close runs; while false, the Closing handler blocks every close.
    /// </summary>
    private bool _done;

    public IProgress<string> Progress { get; }

    private ProgressWindow(Window? owner, string title)
    {
        Owner = owner;
        Title = "Solvedex";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.ToolWindow;
        ShowInTaskbar = false;
        Background = Brushes.White;
        FontSize = 13;

        var accent = TryFindResource("TealPrimaryBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(14, 138, 150));

        var panel = new StackPanel { Margin = new Thickness(22, 18, 22, 20) };
        panel.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = accent, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 8, Margin = new Thickness(0, 12, 0, 10), Foreground = accent });
        _step = new TextBlock { Text = "Preparando…", FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = TryFindResource("TextSecondaryBrush") as Brush ?? Brushes.DimGray };
        panel.Children.Add(_step);
        panel.Children.Add(new TextBlock
        {
            Text = "Puede tardar unos minutos si hay muchos asientos. No cierres Solvedex.",
            FontSize = 11,
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            Foreground = TryFindResource("TextSecondaryBrush") as Brush ?? Brushes.DimGray
        });

        Content = panel;

        // Progress<string> captures the synchronization context of the thread that creates it, so
        // reports sent from a background task update _step on the UI thread.
        Progress = new Progress<string>(text => _step.Text = text);
        Closing += (_, e) =>
        {
            // Closing from the title bar or with Alt+F4 is ignored while the work is still
            // running.
            if (!_done) e.Cancel = true;
        };
    }

    /// <summary>Abre la ventana sin bloquear y, si se da owner, lo deshabilita hasta que se cierre.</summary>
    public static ProgressWindow Open(Window? owner, string title)
    {
        var window = new ProgressWindow(owner, title);
        window.Show();
        if (owner is not null)
        {
            // The owner is disabled after Show and stays disabled until Close.
            owner.IsEnabled = false;
        }

        return window;
    }

    /// <summary>
    /// This method hides Window.Close instead of overriding it, so it runs only when called through
    /// a ProgressWindow reference. A close through a Window-typed reference is still cancelled by
    /// the Closing handler.
    /// </summary>
    public void Close()
    {
        // _done is set first so the Closing handler lets base.Close through.
        _done = true;
        if (Owner is not null)
        {
            Owner.IsEnabled = true;
        }

        base.Close();
    }
}
