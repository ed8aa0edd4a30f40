/*
 * Imports a bank's monthly PDF statement into transaction rows, trying a fallback decryption
 * through QpdfDecryptor when PdfPig cannot open or read a password-protected file. Parse opens the
 * document and joins the text of every page. It then checks, in order, that the text matches
 * BankName, the expected company and the account number, and stops with a warning at the first
 * check that fails. It then takes a year from the first DD-MM-YYYY date and matches each visually
 * rebuilt line against RowRegex to build rows. A decrypted copy goes back through Parse with no
 * password, so the fallback runs at most once per call.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Solvedex.Application.Banking;
using Serilog;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Exceptions;

namespace Solvedex.Persistence.Banking;

/// <summary>
/// Lee el estado de cuenta corporativo mensual de BBVA en PDF. El PDF puede venir encriptado;
/// el caller pasa la clave guardada en la cuenta bancaria.
///
/// Las filas traen: fecha operacion (DD-MM), fecha valor (DD-MM), descripcion, numero de operacion,
/// monto (opcionalmente con signo - delante), opcionalmente ITF, y saldo. El ano se toma de la primera
/// fecha DD-MM-AAAA encontrada en el documento porque las filas solo traen DD-MM.
/// </summary>
public class BbvaPdfStatementImporter : IBankStatementImporter
{
    /// <summary>
    /// Passed to BankIdentityDetector to confirm the document's bank, and used as the {Bank} value
    /// in every log message.
    /// </summary>
    public string BankName => "BBVA";

    /// <summary>
    /// Group 1 captures only the four-digit year; day and month are not checked, so the first
    /// date-like text on the scanned lines wins.
    /// </summary>
    private static readonly Regex FooterDateRegex = new(@"\d{2}-\d{2}-(\d{4})", RegexOptions.Compiled);
    /// <summary>
    /// For example, "05-03 06-03 PAGO SERVICIO 123456 -1,250.00 5.00 10,300.50" yields middle "PAGO
    /// SERVICIO", numop 123456, a negative sign, monto 1,250.00, itf 5.00 and saldo 10,300.50. With
    /// only two amounts, itf is empty. Because middle is lazy, a number inside the description only
    /// becomes numop if an amount follows it. A leading digit is optional, so ".50" is a valid
    /// amount, and saldo can carry no sign.
    /// </summary>
    private static readonly Regex RowRegex = new(
        @"^(?<fecha1>\d{2}-\d{2})\s+(?<fecha2>\d{2}-\d{2})\s+(?<middle>.+?)\s+(?<numop>\d+)\s+(?<signo>-)?(?<monto>(?:\d[\d,]*)?\.\d{2})\s+(?:(?<itf>(?:\d[\d,]*)?\.\d{2})\s+)?(?<saldo>(?:\d[\d,]*)?\.\d{2})\s*$",
        RegexOptions.Compiled);
    /// <summary>
    /// Both the document and the expected values go through this after upper-casing, so spacing,
    /// punctuation and accented letters are ignored on both sides alike.
    /// </summary>
    private static readonly Regex NonAlphanumericRegex = new(@"[^A-Z0-9]+", RegexOptions.Compiled);

    public Task<BankStatementParseResult> ParseAsync(
        byte[] fileBytes,
        string? password,
        IReadOnlyList<string>? expectedCompanyNames = null,
        string? expectedAccountNumber = null,
        CancellationToken cancellationToken = default)
    {
        // The token only stops the work from starting. Once Parse is running, it does not check
        // the token.
        return Task.Run(() => Parse(fileBytes, password, expectedCompanyNames, expectedAccountNumber), cancellationToken);
    }

    private BankStatementParseResult Parse(byte[] fileBytes, string? password, IReadOnlyList<string>? expectedCompanyNames, string? expectedAccountNumber)
    {
        PdfDocument? document = null;
        try
        {
            document = password is null
                ? PdfDocument.Open(fileBytes)
                : PdfDocument.Open(fileBytes, new ParsingOptions { Password = password });
        }
        catch (Exception passwordOrDecryptionEx)
        {
            document?.Dispose();

            // Any exception while opening lands here, not only wrong-password errors, and every
            // such case is reported as RequiresPassword.
            if (password is not null)
            {
                // Si PdfPig no puede abrir el PDF con la clave, se intenta desencriptarlo con qpdf
                // y se vuelve a leer el resultado sin password.
                Log.Warning(passwordOrDecryptionEx, "{Bank}: PdfPig no pudo abrir el PDF con la clave provista; se intenta con qpdf.", BankName);
                var decrypted = QpdfDecryptor.TryDecrypt(fileBytes, password);
                if (decrypted is not null)
                {
                    Log.Information("{Bank}: qpdf desencriptó el PDF, reintentando la lectura.", BankName);
                    // The retry passes a null password, so a second failure skips the fallback and
                    // returns instead of recursing again.
                    return Parse(decrypted, null, expectedCompanyNames, expectedAccountNumber);
                }

                Log.Warning("{Bank}: qpdf tampoco pudo abrir el PDF con esa clave.", BankName);
            }

            return new BankStatementParseResult
            {
                Succeeded = false,
                RequiresPassword = true,
                ErrorMessage = "El archivo está protegido con contraseña."
            };
        }

        using (document)
        {
            try
            {
                // This joined page text feeds bank, company, account and currency detection. Rows
                // come from the rebuilt lines instead, because they need word positions to keep
                // columns apart.
                var fullText = new System.Text.StringBuilder();
                foreach (var page in document.GetPages())
                    fullText.Append(page.Text);

                var normalized = Normalize(fullText.ToString());

                if (!BankIdentityDetector.MatchesBank(normalized, BankName))
                {
                    var detected = BankIdentityDetector.DetectBankName(normalized);
                    var bankPart = detected is null
                        ? $"Este PDF no parece ser un estado de cuenta de {BankName}."
                        : $"Este PDF parece ser de {detected}, no de {BankName}.";
                    return new BankStatementParseResult
                    {
                        Succeeded = false,
                        ValidationWarning = $"{bankPart} Verifica que sea el archivo correcto o que la cuenta bancaria tenga el banco correcto seleccionado."
                    };
                }

                // The company check passes if any one of the expected names, once normalized,
                // appears in the document.
                var companyWarning = ValidateContains(normalized, expectedCompanyNames, "Este PDF parece no ser de esta empresa.");
                if (companyWarning is not null)
                    return new BankStatementParseResult { Succeeded = false, ValidationWarning = companyWarning };

                // A single account number is wrapped in a one-item list so it can use the same
                // check. A null value skips the check entirely.
                var accountWarning = ValidateContains(normalized, expectedAccountNumber is null ? null : [expectedAccountNumber], "Este PDF parece no ser de la cuenta bancaria que quieres importar.");
                if (accountWarning is not null)
                    return new BankStatementParseResult { Succeeded = false, ValidationWarning = accountWarning };

                var year = ExtractStatementYear(document);

                if (year is null)
                {
                    return new BankStatementParseResult
                    {
                        Succeeded = false,
                        ErrorMessage = "No se pudo determinar el año del estado de cuenta (pie de página con fecha DD-MM-AAAA no encontrado)."
                    };
                }

                var rows = new List<RawBankTransactionRow>();
                // Counts every rebuilt line on every page, including lines that do not match.
                // SourceRow is therefore a line position in the whole document, not a transaction
                // index.
                var counter = 0;

                foreach (var page in document.GetPages())
                {
                    foreach (var line in ReconstructLines(page))
                    {
                        counter++;
                        var match = RowRegex.Match(line.Trim());
                        if (!match.Success)
                            continue;

                        // A row whose operation date is not a real calendar date is dropped. A bad
                        // value date only leaves ValueDate null.
                        var fecha = ParseDdMm(match.Groups["fecha1"].Value, year.Value);
                        if (fecha is null)
                            continue;

                        var fechaValor = ParseDdMm(match.Groups["fecha2"].Value, year.Value);
                        var middle = match.Groups["middle"].Value.Trim();
                        var numeroOperacion = match.Groups["numop"].Value;
                        var montoRaw = ParseAmount(match.Groups["monto"].Value);
                        // A leading minus makes the amount negative, so "-1,250.00" becomes
                        // -1250.00. Saldo is always parsed without a sign.
                        var signo = match.Groups["signo"].Success ? -montoRaw : montoRaw;
                        var saldo = ParseAmount(match.Groups["saldo"].Value);
                        decimal? itf = match.Groups["itf"].Success ? ParseAmount(match.Groups["itf"].Value) : null;

                        rows.Add(new RawBankTransactionRow(
                            TransactionDate: fecha.Value,
                            ValueDate: fechaValor,
                            Description: middle,
                            Reference: numeroOperacion,
                            DocumentNumber: null,
                            Amount: signo,
                            Balance: saldo,
                            SourceRow: counter,
                            ItfAmount: itf));
                    }
                }

                return new BankStatementParseResult
                {
                    Succeeded = true,
                    Rows = rows,
                    DetectedCurrency = StatementCurrencyDetector.Detect(fullText.ToString())
                };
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
                        return Parse(decrypted, null, expectedCompanyNames, expectedAccountNumber);
                    }

                    Log.Warning("{Bank}: el respaldo de qpdf tampoco pudo desencriptar el PDF.", BankName);
                }
                else
                {
                    Log.Warning("{Bank}: no había contraseña provista en este intento, no se probó el respaldo de qpdf.", BankName);
                }

                return new BankStatementParseResult
                {
                    Succeeded = false,
                    RequiresPassword = true,
                    ErrorMessage = "El archivo está protegido con contraseña."
                };
            }
        }
    }

    /// <summary>
    /// Returns null when there is nothing to check or when any value matches. An entry that
    /// normalizes to an empty string never counts as a match, so a list made only of such entries
    /// produces the warning.
    /// </summary>
    private static string? ValidateContains(string normalizedDocument, IReadOnlyList<string>? expectedValues, string warningIfMissing)
    {
        if (expectedValues is null || expectedValues.Count == 0)
            return null;

        foreach (var expected in expectedValues)
        {
            var normalizedExpected = Normalize(expected);
            if (normalizedExpected.Length > 0 && normalizedDocument.Contains(normalizedExpected))
                return null;
        }

        return $"{warningIfMissing} Verifica que sea el archivo correcto antes de importarlo.";
    }

    /// <summary>
    /// For example, "20-123 456" becomes "20123456".
    /// </summary>
    private static string Normalize(string text) => NonAlphanumericRegex.Replace(text.ToUpperInvariant(), "");

    /// <summary>
    /// Pages are scanned in order and their lines top to bottom, and the first match decides the
    /// year. int.Parse cannot fail here because the group is exactly four digits.
    /// </summary>
    private static int? ExtractStatementYear(PdfDocument document)
    {
        foreach (var page in document.GetPages())
        {
            foreach (var line in ReconstructLines(page))
            {
                var match = FooterDateRegex.Match(line);
                if (match.Success)
                    return int.Parse(match.Groups[1].Value);
            }
        }

        return null;
    }

    /// <summary>
    /// For example, "31-02" in 2024 makes the DateTime constructor throw, so the method returns
    /// null. A month of "13" does the same.
    /// </summary>
    private static DateTime? ParseDdMm(string ddMm, int year)
    {
        var parts = ddMm.Split('-');
        if (parts.Length != 2 || !int.TryParse(parts[0], out var day) || !int.TryParse(parts[1], out var month))
            return null;

        try
        {
            return new DateTime(year, month, day);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Thousands commas are removed before parsing, so "1,250.00" gives 1250.00 and ".50" gives
    /// 0.50.
    /// </summary>
    private static decimal ParseAmount(string raw) => decimal.Parse(raw.Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture);

    private static IEnumerable<string> ReconstructLines(Page page)
    {
        // Agrupamos las palabras por su posicion vertical en la pagina (misma altura = misma linea
        // visual, con un margen de tolerancia por si la misma fila tiene baseline levemente distinto
        // entre palabras) y las reunimos de izquierda a derecha, poniendo un espacio explicito entre
        // cada una.
        var words = page.GetWords().ToList();
        var lines = new List<List<Word>>();

        // PDF coordinates grow upward, so sorting Bottom in descending order visits words from the
        // top of the page down.
        foreach (var word in words.OrderByDescending(w => w.BoundingBox.Bottom))
        {
            // A word is compared only with each line's first word, and it joins the earliest line
            // within 3 units. For example, bottoms of 700.0 and 698.5 share a line, while 690
            // starts a new one.
            var existingLine = lines.FirstOrDefault(line => Math.Abs(line[0].BoundingBox.Bottom - word.BoundingBox.Bottom) < 3);
            if (existingLine is not null)
                existingLine.Add(word);
            else
                lines.Add([word]);
        }

        // Lines come out in the order they were created, which is top to bottom. Only the words
        // inside each line are re-sorted, by their left edge.
        foreach (var line in lines)
        {
            line.Sort((a, b) => a.BoundingBox.Left.CompareTo(b.BoundingBox.Left));
            yield return string.Join(" ", line.Select(w => w.Text));
        }
    }
}
