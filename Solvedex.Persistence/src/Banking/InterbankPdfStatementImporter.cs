/*
 * Turns Interbank statement PDFs into raw transaction rows by reading word positions with PdfPig.
 * Parse opens the document and, when PdfPig fails and a password was given, asks qpdf to decrypt
 * and runs itself again on the result. It then joins the page text, checks it, and picks one of
 * two layouts: the "Consulta de Movimientos" table or the monthly account statement. Both layouts
 * group words into rows by their bottom Y coordinate and assign each word to a column by comparing
 * its left X with fixed boundary constants. Expected problems come back as a result with Succeeded
 * false and a user-facing message.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Solvedex.Application.Banking;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace Solvedex.Persistence.Banking;

/// <summary>
/// Reads Interbank account statement PDFs using PdfPig's word-coordinate extraction. The PDF has
/// no column rulings and descriptions may span several lines within the same table row, so
/// columns are separated by the left X coordinate of each word.
/// </summary>
public class InterbankPdfStatementImporter : IBankStatementImporter
{
    /// <summary>
    /// Passed to BankIdentityDetector.MatchesBank and used in the log and warning messages.
    /// </summary>
    public string BankName => "Interbank";

    // Account-statement layout: right boundaries (left X coordinate) of each column.
    private const double ColFechaOpMax = 108.0;
    /// <summary>
    /// The ColXxxMax boundaries must stay ascending, because ParseRow tests them in an else-if
    /// chain and a word goes to the first column whose boundary is above its left X. For example, a
    /// word at X=300 is past 253 but under 341, so it lands in the detail column. Anything at or
    /// past 576 counts as an amount.
    /// </summary>
    private const double ColFechaProcMax = 145.5;
    private const double ColMovimientoMax = 253.0;
    private const double ColDetalleMax = 341.0;
    private const double ColCodigoOperacionMax = 485.0;
    private const double ColCanalMax = 529.0;
    private const double ColUbicacionMax = 576.0;

    // Consulta de Movimientos de Cuenta Corriente layout: right boundaries of each column.
    private const double MqFechaOpMax = 108.0;
    /// <summary>
    /// ParseMovementsQueryRow reads these the same way as an ascending else-if chain. Amounts on
    /// the anchor line under 682 are the Importe, and those at or past 682 are the Saldo.
    /// </summary>
    private const double MqFechaProcMax = 130.0;
    private const double MqNroMax = 256.0;
    private const double MqMovimientoMax = 341.0;
    private const double MqDescripcionMax = 491.0;
    private const double MqCanalMax = 577.0;
    private const double MqImporteMax = 682.0;
    // Maximum vertical distance between a wrapped continuation line and its transaction line.
    private const double MqMaxLineGap = 25.0;

    /// <summary>
    /// Statement rows carry only dd/MM, so the four-digit year captured after "Mes:" and the month
    /// word supplies the year for every date.
    /// </summary>
    private static readonly Regex MonthYearRegex = new(@"Mes:\s*\w+\s+(\d{4})", RegexOptions.Compiled);
    private static readonly Regex DateRegex = new(@"^\d{2}/\d{2}$", RegexOptions.Compiled);
    /// <summary>
    /// Used after ToUpperInvariant, so anything other than A-Z and 0-9 is removed, accented letters
    /// included: "Compañía S.A." becomes "COMPAASA". Both sides of a comparison go through
    /// Normalize, so they still match each other.
    /// </summary>
    private static readonly Regex NonAlphanumericRegex = new(@"[^A-Z0-9]+", RegexOptions.Compiled);
    private static readonly Regex FullDateRegex = new(@"^\d{2}/\d{2}/\d{4}$", RegexOptions.Compiled);

    /// <summary>
    /// Runs the synchronous parser on the thread pool. The token only stops the task if it is
    /// cancelled before the task starts.
    /// </summary>
    public Task<BankStatementParseResult> ParseAsync(byte[] fileBytes, string? password, IReadOnlyList<string>? expectedCompanyNames = null, string? expectedAccountNumber = null, CancellationToken cancellationToken = default)
        => Task.Run(() => Parse(fileBytes, password, expectedCompanyNames, expectedAccountNumber), cancellationToken);

    /// <summary>
    /// A retry on qpdf-decrypted bytes passes a null password. If that retry also fails to open, it
    /// returns RequiresPassword without calling qpdf from the open-failure or exception paths. The
    /// using block disposes each level's document after any nested Parse returns.
    /// </summary>
    private BankStatementParseResult Parse(byte[] fileBytes, string? password, IReadOnlyList<string>? expectedCompanyNames, string? expectedAccountNumber)
    {
        PdfDocument? document = null;
        try
        {
            // ParsingOptions is only built when a password exists, so unprotected files open with
            // default options.
            document = password is null
                ? PdfDocument.Open(fileBytes)
                : PdfDocument.Open(fileBytes, new ParsingOptions { Password = password });
        }
        catch (Exception ex)
        {
            document?.Dispose();
            // Without a password, any exception from Open is reported as a password-protected
            // file.
            if (password is not null)
            {
                Serilog.Log.Warning(ex, "{Bank}: PdfPig no pudo abrir el PDF con la clave provista; se intenta con qpdf.", BankName);
                var decrypted = QpdfDecryptor.TryDecrypt(fileBytes, password);
                if (decrypted is not null)
                {
                    Serilog.Log.Information("{Bank}: qpdf desencriptó el PDF, reintentando la lectura.", BankName);
                    return Parse(decrypted, null, expectedCompanyNames, expectedAccountNumber);
                }
                Serilog.Log.Warning("{Bank}: qpdf tampoco pudo abrir el PDF con esa clave.", BankName);
            }
            return new BankStatementParseResult
            {
                Succeeded = false,
                RequiresPassword = true,
                ErrorMessage = "El archivo está protegido con contraseña.",
            };
        }

        // The using block disposes the document on every return below, including those that hand
        // off to a recursive Parse.
        using (document)
        {
            try
            {
                // Pages are joined with no separator. The raw text feeds the year regex and
                // currency detection, and its normalized copy is used for all identity and content
                // matching.
                var plainTextBuilder = new System.Text.StringBuilder();
                foreach (var page in document.GetPages())
                    plainTextBuilder.Append(page.Text);
                var plainText = plainTextBuilder.ToString();

                var normalizedDocument = Normalize(plainText);

                // Consulta de Movimientos de Cuenta Corriente: a flat table of movements. Only
                // branch here when no other bank is detected in the text.
                if (IsMovementsQuery(normalizedDocument))
                {
                    // The movements layout is only taken when the text names no other bank, or
                    // names Interbank. Otherwise it falls through to MatchesBank, which then
                    // rejects it.
                    var detectedBank = BankIdentityDetector.DetectBankName(normalizedDocument);
                    if (detectedBank is null or "Interbank")
                        return ParseMovementsQuery(document, plainText, normalizedDocument, expectedCompanyNames, expectedAccountNumber);
                }

                if (!BankIdentityDetector.MatchesBank(normalizedDocument, BankName))
                {
                    Serilog.Log.Warning("{Bank}: no se reconoció el banco en el texto del PDF (cifrado: {Encrypted}, caracteres de texto: {Length})", BankName, document.IsEncrypted, normalizedDocument.Length);
                    // A document that opened but shows no Interbank text may still be encrypted,
                    // so it gets one qpdf attempt, using an empty password when none was given.
                    if (document.IsEncrypted)
                    {
                        var decrypted = QpdfDecryptor.TryDecrypt(fileBytes, password ?? string.Empty);
                        if (decrypted is not null)
                        {
                            Serilog.Log.Information("{Bank}: qpdf desencriptó el PDF, reintentando la lectura.", BankName);
                            return Parse(decrypted, null, expectedCompanyNames, expectedAccountNumber);
                        }
                    }

                    // Empty or near-empty text: a printed-to-PDF or scanned document with no
                    // text layer to read.
                    if (normalizedDocument.Length < 40)
                    {
                        // The producer metadata separates printed PDFs from scans. Any producer
                        // containing "Microsoft" is treated as a print-to-PDF.
                        var producer = document.Information?.Producer ?? string.Empty;
                        var printToPdf = producer.Contains("Print To PDF", StringComparison.OrdinalIgnoreCase)
                            || producer.Contains("Microsoft", StringComparison.OrdinalIgnoreCase);
                        return new BankStatementParseResult
                        {
                            Succeeded = false,
                            ValidationWarning = printToPdf
                                ? $"Este PDF fue \"impreso\" a PDF (Microsoft Print to PDF) y ya no tiene texto que se pueda leer. Importa el PDF ORIGINAL que descargas de la banca por internet de {BankName} (el que pide contraseña), sin abrirlo e imprimirlo antes."
                                : $"No se pudo leer el texto de este PDF. Si es un documento escaneado (una imagen), no se puede importar: descarga el estado de cuenta original desde la banca por internet de {BankName}.",
                        };
                    }

                    var detectedOther = BankIdentityDetector.DetectBankName(normalizedDocument);
                    var whatItLooksLike = detectedOther is null
                        ? $"Este PDF no parece ser un estado de cuenta de {BankName}."
                        : $"Este PDF parece ser de {detectedOther}, no de {BankName}.";
                    return new BankStatementParseResult
                    {
                        Succeeded = false,
                        ValidationWarning = $"{whatItLooksLike} Verifica que sea el archivo correcto o que la cuenta bancaria tenga el banco correcto seleccionado.",
                    };
                }

                // Company and account are checked in that order. Each check passes when any
                // expected value's normalized form appears in the text, and a null or empty list
                // skips it.
                var companyWarning = ValidateContains(normalizedDocument, expectedCompanyNames, "Este PDF parece no ser de esta empresa.");
                if (companyWarning is not null)
                {
                    // The log carries the normalized names that were searched for and the first
                    // 300 normalized characters, to help diagnose mismatches.
                    Serilog.Log.Warning("{Bank}: no se encontró la empresa en el PDF. Se buscó: {Expected}. Texto (inicio): {Text}", BankName, string.Join(" | ", (expectedCompanyNames ?? []).Select(Normalize)), normalizedDocument.Length > 300 ? normalizedDocument[..300] : normalizedDocument);
                    return new BankStatementParseResult { Succeeded = false, ValidationWarning = companyWarning };
                }

                var accountWarning = ValidateContains(normalizedDocument, expectedAccountNumber is null ? null : [expectedAccountNumber], "Este PDF parece no ser de la cuenta bancaria que quieres importar.");
                if (accountWarning is not null)
                {
                    Serilog.Log.Warning("{Bank}: no se encontró la cuenta {Account} en el PDF. Texto (inicio): {Text}", BankName, Normalize(expectedAccountNumber ?? string.Empty), normalizedDocument.Length > 300 ? normalizedDocument[..300] : normalizedDocument);
                    return new BankStatementParseResult { Succeeded = false, ValidationWarning = accountWarning };
                }

                // This must search the raw text, because Normalize removes the colon and spaces
                // the pattern relies on.
                var monthYearMatch = MonthYearRegex.Match(plainText);
                if (!monthYearMatch.Success)
                {
                    return new BankStatementParseResult
                    {
                        Succeeded = false,
                        ErrorMessage = "No se pudo determinar el año del estado de cuenta (encabezado 'Mes: ... AAAA' no encontrado).",
                    };
                }

                // int.Parse cannot fail here, since the captured group is exactly four digits.
                var year = int.Parse(monthYearMatch.Groups[1].Value);
                var rows = new List<RawBankTransactionRow>();
                // The counter increases for every grouped row on every page, headers included, so
                // SourceRow is a position among all rows. If twelve header rows come first, the
                // first transaction gets SourceRow 13.
                var rowCounter = 0;

                foreach (var page in document.GetPages())
                {
                    foreach (var rowWords in GroupWordsByRow(page))
                    {
                        rowCounter++;
                        var row = ParseRow(rowWords, year, rowCounter);
                        if (row is not null) rows.Add(row);
                    }
                }

                return new BankStatementParseResult
                {
                    Succeeded = true,
                    Rows = rows,
                    DetectedCurrency = StatementCurrencyDetector.Detect(plainText),
                };
            }
            catch (Exception ex) when (ex is UglyToad.PdfPig.Exceptions.PdfDocumentEncryptedException or UglyToad.PdfPig.Core.PdfDocumentFormatException)
            {
                // Catches encryption and format errors that only appear while pages are read,
                // after Open has succeeded.
                Serilog.Log.Warning(ex, "{Bank}: PdfPig no pudo leer el contenido del PDF (password {HasPassword}).", BankName, password is null ? "null" : "provista");
                if (password is not null)
                {
                    // Last resort: qpdf can handle encryption PdfPig's reader couldn't.
                    var decrypted = QpdfDecryptor.TryDecrypt(fileBytes, password);
                    if (decrypted is not null)
                    {
                        Serilog.Log.Information("{Bank}: qpdf desencriptó el PDF, reintentando con PdfPig sobre el resultado.", BankName);
                        return Parse(decrypted, null, expectedCompanyNames, expectedAccountNumber);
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
                    ErrorMessage = "El archivo está protegido con contraseña.",
                };
            }
        }
    }

    /// <summary>
    /// A row counts as a transaction only when its leftmost word is a dd/MM date in the first
    /// column. With fewer than two amount words it returns null. Otherwise the leftmost amount word
    /// is stored as Amount and the rightmost as Balance, and any amounts between them are ignored.
    /// </summary>
    private static RawBankTransactionRow? ParseRow(List<Word> words, int year, int sourceRow)
    {
        if (words.Count == 0) return null;
        var first = words[0];
        // GroupWordsByRow sorts each row left to right, so words[0] is the leftmost word.
        if (first.BoundingBox.Left >= ColFechaOpMax || !DateRegex.IsMatch(first.Text)) return null;

        // Impossible dates such as 31/04 make ParseDdMm return null, and the row is dropped.
        var date = ParseDdMm(first.Text, year);
        if (date is null) return null;

        DateTime? processDate = null;
        var description = new List<string>();
        var descriptionDetail = new List<string>();
        var reference = new System.Text.StringBuilder();
        var amounts = new List<(string Text, double Left)>();

        foreach (var word in words)
        {
            var left = word.BoundingBox.Left;
            // Skips the operation-date column, which was already read from words[0].
            if (left < ColFechaOpMax) continue;
            if (left < ColFechaProcMax)
            {
                // Non-date tokens in the processing-date column are ignored. When several dates
                // appear, the last one wins.
                if (DateRegex.IsMatch(word.Text)) processDate = ParseDdMm(word.Text, year);
            }
            else if (left < ColMovimientoMax)
            {
                description.Add(word.Text);
            }
            else if (left < ColDetalleMax)
            {
                descriptionDetail.Add(word.Text);
            }
            else if (left < ColCodigoOperacionMax)
            {
                // Reference words are joined with no separator, so "12 345" becomes "12345".
                reference.Append(word.Text);
            }
            else if (left < ColCanalMax || left < ColUbicacionMax)
            {
                // Código de Canal and Ubicación are not imported.
            }
            else
            {
                // Beyond Ubicación: Cargos and Abonos.
                amounts.Add((word.Text, left));
            }
        }

        // Sorting by X makes amounts[0] the leftmost amount column and amounts[^1] the rightmost.
        if (amounts.Count < 2) return null;
        amounts.Sort((a, b) => a.Left.CompareTo(b.Left));
        if (!TryParseAmount(amounts[0].Text, out var cargosAmount)) return null;
        if (!TryParseAmount(amounts[^1].Text, out var abonosAmount)) return null;

        var descriptionText = string.Join(" ", description).Trim();
        var detailText = string.Join(" ", descriptionDetail).Trim();
        // The description text and the detail text are joined with a single space, and the detail
        // is left out when it is empty.
        var fullDescription = string.IsNullOrEmpty(detailText) ? descriptionText : $"{descriptionText} {detailText}".Trim();

        return new RawBankTransactionRow(
            TransactionDate: date.Value,
            ValueDate: processDate,
            Description: fullDescription,
            Reference: reference.Length == 0 ? null : reference.ToString(),
            DocumentNumber: null,
            Amount: cargosAmount,
            Balance: abonosAmount,
            SourceRow: sourceRow);
    }

    /// <summary>
    /// The markers are compared with normalized text, so they must be written uppercase, without
    /// spaces or punctuation.
    /// </summary>
    private static bool IsMovementsQuery(string normalized)
        => normalized.Contains("CONSULTADEMOVIMIENTOSDECUENTA")
            && normalized.Contains("SALDOCONTABLE")
            && normalized.Contains("NRODEOPERACION");

    private BankStatementParseResult ParseMovementsQuery(PdfDocument document, string rawText, string normalizedDocument, IReadOnlyList<string>? expectedCompanyNames, string? expectedAccountNumber)
    {
        // The pages are materialized because they are enumerated twice: once for the company
        // header and once for the rows.
        var pages = document.GetPages().ToList();
        if (expectedCompanyNames is { Count: > 0 })
        {
            // The first page shows the company on a row starting with "Empresa". The header is
            // width-limited, so a name shown truncated may still match as a prefix.
            var shown = string.Empty;
            // Only the first page is searched. The first row whose first word starts with
            // "Empresa" supplies the displayed name from its remaining words.
            foreach (var rowWords in pages.Take(1).SelectMany(GroupWordsByRow))
            {
                if (rowWords.Count <= 1 || !rowWords[0].Text.StartsWith("Empresa", StringComparison.OrdinalIgnoreCase))
                    continue;
                shown = Normalize(string.Join(" ", rowWords.Skip(1).Select(w => w.Text)));
                break;
            }
            // Names that normalize to nothing are dropped. If none are left, the company check
            // passes.
            var expected = expectedCompanyNames.Select(Normalize).Where(e => e.Length > 0).ToList();
            // Example: a shown name of "COMERCIALANDINA" (15 characters) matches the expected
            // "COMERCIALANDINASAC" as a prefix. A shown name under 12 characters only matches
            // through full containment in the document.
            var matches = expected.Count == 0 || expected.Any(e =>
                normalizedDocument.Contains(e)
                    // Prefix match only for a non-trivial overlap, so a short fragment can't match by accident.
                    || (shown.Length >= 12 && (e.StartsWith(shown, StringComparison.Ordinal) || shown.StartsWith(e, StringComparison.Ordinal))));
            if (!matches)
            {
                Serilog.Log.Warning("{Bank} (consulta de movimientos): no coincide la empresa. Se buscó: {Expected}. En el PDF: {Shown}", BankName, string.Join(" | ", expected), shown);
                return new BankStatementParseResult { Succeeded = false, ValidationWarning = "Este PDF parece no ser de esta empresa. Verifica que sea el archivo correcto antes de importarlo." };
            }
        }

        var accountWarning = ValidateContains(normalizedDocument, expectedAccountNumber is null ? null : [expectedAccountNumber], "Este PDF parece no ser de la cuenta bancaria que quieres importar.");
        if (accountWarning is not null)
        {
            Serilog.Log.Warning("{Bank} (consulta de movimientos): no se encontró la cuenta {Account} en el PDF.", BankName, Normalize(expectedAccountNumber ?? string.Empty));
            return new BankStatementParseResult { Succeeded = false, ValidationWarning = accountWarning };
        }

        var rows = new List<RawBankTransactionRow>();
        foreach (var page in pages)
        {
            var pageRows = GroupWordsByRow(page).ToList();
            // Rows above the header row that contains both "Importe…" and "Movimiento…" are
            // ignored. Pages without such a header contribute no rows.
            var headerIndex = pageRows.FindIndex(l => l.Any(w => w.Text.StartsWith("Importe", StringComparison.OrdinalIgnoreCase))
                && l.Any(w => w.Text.StartsWith("Movimiento", StringComparison.OrdinalIgnoreCase)));
            if (headerIndex < 0) continue;

            // Anchors are rows after the header whose leftmost word is a full dd/MM/yyyy date in
            // the first column.
            var transactionLines = pageRows.Skip(headerIndex + 1)
                .Where(l => l[0].BoundingBox.Left < MqFechaOpMax && FullDateRegex.IsMatch(l[0].Text))
                .ToList();
            if (transactionLines.Count == 0) continue;

            // Continuation lines (long descriptions that wrap onto extra rows) have no date —
            // attach each one to the nearest transaction line, if close enough.
            var linesPerTransaction = transactionLines.ToDictionary(a => a, a => new List<List<Word>> { a });
            // Each other row after the header joins the anchor whose bottom Y is nearest, if the
            // gap is within 25 points. An anchor at Y=500 takes a row at Y=488 (gap 12). Farther
            // rows, such as footers, are dropped. On a tie, MinBy picks the earlier anchor.
            foreach (var line in pageRows.Skip(headerIndex + 1))
            {
                if (linesPerTransaction.ContainsKey(line)) continue;
                var y = line[0].BoundingBox.Bottom;
                // The null-forgiving operator holds because pages with no anchors were skipped
                // above.
                var nearestAnchor = transactionLines.MinBy(a => Math.Abs(a[0].BoundingBox.Bottom - y))!;
                if (Math.Abs(nearestAnchor[0].BoundingBox.Bottom - y) <= MqMaxLineGap)
                    linesPerTransaction[nearestAnchor].Add(line);
            }

            foreach (var anchor in transactionLines)
            {
                var row = ParseMovementsQueryRow(anchor, linesPerTransaction[anchor]);
                if (row is not null) rows.Add(row);
            }
        }

        if (rows.Count == 0)
            return new BankStatementParseResult { Succeeded = false, ErrorMessage = "No se encontraron movimientos en la «Consulta de Movimientos de Cuenta Corriente»." };

        // This report is sorted newest first; import oldest → newest.
        rows.Reverse();
        // ParseMovementsQueryRow leaves SourceRow at 0. The rows are numbered 1..n here after the
        // reversal, so the oldest movement gets 1.
        var ordered = rows.Select((r, i) => r with { SourceRow = i + 1 }).ToList();
        Serilog.Log.Information("{Bank}: consulta de movimientos leída, {Count} movimientos", BankName, ordered.Count);

        return new BankStatementParseResult
        {
            Succeeded = true,
            Rows = ordered,
            DetectedCurrency = StatementCurrencyDetector.Detect(rawText),
        };
    }

    /// <summary>
    /// Amounts are only read from the anchor row. Continuation rows add to the processing date, the
    /// reference and the description text. Rows are visited top to bottom, so wrapped text above
    /// the anchor comes before the anchor's own text.
    /// </summary>
    private static RawBankTransactionRow? ParseMovementsQueryRow(List<Word> anchor, List<List<Word>> lines)
    {
        if (!DateTime.TryParseExact(anchor[0].Text, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            return null;

        DateTime? processDate = null;
        var reference = new System.Text.StringBuilder();
        var description = new List<string>();
        var descriptionDetail = new List<string>();
        string? importe = null;
        string? saldo = null;

        // Lines in descending Y order (top to bottom on the page).
        foreach (var line in lines.OrderByDescending(l => l[0].BoundingBox.Bottom))
        {
            var isAnchorLine = ReferenceEquals(line, anchor);
            foreach (var word in line)
            {
                if (isAnchorLine && ReferenceEquals(word, anchor[0])) continue; // Fecha Operación, already captured above.
                var left = word.BoundingBox.Left;
                if (left < MqFechaOpMax) continue;
                if (left < MqFechaProcMax)
                {
                    if (DateTime.TryParseExact(word.Text, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedProc))
                        processDate = parsedProc;
                }
                else if (left < MqNroMax)
                {
                    // A lone "-" in the operation-number column means there is no number, so it is
                    // not appended.
                    if (word.Text != "-") reference.Append(word.Text);
                }
                else if (left < MqMovimientoMax)
                {
                    description.Add(word.Text);
                }
                else if (left < MqDescripcionMax)
                {
                    descriptionDetail.Add(word.Text);
                }
                else if (left < MqCanalMax)
                {
                    // Código de Canal is not imported.
                }
                else if (isAnchorLine && word.Text.Any(char.IsDigit))
                {
                    // If several digit-bearing words fall into the same amount column, the last
                    // one read wins.
                    if (left < MqImporteMax) importe = word.Text;
                    else saldo = word.Text;
                }
            }
        }

        // A row lacking either the Importe or the Saldo is skipped rather than imported with a
        // missing value.
        if (importe is null || saldo is null) return null;
        if (!TryParseAmount(importe, out var amount)) return null;
        if (!TryParseAmount(saldo, out var balance)) return null;

        var descriptionText = string.Join(" ", description).Trim();
        var detailText = string.Join(" ", descriptionDetail).Trim();
        // Adds a separating space only when both parts are non-empty.
        var fullDescription = detailText.Length == 0 ? descriptionText : descriptionText.Length == 0 ? detailText : $"{descriptionText} {detailText}";
        var referenceText = reference.ToString();

        return new RawBankTransactionRow(
            TransactionDate: date,
            ValueDate: processDate,
            Description: fullDescription,
            Reference: referenceText.Length == 0 ? null : referenceText,
            DocumentNumber: null,
            Amount: amount,
            Balance: balance,
            SourceRow: 0);
    }

    /// <summary>
    /// Returns null (no warning) when nothing is expected or any expected value appears in the
    /// document. Values that normalize to empty never match, so a list of only punctuation produces
    /// the warning.
    /// </summary>
    private static string? ValidateContains(string normalizedDocument, IReadOnlyList<string>? expectedValues, string warningIfMissing)
    {
        if (expectedValues is null || expectedValues.Count == 0) return null;
        foreach (var raw in expectedValues)
        {
            var expected = Normalize(raw);
            if (expected.Length > 0 && normalizedDocument.Contains(expected))
                return null;
        }
        return $"{warningIfMissing} Verifica que sea el archivo correcto antes de importarlo.";
    }

    private static string Normalize(string text) => NonAlphanumericRegex.Replace(text.ToUpperInvariant(), "");

    /// <summary>
    /// Returns null for malformed text or impossible dates, for example 29/02 in a non-leap year,
    /// where the constructor throws ArgumentOutOfRangeException.
    /// </summary>
    private static DateTime? ParseDdMm(string ddMm, int year)
    {
        var parts = ddMm.Split('/');
        if (parts.Length != 2 || !int.TryParse(parts[0], out var day) || !int.TryParse(parts[1], out var month))
            return null;
        try { return new DateTime(year, month, day); } catch (ArgumentOutOfRangeException) { return null; }
    }

    /// <summary>
    /// Commas are treated as thousands separators and the dot as the decimal point: "1,234.50"
    /// parses to 1234.50. NumberStyles.Number also accepts a leading or trailing sign.
    /// </summary>
    private static bool TryParseAmount(string raw, out decimal amount)
        => decimal.TryParse(raw.Replace(",", string.Empty), NumberStyles.Number, CultureInfo.InvariantCulture, out amount);

    /// <summary>
    /// PDF Y grows upward, so sorting by descending bottom visits words top to bottom. A word joins
    /// the first group whose first word lies within 3 points vertically; otherwise it starts a new
    /// group. Bottoms of 700.2 and 699.0 share a row, while 695.0 starts another. Groups are
    /// yielded top to bottom.
    /// </summary>
    private static IEnumerable<List<Word>> GroupWordsByRow(Page page)
    {
        var words = page.GetWords().ToList();
        var groups = new List<List<Word>>();
        foreach (var word in words.OrderByDescending(w => w.BoundingBox.Bottom))
        {
            var existing = groups.FirstOrDefault(r => Math.Abs(r[0].BoundingBox.Bottom - word.BoundingBox.Bottom) < 3);
            if (existing is not null)
                existing.Add(word);
            else
                groups.Add([word]);
        }
        foreach (var group in groups)
        {
            // Sorting each row left to right lets callers treat element 0 as the first column and
            // read columns in order.
            group.Sort((a, b) => a.BoundingBox.Left.CompareTo(b.BoundingBox.Left));
            yield return group;
        }
    }
}
