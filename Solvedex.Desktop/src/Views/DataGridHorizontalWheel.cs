using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Solvedex.Desktop.Views;

/// <summary>
/// Mouse-wheel horizontal para los DataGrid de Gestía: con <b>Ctrl + rueda</b> el grid
/// se desplaza lateralmente, para no tener que arrastrar la barra cuando hay muchas
/// columnas visibles.
/// </summary>
public static class DataGridHorizontalWheel
{
    private static bool _registered;

    public static void Register()
    {
        if (_registered) return;
        _registered = true;
        EventManager.RegisterClassHandler(
            typeof(DataGrid),
            UIElement.PreviewMouseWheelEvent,
            new MouseWheelEventHandler(OnPreviewMouseWheel));
        // Ancho mínimo por columna igual a su ancho fijo en píxeles, para que no se pueda
        // estrechar por debajo del ancho de diseño. Solo en Loaded.
        EventManager.RegisterClassHandler(
            typeof(DataGrid),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnLoaded));
        // Registering the chooser here means one call sets up both behaviours. The chooser's own
        // guard stops it from being registered twice.
        DataGridColumnChooser.Register();
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not DataGrid grid) return;
        foreach (var column in grid.Columns)
        {
            var w = column.Width;
            // Only fixed pixel widths larger than the current MinWidth raise it. Auto, Star and
            // SizeTo* widths are left alone.
            if (w.UnitType == DataGridLengthUnitType.Pixel && w.Value > column.MinWidth)
                column.MinWidth = w.Value;
        }
    }

    private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Handled || (Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
        if (sender is not DataGrid grid) return;
        // Solo el grid más profundo bajo el cursor: cada grid anidado
        // (p. ej. la tabla de desglose dentro del formulario) recibe su
        // propio handler y, sin esta comprobación, burbujearía y desplazaría también al ancestro.
        if (e.OriginalSource is DependencyObject origin && NearestDataGrid(origin) != grid) return;
        var scroll = FindScrollViewer(grid);
        if (scroll == null || scroll.ScrollableWidth <= 0) return;
        // A positive Delta (wheel turned away from the user) scrolls left. One notch of 120 moves
        // the view by 120 horizontal units, and the offset is clamped at 0.
        scroll.ScrollToHorizontalOffset(Math.Max(0, scroll.HorizontalOffset - e.Delta));
        e.Handled = true;
    }

    private static DataGrid? NearestDataGrid(DependencyObject element)
    {
        var current = element;
        while (current != null)
        {
            if (current is DataGrid grid) return grid;
            current = current is Visual || current is Visual3D
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }
        return null;
    }

    /// <summary>
    /// A breadth-first search returns the shallowest ScrollViewer, which is the grid's own and not
    /// one inside a cell template.
    /// </summary>
    private static ScrollViewer? FindScrollViewer(DependencyObject root)
    {
        var queue = new Queue<DependencyObject>();
        queue.Enqueue(root);
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            if (current is ScrollViewer sv) return sv;
            var count = VisualTreeHelper.GetChildrenCount(current);
            for (var i = 0; i < count; i++) queue.Enqueue(VisualTreeHelper.GetChild(current, i));
        }
        return null;
    }
}
