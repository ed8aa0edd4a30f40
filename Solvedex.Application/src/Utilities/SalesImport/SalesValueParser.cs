/*
 * Turns raw spreadsheet cells from the sales import into fixed text, date, amount, currency,
 * document-type and identity forms. Text is the shared base: the other cell methods handle typed
 * values such as double, decimal or DateTime first, then fall back on Text's trimmed invariant
 * string before applying their own rules. IdentityType works on the string IdentityDocument
 * returns rather than on a cell.
 */
using System.Globalization;
using System.Linq;

namespace Solvedex.Application.Utilities.SalesImport;

/// <summary>
/// Converts cell values into the canonical text forms Fenrino's registry uses.
/// </summary>
public static class SalesValueParser
{
    /// <summary>
    /// Tried in a single TryParseExact call with the invariant culture, so day-first layouts are
    /// read before the culture parser is reached, and any time part is later dropped by Date.
    /// </summary>
    private static readonly string[] DateFormats =
    ["dd/MM/yyyy", "d/M/yyyy", "dd/MM/yy", "d/M/yy", "yyyy-MM-dd", "dd-MM-yyyy", "d-M-yyyy", "yyyyMMdd",
     "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy H:mm:ss", "dd/MM/yyyy HH:mm", "d/M/yyyy H:mm:ss", "d/M/yyyy HH:mm",
     "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm:ss.fff", "yyyy-MM-ddTHH:mm:ss.fff"];

    /// <summary>
    /// Whole doubles below 1e15 use the "0" pattern, so 12345.0 yields "12345"; other doubles, such
    /// as 12.5, use the default invariant form. DateTime cells come out day-first, and null becomes
    /// an empty string.
    /// </summary>
    public static string Text(object? value)
    {
        return value switch
        {
            null => string.Empty,
            string stringValue => stringValue.Trim(),
            double doubleValue => doubleValue == Math.Floor(doubleValue) && Math.Abs(doubleValue) < 1e15
                ? doubleValue.ToString("0", CultureInfo.InvariantCulture)
                : doubleValue.ToString(CultureInfo.InvariantCulture),
            decimal decimalValue => decimalValue.ToString(CultureInfo.InvariantCulture),
            DateTime date => date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty
        };
    }

    /// <summary>
    /// Returns only the date part, or null. A typed DateTime comes first; a double strictly between
    /// 1000 and 200000 is read as an OLE Automation serial, while a number outside that range, such
    /// as 500.0, falls through to the text formats and then to the es-PE culture parser.
    /// </summary>
    public static DateTime? Date(object? value)
    {
        if (value is DateTime directDate)
        {
            return directDate.Date;
        }

        if (value is double serial && serial > 1000 && serial < 200000)
        {
            try
            {
                return DateTime.FromOADate(serial).Date;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        string text = Text(value);
        if (text.Length == 0)
        {
            return null;
        }

        if (DateTime.TryParseExact(text, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime exact))
        {
            return exact.Date;
        }

        return DateTime.TryParse(text, new CultureInfo("es-PE"), DateTimeStyles.None, out DateTime parsed)
            ? parsed.Date
            : null;
    }

    /// <summary>
    /// Returns the amount, or null when the cell is not a recognisable number.
    /// </summary>
    public static decimal? Amount(object? value, out bool isEmpty)
    {
        // isEmpty separates a blank cell, which returns 0 with isEmpty true, from an unreadable
        // one, which returns null with isEmpty false. Null, blank text and a lone "-" all count as
        // blank.
        isEmpty = false;
        if (value == null)
        {
            isEmpty = true;
            return 0m;
        }

        switch (value)
        {
            case double doubleValue:
                return (decimal)doubleValue;
            case decimal decimalValue:
                return decimalValue;
            case int intValue:
                return intValue;
            case bool:
                return null;
        }

        string text = Text(value);
        if (text.Length == 0 || text == "-")
        {
            isEmpty = true;
            return 0m;
        }

        // Keep only digits, the thousands/decimal separators and the sign, not the dot of an "S/." prefix.
        System.Text.StringBuilder builder = new(text.Length);
        // For "S/. 1.234,56", the dot right after '/' comes before any digit and is dropped, and
        // the letters and space are skipped, which leaves "1.234,56". Once a digit has been seen,
        // every '.' and ',' is kept.
        char previous = ' ';
        bool seenDigit = false;
        foreach (char character in text)
        {
            if (char.IsDigit(character) || character == '-'
                || (character is ',' or '.' && (seenDigit || previous != '/')))
            {
                builder.Append(character);
            }

            seenDigit |= char.IsDigit(character);
            previous = character;
        }

        string numeric = builder.ToString();
        if (numeric.Length == 0)
        {
            return null;
        }

        // With both separators present, "1.234,56" becomes "1234.56" and "1,234.56" becomes
        // "1234.56".
        int lastDot = numeric.LastIndexOf('.');
        int lastComma = numeric.LastIndexOf(',');
        if (lastDot >= 0 && lastComma >= 0)
        {
            // The last separator is the decimal one; strip the other.
            numeric = lastComma > lastDot
                ? numeric.Replace(".", string.Empty).Replace(',', '.')
                : numeric.Replace(",", string.Empty);
        }
        else if (lastComma >= 0)
        {
            // A single comma followed by 1 or 2 digits is a decimal separator;
            // otherwise commas are thousands separators.
            int digitsAfter = numeric.Length - lastComma - 1;
            // Examples: "12,5" gives "12.5"; "1,234" gives "1234"; "1,234,56" gives "123456". A
            // lone dot is left as the decimal point, so "1.234" parses as 1.234.
            numeric = digitsAfter is 1 or 2 && numeric.Count(c => c == ',') == 1
                ? numeric.Replace(',', '.')
                : numeric.Replace(",", string.Empty);
        }

        // Text with a misplaced minus sign or two dots fails to parse and returns null.
        return decimal.TryParse(numeric, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal result)
            ? result
            : null;
    }

    public static string? Currency(object? value)
    {
        // The literals below are compared against NormalizeHeader's output. Exact codes are
        // checked before the prefix rules. A numeric cell 1.0 reaches this point as "1" and maps
        // to "S".
        string normalized = SalesColumnAutoMapper.NormalizeHeader(Text(value));
        if (normalized.Length == 0)
        {
            return null;
        }

        return normalized switch
        {
            "PEN" or "SOL" or "SOLES" or "NUEVOSSOLES" or "MN" or "MONEDANACIONAL" or "1" or "S" => "S",
            "USD" or "DOLAR" or "US" or "ME" or "DOLARES" or "DOLARESAMERICANOS" or "MONEDAEXTRANJERA" or "2" or "D" => "D",
            _ when normalized.StartsWith("SOL", StringComparison.Ordinal) => "S",
            _ when normalized.StartsWith("DOL", StringComparison.Ordinal)
                || normalized.StartsWith("USD", StringComparison.Ordinal) => "D",
            _ => null
        };
    }

    public static string DocumentType(object? value)
    {
        string text = Text(value);
        if (text.Length == 0)
        {
            return string.Empty;
        }

        // Up to two digits is taken as a code and left-padded, so "7" gives "07". "001" goes on to
        // name matching instead.
        if (text.All(char.IsDigit) && text.Length <= 2)
        {
            return text.PadLeft(2, '0');
        }

        string normalized = SalesColumnAutoMapper.NormalizeHeader(text);
        // An unrecognised value returns the trimmed original text, not the normalized form.
        return normalized switch
        {
            _ when normalized.StartsWith("FACTURA", StringComparison.Ordinal) || normalized == "F" || normalized == "FT" => "01",
            _ when normalized.StartsWith("BOLETA", StringComparison.Ordinal) || normalized == "B" || normalized == "BV" => "03",
            _ when normalized.StartsWith("NOTADECREDITO", StringComparison.Ordinal)
                || normalized.StartsWith("NOTACREDITO", StringComparison.Ordinal) || normalized == "NC" => "07",
            _ when normalized.StartsWith("NOTADEDEBITO", StringComparison.Ordinal)
                || normalized.StartsWith("NOTADEBITO", StringComparison.Ordinal) || normalized == "ND" => "08",
            _ when normalized.StartsWith("TICKET", StringComparison.Ordinal) => "12",
            _ => text
        };
    }

    public static string IdentityDocument(object? value, out bool paddedDni)
    {
        paddedDni = false;
        // Spaces are removed first, so "1234 567" becomes "01234567" with paddedDni set.
        string identity = Text(value).Replace(" ", string.Empty);
        if (identity.Length == 7 && identity.All(char.IsDigit))
        {
            paddedDni = true;
            return "0" + identity;
        }

        return identity;
    }

    public static string IdentityType(string document)
    {
        // Exactly 11 digits with a listed prefix gives "6", exactly 8 digits gives "1", and
        // anything else, including empty, gives "0". A 7-digit value padded by IdentityDocument
        // therefore falls in the 8-digit case.
        if (document.Length == 11 && document.All(char.IsDigit)
            && (document.StartsWith("10", StringComparison.Ordinal) || document.StartsWith("15", StringComparison.Ordinal)
                || document.StartsWith("17", StringComparison.Ordinal) || document.StartsWith("20", StringComparison.Ordinal)))
        {
            return "6";
        }

        return document.Length == 8 && document.All(char.IsDigit) ? "1" : "0";
    }
}
