/*
 * Reads issuer RUC, type, series and number from SUNAT-style file names, builds a matching key
 * from the same parts, and classifies a file as XML, PDF or CDR by extension. TryParse's IsCdr
 * flag is meant to feed KindOf.
 */
using System.Text.RegularExpressions;

namespace Solvedex.Application.Sunat;

public static partial class CpeFileName
{
    /// <summary>
    /// Extrae RUC-TIPO-SERIE-NUMERO del nombre estándar SUNAT
    /// (RUC-TIPO-SERIE-NUMERO.ext / R-RUC-TIPO-SERIE-NUMERO.ext) y reconoce además si es CDR.
    /// </summary>
    [GeneratedRegex(@"(?<cdr>R-)?(?<ruc>\d{11})-(?<tipo>\d{2})-(?<serie>[A-Za-z0-9]{4})-(?<num>\d{1,10})", RegexOptions.CultureInvariant)]
    private static partial Regex Pattern();

    public static Parsed? TryParse(string fileName)
    {
        // The pattern is not anchored, so it matches anywhere in the name without extension. For
        // "R-<11 digits>-01-F001-123.zip" it gives type "01", series "F001" and IsCdr true.
        var match = Pattern().Match(Path.GetFileNameWithoutExtension(fileName));
        if (!match.Success)
        {
            return null;
        }
        return new Parsed(
            match.Groups["ruc"].Value,
            match.Groups["tipo"].Value,
            match.Groups["serie"].Value.ToUpperInvariant(),
            SireProposalParser.NormalizeNumero(match.Groups["num"].Value),
            match.Groups["cdr"].Success);
    }

    /// <summary>
    /// Series is trimmed and upper-cased, and type and number go through the same
    /// SireProposalParser normalizers that TryParse uses for the number.
    /// </summary>
    public static string FileKey(string rucEmisor, string tipo, string serie, string numero) =>
        $"{rucEmisor.Trim()}-{SireProposalParser.NormalizeTipo(tipo)}-{serie.Trim().ToUpperInvariant()}-{SireProposalParser.NormalizeNumero(numero)}";

    public static CpeFileKind? KindOf(string fileName, bool isCdr)
    {
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        // A CDR counts only as .xml or .zip; a CDR-named PDF falls through to Pdf, and any other
        // extension gives null.
        if (isCdr && (ext == ".xml" || ext == ".zip"))
        {
            return CpeFileKind.Cdr;
        }
        return ext switch
        {
            ".xml" => CpeFileKind.Xml,
            ".pdf" => CpeFileKind.Pdf,
            _ => null,
        };
    }

    public sealed record Parsed(string RucEmisor, string Tipo, string Serie, string Numero, bool IsCdr);
}
