/*
 * Parses Excel-style date filter text and tests dates against it. Normalize rewrites hand-typed
 * dates (ISO, dashed, dotted, Spanish month names) into day/month[/year] with slashes and turns
 * spaced or dotted ranges into 'from..to'. Matches normalizes first and then tries, in order: the
 * overdue keyword, a comparison prefix, a '..' or '-' range, an exact date, and finally a
 * substring of the dd/MM/yyyy text. TryParse accepts the fixed format list or a bare day/month
 * placed in the year of the supplied today. LooksLikeDate reuses Normalize to tell date filters
 * apart from other column text.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Solvedex.Application.Filtering;

/// <summary>
/// Motor de filtros en el estilo de Excel:
/// "12/03" -> igual al 12/03 del año en curso; "01/03".."04/23" o "01/03-04/23" -> un
/// intervalo; ">=01/03" -> desde esa fecha; "vencidos" -> fechas anteriores a hoy.
/// </summary>
public static class DateFilter
{
    /// <summary>
    /// These are the exact formats tried by TryParse. Day and month may have one or two digits, and
    /// 'd/M/yy' takes a two-digit year.
    /// </summary>
    private static readonly string[] Formats = { "d/M/yyyy", "d/M/yy", "d-M-yyyy", "d.M.yyyy", "yyyy-M-d" };

    /// <summary>
    /// The row index plus one is the month number. The first entry of each row is the full name
    /// that IsFullMonthName accepts; the others are abbreviations and spelling variants.
    /// </summary>
    private static readonly string[][] MonthNames =
    [
        ["enero", "ene"], ["febrero", "feb"], ["marzo", "mar"],
        ["abril", "abr"], ["mayo", "may"], ["junio", "jun"],
        ["julio", "jul"], ["agosto", "ago"], ["setiembre", "septiembre", "set", "sep", "sept"],
        ["octubre", "oct"], ["noviembre", "nov"], ["diciembre", "dic"]
    ];

    private static readonly Regex IsoDate = new(@"^(\d{4})-(\d{1,2})-(\d{1,2})$", RegexOptions.Compiled);

    /// <summary>
    /// Matches day-month with an optional year ('12-1' or '12-1-26'), or day.month.year where the
    /// year is required. Groups 2 and 3 hold the dashed parts, and groups 4 and 5 hold the dotted
    /// ones.
    /// </summary>
    private static readonly Regex DashedDate =
        new(@"^(\d{1,2})(?:-(\d{1,2})(?:-(\d{2}|\d{4}))?|\.(\d{1,2})\.(\d{2}|\d{4}))$", RegexOptions.Compiled);

    /// <summary>
    /// Matches an optional day, an optional 'de', a month word with an optional trailing dot, and
    /// then an optional year after 'de', 'del', '-' or '/', e.g. '15 de enero de 26'.
    /// </summary>
    private static readonly Regex NamedMonth =
        new(@"^(?:(\d{1,2})\s*(?:de\s+)?)?([a-záéíóú]+)\.?(?:\s*(?:de\s+|del\s+|-|/)?\s*(\d{2}|\d{4}))?$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Texto de filtro pensado para escribir tal como se piensa: '12/01/26' y '12-1-26'
    /// pasan a ser la misma fecha, '01/03..04/23' la forma canonica del intervalo.
    /// Para el resto (columnas de texto, fechas sueltas) no cambia nada.
    /// </summary>
    public static string Normalize(string? filter)
    {
        var text = (filter ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            return text;
        }

        foreach (var op in new[] { ">=", "<=", ">", "<", "=" })
        {
            if (text.StartsWith(op, StringComparison.Ordinal))
            {
                // Only the operand is normalized and the operator is kept, so '>= 1-3-26' becomes
                // '>=1/3/26'.
                return op + NormalizeOne(text[op.Length..].Trim());
            }
        }

        // A '..' split is used even when a side is not a date, and each side is normalized
        // separately.
        var two = text.Split("..", 2, StringSplitOptions.TrimEntries);
        if (two.Length == 2)
        {
            return NormalizeOne(two[0]) + ".." + NormalizeOne(two[1]);
        }

        // "15 de enero - 19 de marzo": guion con espacios entre dos fechas escritas a mano.
        var spaced = text.Split(" - ", 2, StringSplitOptions.TrimEntries);
        // ' - ' becomes a range only when both sides normalize to something with a slash, so free
        // text that contains ' - ' is left as typed.
        if (spaced.Length == 2
            && NormalizeOne(spaced[0]).Contains('/')
            && NormalizeOne(spaced[1]).Contains('/'))
        {
            return NormalizeOne(spaced[0]) + ".." + NormalizeOne(spaced[1]);
        }

        return NormalizeOne(text);
    }

    private static string NormalizeOne(string text)
    {
        var iso = IsoDate.Match(text);
        if (iso.Success)
        {
            // The captured groups are reordered to day/month/year without zero-padding.
            return $"{iso.Groups[3].Value}/{iso.Groups[2].Value}/{iso.Groups[1].Value}";
        }

        var dashed = DashedDate.Match(text);
        if (dashed.Success)
        {
            var day = dashed.Groups[1].Value;
            var month = dashed.Groups[2].Success ? dashed.Groups[2].Value : dashed.Groups[4].Value;
            var year = dashed.Groups[3].Success ? dashed.Groups[3].Value
                : dashed.Groups[5].Success ? dashed.Groups[5].Value : string.Empty;
            // These parses cannot fail, because the regex lets only digits into these groups, and
            // either group 2 or group 4 always matches.
            var dayValue = int.Parse(day, CultureInfo.InvariantCulture);
            var monthValue = int.Parse(month, CultureInfo.InvariantCulture);
            // Out-of-range values such as '45-3' keep the text unchanged. The day is not checked
            // against the month's length, so '31-2' still becomes '31/2'.
            if (dayValue is >= 1 and <= 31 && monthValue is >= 1 and <= 12)
            {
                return year.Length > 0 ? $"{day}/{month}/{year}" : $"{day}/{month}";
            }

            return text;
        }

        var named = NamedMonth.Match(text);
        if (named.Success)
        {
            var monthValue = MonthNumber(named.Groups[2].Value);
            // A bare abbreviation such as 'mar' with no day or year is not treated as a month, so
            // a word filter stays as typed. A full month name on its own is treated as a month.
            if (monthValue is { } m
                && (named.Groups[1].Success || named.Groups[3].Success
                    || IsFullMonthName(named.Groups[2].Value)))
            {
                var monthPart = m.ToString("00", CultureInfo.InvariantCulture);
                var yearPart = named.Groups[3].Success ? named.Groups[3].Value : string.Empty;
                // Two-digit years here gain a '20' prefix, unlike DashedDate, which keeps them as
                // typed.
                if (yearPart.Length == 2)
                {
                    yearPart = "20" + yearPart;
                }

                // Without a day the result starts with '/', e.g. 'enero' becomes '/01/'. No format
                // parses that, so Matches ends up finding every January date through its substring
                // test.
                return named.Groups[1].Success
                    ? (yearPart.Length > 0
                        ? $"{named.Groups[1].Value}/{monthPart}/{yearPart}"
                        : $"{named.Groups[1].Value}/{monthPart}")
                    : (yearPart.Length > 0
                        ? $"/{monthPart}/{yearPart}"
                        : $"/{monthPart}/");
            }
        }

        return text;
    }

    /// <summary>Nombre completo del mes; 'septiembre' cuenta igual que 'setiembre'.</summary>
    private static bool IsFullMonthName(string word)
    {
        var w = word.Trim().ToLowerInvariant();
        // 'septiembre' is checked separately because the first entry in its row is 'setiembre'.
        return MonthNames.Any(m => m[0] == w) || w == "septiembre";
    }

    private static int? MonthNumber(string word)
    {
        // Trailing dots are dropped, and the lookup compares against every name in a row, so
        // 'sept.' gives 9.
        var w = word.Trim().TrimEnd('.').ToLowerInvariant();
        for (var i = 0; i < MonthNames.Length; i++)
        {
            if (MonthNames[i].Contains(w))
            {
                return i + 1;
            }
        }

        return null;
    }

    /// <summary>
    /// True cuando el texto es claramente un filtro de fecha: "vencidos", o un texto que,
    /// ya normalizado, lleva alguna barra y solo digitos, separadores y comparadores;
    /// si no, el texto es de otra clase (nombre de fichero, concepto).
    /// </summary>
    public static bool LooksLikeDate(string? text)
    {
        var t = (text ?? string.Empty).Trim();
        if (t.Length == 0)
        {
            return false;
        }

        if (t.Equals("vencidos", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var n = Normalize(t);
        if (n == t && !t.Contains('/'))
        {
            return false;
        }

        // Month words count as dates because 'enero' normalizes to '/01/'. Any letter left after
        // Normalize makes the result false.
        return n.Contains('/') && n.All(c => char.IsDigit(c) || c is '/' or '.' or '-' or '<' or '>' or '=' or ' ');
    }

    /// <summary>Interpreta una fecha en uno de los formatos habituales.</summary>
    public static bool TryParse(string? text, DateTime today, out DateTime date)
    {
        var trimmed = (text ?? string.Empty).Trim();
        if (DateTime.TryParseExact(trimmed, Formats, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out date))
        {
            date = date.Date;
            return true;
        }

        // This is the fallback for 'day/month' with no year. The day is checked against the
        // month's length in today's year, so '29/2' parses only in a leap year.
        var slash = trimmed.Split('/', StringSplitOptions.TrimEntries);
        if (slash.Length == 2 && int.TryParse(slash[0], out var day) && int.TryParse(slash[1], out var month)
            && month is >= 1 and <= 12 && day is >= 1 && day <= DateTime.DaysInMonth(today.Year, month))
        {
            date = new DateTime(today.Year, month, day);
            return true;
        }

        date = default;
        return false;
    }

    public static bool Matches(DateTime? value, string filter)
        => Matches(value, filter, DateTime.Today);

    public static bool Matches(DateTime? value, string filter, DateTime today)
    {
        var text = Normalize(filter);
        if (text.Length == 0)
        {
            return true;
        }

        // An active filter never matches a missing date.
        if (value is null)
        {
            return false;
        }

        var date = value.Value.Date;
        if (text.Equals("vencidos", StringComparison.OrdinalIgnoreCase)
            || text.Equals("v", StringComparison.OrdinalIgnoreCase))
        {
            // Overdue means strictly before today's date, so a date equal to today does not count.
            return date < today.Date;
        }

        foreach (var op in new[] { ">=", "<=", ">", "<", "=" })
        {
            if (text.StartsWith(op, StringComparison.Ordinal))
            {
                // An operator whose operand does not parse rejects every row, whereas AmountFilter
                // falls through to its other checks.
                if (!TryParse(text[op.Length..], today, out var rhs))
                {
                    return false;
                }

                return op switch
                {
                    ">=" => date >= rhs,
                    "<=" => date <= rhs,
                    ">" => date > rhs,
                    "<" => date < rhs,
                    _ => date == rhs,
                };
            }
        }

        foreach (var sep in new[] { "..", "-" })
        {
            // The split is on the first separator only, e.g. '1/3-23/4' becomes two day/month
            // dates in today's year.
            var parts = text.Split(sep, 2, StringSplitOptions.TrimEntries);
            if (parts.Length == 2 && TryParse(parts[0], today, out var from)
                && TryParse(parts[1], today, out var to))
            {
                // The ends are swapped when reversed, so '23/4..1/3' selects the same dates as
                // '1/3..23/4'.
                if (to < from)
                {
                    (from, to) = (to, from);
                }

                return date >= from && date <= to;
            }
        }

        if (TryParse(text, today, out var exact))
        {
            // "12/03" (sin año) = ese 12 de marzo del año en curso, como en Excel;
            // una fecha completa se compara tal cual.
            var hasSlash = text.Count(c => c == '/') >= 1;
            // A parsed date with no slash falls through to the substring test instead of an exact
            // comparison.
            if (hasSlash)
            {
                return date == exact;
            }
        }

        // As a last resort the filter is a substring of the date written as dd/MM/yyyy, so '/03/'
        // finds every March date and plain digits match any date that contains them.
        return date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture).Contains(text, StringComparison.Ordinal);
    }
}
