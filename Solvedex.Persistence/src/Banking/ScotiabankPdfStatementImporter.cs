using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Solvedex.Application.Banking;
using Serilog;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Exceptions;

namespace Solvedex.Persistence.Banking;

/// <summary>
/// Implementación IBankStatementImporter para PDFs de Scotiabank.
/// Estrategia: extrae texto con PdfPig y reconstruye filas por proximidad vertical;
/// clasifica cada monto como cargo/abono por su cercanía a la X de las columnas CARGO/ABONO
/// (más fiable que seguir el orden de aparición del texto).
/// </summary>
public class ScotiabankPdfStatementImporter : IBankStatementImporter
{
    public string BankName => "Scotiabank";

    /// <summary>
    /// The token only cancels before the work starts. Parse itself does not observe it.
    /// </summary>
    public Task<BankStatementParseResult> ParseAsync(byte[] fileBytes, string? password, IReadOnlyList<string>? expectedCompanyNames = null, string? expectedAccountNumber = null, CancellationToken cancellationToken = default)
        => Task.Run(() => Parse(fileBytes, password, expectedCompanyNames, expectedAccountNumber), cancellationToken);

    private BankStatementParseResult Parse(byte[] fileBytes, string? password, IReadOnlyList<string>? expectedCompanyNames, string? expectedAccountNumber)
    {
        PdfDocument? doc = null;
        try
        {
            doc = password is null
                ? PdfDocument.Open(fileBytes)
                : PdfDocument.Open(fileBytes, new ParsingOptions { Password = password });
        }
        catch (Exception ex)
        {
            doc?.Dispose();
            if (password is not null)
            {
                Log.Warning(ex, "{Bank}: PdfPig no pudo abrir el PDF con la clave provista; se intenta con qpdf.", BankName);
                var decrypted = QpdfDecryptor.TryDecrypt(fileBytes, password);
                if (decrypted is not null)
                {
                    Log.Information("{Bank}: qpdf desencriptó el PDF, reintentando la lectura.", BankName);
                    // The decrypted bytes are reopened without a password. If they still fail, the
                    // password branch is skipped, so qpdf is never called again and recursion
                    // stops.
                    return Parse(decrypted, null, expectedCompanyNames, expectedAccountNumber);
                }

                Log.Warning("{Bank}: qpdf tampoco pudo abrir el PDF con esa clave.", BankName);
            }

            return new BankStatementParseResult { Succeeded = false, RequiresPassword = true, ErrorMessage = "El archivo está protegido con contraseña." };
        }

        // The document is disposed on every exit from the parsing block, including the decryption
        // retry.
        using (doc)
        {
            try
            {
                var fullText = new StringBuilder();
                foreach (var page in doc.GetPages())
                    fullText.Append(page.Text);

                var normalized = Normalize(fullText.ToString());
                // The bank check runs before the company and account checks, so a file from
                // another bank reports that reason first.
                if (!BankIdentityDetector.MatchesBank(normalized, BankName))
                {
                    var otherBank = BankIdentityDetector.DetectBankName(normalized);
                    var detail = otherBank is null
                        ? $"Este PDF no parece ser un estado de cuenta de {BankName}."
                        : $"Este PDF parece ser de {otherBank}, no de {BankName}.";
                    return new BankStatementParseResult { Succeeded = false, ValidationWarning = detail + " Verifica que sea el archivo correcto o que la cuenta bancaria tenga el banco correcto seleccionado." };
                }

                {
                    var mismatch = ValidateContains(normalized, expectedCompanyNames, "Este PDF parece no ser de esta empresa.");
                    if (mismatch is not null)
                        return new BankStatementParseResult { Succeeded = false, ValidationWarning = mismatch };
                }

                var accountMismatch = ValidateContains(normalized, expectedAccountNumber is not null ? new[] { expectedAccountNumber } : null, "Este PDF parece no ser de la cuenta bancaria que quieres importar.");
                if (accountMismatch is not null)
                    return new BankStatementParseResult { Succeeded = false, ValidationWarning = accountMismatch };

                // The year of the "Desde" date on page 1 is applied to every row, except that, when the
                // "Hasta" date is in a later year, a row whose month is earlier than the "Desde" month
                // is dated in the following year.
                var year = ExtractStatementYear(doc);
                var startMonth = ExtractStatementStartMonth(doc);
                if (year is null)
                    return new BankStatementParseResult { Succeeded = false, ErrorMessage = "No se pudo determinar el año del estado de cuenta (encabezado 'Desde DD-MES- AAAA' no encontrado)." };

                // Las columnas CARGO/ABONO se localizan en el encabezado de la tabla de la primera página
                // que lo contenga y se comparten con todas las páginas.
                (double cargoX, double abonoX)? columns = null;
                // Pages are scanned in order, and the first page with a matching header pair
                // supplies the columns for all pages.
                foreach (var p in doc.GetPages())
                {
                    columns = FindColumnCenters(p);
                    if (columns is not null) break;
                }

                if (columns is not { } cols)
                    return new BankStatementParseResult { Succeeded = false, ErrorMessage = "No se pudo ubicar las columnas CARGO/ABONO en el encabezado de la tabla." };

                var rows = new List<RawBankTransactionRow>();
                var sourceLine = 0;

                foreach (var page in doc.GetPages())
                {
                    foreach (var (lineText, words) in ReconstructRows(page))
                    {
                        // The counter advances for every reconstructed row on every page, matched
                        // or not. It therefore reflects position in the document, not the count of
                        // transactions.
                        sourceLine++;
                        var rowMatch = RowRegex.Match(lineText.Trim());
                        if (!rowMatch.Success) continue;

                        var fechaOper = ParseDdMm(rowMatch.Groups["fecha1"].Value, RowYear(rowMatch.Groups["fecha1"].Value, year.Value, startMonth));
                        // Rows whose operation date is not a valid DD/MM for that year are
                        // skipped. The settlement date below may end up null without dropping the
                        // row.
                        if (fechaOper is null) continue;

                        var fechaLiq = ParseDdMm(rowMatch.Groups["fecha2"].Value, RowYear(rowMatch.Groups["fecha2"].Value, year.Value, startMonth));
                        var descripcion = rowMatch.Groups["middle"].Value.Trim();
                        var referencia = rowMatch.Groups["referencia"].Value;
                        var monto = ParseAmount(rowMatch.Groups["monto"].Value);
                        var saldo = ParseAmount(rowMatch.Groups["saldo"].Value);

                        // Cargo/abono: compara la X del inicio del número de monto contra las dos columnas.
                        var montoWord = words.Count >= 2 ? words[^2] : null;
                        // The amount goes to whichever header column centre is nearer to its left
                        // edge. When there is no amount word, the row counts as a charge
                        // (negative).
                        var isAbono = montoWord is not null
                            && Math.Abs(montoWord.BoundingBox.Left - cols.abonoX) < Math.Abs(montoWord.BoundingBox.Left - cols.cargoX);
                        var amount = isAbono ? monto : -monto;

                        rows.Add(new RawBankTransactionRow(fechaOper.Value, fechaLiq, descripcion, referencia, null, amount, saldo, sourceLine));
                    }
                }

                // Currency detection uses the raw page text, not the normalized form, so symbols
                // and punctuation are still present.
                return new BankStatementParseResult { Succeeded = true, Rows = rows, DetectedCurrency = StatementCurrencyDetector.Detect(fullText.ToString()) };
            }
            catch (Exception ex) when (ex is PdfDocumentEncryptedException or PdfDocumentFormatException)
            {
                Log.Warning(ex, "{Bank}: PdfPig no pudo leer el contenido del PDF (password {HasPassword}).", BankName, password is null ? "null" : "provista");
                if (password is not null)
                {
                    var decrypted = QpdfDecryptor.TryDecrypt(fileBytes, password);
                    if (decrypted is not null)
                    {
                        Log.Information("{Bank}: qpdf desencriptó el PDF, reintentando con PdfPig sobre el resultado.", BankName);
                        // Same rule as the open failure above: reparse the decrypted bytes with a
                        // null password, which allows at most one qpdf attempt per call.
                        return Parse(decrypted, null, expectedCompanyNames, expectedAccountNumber);
                    }

                    Log.Warning("{Bank}: el respaldo de qpdf tampoco pudo desencriptar el PDF.", BankName);
                }
                else
                {
                    Log.Warning("{Bank}: no había contraseña provista en este intento, no se probó el respaldo de qpdf.", BankName);
                }

                return new BankStatementParseResult { Succeeded = false, RequiresPassword = true, ErrorMessage = "El archivo está protegido con contraseña." };
            }
        }
    }

    /// <summary>Valida que al menos uno de los valores esperados (p. ej. razón social o RNC) aparezca en el PDF. null = no aplica.</summary>
    private static string? ValidateContains(string normalizedDocument, IReadOnlyList<string>? expectedValues, string warningIfMissing)
    {
        // A null or empty list disables the check. Otherwise one matching value is enough.
        if (expectedValues is null || expectedValues.Count == 0) return null;

        foreach (var value in expectedValues)
        {
            var normalizedValue = Normalize(value);
            // Values that normalize to empty, such as pure punctuation, are never counted as a
            // match.
            if (normalizedValue.Length > 0 && normalizedDocument.Contains(normalizedValue)) return null;
        }

        return warningIfMissing + " Verifica que sea el archivo correcto antes de importarlo.";
    }

    /// <summary>Compacta un texto a solo letras/números, sin distinguir mayúsculas.</summary>
    private static string Normalize(string text) => NonAlphanumericRegex.Replace(text.ToUpperInvariant(), "");

    /// <summary>El estado de Scotiabank declara 'Desde DD-MES- AAAA'; ese año es la base de las fechas de las transacciones.</summary>
    private static int? ExtractStatementYear(PdfDocument document)
    {
        if (document.NumberOfPages == 0) return null;

        var firstPageText = document.GetPage(1).Text;
        var match = YearRegex.Match(firstPageText);
        return match.Success ? int.Parse(match.Groups[1].Value) : null;
    }

    /// <summary>Localiza el centro X de las columnas CARGO y ABONO en el encabezado de tabla.</summary>
    private static (double cargoX, double abonoX)? FindColumnCenters(Page page)
    {
        var words = page.GetWords().ToList();
        var cargoHeaders = words.Where(w => string.Equals(w.Text, "CARGO", StringComparison.OrdinalIgnoreCase)).ToList();
        var abonoHeaders = words.Where(w => string.Equals(w.Text, "ABONO", StringComparison.OrdinalIgnoreCase)).ToList();

        static double CenterOf(Word w) => (w.BoundingBox.Left + w.BoundingBox.Right) / 2;

        Word? cargoHeader = null;
        Word? abonoHeader = null;
        foreach (var c in cargoHeaders)
        {
            // The ABONO partner must sit on nearly the same baseline (within 3 units) and start to
            // the right of CARGO. This rejects stray occurrences of the words elsewhere on the
            // page.
            var partner = abonoHeaders.FirstOrDefault(x => Math.Abs(x.BoundingBox.Bottom - c.BoundingBox.Bottom) < 3 && x.BoundingBox.Left > c.BoundingBox.Right);
            if (partner is not null)
            {
                cargoHeader = c;
                abonoHeader = partner;
                break;
            }
        }

        if (cargoHeader is null || abonoHeader is null) return null;

        return (CenterOf(cargoHeader), CenterOf(abonoHeader));
    }

    private static DateTime? ParseDdMm(string ddMm, int year)
    {
        var parts = ddMm.Split('/');
        if (parts.Length != 2) return null;
        if (!int.TryParse(parts[0], out var day) || !int.TryParse(parts[1], out var month)) return null;
        // Impossible dates such as 31/02 yield null instead of throwing.
        try { return new DateTime(year, month, day); } catch (ArgumentOutOfRangeException) { return null; }
    }

    /// <summary>Mes (1-12) de la fecha 'Desde' de la primera página si la fecha 'Hasta' cae en un año posterior; si no, o si no se reconoce, null.</summary>
    private static int? ExtractStatementStartMonth(PdfDocument document)
    {
        if (document.NumberOfPages == 0) return null;

        var match = YearRegex.Match(document.GetPage(1).Text);
        if (!match.Success || !int.TryParse(match.Groups["fin"].Value, out var endYear) || endYear <= int.Parse(match.Groups[1].Value)) return null;
        var index = Array.IndexOf(SpanishMonthAbbreviations, match.Groups["mes"].Value.ToUpperInvariant());
        return index >= 0 ? index + 1 : null;
    }

    /// <summary>Año de una fecha DD/MM: el siguiente si su mes es anterior al mes de inicio del estado.</summary>
    private static int RowYear(string ddMm, int year, int? startMonth)
    {
        var parts = ddMm.Split('/');
        return startMonth is not null && parts.Length == 2 && int.TryParse(parts[1], out var month) && month < startMonth ? year + 1 : year;
    }

    private static readonly string[] SpanishMonthAbbreviations = { "ENE", "FEB", "MAR", "ABR", "MAY", "JUN", "JUL", "AGO", "SEP", "OCT", "NOV", "DIC" };

    /// <summary>
    /// Thousands commas are stripped before parsing. For example, "1,234.50" becomes 1234.50, and
    /// ".75", which RowRegex allows, becomes 0.75.
    /// </summary>
    private static decimal ParseAmount(string raw) => decimal.Parse(raw.Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture);

    /// <summary>Agrupa las palabras de una página en filas por proximidad vertical (la posición Y de la línea base).
    /// Las palabras de cada fila se ordenan por X.</summary>
    private static IEnumerable<(string Text, List<Word> Words)> ReconstructRows(Page page)
    {
        var words = page.GetWords().ToList();
        var groups = new List<List<Word>>();

        // Larger Bottom means higher on the page in PDF coordinates, so groups are created from
        // top to bottom.
        foreach (var word in words.OrderByDescending(w => w.BoundingBox.Bottom))
        {
            // Each word is compared only against the first word of a group. Words whose baselines
            // are within 3 units of it share a row, so drift accumulates relative to that first
            // word, not to the previous one.
            var match = groups.FirstOrDefault(r => Math.Abs(r[0].BoundingBox.Bottom - word.BoundingBox.Bottom) < 3);
            if (match is not null)
                match.Add(word);
            else
                groups.Add(new List<Word> { word });
        }

        foreach (var group in groups)
        {
            group.Sort((a, b) => a.BoundingBox.Left.CompareTo(b.BoundingBox.Left));
            yield return (string.Join(" ", group.Select(w => w.Text)), group);
        }
    }

    // Fecha de un estado de Scotiabank: "... Desde DD-MES- AAAA Hasta DD-MES- AAAA". Interesan el mes y el año de la fecha de inicio y el año de la de fin.
    private static readonly Regex YearRegex = new(@"Desde\s*\d{2}\s*-\s*(?<mes>[A-Za-zÑñ]{3})\s*-\s*(\d{4})(?:\s*Hasta\s*\d{2}\s*-\s*[A-Za-zÑñ]{3}\s*-\s*(?<fin>\d{4}))?", RegexOptions.Compiled);

    // Una fila del estado de Scotiabank:
    // DD/MM  DD/MM  DESCRIPCION  REFERENCIA(1+ dígitos)  MONTO(N.NN)  SALDO(N.NN)
    // Los montos admiten comas como separador de miles.
    // Las filas ya vienen reconstruidas palabra por palabra por ReconstructRows, así que se ancla con ^...$.
    private static readonly Regex RowRegex = new(@"^(?<fecha1>\d{2}/\d{2})\s+(?<fecha2>\d{2}/\d{2})\s+(?<middle>.+?)\s+(?<referencia>\d+)\s+(?<monto>(?:\d[\d,]*)?\.\d{2})\s+(?<saldo>(?:\d[\d,]*)?\.\d{2})\s*$", RegexOptions.Compiled);

    // Todo lo que no sea letra A-Z o dígito (se aplica tras pasar el texto a mayúsculas).
    private static readonly Regex NonAlphanumericRegex = new(@"[^A-Z0-9]+", RegexOptions.Compiled);
}
