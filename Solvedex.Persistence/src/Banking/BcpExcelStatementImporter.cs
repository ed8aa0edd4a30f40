using ExcelDataReader;
using Solvedex.Application.Banking;
using Serilog;

namespace Solvedex.Persistence.Banking;

/// <summary>
/// Lee el Excel que descarga la banca por internet de BCP (Movimientos → Exportar a Excel): la cabecera de la
/// empresa arriba y los movimientos debajo. También acepta un formato simple con la moneda en cada fila.
/// </summary>
public class BcpExcelStatementImporter : IBankStatementImporter
{
    /// <summary>
    /// Must match the bank name the other importers use to select this importer, so keep it stable.
    /// </summary>
    public string BankName => "BCP";

    // Se acepta "Operación - Número" como alias del historial, pero el formato actual usa "Nº operación" y prima esa cabecera.
    private static readonly string[] Headers = ["Fecha", "Descripción operación", "Monto", "Nº operación"];
    /// <summary>
    /// Only tried when the current headers are not found. Rows still read both operation-number
    /// columns, whichever header matched.
    /// </summary>
    private static readonly string[] HistoricHeaders = ["Fecha", "Descripción operación", "Monto", "Operación - Número"];

    // Formato simple: sin cabecera de empresa y con la moneda en cada fila.
    private static readonly string[] SimpleHeaders = ["Fecha", "Descripcion", "Moneda", "Monto", "Numero de Operacion"];

    /// <summary>
    /// The current header set is tried first. If both sets matched different rows, the current one
    /// would decide where the table starts.
    /// </summary>
    private static (int HeaderRow, Dictionary<string, int> Columns)? FindBcpHeader(IReadOnlyList<string[]> grid)
    {
        (int HeaderRow, Dictionary<string, int> Columns)? header = SpreadsheetStatementSupport.FindHeaderRow(grid, Headers);

        if (header is null)
        {
            return SpreadsheetStatementSupport.FindHeaderRow(grid, HistoricHeaders);
        }

        return header;
    }

    /// <summary>Un libro de Excel con la tabla de movimientos de BCP (actual, histórica o del formato simple).</summary>
    public bool CanRead(byte[] fileBytes) =>
        SpreadsheetStatementSupport.WorkbookHasHeaders(fileBytes, Headers, HistoricHeaders, SimpleHeaders);

    /// <summary>Aunque el lector de Excel todavía no soporta async real, el método es async para cumplir la misma interfaz que los demás importadores.</summary>
    public Task<BankStatementParseResult> ParseAsync(
        byte[] fileBytes,
        string? password,
        IReadOnlyList<string>? expectedCompanyNames = null,
        string? expectedAccountNumber = null,
        CancellationToken cancellationToken = default)
    {
        // Runs on a worker thread so the blocking read of the workbook stays off the caller's
        // thread.
        return Task.Run<BankStatementParseResult>(() =>
        {
            try
            {
                IReadOnlyList<string[]> grid = SpreadsheetStatementSupport.ReadWorkbookGrid(fileBytes);
                // The password is not used, so a protected workbook fails in the reader and is
                // reported as unreadable.
                return ParseGrid(grid, expectedCompanyNames, expectedAccountNumber);
            }
            catch (Exception exception)
            {
                Log.Warning(exception, "BCP (Excel): no se pudo leer el archivo");
                return SpreadsheetStatementSupport.Fail("No se pudo leer el Excel de BCP. Descárgalo de nuevo desde la banca por internet (Movimientos → Exportar a Excel).");
            }
        }, cancellationToken);
    }

    /// <summary>
    /// El Excel es el formato simple (sin cabecera de empresa ni número de cuenta): no trae la
    /// tabla con cabecera y sí la del formato simple. Un archivo que no se puede leer no lo es.
    /// </summary>
    public static bool IsSimpleFormat(byte[] fileBytes)
    {
        try
        {
            IReadOnlyList<string[]> grid = SpreadsheetStatementSupport.ReadWorkbookGrid(fileBytes);
            return FindBcpHeader(grid) is null && SpreadsheetStatementSupport.FindHeaderRow(grid, SimpleHeaders) is not null;
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "BCP (Excel): no se pudo leer el archivo");
            return false;
        }
    }

    /// <summary>Visible para las pruebas: procesa la hoja ya leída como tabla de celdas.</summary>
    public static BankStatementParseResult ParseGrid(
        IReadOnlyList<string[]> grid,
        IReadOnlyList<string>? expectedCompanyNames,
        string? expectedAccountNumber)
    {
        (int HeaderRow, Dictionary<string, int> Columns)? header = FindBcpHeader(grid);

        // The simple format is only tried when neither company-header format matches, and it skips
        // the company and account checks altogether.
        if (header is null)
        {
            // Si no es el formato con cabecera de empresa, se prueba el formato simple.
            header = SpreadsheetStatementSupport.FindHeaderRow(grid, SimpleHeaders);

            if (header is not null)
            {
                return ParseSimple(grid, header.Value.HeaderRow, header.Value.Columns);
            }

            return SpreadsheetStatementSupport.Fail("Este Excel no tiene la tabla de movimientos de BCP (Fecha, Descripción operación, Monto, Nº operación).");
        }

        string headerText = SpreadsheetStatementSupport.TextBefore(grid, header.Value.HeaderRow);
        // The account row is read before validation because it is used both by the truncated-name
        // exception and by the account-number check.
        string? accountCell = FindLabelValue(grid, header.Value.HeaderRow, "Cuenta");

        string? notInThisCompany = SpreadsheetStatementSupport.ValidateContains(headerText, expectedCompanyNames, "Este Excel parece no ser de esta empresa.");

        // En la fila "Cuenta" el nombre del titular puede venir recortado tras " - "; si es el comienzo del nombre de la empresa, se acepta
        // para que una empresa con un nombre largo no vea rechazado el Excel de su propia cuenta.
        if (notInThisCompany is not null && IsTruncatedCompanyName(accountCell, expectedCompanyNames))
        {
            // Only the company warning is cleared; the account-number check below still runs.
            notInThisCompany = null;
        }

        if (notInThisCompany is not null)
        {
            return SpreadsheetStatementSupport.Warn(notInThisCompany);
        }

        // El número de cuenta se busca en la fila "Cuenta" si existe; si no, en todo el encabezado.
        string? notThisAccount = SpreadsheetStatementSupport.ValidateContains(accountCell ?? headerText, expectedAccountNumber is null ? null : [expectedAccountNumber], "Este Excel parece no ser de la cuenta bancaria que quieres importar.");

        // With no expected account number there is nothing to compare, so the file is not rejected
        // for its account.
        if (notThisAccount is not null)
        {
            return SpreadsheetStatementSupport.Warn(notThisAccount);
        }

        var rows = new List<RawBankTransactionRow>();

        for (int r = header.Value.HeaderRow + 1; r < grid.Count; r++)
        {
            string[] cells = grid[r];

            DateTime? operationDate = SpreadsheetStatementSupport.ParseDate(SpreadsheetStatementSupport.Cell(cells, header.Value.Columns, "Fecha"));
            decimal? amount = SpreadsheetStatementSupport.ParseAmount(SpreadsheetStatementSupport.Cell(cells, header.Value.Columns, "Monto"));

            if (operationDate is null || amount is null)
            {
                continue;
            }

            // A missing description becomes an empty string, so the row is kept and only the date
            // and amount are required.
            string description = SpreadsheetStatementSupport.Cell(cells, header.Value.Columns, "Descripción operación") ?? string.Empty;

            rows.Add(new RawBankTransactionRow(
                operationDate.Value,
                SpreadsheetStatementSupport.ParseDate(SpreadsheetStatementSupport.Cell(cells, header.Value.Columns, "Fecha valuta")),
                description.Trim(),
                SpreadsheetStatementSupport.NormalizeOperationNumber(SpreadsheetStatementSupport.Cell(cells, header.Value.Columns, "Nº operación")
                    ?? SpreadsheetStatementSupport.Cell(cells, header.Value.Columns, "Operación - Número")),
                DocumentNumber: null,
                amount.Value,
                SpreadsheetStatementSupport.ParseAmount(SpreadsheetStatementSupport.Cell(cells, header.Value.Columns, "Saldo")),
                SourceRow: r + 1));
        }

        if (rows.Count == 0)
        {
            return SpreadsheetStatementSupport.Fail("El Excel de BCP no tiene movimientos.");
        }

        // The account type and currency come from rows labelled in the upper part of the sheet;
        // they are null when those labels are missing.
        return new BankStatementParseResult
        {
            Succeeded = true,
            Rows = rows,
            DetectedAccountType = SpreadsheetStatementSupport.ParseAccountType(FindLabelValue(grid, header.Value.HeaderRow, "Tipo de cuenta")),
            DetectedCurrency = SpreadsheetStatementSupport.ParseCurrency(FindLabelValue(grid, header.Value.HeaderRow, "Moneda")),
        };
    }

    /// <summary>
    /// This format has no value date and no balance, so both are left null, and the account type is
    /// not known.
    /// </summary>
    private static BankStatementParseResult ParseSimple(IReadOnlyList<string[]> grid, int headerRow, Dictionary<string, int> columns)
    {
        var rows = new List<RawBankTransactionRow>();
        string? currency = null;

        for (int r = headerRow + 1; r < grid.Count; r++)
        {
            string[] cells = grid[r];
            DateTime? operationDate = SpreadsheetStatementSupport.ParseDate(SpreadsheetStatementSupport.Cell(cells, columns, "Fecha"));
            decimal? amount = SpreadsheetStatementSupport.ParseAmount(SpreadsheetStatementSupport.Cell(cells, columns, "Monto"));

            if (operationDate is null || amount is null)
            {
                continue;
            }

            // The currency is taken from the first valid movement only; later rows in another
            // currency do not change it.
            currency ??= SpreadsheetStatementSupport.ParseCurrency(SpreadsheetStatementSupport.Cell(cells, columns, "Moneda"));

            rows.Add(new RawBankTransactionRow(
                operationDate.Value, null,
                (SpreadsheetStatementSupport.Cell(cells, columns, "Descripcion") ?? string.Empty).Trim(),
                SpreadsheetStatementSupport.NormalizeOperationNumber(SpreadsheetStatementSupport.Cell(cells, columns, "Numero de Operacion")),
                DocumentNumber: null, amount.Value, Balance: null, SourceRow: r + 1));
        }

        // Having headers but no parsable rows still counts as a failure.
        if (rows.Count == 0)
        {
            return SpreadsheetStatementSupport.Fail("El Excel de BCP no tiene movimientos.");
        }

        return new BankStatementParseResult { Succeeded = true, Rows = rows, DetectedAccountType = null, DetectedCurrency = currency };
    }

    /// <summary>
    /// Cuando el banco recorta el nombre de la empresa en la fila "Cuenta", el nombre que queda tras " - " debe ser el comienzo
    /// de algún nombre de la empresa y ser lo bastante largo (al menos 15 caracteres) para no confundirlo con otro titular.
    /// </summary>
    private static bool IsTruncatedCompanyName(string? accountCell, IReadOnlyList<string>? expectedCompanyNames)
    {
        // With no expected names nothing can be accepted, so the caller's warning stands.
        if (string.IsNullOrWhiteSpace(accountCell) || expectedCompanyNames is null || expectedCompanyNames.Count == 0)
        {
            return false;
        }

        int separator = accountCell.IndexOf(" - ", StringComparison.Ordinal);

        if (separator < 0)
        {
            return false;
        }

        // The +3 skips the " - " separator itself. Example: in "123-456 - COMERCIAL ANDINA DEL S",
        // the part compared is "COMERCIAL ANDINA DEL S".
        string name = SpreadsheetStatementSupport.NormalizeForMatch(accountCell[(separator + 3)..]);

        // Under 15 characters a short prefix could match many other account holders, so the file
        // is not accepted this way.
        if (name.Length < 15)
        {
            return false;
        }

        // The trimmed name must be the start of the expected name, not just appear somewhere
        // inside it; both sides are normalized the same way first.
        return expectedCompanyNames.Any(n => SpreadsheetStatementSupport.NormalizeForMatch(n).StartsWith(name, StringComparison.Ordinal));
    }

    /// <summary>Busca en las filas de arriba la fila cuyo primer texto coincide con la etiqueta y devuelve la celda que le sigue.</summary>
    private static string? FindLabelValue(IReadOnlyList<string[]> grid, int beforeRow, string label)
    {
        string wanted = SpreadsheetStatementSupport.NormalizeHeader(label);

        // Only rows above the table are searched, so a movement that happens to be labelled
        // "Cuenta" cannot be picked up.
        for (int r = 0; r < beforeRow; r++)
        {
            string[] cells = grid[r];

            if (cells.Length >= 2 && SpreadsheetStatementSupport.NormalizeHeader(cells[0]) == wanted)
            {
                // Returns the first non-blank cell after the label, so empty merged cells between
                // them are skipped.
                return cells.Skip(1).FirstOrDefault(c => !string.IsNullOrWhiteSpace(c))?.Trim();
            }
        }

        return null;
    }
}
