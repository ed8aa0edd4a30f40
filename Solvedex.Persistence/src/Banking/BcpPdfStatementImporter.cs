using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Solvedex.Application.Banking;
using Solvedex.Domain.Entities;
using Serilog;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Exceptions;

namespace Solvedex.Persistence.Banking;

/// <summary>
/// Lee el estado de cuenta PDF que BCP deja bajar sin licencia Plus
/// ("Extracto digital"), texto nativo (no escaneado).
/// </summary>
/// <remarks>
/// <para>
/// El extracto de cuenta corriente trae fecha proceso y fecha valuta por
/// línea ("DD-MM" dos veces). No trae año, así que se toma de la primera
/// fecha "DD/MM/AAAA" de la primera página (ver
/// <see cref="ExtractStatementYear"/>).
/// </para>
/// <para>
/// Libro de cuentas corrientes (<c>ESTADODECUENTACORRIENTE</c>): cada línea
/// trae monto, signo opcional y saldo; el número de operación se extrae de la
/// descripción (ver <see cref="ExtractOperationNumber"/>). Libro de cuentas de
/// ahorros (<c>ESTADODECUENTADEAHORROS</c>): columnas CARGOS / ABONOS
/// separadas, con su propia llave de totales (ver <see cref="ParseSavings"/>).
/// Si no se reconoce ninguno de los dos libros, se lee como cuenta corriente.
/// </para>
/// </remarks>
public class BcpPdfStatementImporter : IBankStatementImporter
{
    private static readonly Regex AnyDateRegex = new(
        @"\d{2}/\d{2}/(\d{4})",
        RegexOptions.Compiled);

    // "25-03    26-03    <descripción, campos intermedios y operación>    10.50    91,867.29"
    // <descripción> se captura sin partirla en campos: la linea real trae
    // campos extra que dependen de cada cuenta y a veces un "-" después del
    // monto. El número de operación se extrae después sobre <middle>
    // (ExtractOperationNumber), no toda línea trae una.
    private static readonly Regex RowRegex = new(
        @"^(?<fecha1>\d{2}-\d{2})\s+(?:(?<fecha2>\d{2}-\d{2})\s+)?(?<middle>.+?)\s+(?<monto>(?:\d[\d,]*)?\.\d{2})\s*(?<signo>-)?\s+(?<saldo>(?:\d[\d,]*)?\.\d{2})\s*$",
        RegexOptions.Compiled);

    // El número de operación es un código de 4+ dígitos que va después de un
    // campo "###-###", seguido opcionalmente de hora y lugar, y antes de un
    // campo final de 4 dígitos. Si la descripción no sigue ese patrón -> null.
    private static readonly Regex OperationNumberRegex = new(
        @"(?:^|\s)\d{3}-\d{3}\s+(?<op>\d{4,})(?:\s+\d{2}:\d{2})?(?:\s+\S+)?\s+\d{4}$",
        RegexOptions.Compiled);

    public static string? ExtractOperationNumber(string? description)
    {
        if (string.IsNullOrWhiteSpace(description))
        {
            return null;
        }

        var match = OperationNumberRegex.Match(description.Trim());
        return match.Success ? match.Groups["op"].Value : null;
    }

    private static readonly string[] MonthAbbreviations =
        ["ENE", "FEB", "MAR", "ABR", "MAY", "JUN", "JUL", "AGO", "SET", "OCT", "NOV", "DIC"];

    // "03MAR", "10JUL" — el extracto de ahorros usa fechas así, sin guion
    private static readonly Regex SavingsDateTokenRegex = new(
        @"^(?<d>\d{2})(?<m>[A-Z]{3})$",
        RegexOptions.Compiled);

    // monto con decimales, con o sin separador de miles ("5,000.00", "85.00")
    private static readonly Regex AmountTokenRegex = new(
        @"^(?:\d[\d,]*)?\.\d{2}$",
        RegexOptions.Compiled);

    // "DEL 05/06/19 AL 03/07/19" — se toma la primera fecha encontrada como
    // inicio del periodo.
    private static readonly Regex PeriodDateRegex = new(
        @"(\d{2})/(\d{2})/(\d{2,4})",
        RegexOptions.Compiled);

    public string BankName => "BCP";

    public Task<BankStatementParseResult> ParseAsync(
        byte[] fileBytes,
        string? password,
        IReadOnlyList<string>? expectedCompanyNames = null,
        string? expectedAccountNumber = null,
        CancellationToken cancellationToken = default)
    {
        // Parsing is synchronous. The token only prevents the task from starting and does not
        // interrupt a parse that is already running.
        return Task.Run(
            () => Parse(fileBytes, password, expectedCompanyNames, expectedAccountNumber),
            cancellationToken);
    }

    private BankStatementParseResult Parse(
        byte[] fileBytes,
        string? password,
        IReadOnlyList<string>? expectedCompanyNames,
        string? expectedAccountNumber)
    {
        PdfDocument? document = null;
        try
        {
            document = password is null
                ? PdfDocument.Open(fileBytes)
                : PdfDocument.Open(fileBytes, new ParsingOptions { Password = password });
        }
        catch (Exception ex)
        {
            // The open call did not complete, so document is normally still null here. The Dispose
            // only covers the case where it was assigned.
            document?.Dispose();

            // Cuando se mandó una contraseña y PdfPig falló, no se rinde de
            // inmediato: qpdf puede desencriptar los PDFs cifrados con
            // algoritmos que PdfPig no soporta.
            if (password is not null)
            {
                Log.Warning(ex,
                    "{Bank}: PdfPig no pudo abrir el PDF con la clave provista; se intenta con qpdf.",
                    BankName);

                var decrypted = QpdfDecryptor.TryDecrypt(fileBytes, password);
                if (decrypted is not null)
                {
                    Log.Information(
                        "{Bank}: qpdf desencriptó el PDF, reintentando la lectura.",
                        BankName);
                    // The retry passes a null password, so the decrypted file cannot trigger qpdf
                    // again. This limits the recursion to one extra level.
                    return Parse(decrypted, null, expectedCompanyNames, expectedAccountNumber);
                }

                Log.Warning("{Bank}: qpdf tampoco pudo abrir el PDF con esa clave.", BankName);
            }

            // Any failure to open the file is reported as a password requirement, whether the real
            // cause was a password or not.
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
                var allText = new StringBuilder();
                foreach (var page in document.GetPages())
                {
                    allText.Append(page.Text);
                }

                var normalizedDocument = Normalize(allText.ToString());

                // Validation order matters. The bank is checked first, then the company, then the
                // account, and the first one that fails ends the parse. The company and account
                // failures also report the detected account type.
                if (!BankIdentityDetector.MatchesBank(normalizedDocument, BankName))
                {
                    var detectedBank = BankIdentityDetector.DetectBankName(normalizedDocument);
                    var message = detectedBank is null
                        ? $"Este PDF no parece ser un estado de cuenta de {BankName}."
                        : $"Este PDF parece ser de {detectedBank}, no de {BankName}.";

                    return new BankStatementParseResult
                    {
                        Succeeded = false,
                        ValidationWarning = $"{message} Verifica que sea el archivo correcto o que la cuenta bancaria tenga el banco correcto seleccionado."
                    };
                }

                var detectedAccountType = DetectAccountType(normalizedDocument);

                var companyWarning = ValidateContains(normalizedDocument, expectedCompanyNames,
                    "Este PDF parece no ser de esta empresa.");
                if (companyWarning is not null)
                {
                    return new BankStatementParseResult
                    {
                        Succeeded = false, ValidationWarning = companyWarning, DetectedAccountType = detectedAccountType
                    };
                }

                var accountWarning = ValidateContains(normalizedDocument,
                    expectedAccountNumber is null ? null : [expectedAccountNumber],
                    "Este PDF parece no ser de la cuenta bancaria que quieres importar.");
                if (accountWarning is not null)
                {
                    return new BankStatementParseResult
                    {
                        Succeeded = false, ValidationWarning = accountWarning, DetectedAccountType = detectedAccountType
                    };
                }

                // Only a savings header leads to the column parser. If no header is recognized
                // (null), the file is read as a current account.
                if (detectedAccountType == BankAccountType.Ahorros)
                {
                    return ParseSavings(document);
                }

                // The year comes from the first "DD/MM/AAAA" date on page 1. Only when the next one
                // (the "AL" date) is in a later year does a "DD-MM" date whose month is before the
                // month of that first date belong to the following year.
                var statementYear = ExtractStatementYear(document);
                var startMonth = ExtractStatementStartMonth(document) ?? 1;
                if (statementYear is null)
                {
                    return new BankStatementParseResult
                    {
                        Succeeded = false,
                        ErrorMessage = "No se pudo determinar el año del estado de cuenta (encabezado 'DEL.../AL...' no encontrado)."
                    };
                }

                var rows = new List<RawBankTransactionRow>();
                var sourceRow = 0;
                foreach (var pageNumber in document.GetPages())
                {
                    foreach (var line in ReconstructLines(pageNumber))
                    {
                        sourceRow++;
                        // Lines that do not match the row pattern are skipped, but they still
                        // advance sourceRow. That way sourceRow reflects the position among all
                        // reconstructed lines.
                        var match = RowRegex.Match(line.Trim());
                        if (!match.Success)
                        {
                            continue;
                        }

                        // A day or month that is out of range, such as "31-02", makes ParseDdMm
                        // return null, and the row is dropped without an error.
                        var date = ParseDdMm(match.Groups["fecha1"].Value,
                            YearForDdMm(match.Groups["fecha1"].Value, statementYear.Value, startMonth));
                        if (date is null)
                        {
                            continue;
                        }

                        var valueDate = match.Groups["fecha2"].Success
                            ? ParseDdMm(match.Groups["fecha2"].Value,
                                YearForDdMm(match.Groups["fecha2"].Value, statementYear.Value, startMonth))
                            : null;

                        var middle = match.Groups["middle"].Value.Trim();
                        var amount = ParseAmount(match.Groups["monto"].Value);
                        // A "-" after the amount marks the amount as a debit. The balance is
                        // always kept positive, exactly as the PDF shows it.
                        var signedAmount = match.Groups["signo"].Success ? -amount : amount;
                        var balance = ParseAmount(match.Groups["saldo"].Value);

                        rows.Add(new RawBankTransactionRow(
                            date.Value,
                            valueDate,
                            middle,
                            ExtractOperationNumber(middle),
                            null,
                            signedAmount,
                            balance,
                            sourceRow));
                    }
                }

                return new BankStatementParseResult
                {
                    Succeeded = true,
                    Rows = rows,
                    DetectedAccountType = detectedAccountType,
                    DetectedCurrency = StatementCurrencyDetector.Detect(allText.ToString())
                };
            }
            catch (Exception ex) when (ex is PdfDocumentEncryptedException or PdfDocumentFormatException)
            {
                Log.Warning(ex,
                    "{Bank}: PdfPig no pudo leer el contenido del PDF (password {HasPassword}).",
                    BankName, password is null ? "null" : "provista");

                // PdfPig puede abrir el archivo y fallar recién al leer el
                // contenido de las páginas cuando la forma de descifrarlo no
                // está entre las soportadas. Igual que al abrir, se le da una
                // oportunidad a qpdf antes de rendirse.
                if (password is not null)
                {
                    var decrypted = QpdfDecryptor.TryDecrypt(fileBytes, password);
                    if (decrypted is not null)
                    {
                        Log.Information(
                            "{Bank}: qpdf desencriptó el PDF, reintentando con PdfPig sobre el resultado.",
                            BankName);
                        // This is the same single retry with a null password. A second failure on
                        // the decrypted bytes ends in the "else" branch without calling qpdf
                        // again.
                        return Parse(decrypted, null, expectedCompanyNames, expectedAccountNumber);
                    }

                    Log.Warning("{Bank}: el respaldo de qpdf tampoco pudo desencriptar el PDF.", BankName);
                }
                else
                {
                    Log.Warning(
                        "{Bank}: no había contraseña provista en este intento, no se probó el respaldo de qpdf.",
                        BankName);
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
    /// Lee qué libro de cuentas trae el PDF según su encabezado.
    /// </summary>
    /// <returns>
    /// <see cref="BankAccountType.Ahorros"/> si el documento dice "ESTADO DE CUENTA DE AHORROS",
    /// <see cref="BankAccountType.Corriente"/> si dice "ESTADO DE CUENTA CORRIENTE", o
    /// <c>null</c> si no se reconoce ninguno de los dos.
    /// </returns>
    public static BankAccountType? DetectAccountType(string normalizedDocument)
    {
        if (normalizedDocument.Contains("ESTADODECUENTADEAHORROS", StringComparison.Ordinal))
        {
            return BankAccountType.Ahorros;
        }

        if (normalizedDocument.Contains("ESTADODECUENTACORRIENTE", StringComparison.Ordinal))
        {
            return BankAccountType.Corriente;
        }

        return null;
    }

    private static int? MonthFromAbbreviation(string abbreviation)
    {
        var normalized = abbreviation.ToUpperInvariant();

        // El extracto usa "SET" para septiembre; "SEP" se acepta como el mismo mes.
        if (normalized == "SEP")
        {
            normalized = "SET";
        }

        var index = Array.IndexOf(MonthAbbreviations, normalized);
        return index >= 0 ? index + 1 : null;
    }

    private static DateTime? SavingsDate(string token, DateTime periodStart)
    {
        var match = SavingsDateTokenRegex.Match(token);
        if (!match.Success)
        {
            return null;
        }

        var month = MonthFromAbbreviation(match.Groups["m"].Value);
        if (month is null || !int.TryParse(match.Groups["d"].Value, out var day))
        {
            return null;
        }

        // Si el periodo cruza el fin de año (p.ej. "15DIC" -> "14ENE"), los
        // meses anteriores al mes de inicio son del año siguiente.
        var year = month.Value < periodStart.Month ? periodStart.Year + 1 : periodStart.Year;
        try
        {
            return new DateTime(year, month.Value, day);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Parsea una línea del extracto de ahorros (columnas CARGOS/ABONOS), comparando
    /// la posición horizontal (Right) del monto contra la del encabezado "ABONOS"
    /// de la página: la banda ABONOS empieza ahí, aunque el extracto se reencuadre
    /// entre una página y otra.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Formatos observados:
    /// </para>
    /// <list type="bullet">
    ///   <item><description>"01JUL 01JUL VBA 16635 199405501 * 5,000.00" — <c>*</c> es un marcador antes del monto y se descarta.</description></item>
    ///   <item><description>"03JUL 02JUL PAGO DE AFILIACION STRIPE VI 900 005 85.00" — solo CARGOS.</description></item>
    /// </list>
    /// <para>
    /// La descripción se queda tal cual (sin partirla en campos ni extraer número
    /// de operación): <c>RawDescription</c> siempre se guarda entera.
    /// </para>
    /// </remarks>
    public static RawBankTransactionRow? ParseSavingsRow(
        IReadOnlyList<SavingsWord> words,
        double abonoColumnLeft,
        DateTime periodStart,
        int sourceRow)
    {
        // The minimum is two dates, at least one description token and the amount. After the "*"
        // marker is removed, the description must still not be empty.
        if (words.Count < 4)
        {
            return null;
        }

        var date = SavingsDate(words[0].Text, periodStart);
        var valueDate = SavingsDate(words[1].Text, periodStart);
        if (date is null || valueDate is null)
        {
            return null;
        }

        var amountToken = words[^1];
        if (!AmountTokenRegex.IsMatch(amountToken.Text))
        {
            return null;
        }

        // el penúltimo token puede ser el marcador "*" (ej. "*  5,000.00"): se descarta.
        var description = string.Join(' ', words.Skip(2).Take(words.Count - 3)
            .Select(w => w.Text)
            .Where(t => t != "*")).Trim();

        if (description.Length == 0)
        {
            return null;
        }

        var amount = ParseAmount(amountToken.Text);

        // la banda ABONOS arranca donde termina la de CARGOS:
        // comparar la posición horizontal del monto.
        var isCharge = amountToken.Right < abonoColumnLeft;
        var signed = isCharge ? -amount : amount;

        return new RawBankTransactionRow(
            date.Value,
            valueDate,
            description,
            null,
            null,
            signed,
            null,
            sourceRow);
    }

    private static BankStatementParseResult ParseSavings(PdfDocument document)
    {
        var firstPageText = document.NumberOfPages > 0 ? document.GetPage(1).Text : string.Empty;
        var periodMatch = PeriodDateRegex.Match(firstPageText);
        if (!periodMatch.Success)
        {
            return new BankStatementParseResult
            {
                Succeeded = false,
                DetectedAccountType = BankAccountType.Ahorros,
                ErrorMessage = "No se pudo determinar el periodo del estado de cuenta (encabezado 'DEL.../AL...' no encontrado)."
            };
        }

        var year = int.Parse(periodMatch.Groups[3].Value);
        // A two-digit year is taken to be 2000 + yy, so "05/06/19" gives 5 June 2019. An
        // impossible day or month here throws ArgumentOutOfRangeException, which is not caught in
        // this method.
        var periodStart = new DateTime(year < 100 ? 2000 + year : year, int.Parse(periodMatch.Groups[2].Value), int.Parse(periodMatch.Groups[1].Value));
        var rows = new List<RawBankTransactionRow>();
        decimal? openingBalance = null;
        decimal? statedTotalCargos = null;
        decimal? statedTotalAbonos = null;
        var sourceRow = 0;

        foreach (var page in document.GetPages())
        {
            var wordLines = ReconstructWordLines(page);

            // el libro repite un encabezado de columnas (CARGOS/ABONOS)
            // por página: a partir de ahí el lado de los abonos es todo
            // lo que queda en cada renglón de esa página.
            var abonoColumnLeft = 470d;
            foreach (var wordLine in wordLines)
            {
                var abonosHeader = wordLine.FirstOrDefault(w => w.Text.Equals("ABONOS", StringComparison.OrdinalIgnoreCase));
                if (abonosHeader is not null)
                {
                    abonoColumnLeft = abonosHeader.BoundingBox.Left - 5;
                    break;
                }
            }

            foreach (var wordLine in wordLines)
            {
                sourceRow++;
                var tokens = wordLine.Select(w => new SavingsWord(w.Text, w.BoundingBox.Right)).ToList();

                // "SALDO ANTERIOR <monto>": ancla del saldo corrido.
                if (tokens.Count == 3 && tokens[0].Text == "SALDO" && tokens[1].Text == "ANTERIOR" &&
                    AmountTokenRegex.IsMatch(tokens[2].Text))
                {
                    openingBalance ??= ParseAmount(tokens[2].Text);
                    continue;
                }

                // renglón con solo "<cargos> <abonos>": la llave de totales
                // de este libro (suma de cargos y suma de abonos).
                if (tokens.Count == 2 && tokens.All(w => AmountTokenRegex.IsMatch(w.Text)))
                {
                    statedTotalCargos = ParseAmount(tokens[0].Text);
                    statedTotalAbonos = ParseAmount(tokens[1].Text);
                    continue;
                }

                // The abono column left edge is taken from this page's "ABONOS" header minus 5
                // points, or 470 if the page has no header. An amount whose right edge ends before
                // that point counts as a charge and becomes negative. For example, if the header
                // starts at 480, the limit is 475: an amount ending at 460 is a charge, and one
                // ending at 520 is a credit.
                var row = ParseSavingsRow(tokens, abonoColumnLeft, periodStart, sourceRow);
                if (row is not null)
                {
                    rows.Add(row);
                }
            }
        }

        if (openingBalance is not null)
        {
            // The running balance is applied in reading order, page by page and top to bottom,
            // starting from the opening balance. For example, 100.00 followed by -30.00 and +50.00
            // gives balances of 70.00 and 120.00. If there is no "SALDO ANTERIOR" line, the
            // balances stay null.
            var running = openingBalance.Value;
            for (var i = 0; i < rows.Count; i++)
            {
                running += rows[i].Amount;
                rows[i] = rows[i] with { Balance = running };
            }
        }

        // Llave de validación del libro de ahorros: la última fila de totales
        // de cargos y abonos que se lea del documento. Si la suma de las
        // filas leídas no cuadra con esos totales, el parseo se considera
        // incompleto y no se importa absolutamente nada — peor es registrar un
        // extracto a medio leer que no registrar ninguno.
        if (statedTotalCargos is not null && statedTotalAbonos is not null)
        {
            var readCargos = -rows.Where(r => r.Amount < 0).Sum(r => r.Amount);
            var readAbonos = rows.Where(r => r.Amount > 0).Sum(r => r.Amount);

            // Reconciliation tolerates up to 0.01 of difference per column. If it fails, the
            // result carries no rows at all. If either total line is missing from the document,
            // this check is skipped and the rows are accepted as they are.
            if (Math.Abs(readCargos - statedTotalCargos.Value) > 0.01m ||
                Math.Abs(readAbonos - statedTotalAbonos.Value) > 0.01m)
            {
                Log.Warning(
                    "BCP ahorros: no cuadran los totales (leído cargos {RD} / abonos {RC}; PDF cargos {SD} / abonos {SC})",
                    readCargos, readAbonos, statedTotalCargos, statedTotalAbonos);

                return new BankStatementParseResult
                {
                    Succeeded = false,
                    DetectedAccountType = BankAccountType.Ahorros,
                    ErrorMessage = $"Los movimientos leídos no cuadran con los totales del PDF " +
                                   $"(cargos leídos {readCargos:N2} vs {statedTotalCargos:N2}; " +
                                   $"abonos leídos {readAbonos:N2} vs {statedTotalAbonos:N2}). " +
                                   $"No se importó nada para evitar datos incompletos."
                };
            }
        }

        return new BankStatementParseResult
        {
            Succeeded = true,
            Rows = rows,
            DetectedAccountType = BankAccountType.Ahorros
        };
    }

    public readonly record struct SavingsWord(string Text, double Right);

    private static List<List<Word>> ReconstructWordLines(Page page)
    {
        var lines = new List<List<Word>>();
        foreach (var word in page.GetWords().OrderByDescending(w => w.BoundingBox.Bottom))
        {
            // Words are grouped into a line if their Bottom is within 3 points of the first word
            // of that line. Because words are visited from top to bottom, the lines come out in
            // reading order.
            var existing = lines.FirstOrDefault(l => Math.Abs(l[0].BoundingBox.Bottom - word.BoundingBox.Bottom) < 3);
            if (existing is not null)
            {
                existing.Add(word);
            }
            else
            {
                lines.Add([word]);
            }
        }

        foreach (var line in lines)
        {
            line.Sort((a, b) => a.BoundingBox.Left.CompareTo(b.BoundingBox.Left));
        }

        return lines;
    }

    private static string? ValidateContains(
        string normalizedDocument,
        IReadOnlyList<string>? expectedValues,
        string warningIfMissing)
    {
        // If no values are expected (null or an empty list), this validation does not apply.
        if (expectedValues is null || expectedValues.Count == 0)
        {
            return null;
        }

        foreach (var value in expectedValues)
        {
            var normalized = Normalize(value);
            // An expected value that ends up empty after normalizing never counts as found. A
            // single value that matches is enough to pass.
            if (normalized.Length > 0 && normalizedDocument.Contains(normalized, StringComparison.Ordinal))
            {
                return null;
            }
        }

        return warningIfMissing + " Verifica que sea el archivo correcto antes de importarlo.";
    }

    private static string Normalize(string text)
    {
        // Normalizing uppercases the text and removes everything that is not A-Z or 0-9. For
        // example, "Estado de Cuenta Corriente" becomes "ESTADODECUENTACORRIENTE". Accented
        // letters and Ñ are removed as well.
        return NonAlphanumericRegex.Replace(text.ToUpperInvariant(), "");
    }

    private static readonly Regex NonAlphanumericRegex = new("[^A-Z0-9]+", RegexOptions.Compiled);

    private static int? ExtractStatementYear(PdfDocument document)
    {
        if (document.NumberOfPages == 0)
        {
            return null;
        }

        var firstPageText = document.GetPage(1).Text;
        var match = AnyDateRegex.Match(firstPageText);
        return match.Success ? int.Parse(match.Groups[1].Value) : null;
    }

    private static int? ExtractStatementStartMonth(PdfDocument document)
    {
        if (document.NumberOfPages == 0)
        {
            return null;
        }

        var match = AnyDateRegex.Match(document.GetPage(1).Text);
        var end = match.NextMatch();
        return end.Success && int.Parse(end.Groups[1].Value) > int.Parse(match.Groups[1].Value)
            ? int.Parse(match.Value.Substring(3, 2))
            : null;
    }

    private static int YearForDdMm(string ddMm, int year, int startMonth)
    {
        var parts = ddMm.Split('-');
        return parts.Length == 2 && int.TryParse(parts[1], out var month) && month < startMonth
            ? year + 1
            : year;
    }

    private static DateTime? ParseDdMm(string ddMm, int year)
    {
        var dayAndMonth = ddMm.Split('-');
        if (dayAndMonth.Length != 2 ||
            !int.TryParse(dayAndMonth[0], out var day) ||
            !int.TryParse(dayAndMonth[1], out var month))
        {
            return null;
        }

        try
        {
            return new DateTime(year, month, day);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    private static decimal ParseAmount(string raw)
    {
        // Commas are thousands separators and the point is the decimal mark. For example,
        // "91,867.29" gives 91867.29. An empty string or ".50" also parses.
        return decimal.Parse(raw.Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Agrupa las palabras de una página por su línea (coordenada Y, con una
    /// tolerancia de unos puntos) y las ordena de izquierda a derecha para
    /// reconstruir cada renglón tal como se ve en el PDF.
    /// </summary>
    private static IEnumerable<string> ReconstructLines(Page page)
    {
        var words = page.GetWords().ToList();
        var lines = new List<List<Word>>();

        foreach (var word in words.OrderByDescending(w => w.BoundingBox.Bottom))
        {
            var existing = lines.FirstOrDefault(l => Math.Abs(l[0].BoundingBox.Bottom - word.BoundingBox.Bottom) < 3);
            if (existing is not null)
            {
                existing.Add(word);
            }
            else
            {
                lines.Add([word]);
            }
        }

        foreach (var line in lines)
        {
            line.Sort((a, b) => a.BoundingBox.Left.CompareTo(b.BoundingBox.Left));
            yield return string.Join(" ", line.Select(w => w.Text));
        }
    }
}
