/*
 * Normalizes a license token by deleting characters that are not part of its text.
 */
namespace Solvedex.Application.Licensing;

public static class LicenseTokenText
{
    public static string Clean(string? token)
    {
        if (string.IsNullOrEmpty(token))
            return string.Empty;

        // Null or empty input gives an empty string. Whitespace, control characters, the
        // zero-width characters and byte-order mark listed, and straight, angled and curly quotes
        // are removed; every other character keeps its order, so " “AB C”" followed by a line
        // break becomes "ABC".
        return new string(token
            .Where(c => !char.IsWhiteSpace(c)
                && !char.IsControl(c)
                && c is not '\u200B' and not '\u200C' and not '\u200D' and not '\u2060' and not '\uFEFF'
                && c is not '"' and not '\'' and not '«' and not '»' and not '‘' and not '’' and not '“' and not '”')
            .ToArray());
    }
}
