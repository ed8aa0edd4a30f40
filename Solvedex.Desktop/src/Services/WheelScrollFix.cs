using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Solvedex.Desktop.Services;

/// <summary>
/// Ajusta el scroll vertical con deltas finos (touchpad de precision): los deltas
/// que no son multiplos de un notch se acumulan por ScrollViewer hasta completar
/// una linea (segun WheelScrollLines) y recien ahi se hace LineUp/LineDown.
/// Los notches de la rueda del mouse quedan con el comportamiento estandar.
/// En el tope o el fondo del scroll el evento no se maneja y sigue burbujeando.
/// </summary>
public static class WheelScrollFix
{
    // Delta de un scroll-click (notch) de rueda de mouse estandar.
    private const int NotchDelta = 120;
    // Solo para ScrollViewer con CanContentScroll="False", que mueven pixeles.
    private const double PixelsPerLine = 16;

    private static bool _registered;

    public static void Register()
    {
        // The handler is registered only once. A second registration would add a duplicate
        // handler.
        if (_registered) return;
        _registered = true;
        EventManager.RegisterClassHandler(
            typeof(ScrollViewer),
            UIElement.MouseWheelEvent,
            new MouseWheelEventHandler(OnMouseWheel));
    }

    private static void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // The class handler fires for every ScrollViewer the event bubbles through. Checking
        // Handled stops an outer viewer from scrolling a second time.
        if (sender is not ScrollViewer sv || e.Handled || e.Delta == 0
            || sv.ScrollableHeight <= 0) return;

        // Notches de rueda: los resuelve el ScrollViewer como siempre.
        if (e.Delta % NotchDelta == 0) return;

        // En el limite del scroll: el evento sigue burbujeando hacia el scroller padre.
        bool haciaArriba = e.Delta > 0;
        // Returning without Handled lets an enclosing scroller take the gesture at the edge.
        if (haciaArriba && sv.VerticalOffset <= 0) return;
        if (!haciaArriba && sv.VerticalOffset >= sv.ScrollableHeight) return;

        // WheelScrollLines can be 0, or -1 for page scrolling, so it is clamped to at least one
        // line.
        int wheelLines = Math.Max(1, SystemParameters.WheelScrollLines);

        if (!sv.CanContentScroll)
        {
            // Scroll fisico: delta/120 * linea (16 px * lineas de rueda).
            double px = e.Delta / (double)NotchDelta * wheelLines * PixelsPerLine;
            sv.ScrollToVerticalOffset(Math.Clamp(
                sv.VerticalOffset - px, 0, sv.ScrollableHeight));
        }
        else
        {
            // Each viewer keeps its own remainder, so scrolling in one list does not move another.
            var lineRemainder = Remainders.GetOrCreateValue(sv);

            // Gesto en sentido contrario: descarta el residuo anterior para que
            // mover al otro lado responda de inmediato.
            if (lineRemainder.Value != 0
                && Math.Sign(lineRemainder.Value) != Math.Sign(e.Delta))
            {
                lineRemainder.Value = 0;
            }

            lineRemainder.Value += e.Delta;
            // For example, 3 lines gives 40 delta per line. Two deltas of 30 add up to 60, which
            // does one LineUp and leaves 20.
            double perLine = NotchDelta / (double)wheelLines;

            while (lineRemainder.Value >= perLine) { sv.LineUp();   lineRemainder.Value -= perLine; }
            while (lineRemainder.Value <= -perLine) { sv.LineDown(); lineRemainder.Value += perLine; }
        }

        // The event is marked handled even when the remainder has not reached a line yet, so the
        // default handler does not scroll as well.
        e.Handled = true;
    }

    /// <summary>
    /// The weak table lets a ScrollViewer and its remainder be collected together.
    /// </summary>
    private static readonly ConditionalWeakTable<ScrollViewer, StrongBox<double>>
        Remainders = new();
}
