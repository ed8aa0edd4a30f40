using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Solvedex.Desktop.Views;

/// <summary>
/// Semáforo del arqueo de caja. `diferencia` es lo que falta declarar para que el
/// desglose por denominación cubra el saldo (cero = cuadra; negativo = sobra). En
/// verde "El desglose cierra el saldo", en ámbar "Falta X.XX para cerrar el saldo".
/// </summary>
internal static class CajaBalance
{
    private static readonly Brush OkBackground = Frozen(0xE7, 0xF6, 0xEC);
    private static readonly Brush OkBorder = Frozen(0x2E, 0x7D, 0x32);
    private static readonly Brush PendingBackground = Frozen(0xFF, 0xF4, 0xE5);
    private static readonly Brush PendingBorder = Frozen(0xED, 0x8A, 0x19);
    private static readonly Brush OkText = Frozen(0x1B, 0x5E, 0x20);
    private static readonly Brush OkDetail = Frozen(0x2F, 0x3E, 0x33);
    private static readonly Brush PendingText = Frozen(0x7A, 0x34, 0x00);
    private static readonly Brush PendingDetail = Frozen(0x4A, 0x32, 0x1C);

    public static void Show(Border border, TextBlock title, bool cuadra, decimal diferencia, string simbolo)
    {
        // With cuadra true the state is green regardless of diferencia; the amount is used only
        // when pending.
        border.Background = cuadra ? OkBackground : PendingBackground;
        border.BorderBrush = cuadra ? OkBorder : PendingBorder;
        border.BorderThickness = new Thickness(cuadra ? 1 : 1.5);
        title.Foreground = cuadra ? OkText : PendingText;
        // El detalle hermano del título toma el color del mismo estado.
        if (border.Child is Panel panel && panel.Children is { Count: > 1 }
            && panel.Children[1] is TextBlock detail)
        {
            detail.Foreground = cuadra ? OkDetail : PendingDetail;
        }

        // Positive diferencia shows what is missing, negative shows the surplus as a positive
        // amount; -12.50 reads "Sobra S/ 12.50" when simbolo is "S/".
        title.Text = cuadra
            ? "✓ Cuadra: el desglose cierra el saldo"
            : diferencia > 0m
                ? $"⚠ Falta {simbolo} {diferencia:N2} para cerrar el saldo"
                : $"⚠ Sobra {simbolo} {-diferencia:N2}: el desglose pasa el total";
    }

    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Frozen brushes are read-only and can be shared across all controls and threads as static
        // fields.
        brush.Freeze();
        return brush;
    }
}
