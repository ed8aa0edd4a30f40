/*
 * Checks which outbox operations the integration service reports as gone from FENRINO, lists them
 * in a modal checklist, and passes the checked ids back to the service to revert. RunAsync drives
 * the whole flow. It wraps each service call in a ProgressWindow and runs each call inside
 * Task.Run with its own dependency-injection scope. It builds the dialog only when the list is not
 * empty. The window builds its UI in code, and _checks pairs each check box with its operation so
 * RunAsync can read the selection after ShowDialog returns true. RunAsync returns false when
 * nothing was changed and true once the revert call has been made, even if that call throws.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Solvedex.Application.Abstractions;
using Microsoft.Extensions.DependencyInjection;

using MessageBox = Solvedex.Desktop.Views.AppDialog;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Brushes = System.Windows.Media.Brushes;

namespace Solvedex.Desktop.Views;

/// <summary>Asientos enviados por Solvedex que en FENRINO ya no existen en su diario (los borraron allá
/// a mano). Se listan uno por uno para decidir cuáles revertir: el movimiento vuelve a Pendiente, sin
/// regla ni vínculos con CxC/CxP, listo para vincular otra vez.</summary>
public sealed class FenrinoMissingWindow : Window
{
    /// <summary>
    /// Filled by the constructor in the same order as the items; Refresh reads it to count checked
    /// rows, and RunAsync reads it after the dialog has closed.
    /// </summary>
    private readonly List<(CheckBox Check, FenrinoMissingOperation Item)> _checks = new();

    /// <summary>
    /// oneAccount only adds " (esta cuenta)" to the header; RunAsync passes bankAccountId.HasValue.
    /// </summary>
    private FenrinoMissingWindow(Window? owner, IReadOnlyList<FenrinoMissingOperation> items, bool oneAccount)
    {
        Owner = owner;
        Title = "Revisar en FENRINO";
        Width = 820;
        // The height follows the content but is capped at 90% of the work area; the list's own
        // ScrollViewer limit of 440 usually applies first.
        SizeToContent = SizeToContent.Height;
        MaxHeight = SystemParameters.WorkArea.Height * 0.9;
        WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        ShowInTaskbar = false;
        Background = Brushes.White;
        FontSize = 13;

        // With LastChildFill, the header and footer are docked first, and the bordered list is
        // added last so it takes the remaining space.
        var root = new DockPanel { Margin = new Thickness(20), LastChildFill = true };

        var header = new StackPanel();
        header.Children.Add(new TextBlock
        {
            Text = $"{items.Count} asiento(s) ya no están en FENRINO" + (oneAccount ? " (esta cuenta)" : string.Empty),
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 6),
            Foreground = Res("TealPrimaryBrush", new SolidColorBrush(Color.FromRgb(14, 138, 150)))
        });
        header.Children.Add(new TextBlock
        {
            Text = "Al revertir, el movimiento vuelve a Pendiente (sin regla ni vínculos con CxC/CxP) para vincularlo otra vez.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 10),
            Foreground = Res("TextSecondaryBrush", Brushes.DimGray)
        });
        // This box starts checked because every row below also starts checked.
        var all = new CheckBox
        {
            Content = "Marcar todos",
            IsChecked = true,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 6),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        header.Children.Add(all);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0)
        };
        DockPanel.SetDock(footer, Dock.Bottom);
        // The footer is added before the list so that the list stays the last child and is the one
        // that fills.
        root.Children.Add(footer);

        var list = new StackPanel();
        foreach (var item in items)
        {
            var line = new TextBlock { TextWrapping = TextWrapping.Wrap };
            // Invariant N2 keeps the same separators on any machine; for example, -1234.5 is shown
            // as "-1,234.50".
            var amount = item.Amount.ToString("N2", CultureInfo.InvariantCulture);
            line.Inlines.Add(new Run($"{item.Date:dd/MM/yyyy}  {Short(item.Description)}  ") { FontWeight = FontWeights.SemiBold });
            // Negative amounts use the danger brush, and zero or positive amounts use the success
            // brush.
            line.Inlines.Add(new Run(amount)
            {
                FontWeight = FontWeights.SemiBold,
                Foreground = item.Amount < 0 ? Res("DangerBrush", Brushes.Firebrick) : Res("SuccessBrush", Brushes.SeaGreen)
            });
            line.Inlines.Add(new LineBreak());
            line.Inlines.Add(new Run($"Voucher {item.Voucher} · {item.Reason}") { FontSize = 12, Foreground = Res("TextSecondaryBrush", Brushes.DimGray) });

            var check = new CheckBox
            {
                IsChecked = true,
                Content = line,
                Margin = new Thickness(0, 4, 0, 4),
                VerticalContentAlignment = System.Windows.VerticalAlignment.Top,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            _checks.Add((check, item));
            list.Children.Add(check);
        }

        root.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 6, 12, 6),
            BorderThickness = new Thickness(1),
            BorderBrush = Res("BorderBrush", new SolidColorBrush(Color.FromRgb(221, 227, 234))),
            Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
            Child = new ScrollViewer { Content = list, MaxHeight = 440, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
        });

        var cancel = MakeButton("Cerrar", false);
        // The revert button's text and enabled state are set by Refresh, so it starts empty here.
        var revert = MakeButton(string.Empty, true);
        foreach (var pair in _checks)
        {
            // Each row's change of state recounts the checked rows.
            pair.Check.Checked += (_, _) => Refresh();
            pair.Check.Unchecked += (_, _) => Refresh();
        }
        // The master box uses Click, which fires only on user clicks, so setting row states here
        // does not loop back into it. Each row that changes raises Checked or Unchecked, and
        // Refresh runs once per changed row.
        all.Click += (_, _) =>
        {
            foreach (var pair in _checks) pair.Check.IsChecked = all.IsChecked == true;
        };

        void Refresh()
        {
            // For example, 5 rows with 2 unchecked give "Revertir marcados (3)". A count of zero
            // disables the button, so the dialog cannot return true with nothing selected.
            var count = _checks.Count(c => c.Check.IsChecked == true);
            revert.Content = $"Revertir marcados ({count})";
            revert.IsEnabled = count > 0;
        }

        // Called once at the start so the button shows the count before any change.
        Refresh();

        // Setting DialogResult on a window opened with ShowDialog closes it and becomes
        // ShowDialog's return value.
        cancel.Click += (_, _) => DialogResult = false;
        revert.Click += (_, _) => DialogResult = true;
        footer.Children.Add(cancel);
        footer.Children.Add(revert);

        Content = root;
    }

    private static string Short(string? text)
    {
        // Runs of whitespace, including line breaks, collapse to single spaces; null becomes
        // empty.
        var clean = Regex.Replace(text ?? string.Empty, @"\s+", " ").Trim();
        // A 100-character description keeps its first 70 characters plus an ellipsis, 71 in all.
        return clean.Length <= 70 ? clean : clean[..70] + "…";
    }

    /// <summary>
    /// Uses the themed brush when the key resolves to a Brush and the fixed fallback otherwise.
    /// </summary>
    private Brush Res(string key, Brush fallback) =>
        TryFindResource(key) is Brush brush ? brush : fallback;

    private Button MakeButton(string text, bool primary)
    {
        var button = new Button { Content = text, Padding = new Thickness(14, 7, 14, 7), Margin = new Thickness(8, 0, 0, 0), MinWidth = 110 };
        // The style is applied only when the resource exists; otherwise the button keeps the
        // default look with this padding.
        if (TryFindResource(primary ? "PrimaryButton" : "OutlineButton") is Style style)
        {
            button.Style = style;
        }

        return button;
    }

    /// <summary>Carga lo que no está en FENRINO y deja elegir cuáles revertir. Sin diferencias: avisa.</summary>
    public static async Task<bool> RunAsync(FrameworkElement from, IServiceScopeFactory scopeFactory, Guid? bankAccountId = null, bool quietWhenNothing = false)
    {
        // If from is not inside a window, owner is null: progress windows centre on the screen and
        // no window is disabled.
        var owner = Window.GetWindow(from);
        var busy = ProgressWindow.Open(owner, "Revisando en FENRINO lo enviado por Solvedex…");
        IReadOnlyList<FenrinoMissingOperation> missing;
        try
        {
            // The work runs off the UI thread; busy.Progress was created on the UI thread, so step
            // reports still reach its text block there.
            missing = await Task.Run(async () =>
            {
                // A fresh scope per call is disposed when the lambda ends, so the service does not
                // outlive this call.
                using var scope = scopeFactory.CreateScope();
                return await scope.ServiceProvider.GetRequiredService<IIntegrationOutboxService>()
                    .FindMissingInFenrinoAsync(bankAccountId, busy.Progress);
            });
        }
        catch (Exception ex)
        {
            // When the read fails, the error is logged, the user is told that nothing changed, and
            // the method returns false.
            Serilog.Log.Warning(ex, "Verificar con FENRINO: no se pudo revisar");
            MessageBox.Warning(from, "No se pudo leer FENRINO: " + ex.Message + "\n\nNo se cambió nada; vuelve a intentarlo.", "Revisar en FENRINO");
            return false;
        }
        finally
        {
            // Closing in finally re-enables the owner on success and on failure.
            busy.Close();
        }

        if (missing.Count == 0)
        {
            // quietWhenNothing only hides the message; the result is false either way.
            if (!quietWhenNothing)
            {
                MessageBox.Info(from, "Todo lo enviado sigue en FENRINO: no hay nada que revertir.", "Revisar en FENRINO");
            }

            return false;
        }

        var window = new FenrinoMissingWindow(owner, missing, bankAccountId.HasValue);
        // Closing the dialog from the title bar or with Cerrar gives false or null, and the method
        // ends without reverting.
        if (window.ShowDialog() != true)
        {
            return false;
        }

        // The dialog is closed, but its check boxes keep their state, so the selection is read
        // here.
        var ids = window._checks.Where(c => c.Check.IsChecked == true).Select(c => c.Item.OutboxId).ToList();
        if (ids.Count == 0)
        {
            return false;
        }

        // The same pattern as the read: progress window, background scope, and closing in finally.
        var reverting = ProgressWindow.Open(owner, $"Revirtiendo {ids.Count:N0} asiento(s)…");
        int reverted;
        try
        {
            reverted = await Task.Run(async () =>
            {
                using var scope = scopeFactory.CreateScope();
                return await scope.ServiceProvider.GetRequiredService<IIntegrationOutboxService>()
                    .RevertMissingInFenrinoAsync(ids, reverting.Progress);
            });
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Verificar con FENRINO: no se pudo revertir");
            MessageBox.Warning(from, "No se pudo revertir: " + ex.Message, "Revisar en FENRINO");
            // Returns true even though the revert call threw.
            return true;
        }
        finally
        {
            reverting.Close();
        }

        // The difference counts items the service did not revert, such as ones that reappeared in
        // FENRINO or whose link could not be undone; for example, 5 ids with 3 reverted leaves 2
        // skipped.
        var skipped = ids.Count - reverted;
        // The second paragraph appears only when skipped is above zero.
        MessageBox.Info(from, $"Revertidos: {reverted}. Sus movimientos están en Movimientos bancarios como Pendiente para vincularlos otra vez." +
            (skipped > 0 ? $"\n\n{skipped} no se revirtieron (ahora sí están en FENRINO o no se pudo deshacer el vínculo): revísalos en la Cola de Integración." : string.Empty), "Revisar en FENRINO");
        return true;
    }
}
