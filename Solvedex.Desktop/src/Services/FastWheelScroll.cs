using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Solvedex.Desktop.Services;

/// <summary>
/// Hace que la rueda del ratón recorra varias filas en cada muesca en los paneles cuyo
/// desplazamiento por defecto es lento. Solo toca el deslizamiento vertical y deja pasar
/// la rueda cuando el contenido interno todavía puede moverse, así los menús y las
/// descripciones largas conservan su desplazamiento normal.
/// </summary>
public static class FastWheelScroll
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(FastWheelScroll),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject d) => (bool)d.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject d, bool value) => d.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ScrollViewer scroll)
        {
            return;
        }

        // Always removing the handler first means that setting the property to true twice still
        // attaches only one handler.
        scroll.PreviewMouseWheel -= OnPreviewMouseWheel;
        if (e.NewValue is true)
        {
            scroll.PreviewMouseWheel += OnPreviewMouseWheel;
        }
    }

    private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Already-handled events and zero deltas are skipped, so an inner control that consumed
        // the wheel is not overridden.
        if (sender is not ScrollViewer scroll || e.Handled || e.Delta == 0)
        {
            return;
        }

        // Si un contenido interno con desplazamiento propio (un ListBox, una caja de texto
        // de varias líneas…) todavía puede moverse en esa dirección, la rueda es suya.
        for (DependencyObject? node = e.OriginalSource as DependencyObject; node is not null && node != scroll; node = Parent(node))
        {
            // The inner viewer only keeps the wheel if it can still move in that direction: delta
            // > 0 scrolls up and needs an offset > 0.
            if (node is ScrollViewer inner && inner.ScrollableHeight > 0
                && (e.Delta > 0 ? inner.VerticalOffset > 0 : inner.VerticalOffset < inner.ScrollableHeight))
            {
                return;
            }
        }

        // With nothing to scroll, the event is left unhandled so a parent can scroll instead.
        if (scroll.ScrollableHeight <= 0)
        {
            return;
        }

        // The raw delta is used as pixels, so one 120-unit notch moves 120 pixels; the clamp keeps
        // the offset between 0 and ScrollableHeight.
        scroll.ScrollToVerticalOffset(Math.Clamp(scroll.VerticalOffset - e.Delta, 0, scroll.ScrollableHeight));
        e.Handled = true;
    }

    /// <summary>
    /// Visual-tree parents are used where possible; other elements fall back to the logical tree so
    /// the walk still reaches the outer viewer.
    /// </summary>
    private static DependencyObject? Parent(DependencyObject d)
        => d is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(d)
            : LogicalTreeHelper.GetParent(d);
}
