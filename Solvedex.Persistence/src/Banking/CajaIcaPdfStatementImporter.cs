/*
 * Turns a Caja Ica bank statement PDF into signed transaction rows. Parse opens the file with
 * PdfPig, using the password if one is given. If the file looks encrypted and a password was
 * supplied, it decrypts with QpdfDecryptor and calls itself again on the decrypted bytes with no
 * password. Next it joins the text of every page, normalizes it, and checks the bank identity, the
 * expected company names and the account number, in that order. Rows come from rebuilding visual
 * lines on each page from word positions and matching each line against RowRegex.
 */
using System.Text.RegularExpressions;

using Solvedex.Application.Banking;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace Solvedex.Persistence.Banking;

public class CajaIcaPdfStatementImporter : IBankStatementImporter
{
    public string BankName => "Caja Ica";

    public Task<BankStatementParseResult> ParseAsync(
        byte[] fileBytes,
        string? password,
        IReadOnlyList<string>? expectedCompanyNames = null,
        string? expectedAccountNumber = null,
        CancellationToken cancellationToken = default)
    {
        // Task.Run moves the synchronous parse off the caller's thread. The token only stops the
        // work if it is cancelled before the task starts, because Parse never checks it.
        return Task.Run(() => Parse(fileBytes, password, expectedCompanyNames, expectedAccountNumber), cancellationToken);
    }

    private BankStatementParseResult Parse(
        byte[] fileBytes,
        string? password,
        IReadOnlyList<string>? expectedCompanyNames,
        string? expectedAccountNumber)
    {
        PdfDocument document;
        try
        {
            // With no password, the file is opened without ParsingOptions.
            document = password is null
                ? PdfDocument.Open(fileBytes)
                : PdfDocument.Open(fileBytes, new ParsingOptions { Password = password });
        }
        catch (Exception exception) when (
            exception is UglyToad.PdfPig.Exceptions.PdfDocumentEncryptedException ||
            (password is not null && exception is UglyToad.PdfPig.Core.PdfDocumentFormatException))
        {
            // The filter treats an encryption exception as a password problem, and also a format
            // exception when a password was given. On success the retry passes a null password, so
            // a second failure cannot call qpdf again and the recursion stops after one level. If
            // qpdf returns null, the result asks for a password.
            Serilog.Log.Warning(exception, "{Bank}: PdfPig no pudo abrir el PDF (password {HasPassword}).", BankName, password is null ? "null" : "provista");
            var decryptedBytes = password is null ? null : QpdfDecryptor.TryDecrypt(fileBytes, password);
            if (decryptedBytes is not null)
            {
                return Parse(decryptedBytes, null, expectedCompanyNames, expectedAccountNumber);
            }
            return new BankStatementParseResult
            {
                Succeeded = false,
                RequiresPassword = true,
                ErrorMessage = "El archivo está protegido con contraseña."
            };
        }
        catch (Exception exception)
        {
            // Any other failure to open is reported as an unreadable file, and RequiresPassword
            // keeps its default.
            Serilog.Log.Warning(exception, "{Bank}: PdfPig no pudo abrir el PDF.", BankName);
            return new BankStatementParseResult
            {
                Succeeded = false,
                ErrorMessage = "No se pudo leer el archivo PDF."
            };
        }

        // The using disposes the document on every return below, including the retries after qpdf.
        using (document)
        {
            try
            {
                var fullText = new System.Text.StringBuilder();
                // Page texts are joined with no separator, which does no harm because Normalize
                // strips all non-alphanumeric characters anyway.
                foreach (var pdfPage in document.GetPages())
                {
                    fullText.Append(pdfPage.Text);
                }

                var normalizedDocument = Normalize(fullText.ToString());

                // If the bank name is not found, DetectBankName may name another bank to make the
                // warning clearer.
                if (!BankIdentityDetector.MatchesBank(normalizedDocument, BankName))
                {
                    var otherBankName = BankIdentityDetector.DetectBankName(normalizedDocument);
                    var detail = otherBankName is null
                        ? $"Este PDF no parece ser un estado de cuenta de {BankName}."
                        : $"Este PDF parece ser de {otherBankName}, no de {BankName}.";

                    return new BankStatementParseResult
                    {
                        Succeeded = false,
                        ValidationWarning = $"{detail} Verifica que sea el archivo correcto o que la cuenta bancaria tenga el banco correcto seleccionado."
                    };
                }

                // A match on any one expected company name is enough; a null or empty list skips
                // the check.
                var companyWarning = ValidateContains(normalizedDocument, expectedCompanyNames, "Este PDF parece no ser de esta empresa.");
                if (companyWarning is not null)
                {
                    return new BankStatementParseResult { Succeeded = false, ValidationWarning = companyWarning };
                }

                // The single account number is wrapped in a one-element list to reuse the same
                // check. For example, "123-456" normalizes to "123456", so it still matches when
                // the PDF prints it with spaces or without dashes.
                var accountWarning = ValidateContains(normalizedDocument, expectedAccountNumber is null ? null : [expectedAccountNumber], "Este PDF parece no ser de la cuenta bancaria que quieres importar.");
                if (accountWarning is not null)
                {
                    return new BankStatementParseResult { Succeeded = false, ValidationWarning = accountWarning };
                }

                var rows = new List<RawBankTransactionRow>();
                // rowNumber counts every rebuilt line across all pages, including lines that do
                // not match, so SourceRow is a line position rather than a transaction index.
                var rowNumber = 0;

                // The pages are read a second time, this time for word positions instead of plain
                // text.
                foreach (var pdfPage in document.GetPages())
                {
                    foreach (var line in ReconstructLines(pdfPage))
                    {
                        rowNumber++;
                        var match = RowRegex.Match(line.Trim());

                        if (!match.Success)
                        {
                            continue;
                        }

                        // The regex only checks the digit shape. TryParseExact also rejects
                        // impossible dates such as 31/02/2024, and those lines are skipped.
                        if (!DateTime.TryParseExact(match.Groups["fecha"].Value, "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var transactionDate))
                        {
                            continue;
                        }

                        var description = match.Groups["middle"].Value.Trim();
                        var abono = ParseAmount(match.Groups["abono"].Value);
                        var cargo = ParseAmount(match.Groups["cargo"].Value);
                        // Credits are positive and debits negative. For example, abono 0.00 and
                        // cargo 150.00 give -150.00.
                        var signedAmount = abono - cargo;
                        var balance = ParseAmount(match.Groups["saldo"].Value);

                        rows.Add(new RawBankTransactionRow(
                            TransactionDate: transactionDate,
                            ValueDate: null,
                            Description: description,
                            Reference: null,
                            DocumentNumber: null,
                            Amount: signedAmount,
                            Balance: balance,
                            SourceRow: rowNumber));
                    }
                }

                // Currency detection runs on the raw page text, not the normalized text.
                return new BankStatementParseResult
                {
                    Succeeded = true,
                    Rows = rows,
                    DetectedCurrency = StatementCurrencyDetector.Detect(fullText.ToString())
                };
            }
            catch (Exception exception) when (
                exception is UglyToad.PdfPig.Exceptions.PdfDocumentEncryptedException ||
                exception is UglyToad.PdfPig.Core.PdfDocumentFormatException)
            {
                // Encryption or format errors can also surface later, while page text is being
                // read, so the same qpdf fallback is repeated here.
                Serilog.Log.Warning(exception, "{Bank}: PdfPig no pudo leer el contenido del PDF (password {HasPassword}).", BankName, password is null ? "null" : "provista");
                if (password is not null)
                {
                    var decryptedBytes = QpdfDecryptor.TryDecrypt(fileBytes, password);
                    if (decryptedBytes is not null)
                    {
                        Serilog.Log.Information("{Bank}: qpdf desencriptó el PDF, reintentando con PdfPig sobre el resultado.", BankName);
                        return Parse(decryptedBytes, null, expectedCompanyNames, expectedAccountNumber);
                    }
                    Serilog.Log.Warning("{Bank}: el respaldo de qpdf tampoco pudo desencriptar el PDF.", BankName);
                }
                else
                {
                    Serilog.Log.Warning("{Bank}: no había contraseña provista en este intento, no se probó el respaldo de qpdf.", BankName);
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
    /// Returns null when there is nothing to check, or when any non-empty normalized expected value
    /// is a substring of the document. If every value normalizes to empty, the warning is returned.
    /// </summary>
    private static string? ValidateContains(string normalizedDocument, IReadOnlyList<string>? expectedValues, string warningIfMissing)
    {
        if (expectedValues is null || expectedValues.Count == 0)
        {
            return null;
        }

        var anyMatched = expectedValues
            .Select(Normalize)
            .Where(normalized => normalized.Length > 0)
            .Any(normalized => normalizedDocument.Contains(normalized));

        return anyMatched ? null : $"{warningIfMissing} Verifica que sea el archivo correcto antes de importarlo.";
    }

    private static readonly Regex NonAlphanumericRegex = new("[^A-Z0-9]+", RegexOptions.Compiled);

    /// <summary>
    /// Uppercases the text, then removes everything outside A-Z and 0-9. For example, "Caja Ica
    /// S.A." becomes "CAJAICASA", and accented letters such as "Ñ" are dropped.
    /// </summary>
    private static string Normalize(string text)
    {
        return NonAlphanumericRegex.Replace(text.ToUpperInvariant(), "");
    }

    /// <summary>
    /// Commas are treated as thousands separators, so "1,234.50" becomes 1234.50.
    /// </summary>
    private static decimal ParseAmount(string raw)
    {
        return decimal.Parse(raw.Replace(",", ""), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Words are taken from the top of the page down (PDF y grows upward). Each word joins the
    /// first line whose first word's bottom edge lies within 3 units of its own; otherwise it
    /// starts a new line. Lines are yielded in the order they were created, with their words sorted
    /// left to right and joined by spaces.
    /// </summary>
    private static IEnumerable<string> ReconstructLines(Page page)
    {
        var words = page.GetWords().ToList();

        var lines = new List<List<Word>>();
        foreach (var word in words.OrderByDescending(w => w.BoundingBox.Bottom))
        {
            // The distance is measured against the line's first word only, so the tolerance cannot
            // creep as more words are added.
            var existingLine = lines.FirstOrDefault(l => Math.Abs(l[0].BoundingBox.Bottom - word.BoundingBox.Bottom) < 3);
            if (existingLine is not null)
            {
                existingLine.Add(word);
            }
            else
            {
                lines.Add([word]);
            }
        }

        foreach (var lineWords in lines)
        {
            lineWords.Sort((a, b) => a.BoundingBox.Left.CompareTo(b.BoundingBox.Left));
            yield return string.Join(" ", lineWords.Select(w => w.Text));
        }
    }

    /// <summary>
    /// A line needs a date, a time, a lazily matched description, and then three amounts with
    /// exactly two decimals: abono, cargo with an optional leading "-", and saldo. Nothing is
    /// anchored at the end, so trailing text is ignored. For example, "05/03/2024 10:15:22 PAGO
    /// SERVICIO .00 - 150.00 1,850.00" gives middle "PAGO SERVICIO", abono .00, cargo 150.00 and
    /// saldo 1,850.00.
    /// </summary>
    private static readonly Regex RowRegex =
        new(
            @"^(?<fecha>\d{2}/\d{2}/\d{4})\s+(?<hora>\d{2}:\d{2}:\d{2})\s+(?<middle>.+?)\s+(?<abono>(?:\d[\d,]*)?\.\d{2})\s+(?:-\s*)?(?<cargo>(?:\d[\d,]*)?\.\d{2})\s+(?<saldo>(?:\d[\d,]*)?\.\d{2})",
            RegexOptions.Compiled);
}
