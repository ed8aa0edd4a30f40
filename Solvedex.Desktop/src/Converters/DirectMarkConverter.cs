using System;
using System.Collections.Generic;
using System.Windows.Data;

namespace Solvedex.Desktop.Converters;

/// <summary>
/// Estado de un botón de marca. El segundo valor es la lista de ids que ya
/// están marcados, en el orden en que se marcaron: una fila marcada muestra
/// su número de orden y las demás no muestran nada.
/// </summary>
public class DirectMarkConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        var position = values.Length == 2 && values[0] is Guid row && values[1] is IReadOnlyList<Guid> order
            ? IndexOf(order, row)
            : -1;

        if (parameter as string == "Order")
        {
            // The order number is 1-based, so the first row marked shows "1". A row that is not
            // marked shows an empty string.
            return position < 0 ? string.Empty : (position + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // Without the "Order" parameter, the result is whether the row is marked at all. Malformed
        // inputs count as not marked.
        return position >= 0;
    }

    /// <summary>
    /// Linear scan, because IReadOnlyList has no IndexOf of its own.
    /// </summary>
    private static int IndexOf(IReadOnlyList<Guid> list, Guid id)
    {
        for (var i = 0; i < list.Count; i++)
        {
            if (list[i] == id)
            {
                return i;
            }
        }

        return -1;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
