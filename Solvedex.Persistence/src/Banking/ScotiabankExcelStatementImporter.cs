/*
 * Turns a Scotiabank spreadsheet, read as a grid of cell strings, into raw transaction rows.
 * ParseGrid finds the header row and joins each row above it into one line of text. From those
 * lines it takes the first account type, account number and currency it finds, then checks the
 * company name and account number against what the caller expects. Only then are the rows below
 * the header read. A mismatch returns a warning result; a missing table or no usable rows returns
 * a failure.
 */
using System.Text.RegularExpressions;
using Solvedex.Application.Banking;
using Serilog;

namespace Solvedex.Persistence.Banking;

/// <summary>
/// Lee los Excel que descarga la banca por internet de Scotiabank: los datos del titular y de la cuenta arriba y los
/// movimientos debajo (Fecha, Movimiento, Importe, Referencia).
/// </summary>
public class ScotiabankExcelStatementImporter : IBankStatementImporter
{
    public string BankName => "Scotiabank";

    private static readonly string[] Headers = ["Fecha", "Movimiento", "Importe", "Referencia"];

    private static readonly Regex AccountLineRegex = new(@"^\s*Cuenta\s+(?<tipo>.+?)\s{2,}(?<numero>\S.*)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex SaldoLineRegex = new(@"Saldo\s+Contable\s*:\s*(?<moneda>S/|US\$|\$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Un libro de Excel (.xls o .xlsx) con la tabla de movimientos de Scotiabank.</summary>
    public bool CanRead(byte[] fileBytes) => SpreadsheetStatementSupport.WorkbookHasHeaders(fileBytes, Headers);

    /// <summary>Aunque el lector de Excel todavía no soporta async real, el método es async para cumplir la misma interfaz que los demás importadores.</summary>
    public Task<BankStatementParseResult> ParseAsync(
        byte[] fileBytes,
        string? password,
        IReadOnlyList<string>? expectedCompanyNames = null,
        string? expectedAccountNumber = null,
        CancellationToken cancellationToken = default)
    {
        // The workbook is read and parsed on a thread-pool thread; any exception from reading it
        // becomes a failure result instead of propagating.
        return Task.Run<BankStatementParseResult>(() =>
        {
            try
            {
                IReadOnlyList<string[]> grid = SpreadsheetStatementSupport.ReadWorkbookGrid(fileBytes);
                return ParseGrid(grid, expectedCompanyNames, expectedAccountNumber);
            }
            catch (Exception exception)
            {
                Log.Warning(exception, "Scotiabank (Excel): no se pudo leer el archivo");
                return SpreadsheetStatementSupport.Fail("No se pudo leer el Excel de Scotiabank. Descárgalo de nuevo desde la banca por internet.");
            }
        }, cancellationToken);
    }

    /// <summary>Visible para las pruebas.</summary>
    public static BankStatementParseResult ParseGrid(
        IReadOnlyList<string[]> grid,
        IReadOnlyList<string>? expectedCompanyNames,
        string? expectedAccountNumber)
    {
        (int HeaderRow, Dictionary<string, int> Columns)? header = SpreadsheetStatementSupport.FindHeaderRow(grid, Headers);

        if (header is null)
        {
            return SpreadsheetStatementSupport.Fail("Este Excel no tiene la tabla de movimientos de Scotiabank (Fecha, Movimiento, Importe, Referencia).");
        }

        // Se une el texto de cada fila de arriba para validar el titular y buscar la cuenta y la moneda.
        var topRows = grid.Take(header.Value.HeaderRow)
            .Select(r => string.Join(" ", r.Where(c => !string.IsNullOrWhiteSpace(c))))
            .Where(l => l.Length > 0)
            .ToList();

        // The joined text feeds the company check and, when no account line was found, the account
        // check too.
        string headerText = string.Join(" ", topRows);

        string? detectedAccountType = null;
        string? detectedAccountNumber = null;
        string? detectedCurrency = null;

        // Cells are joined with single spaces, so the two-space run that AccountLineRegex needs
        // must come from inside one cell.
        foreach (string line in topRows)
        {
            Match accountLine = AccountLineRegex.Match(line);

            // Only the first account line is kept; the null check stops later matches from
            // overwriting it. Example: "Cuenta Corriente  000-1234567" gives type "Corriente" and
            // number "000-1234567", because the lazy type group stops at the first run of two or
            // more spaces.
            if (accountLine.Success && detectedAccountNumber is null)
            {
                detectedAccountType = accountLine.Groups["tipo"].Value;
                detectedAccountNumber = accountLine.Groups["numero"].Value;
            }

            Match balanceLine = SaldoLineRegex.Match(line);

            if (balanceLine.Success && detectedCurrency is null)
            {
                // "S/" maps to PEN, and "US$" or "$" maps to USD; upper-casing makes a lower-case
                // "s/", which the case-insensitive regex also accepts, map to PEN too.
                detectedCurrency = balanceLine.Groups["moneda"].Value.ToUpperInvariant() == "S/" ? "PEN" : "USD";
            }
        }

        string? notInThisCompany = SpreadsheetStatementSupport.ValidateContains(headerText, expectedCompanyNames, "Este Excel parece no ser de esta empresa.");

        if (notInThisCompany is not null)
        {
            return SpreadsheetStatementSupport.Warn(notInThisCompany);
        }

        // The expected number is checked against the detected account number when there is one,
        // otherwise against the whole header text; with no expected number, null is passed as the
        // list of expected values.
        string? notThisAccount = SpreadsheetStatementSupport.ValidateContains(detectedAccountNumber ?? headerText, expectedAccountNumber is null ? null : [expectedAccountNumber], "Este Excel parece no ser de la cuenta bancaria que quieres importar.");

        if (notThisAccount is not null)
        {
            return SpreadsheetStatementSupport.Warn(notThisAccount);
        }

        var rows = new List<RawBankTransactionRow>();

        for (int r = header.Value.HeaderRow + 1; r < grid.Count; r++)
        {
            string[] cells = grid[r];

            DateTime? operationDate = SpreadsheetStatementSupport.ParseDate(SpreadsheetStatementSupport.Cell(cells, header.Value.Columns, "Fecha"));
            decimal? amount = SpreadsheetStatementSupport.ParseAmount(SpreadsheetStatementSupport.Cell(cells, header.Value.Columns, "Importe"));

            // A row with no parsable date or amount, such as a blank line, is skipped, and the
            // loop goes on to the end of the grid.
            if (operationDate is null || amount is null)
            {
                continue;
            }

            // This table has no value date, document number or balance columns, so those stay
            // null; whitespace runs in the description collapse to single spaces, and r + 1 stores
            // the one-based position of the row in the grid.
            rows.Add(new RawBankTransactionRow(
                operationDate.Value,
                null,
                Regex.Replace(SpreadsheetStatementSupport.Cell(cells, header.Value.Columns, "Movimiento") ?? string.Empty, @"\s+", " ").Trim(),
                SpreadsheetStatementSupport.NormalizeOperationNumber(SpreadsheetStatementSupport.Cell(cells, header.Value.Columns, "Referencia")),
                null,
                amount.Value,
                null,
                r + 1));
        }

        // A header with no usable rows below it fails instead of returning an empty success.
        if (rows.Count == 0)
        {
            return SpreadsheetStatementSupport.Fail("El Excel de Scotiabank no tiene movimientos.");
        }

        // The account type text from the header, null if no account line matched, is passed
        // through ParseAccountType.
        return new BankStatementParseResult
        {
            Succeeded = true,
            Rows = rows,
            DetectedAccountType = SpreadsheetStatementSupport.ParseAccountType(detectedAccountType),
            DetectedCurrency = detectedCurrency,
        };
    }
}
