using System.Text.RegularExpressions;

namespace Solvedex.Persistence.Banking;

/// <summary>
/// Moneda de un estado de cuenta a partir de su texto: primero la que declara una etiqueta "Moneda"; si no
/// hay, la marca (S/ o US$, soles o dólares) que más se repite. "PEN", "USD" o null si no se sabe.
/// </summary>
public static class StatementCurrencyDetector
{
    private static readonly Regex LabelRegex = new(
        @"MONEDA\s*[:\-]?\s*(?<moneda>NUEVOS\s+SOLES|SOLES|D[OÓ]LARES|US\$|S/|USD|PEN)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex SolesRegex = new(@"S/|\bSOLES\b|\bPEN\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex DollarsRegex = new(@"US\$|\bD[OÓ]LARES\b|\bUSD\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static string? Detect(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        var label = LabelRegex.Match(text);
        if (label.Success)
            return SpreadsheetStatementSupport.ParseCurrency(label.Groups["moneda"].Value);

        var soles = SolesRegex.Matches(text).Count;
        var dollars = DollarsRegex.Matches(text).Count;
        if (soles == 0 && dollars == 0)
            return null;
        return dollars > soles ? "USD" : "PEN";
    }
}
