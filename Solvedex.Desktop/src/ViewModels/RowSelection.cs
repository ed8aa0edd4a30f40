/*
 * Reduces row selection to a tri-state value: true when every row is selected, null when only some
 * are, and false when none are or the sequence is empty.
 */
namespace Solvedex.Desktop.ViewModels;

public static class RowSelection
{
    public static bool? State<T>(IEnumerable<T> rows, Func<T, bool> isSelected)
    {
        var any = false;
        var all = true;

        foreach (var row in rows)
        {
            if (isSelected(row))
            {
                any = true;
            }
            else
            {
                all = false;
            }
        }

        return any ? all ? true : null : false;
    }
}
