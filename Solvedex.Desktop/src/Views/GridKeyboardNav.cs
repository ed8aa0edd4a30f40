using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Solvedex.Desktop.Views;

/// <summary>
/// Lets a data-entry grid be filled using only the keyboard: ENTER and TAB
/// leave the current editor and open the next editable cell, continuing on the
/// following line when the current one runs out. SHIFT+TAB does the same in the
/// other direction.
///
/// Attach it to the grid (<c>solvedex:GridKeyboardNav.IsEnabled="True"</c>).
/// Navigation only stops on template columns whose cell holds an editor
/// (account pickers, editable text boxes, combo boxes) and skips the rest.
/// </summary>
public static class GridKeyboardNav
{
    /// <summary>
    /// Upper bound on lines walked per keypress, so a grid with no editors stops after about 60
    /// lines instead of scanning every item.
    /// </summary>
    private const int MaxRowsToScan = 60;

    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(GridKeyboardNav),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject d) => (bool)d.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject d, bool value) => d.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DataGrid grid)
        {
            return;
        }

        // Detach first so the setter stays idempotent.
        grid.PreviewKeyDown -= Grid_PreviewKeyDown;
        if ((bool)e.NewValue)
        {
            grid.PreviewKeyDown += Grid_PreviewKeyDown;
        }
    }

    private static void Grid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Handled on the preview pass so it runs before the grid's own ENTER/TAB handling.
        if (e.Key is not (Key.Tab or Key.Enter) ||
            sender is not DataGrid grid ||
            e.OriginalSource is not DependencyObject source)
        {
            return;
        }

        // Only keys pressed inside an editor are taken over: an account picker,
        // an editable text box or a combo box.
        var picker = FindAncestor<AccountPicker>(source);
        var inEditor = picker is not null
            || source is TextBox { IsReadOnly: false }
            || FindAncestor<ComboBox>(source) is not null;
        if (!inEditor)
        {
            return;
        }

        var cell = FindAncestor<DataGridCell>(source);
        // The cell must belong to this grid; a nested grid's keys are left to that grid.
        if (cell is null || FindAncestor<DataGrid>(cell) != grid)
        {
            return;
        }

        if (e.Key == Key.Enter && FindAncestor<ComboBox>(source) is { IsDropDownOpen: true })
        {
            // ENTER confirms the choice in an open drop-down.
            return;
        }

        // Stage anything the picker is still holding in its search box, so the
        // value survives when focus leaves.
        picker?.CommitPending();

        // SHIFT+TAB reverses the direction.
        var back = e.Key == Key.Tab && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

        // Handled only when focus actually moved; a TAB at the last editor goes on to normal focus
        // handling.
        if (MoveToNextEditor(grid, cell, back))
        {
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter)
        {
            // No editor left: swallow ENTER so the grid does not move the
            // selection on its own.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Moves keyboard focus to the next editor after <paramref name="cell"/> in
    /// display order, continuing on the next (or previous) line at its first
    /// (or last) column.
    /// </summary>
    private static bool MoveToNextEditor(DataGrid grid, DataGridCell cell, bool back)
    {
        var columns = grid.Columns
            .Where(c => c.Visibility == Visibility.Visible)
            .OrderBy(c => c.DisplayIndex)
            .ToList();

        var columnIndex = columns.IndexOf(cell.Column);
        // Found by the row's data item; a row that is not among the grid's items stops navigation.
        var rowIndex = grid.Items.IndexOf(cell.DataContext);
        if (columnIndex < 0 || rowIndex < 0)
        {
            return false;
        }

        var step = back ? -1 : 1;

        // Lines without any editor are skipped, so the scan is bounded to keep
        // a grid without editors from walking the whole list.
        var rowsScanned = 0;

        // The first line starts one column past the current cell; each following line starts at
        // the first column, or the last when going back.
        for (int r = rowIndex, c = columnIndex + step;
             r >= 0 && r < grid.Items.Count && rowsScanned <= MaxRowsToScan;
             r += step, rowsScanned++, c = back ? columns.Count - 1 : 0)
        {
            for (; c >= 0 && c < columns.Count; c += step)
            {
                // Only template columns host editors.
                if (columns[c] is not DataGridTemplateColumn)
                {
                    continue;
                }

                var item = grid.Items[r];
                // newRow is false only for cells on the starting line, so the selection follows
                // only when the line changes.
                if (TryFocus(grid, item, columns[c], newRow: r != rowIndex))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static bool TryFocus(DataGrid grid, object item, DataGridColumn column, bool newRow)
    {
        // Scroll and run layout first: with row virtualization, off-screen cells have no content
        // until they are realized.
        grid.ScrollIntoView(item, column);
        grid.UpdateLayout();

        if (column.GetCellContent(item) is not { } content)
        {
            return false;
        }

        var editor = FindEditor(content);
        if (editor is null)
        {
            return false;
        }

        // Move the row highlight together with the focus, so the two never
        // point to different lines.
        if (newRow && grid.SelectionUnit != DataGridSelectionUnit.Cell)
        {
            grid.SelectedItem = item;
        }

        if (editor is AccountPicker picker)
        {
            picker.FocusAndSelectAll();
        }
        else if (editor is TextBox textBox)
        {
            textBox.Focus();
            textBox.SelectAll();
        }
        else
        {
            editor.Focus();
        }

        return true;
    }

    /// <summary>
    /// Depth-first search for the first focusable, enabled editor inside a cell.
    /// AccountPicker has to be checked before the TextBox that occupies its own
    /// search box; a readonly TextBox (a display column) is skipped.
    /// </summary>
    private static FrameworkElement? FindEditor(DependencyObject node)
    {
        if (node is AccountPicker picker && picker.IsEnabled && picker.IsVisible)
        {
            return picker;
        }

        if (node is TextBox textBox &&
            !textBox.IsReadOnly &&
            textBox.IsEnabled &&
            textBox.IsVisible &&
            textBox.Focusable &&
            FindAncestor<AccountPicker>(textBox) is null)
        {
            return textBox;
        }

        if (node is ComboBox combo && combo.IsEnabled && combo.IsVisible && combo.Focusable)
        {
            return combo;
        }

        // A disabled or hidden AccountPicker is not searched inside.
        if (node is AccountPicker)
        {
            return null;
        }

        var count = VisualTreeHelper.GetChildrenCount(node);
        for (var i = 0; i < count; i++)
        {
            if (FindEditor(VisualTreeHelper.GetChild(node, i)) is { } found)
            {
                return found;
            }
        }

        return null;
    }

    private static T? FindAncestor<T>(DependencyObject node)
        where T : DependencyObject
    {
        // Steps through the visual tree for visuals and the logical tree otherwise, e.g. text
        // elements inside a TextBox that have no visual parent.
        while (node is not null and not T)
        {
            node = node is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        }

        return node as T;
    }
}
