using System.Globalization;
using System.Text.RegularExpressions;
using Solvedex.Application.Banking;
using Solvedex.Domain.Entities;
using Serilog;

namespace Solvedex.Persistence.Banking;

/// <summary>
/// Lee los "Excel" que descarga la banca por internet de BBVA: el archivo es en realidad HTML con una tabla y el
/// tipo de cuenta, la moneda y la fecha de la consulta en la parte de arriba.
/// </summary>
public class BbvaExcelStatementImporter : IBankStatementImporter
{
    /// <summary>
    /// Must match the bank name the other importers use to select this importer, so keep it stable.
    /// </summary>
    public string BankName => "BBVA";

    /// <summary>
    /// All five headers must appear in one row for it to count as the movement table; OFICINA, CAN,
    /// FECHA VALOR and ITF are read too, but they are optional.
    /// </summary>
    private static readonly string[] Headers = ["FECHA OPER.", "DESCRIPCIÓN", "N° OPER.", "CARGO/ABONO", "SALDO CONTABLE"];

    /// <summary>
    /// Fecha y hora de la consulta ("yyyy/MM/dd HH:mm"); de ella salen el año y el mes con que se interpretan las fechas "dd-MM" de los movimientos.
    /// </summary>
    private static readonly Regex GeneratedAtRegex = new(
        @"(?<y>\d{4})/(?<m>\d{2})/(?<d>\d{2})\s+\d{2}:\d{2}(:\d{2})?", RegexOptions.Compiled);

    private static readonly Regex MonedaRegex = new(
        @"MONEDA\s*:\s*(?<moneda>[A-ZÁÉÍÓÚ$/ ]+?)(\s{2,}|\s+RUC|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex AccountTypeRegex = new(
        @"\bCUENTA\s+(?<tipo>CORRIENTE|DE\s+AHORROS?|AHORROS?|CTS)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex DayMonthRegex = new(@"^(?<d>\d{2})-(?<m>\d{2})$", RegexOptions.Compiled);

    /// <summary>Un HTML (no un PDF) con la tabla de movimientos de BBVA, como el que baja con extensión .xls.</summary>
    public bool CanRead(byte[] fileBytes) =>
        !IBankStatementImporter.LooksLikePdf(fileBytes)
        && SpreadsheetStatementSupport.FindHeaderRow(SpreadsheetStatementSupport.ReadHtmlGrid(SpreadsheetStatementSupport.DecodeText(fileBytes, int.MaxValue)), Headers) is not null;

    /// <summary>Aunque este archivo se lee sin una librería externa, el método es async para cumplir la misma interfaz que los demás importadores.</summary>
    public Task<BankStatementParseResult> ParseAsync(
        byte[] fileBytes,
        string? password,
        IReadOnlyList<string>? expectedCompanyNames = null,
        string? expectedAccountNumber = null,
        CancellationToken cancellationToken = default)
    {
        // Runs on a worker thread so decoding and parsing stay off the caller's thread; the token
        // only stops the task if it is cancelled before the task starts.
        return Task.Run<BankStatementParseResult>(() =>
        {
            // Any exception becomes a failed result with a message for the user, so the caller
            // never sees the exception itself.
            try
            {
                // Sin límite de longitud al decodificar el texto.
                string html = SpreadsheetStatementSupport.DecodeText(fileBytes, int.MaxValue);
                // The password and the expected account number are not used here, because this
                // format has neither.
                return ParseHtml(html, expectedCompanyNames);
            }
            catch (Exception exception)
            {
                Log.Warning(exception, "BBVA (Excel/HTML): no se pudo leer el archivo");
                return SpreadsheetStatementSupport.Fail("No se pudo leer el archivo de BBVA. Descárgalo de nuevo desde la banca por internet.");
            }
        }, cancellationToken);
    }

    /// <summary>Visible para las pruebas: procesa el contenido del archivo (el HTML ya decodificado).</summary>
    public static BankStatementParseResult ParseHtml(string html, IReadOnlyList<string>? expectedCompanyNames)
    {
        // Everything below the header row is a candidate movement and everything above it is
        // metadata.
        IReadOnlyList<string[]> grid = SpreadsheetStatementSupport.ReadHtmlGrid(html);
        (int HeaderRow, Dictionary<string, int> Columns)? header = SpreadsheetStatementSupport.FindHeaderRow(grid, Headers);

        if (header is null)
        {
            return SpreadsheetStatementSupport.Fail("Este archivo no tiene la tabla de movimientos de BBVA (FECHA OPER., DESCRIPCIÓN, N° OPER., CARGO/ABONO, SALDO CONTABLE).");
        }

        string plainText = SpreadsheetStatementSupport.HtmlToPlainText(html);
        // Takes the first date-and-time match in the whole text; every "dd-MM" date in the file
        // depends on its year and month.
        Match generated = GeneratedAtRegex.Match(plainText);

        if (!generated.Success)
        {
            return SpreadsheetStatementSupport.Fail("No se encontró la fecha de la consulta en el archivo de BBVA (se necesita para saber el año de los movimientos).");
        }

        var generatedYear = int.Parse(generated.Groups["y"].Value, CultureInfo.InvariantCulture);
        var generatedMonth = int.Parse(generated.Groups["m"].Value, CultureInfo.InvariantCulture);

        // Only the text above the table is checked for the company name, so descriptions of
        // movements cannot satisfy the check.
        string metadataText = SpreadsheetStatementSupport.TextBefore(grid, header.Value.HeaderRow);

        string? notInThisCompany = SpreadsheetStatementSupport.ValidateContains(metadataText, expectedCompanyNames, "Este archivo parece no ser de esta empresa.");

        if (notInThisCompany is not null)
        {
            // A file from another company returns a warning and no rows, before any movement is
            // read.
            return SpreadsheetStatementSupport.Warn(notInThisCompany);
        }

        // En este formato el número de cuenta no se valida.
        string? detectedCurrency = null;

        Match currency = MonedaRegex.Match(metadataText);

        if (currency.Success)
        {
            // Stays null when there is no MONEDA line, and the result is still successful.
            detectedCurrency = SpreadsheetStatementSupport.ParseCurrency(currency.Groups["moneda"].Value);
        }

        var rows = new List<RawBankTransactionRow>();

        for (int r = header.Value.HeaderRow + 1; r < grid.Count; r++)
        {
            string[] cells = grid[r];

            // Rows whose date is not "dd-MM", or whose amount cannot be parsed, are skipped; this
            // drops totals and blank lines without stopping the import.
            DateTime? operationDate = ToDate(SpreadsheetStatementSupport.Cell(cells, header.Value.Columns, "FECHA OPER."), generatedYear, generatedMonth);
            decimal? amount = SpreadsheetStatementSupport.ParseAmount(SpreadsheetStatementSupport.Cell(cells, header.Value.Columns, "CARGO/ABONO"));

            if (operationDate is null || amount is null)
            {
                continue;
            }

            // Missing or blank optional columns are left out, so no double spaces come from them;
            // runs of whitespace are then collapsed to one space.
            string description = string.Join(" ", new[]
            {
                SpreadsheetStatementSupport.Cell(cells, header.Value.Columns, "DESCRIPCIÓN"),
                SpreadsheetStatementSupport.Cell(cells, header.Value.Columns, "OFICINA"),
                SpreadsheetStatementSupport.Cell(cells, header.Value.Columns, "CAN"),
            }.Where(s => !string.IsNullOrWhiteSpace(s)));

            // InFileOrder is the 1-based row number in the grid, so the table header row is never
            // the first movement.
            rows.Add(new RawBankTransactionRow(
                operationDate.Value,
                ToDate(SpreadsheetStatementSupport.Cell(cells, header.Value.Columns, "FECHA VALOR"), generatedYear, generatedMonth),
                Regex.Replace(description, @"\s+", " ").Trim(),
                SpreadsheetStatementSupport.NormalizeOperationNumber(SpreadsheetStatementSupport.Cell(cells, header.Value.Columns, "N° OPER.")),
                DocumentNumber: null,
                amount.Value,
                SpreadsheetStatementSupport.ParseAmount(SpreadsheetStatementSupport.Cell(cells, header.Value.Columns, "SALDO CONTABLE")),
                SourceRow: r + 1,
                ItfAmount: SpreadsheetStatementSupport.ParseAmount(SpreadsheetStatementSupport.Cell(cells, header.Value.Columns, "ITF")) is { } f && f != 0 ? Math.Abs(f) : null));
        }

        // A file that has the table but no valid rows fails instead of importing nothing.
        if (rows.Count == 0)
        {
            return SpreadsheetStatementSupport.Fail("El archivo de BBVA no tiene movimientos.");
        }

        Match accountType = AccountTypeRegex.Match(metadataText);

        return new BankStatementParseResult
        {
            Succeeded = true,
            Rows = rows,
            DetectedAccountType = accountType.Success ? SpreadsheetStatementSupport.ParseAccountType(accountType.Groups["tipo"].Value) : null,
            DetectedCurrency = detectedCurrency,
        };
    }

    /// <summary>
    /// Convierte una fecha "dd-MM" en fecha completa; el año sale de la fecha de la consulta.
    /// </summary>
    private static DateTime? ToDate(string dayMonth, int generatedYear, int generatedMonth)
    {
        // A null or blank cell gives null instead of throwing, because FECHA VALOR may be missing.
        var filteredMatch = DayMonthRegex.Match(dayMonth?.Trim() ?? string.Empty);

        if (!filteredMatch.Success)
        {
            return null;
        }

        int day = int.Parse(filteredMatch.Groups["d"].Value, CultureInfo.InvariantCulture);
        int month = int.Parse(filteredMatch.Groups["m"].Value, CultureInfo.InvariantCulture);

        // Month 00 or 13 would make DaysInMonth throw, so it is rejected first.
        if (month is < 1 or > 12)
        {
            return null;
        }

        // Un mes posterior al de la consulta (p. ej. diciembre en una consulta de enero) es del año que termina, no del que empieza.
        int year = month > generatedMonth ? generatedYear - 1 : generatedYear;

        // Rejects days that do not exist, such as 31-04, or 29-02 in a year that is not a leap
        // year, so new DateTime cannot throw.
        if (day < 1 || day > DateTime.DaysInMonth(year, month))
        {
            return null;
        }

        // Example: a query made on 2025/01/10 turns "28-12" into 2024-12-28 and "05-01" into
        // 2025-01-05.
        return new DateTime(year, month, day);
    }
}
