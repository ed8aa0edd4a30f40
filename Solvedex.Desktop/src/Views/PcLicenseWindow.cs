/*
 * Builds a modal dialog, entirely in code, where the user pastes a license token for this PC,
 * checks it against the license server and stores it. Open constructs the window and returns true
 * only when the dialog ends with DialogResult true, which TestAndSaveAsync sets after validating
 * and saving. Validation goes through an ILicenseValidationService resolved from a fresh DI scope,
 * and saving hands the token and an ICredentialStore to LicenseReuse.SavePcLicenseAsync. Failures
 * appear inline in the status text, which any edit to the token hides again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Licensing;
using Solvedex.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;
namespace Solvedex.Desktop.Views
{
    public sealed class PcLicenseWindow : Window
    {
        /// <summary>
        /// Root provider; each save attempt creates its own scope from it, so scoped services are
        /// disposed when that attempt ends.
        /// </summary>
        private readonly IServiceProvider _services;
        private readonly TextBox _token;
        /// <summary>
        /// Inline message below the field; hidden until ShowStatus fills it, and collapsed again on
        /// every token edit.
        /// </summary>
        private readonly TextBlock _status;
        /// <summary>
        /// Disabled while an attempt is running, so further clicks or Enter presses cannot start a
        /// second, overlapping attempt.
        /// </summary>
        private readonly Button _save;
        /// <summary>
        /// Private so callers go through Open; a null owner centers the dialog on screen, otherwise
        /// it centers on the owner.
        /// </summary>
        private PcLicenseWindow(Window? owner, IServiceProvider services)
        {
            _services = services;
            Owner = owner;
            Title = "Licencia de esta PC";
            Width = 480;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Background = Brushes.White;
            FontSize = 13;
            // Theme resources are optional: each lookup falls back to a fixed brush or keeps the
            // default style when the key is missing.
            var teal = TryFindResource("TealPrimaryBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(14, 138, 150));
            var muted = TryFindResource("TextSecondaryBrush") as Brush ?? Brushes.DimGray;
            var root = new StackPanel { Margin = new Thickness(22, 18, 22, 18) };
            root.Children.Add(new TextBlock { Text = "Licencia de esta PC", FontSize = 17, FontWeight = FontWeights.SemiBold, Foreground = teal });
            root.Children.Add(new TextBlock
            {
                Text = "Nubecont Financial Core. Se registra una vez y la usan todas las empresas de esta PC.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                Foreground = muted,
                Margin = new Thickness(0, 4, 0, 14)
            });
            root.Children.Add(new TextBlock { Text = "Token de licencia", FontSize = 12, Foreground = muted, Margin = new Thickness(0, 0, 0, 4) });
            // A borderless, transparent box inside the styled Border below; wrapping is capped at
            // 90 pixels with an automatic scrollbar, so a long token cannot keep growing the
            // window.
            _token = new TextBox
            {
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Padding = new Thickness(0),
                FontFamily = new FontFamily("Consolas, Segoe UI"),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 22,
                MaxHeight = 90,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                MaxWidth = double.PositiveInfinity,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            // Watermark placed in the same Grid cell beneath the transparent box; it ignores hit
            // testing so clicks reach the box.
            var placeholder = new TextBlock
            {
                Text = "Pega aquí el token de tu licencia",
                FontSize = 13,
                Foreground = muted,
                Opacity = .7,
                IsHitTestVisible = false,
                VerticalAlignment = VerticalAlignment.Center
            };
            // _status is assigned further down, but this handler runs only on a text change, which
            // happens after construction. Hiding the status on each edit keeps an old error from
            // showing next to new input.
            _token.TextChanged += (_, _) =>
            {
                placeholder.Visibility = _token.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                _status.Visibility = Visibility.Collapsed;
            };
            var inner = new Grid { Margin = new Thickness(8, 0, 8, 0) };
            inner.Children.Add(placeholder);
            inner.Children.Add(_token);
            var lockGlyph = new TextBlock
            {
                Text = "\uE192",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 15,
                Foreground = teal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0)
            };
            var paste = new Button
            {
                Content = "Pegar",
                Padding = new Thickness(12, 4, 12, 4),
                Margin = new Thickness(0, 0, 6, 0),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand,
                ToolTip = "Pegar el token copiado"
            };
            if (TryFindResource("OutlineButton") is Style outline)
            {
                paste.Style = outline;
            }
            // Replaces the current text with the trimmed clipboard text; a clipboard exception is
            // ignored, and focus and the caret still move to the end of the field.
            paste.Click += (_, _) =>
            {
                try
                {
                    if (Clipboard.ContainsText())
                    {
                        _token.Text = Clipboard.GetText().Trim();
                    }
                }
                catch
                {
                }
                _token.Focus();
                _token.CaretIndex = _token.Text.Length;
            };
            // The glyph and paste button size to their content, and the star column gives all
            // remaining width to the input.
            var tokenRow = new Grid();
            tokenRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            tokenRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            tokenRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(lockGlyph, 0);
            Grid.SetColumn(inner, 1);
            Grid.SetColumn(paste, 2);
            tokenRow.Children.Add(lockGlyph);
            tokenRow.Children.Add(inner);
            tokenRow.Children.Add(paste);
            var idleBorder = TryFindResource("BorderBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(213, 221, 230));
            var field = new Border
            {
                Child = tokenRow,
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1.5),
                BorderBrush = idleBorder,
                Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                MinHeight = 44,
                Padding = new Thickness(0, 6, 0, 6),
                Cursor = Cursors.IBeam
            };
            // Clicking anywhere inside the border focuses the box, and focus changes switch the
            // border and background between the active and idle look.
            field.MouseLeftButtonDown += (_, _) => _token.Focus();
            _token.GotKeyboardFocus += (_, _) => { field.BorderBrush = teal; field.Background = Brushes.White; };
            _token.LostKeyboardFocus += (_, _) => { field.BorderBrush = idleBorder; field.Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)); };
            root.Children.Add(field);
            // Shows only the host part of the same server address that TestAndSaveAsync passes to
            // ValidateNowAsync.
            root.Children.Add(new TextBlock
            {
                Text = "Servidor de licencias: " + new Uri("https://coreapi.nubecont.example").Host,
                FontSize = 11,
                Foreground = muted,
                Margin = new Thickness(0, 6, 0, 0)
            });
            _status = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };
            root.Children.Add(_status);
            var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
            var cancel = new Button { Content = "Cancelar", Padding = new Thickness(14, 6, 14, 6), MinWidth = 100, Margin = new Thickness(0, 0, 8, 0), IsCancel = true };
            if (TryFindResource("OutlineButton") is Style outlineButton)
            {
                cancel.Style = outlineButton;
            }
            // IsDefault lets Enter trigger saving, just as IsCancel on the cancel button lets
            // Escape close with false.
            _save = new Button { Content = "Probar y guardar", Padding = new Thickness(14, 6, 14, 6), MinWidth = 140, IsDefault = true };
            if (TryFindResource("PrimaryButton") is Style primary)
            {
                _save.Style = primary;
            }
            cancel.Click += (_, _) => DialogResult = false;
            _save.Click += async (_, _) => await TestAndSaveAsync();
            buttons.Children.Add(cancel);
            buttons.Children.Add(_save);
            root.Children.Add(buttons);
            Content = root;
            // Focus starts in the token box so the user can paste from the keyboard at once.
            Loaded += (_, _) => _token.Focus();
        }
        private void ShowStatus(string text, bool ok)
        {
            _status.Text = text;
            _status.Foreground = TryFindResource(ok ? "SuccessBrush" : "DangerBrush") as Brush ?? (ok ? Brushes.SeaGreen : Brushes.Firebrick);
            _status.Visibility = Visibility.Visible;
        }
        private async Task TestAndSaveAsync()
        {
            // The empty check runs on the cleaned token, not on the raw text, so no request is
            // sent when cleaning leaves nothing.
            var token = LicenseTokenText.Clean(_token.Text);
            if (token.Length == 0)
            {
                ShowStatus("Pega el token de la licencia.", false);
                return;
            }
            // Locked here and restored in finally on every exit path, including the early returns
            // inside try.
            _save.IsEnabled = false;
            Cursor = Cursors.Wait;
            try
            {
                using var scope = _services.CreateScope();
                LicenseApiResult result;
                // Exceptions from validation are kept apart from later failures: they get a
                // connectivity message and a warning log, while exceptions from saving reach the
                // outer catch, which shows the exception text.
                try
                {
                    result = await scope.ServiceProvider.GetRequiredService<ILicenseValidationService>().ValidateNowAsync("https://coreapi.nubecont.example", token);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex, "Licencia de esta PC: no se pudo conectar con el servidor de licencias");
                    ShowStatus("No se pudo conectar con el servidor de licencias. Revisa la conexión a internet de esta PC y vuelve a intentarlo.", false);
                    return;
                }
                if (!result.Success)
                {
                    // The server's own message is preferred; the generic text is used only when
                    // that message is null or blank.
                    ShowStatus(string.IsNullOrWhiteSpace(result.Message) ? "El servidor no aceptó ese token." : result.Message!, false);
                    return;
                }
                // The token is stored only after the server accepted it; setting DialogResult true
                // then closes the window and makes Open return true.
                await LicenseReuse.SavePcLicenseAsync(scope.ServiceProvider.GetRequiredService<ICredentialStore>(), token);
                Serilog.Log.Information("Licencia de esta PC registrada");
                DialogResult = true;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Licencia de esta PC: no se pudo guardar");
                ShowStatus("No se pudo guardar la licencia: " + ex.Message, false);
            }
            finally
            {
                // A null Cursor restores the window's normal cursor.
                Cursor = null;
                _save.IsEnabled = true;
            }
        }
        /// <summary>
        /// Blocks until the dialog closes; cancelling or closing the window returns false.
        /// </summary>
        public static bool Open(Window? owner, IServiceProvider services)
        {
            var window = new PcLicenseWindow(owner, services);
            return window.ShowDialog() == true;
        }
    }
}
