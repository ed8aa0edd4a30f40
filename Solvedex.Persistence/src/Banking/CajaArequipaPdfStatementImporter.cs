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
/// Importa los estados de cuenta en PDF de Caja Arequipa.
/// Cada fila es: MOVIMIENTO FECHA HORA DETALLE DÉPOSITO RETIRO SALDO,
/// con una segunda fecha (Fecha Valor) que se ignora.
/// </summary>
public class CajaArequipaPdfStatementImporter : IBankStatementImporter
{
    public string BankName => "Caja Arequipa";

    // "1668 02/02/24 11:08:15 OP.ORDEN PAGO / PROVEED RUC:3.24787E+11  1,068.00  0.00  33,770.94"
    private static readonly Regex RowRegex = new(
        @"^(?<mov>\d+)\s+(?<fecha>\d{2}/\d{2}/\d{2})\s+(?<hora>\d{2}:\d{2}:\d{2})\s+(?<middle>.+?)\s+(?<deposito>(?:\d[\d,]*)?\.\d{2})\s+(?<retiro>(?:\d[\d,]*)?\.\d{2})\s+(?<saldo>(?:\d[\d,]*)?\.\d{2})(?:\s|$)",
        RegexOptions.Compiled);

    // Tras el detalle aún queda la columna "Fecha Valor", que está vacía y deja
    // un residuo como " / / " en el texto del PDF. Se elimina antes de tomar el
    // detalle; de lo contrario se filtraría al concepto.
    private static readonly Regex ValueDateSplit = new(@"\s+/\s*/(?:\s|$)", RegexOptions.Compiled);

    // Número de la cuenta: referencia en el encabezado, por ejemplo
    // "Cuenta: 1234567".
    private static readonly Regex AccountRegex = new(@"Cuenta:\s*(?<n>\d{3,})", RegexOptions.Compiled);

    private static readonly Regex NonAlphanumericRegex = new(@"[^A-Z0-9]+", RegexOptions.Compiled);

    public Task<BankStatementParseResult> ParseAsync(
        byte[] fileBytes,
        string? password,
        IReadOnlyList<string>? expectedCompanyNames = null,
        string? expectedAccountNumber = null,
        CancellationToken cancellationToken = default)
    {
        // The parsing is synchronous, so it runs on the thread pool. The token only cancels the
        // work before it starts.
        return Task.Run(() => Parse(fileBytes, password, expectedAccountNumber), cancellationToken);
    }

    private BankStatementParseResult Parse(byte[] fileBytes, string? password, string? expectedAccountNumber)
    {
        PdfDocument document;
        try
        {
            var options = password is not null ? new ParsingOptions { Password = password } : null;
            document = PdfDocument.Open(fileBytes, options);
        }
        catch (Exception ex) when (ex is PdfDocumentEncryptedException || (password is not null && ex is PdfDocumentFormatException))
        {
            Log.Warning(ex, "{Bank}: PdfPig no pudo abrir el PDF (password {HasPassword}).", BankName, password is null ? "null" : "provista");
            var decrypted = password is null ? null : QpdfDecryptor.TryDecrypt(fileBytes, password);
            if (decrypted is not null)
            {
                return Parse(decrypted, null, expectedAccountNumber);
            }

            return new BankStatementParseResult
            {
                Succeeded = false,
                RequiresPassword = true,
                ErrorMessage = "El archivo está protegido con contraseña."
            };
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "{Bank}: PdfPig no pudo abrir el PDF.", BankName);
            return new BankStatementParseResult
            {
                Succeeded = false,
                ErrorMessage = "No se pudo leer el archivo PDF."
            };
        }

        using (document)
        {
            try
            {
                var pdf = new StringBuilder();
                foreach (var page in document.GetPages())
                {
                    // The trailing space keeps the last word of one page from fusing with the
                    // first word of the next.
                    pdf.Append(page.Text).Append(' ');
                }

                var content = pdf.ToString();
                var normalizedDocument = Normalize(content);

                // The bank check runs on the normalized text, so spacing or punctuation
                // differences in the PDF do not affect it.
                if (!BankIdentityDetector.MatchesBank(normalizedDocument, BankName))
                {
                    var other = BankIdentityDetector.DetectBankName(normalizedDocument);
                    var reason = other is not null
                        ? $"Este PDF parece ser de {other}, no de {BankName}."
                        : $"Este PDF no parece ser un estado de cuenta de {BankName}.";
                    return new BankStatementParseResult
                    {
                        Succeeded = false,
                        ValidationWarning = reason + " Verifica que sea el archivo correcto o que la cuenta bancaria tenga el banco correcto seleccionado."
                    };
                }

                // The raw text is passed as well, because the "Cuenta:" label is stripped out of
                // the normalized text.
                var accountMismatch = ValidateAccount(content, normalizedDocument, expectedAccountNumber);
                if (accountMismatch is not null)
                {
                    return new BankStatementParseResult { Succeeded = false, ValidationWarning = accountMismatch };
                }

                var rows = new List<RawBankTransactionRow>();
                var sourceRow = 0;
                var extractedLines = new StringBuilder();
                foreach (var page in document.GetPages())
                {
                    foreach (var line in ReconstructLines(page))
                    {
                        extractedLines.AppendLine(line);
                        // sourceRow counts every reconstructed line on all pages, not only the
                        // rows that matched, so it reflects the line's position in the document.
                        sourceRow++;
                        var row = ParseLine(line, sourceRow);
                        if (row is not null)
                        {
                            rows.Add(row);
                        }
                    }
                }

                // The page text is tried first, and the reconstructed lines are used only when it
                // yields no currency.
                var detectedCurrency = StatementCurrencyDetector.Detect(pdf.ToString())
                    ?? StatementCurrencyDetector.Detect(extractedLines.ToString());

                return new BankStatementParseResult
                {
                    Succeeded = true,
                    Rows = rows,
                    DetectedCurrency = detectedCurrency
                };
            }
            catch (Exception ex) when (ex is PdfDocumentEncryptedException or PdfDocumentFormatException)
            {
                // Si PdfPig no puede leer el contenido, se desencripta primero con
                // qpdf y se reintenta sobre el resultado.
                Log.Warning(ex, "{Bank}: PdfPig no pudo leer el contenido del PDF (password {HasPassword}).",
                    BankName, password is null ? "null" : "provista");

                if (password is not null)
                {
                    var decrypted = QpdfDecryptor.TryDecrypt(fileBytes, password);
                    if (decrypted is not null)
                    {
                        Log.Information("{Bank}: qpdf desencriptó el PDF, reintentando con PdfPig sobre el resultado.", BankName);
                        // The retry passes a null password, so if the decrypted bytes fail again,
                        // this recursion goes only one level deep.
                        return Parse(decrypted, null, expectedAccountNumber);
                    }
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
    /// Comprueba que el PDF corresponda a la cuenta bancaria que el usuario
    /// seleccionó. El número de cuenta aparece en el encabezado del estado de
    /// cuenta ("Cuenta: 1234567").
    /// </summary>
    private static string? ValidateAccount(string rawText, string normalizedDocument, string? expectedAccountNumber)
    {
        if (string.IsNullOrWhiteSpace(expectedAccountNumber))
        {
            return null;
        }

        // Separators and case are dropped to match how Normalize builds the document. For example,
        // "123-4567" becomes "1234567".
        var expected = new string(expectedAccountNumber.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        if (expected.Length == 0)
        {
            return null;
        }

        // El documento normalizado se arma removiendo todo lo que no sea letra o
        // dígito, así que basta con que el texto esperado aparezca en él.
        if (normalizedDocument.Contains(expected))
        {
            return null;
        }

        var match = AccountRegex.Match(rawText);
        if (match.Success)
        {
            var found = match.Groups["n"].Value;
            var foundTrimmed = found.TrimStart('0');

            // The header may print the account with leading zeros. For example, found "0001234567"
            // trims to "1234567", which the expected value contains. The minimum of 3 keeps a
            // trimmed fragment such as "5" from matching almost any account.
            if (expected.Contains(found) || (foundTrimmed.Length >= 3 && expected.Contains(foundTrimmed)))
            {
                return null;
            }
        }

        return "Este PDF parece no ser de la cuenta bancaria que quieres importar. Verifica que sea el archivo correcto antes de importarlo.";
    }

    private static string Normalize(string text)
        => NonAlphanumericRegex.Replace(text.ToUpperInvariant(), "");

    public static RawBankTransactionRow? ParseLine(string line, int sourceRow)
    {
        var match = RowRegex.Match(line.Trim());
        if (!match.Success)
        {
            return null;
        }

        // With "yy" under the invariant culture, "02/02/24" becomes 2 February 2024. A date that
        // parses to an invalid calendar day drops the line instead of throwing.
        if (!DateTime.TryParseExact(
                match.Groups["fecha"].Value,
                "dd/MM/yy",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var date))
        {
            return null;
        }

        var middle = match.Groups["middle"].Value.Trim();
        // Only the text before the first " / / " residue is kept, so the empty Fecha Valor column
        // and anything after it never reach the description.
        var description = ValueDateSplit.Split(middle, 2)[0].Trim();

        // A row that is only the residue, with no detail text, is not a movement.
        if (description.Length == 0)
        {
            return null;
        }

        var deposit = ParseAmount(match.Groups["deposito"].Value);
        var withdrawal = ParseAmount(match.Groups["retiro"].Value);
        var balance = ParseAmount(match.Groups["saldo"].Value);

        return new RawBankTransactionRow(
            TransactionDate: date,
            ValueDate: null,
            Description: description,
            Reference: null,
            DocumentNumber: null,
            Amount: deposit - withdrawal,
            Balance: balance,
            SourceRow: sourceRow);
    }

    private static decimal ParseAmount(string raw)
        => decimal.Parse(raw.Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture);

    // PdfPig emite cada palabra por separado, así que el texto crudo es
    // inservible para un formato de columnas.
    // Primero se agrupan las palabras por su línea base (palabras cuyo Bottom
    // difiere en menos de 3 puntos pertenecen a la misma línea visual) y después
    // dentro del grupo se ordena de izquierda a derecha para reconstruir la
    // fila tal como se lee en el documento.
    private static IEnumerable<string> ReconstructLines(Page page)
    {
        var rows = new List<List<Word>>();

        // Words are taken from the highest Bottom downward, so rows are built from the top of the
        // page to the bottom. Each word joins the first row whose first word sits within 3 points
        // of its baseline. Because the comparison is always against that first word, a line that
        // drifts slowly is not chained across rows.
        foreach (var word in page.GetWords().OrderByDescending(w => w.BoundingBox.Bottom))
        {
            // This scans every existing row for every word, so the cost grows with words times
            // rows on the page.
            var match = rows.FirstOrDefault(r => Math.Abs(r[0].BoundingBox.Bottom - word.BoundingBox.Bottom) < 3);
            if (match is not null)
            {
                match.Add(word);
            }
            else
            {
                rows.Add([word]);
            }
        }

        foreach (var row in rows)
        {
            // Bottom order says nothing about horizontal order, so each row is re-sorted by Left.
            // That puts the columns back as MOVIMIENTO … SALDO for RowRegex.
            row.Sort((a, b) => a.BoundingBox.Left.CompareTo(b.BoundingBox.Left));
            yield return string.Join(" ", row.Select(w => w.Text));
        }
    }
}
