using System.Globalization;
using System.Text;

namespace Solvedex.Application.Filtering;

/// <summary>
/// Motor de filtros numericos tipo Excel: "=100" (igual), ">100", "&gt;=100",
/// "&lt;50", "10..50" (o "10-50"), o un simple texto parcial. Acepta importes
/// tecleados de forma natural: 3300.11, 3,300.11 o 3.300,11.
/// </summary>
public static class AmountFilter
{
    /// <summary>
    /// Clean drops every character other than digits, '-', '.', ',' and comparison signs, so a
    /// filter made only of letters or symbols matches every value.
    /// </summary>
    public static bool Matches(decimal value, string filter)
    {
        var text = Clean(filter);
        if (text.Length == 0)
        {
            return true;
        }

        // Two-character operators are tried before '>' and '<'; otherwise ">=100" would be read as
        // '>' followed by "=100", which does not parse.
        foreach (var op in new[] { ">=", "<=", ">", "<", "=" })
        {
            if (text.StartsWith(op, StringComparison.Ordinal))
            {
                if (!TryParse(text[op.Length..], out var rhs))
                {
                    // An operator followed by a number that does not parse falls through to the
                    // range and text checks instead of rejecting the row.
                    break;
                }

                return op switch
                {
                    ">=" => value >= rhs,
                    "<=" => value <= rhs,
                    ">" => value > rhs,
                    "<" => value < rhs,
                    _ => Math.Abs(value - rhs) < 0.005m,
                };
            }
        }

        // Only the first separator splits, so "-5..10" breaks at the leading '-', leaves range[0]
        // empty and is not treated as a range.
        var range = text.Split(["..", "-"], 2, StringSplitOptions.None);
        if (range.Length == 2 && range[0].Length > 0
            && TryParse(range[0], out var from) && TryParse(range[1], out var to))
        {
            // Bounds typed in reverse are swapped, so "50..10" behaves like "10..50".
            if (from > to)
            {
                (from, to) = (to, from);
            }

            return value >= from && value <= to;
        }

        // Normalize keeps only digits, '-' and '.', so here the commas that Clean kept are
        // dropped, and "3,300" searches for "3300".
        var normalized = Normalize(text);
        if (normalized.Length == 0)
        {
            return true;
        }

        // Coincidencia por digitos: "800.00", "3300"... sin importar la divisa.
        return value.ToString("0.00", CultureInfo.InvariantCulture).Contains(normalized, StringComparison.Ordinal);
    }

    /// <summary>
    /// A null amount only passes an empty filter.
    /// </summary>
    public static bool Matches(decimal? value, string filter)
        => value is { } v ? Matches(v, filter) : Clean(filter).Length == 0;

    /// <summary>
    /// Doubles are rounded to cents first so that "=12.34" finds a double stored as 12.3399999.
    /// </summary>
    public static bool Matches(double? value, string filter)
        => Matches(value is { } v ? Math.Round((decimal)v, 2) : null, filter);

    /// <summary>
    /// Reduce el texto del filtro a los caracteres que el motor de coincidencia
    /// conoce (digitos, signo menos y punto), asi un "S/" o el de <c>$</c> o un espacio
    /// en el filtro no impide que aparezcan coincidencias.
    /// </summary>
    public static string Normalize(string? filter)
    {
        if (string.IsNullOrWhiteSpace(filter))
        {
            return string.Empty;
        }

        var sb = new StringBuilder(filter.Length);
        foreach (var ch in filter.Trim())
        {
            if (char.IsAsciiDigit(ch) || ch == '-' || ch == '.')
            {
                sb.Append(ch);
            }
        }

        return sb.ToString();
    }

    private static string Clean(string? filter)
    {
        if (string.IsNullOrWhiteSpace(filter))
        {
            return string.Empty;
        }

        var sb = new StringBuilder(filter.Length);
        foreach (var ch in filter)
        {
            if (char.IsAsciiDigit(ch) || ch is '-' or '.' or ',' or '>' or '<' or '=')
            {
                sb.Append(ch);
            }
        }

        return sb.ToString();
    }

    private static bool TryParse(string text, out decimal value)
    {
        value = 0m;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var normalized = text;
        var lastDot = normalized.LastIndexOf('.');
        var lastComma = normalized.LastIndexOf(',');
        // The separator that appears last is taken as the decimal separator. Example: "3.300,11"
        // becomes 3300.11 and "3,300.11" becomes 3300.11.
        if (lastComma > lastDot)
        {
            // La coma es el decimal: tambien vale "3.300,11" (miles con punto).
            var decimals = normalized.Length - lastComma - 1;
            // A comma followed by one or two digits is a decimal comma. With three or more digits
            // it is read as thousands, so "1,500" becomes 1500.
            normalized = decimals is 1 or 2
                ? normalized.Replace(".", string.Empty).Replace(',', '.')
                : normalized.Replace(",", string.Empty);
        }
        else
        {
            normalized = normalized.Replace(",", string.Empty);
        }

        return decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
    }
}
