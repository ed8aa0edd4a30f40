/*
 * Turns a FENRINO open-items report into a list of RawOpenItemCsvRow records; the report comes
 * either as a ';'-separated latin-1 csv or as an Excel workbook. Both entry points first check the
 * header row with ValidateHeader, which compares columns two through sixteen with
 * ExpectedHeaderFromCuenta and throws ArgumentException at the first mismatch. They then read each
 * data row by fixed column position. Rows missing the account, party code or document number are
 * dropped. Amounts and dates given as text go through ParseDecimal and ParseDate, while real Excel
 * date cells are taken as they are.
 */
using System.Globalization;
using System.Text;
using ClosedXML.Excel;

namespace Solvedex.Persistence.CompanyDb;

/// <summary>One raw data row from the FENRINO open-items file (csv or excel).</summary>
internal record RawOpenItemCsvRow(
    string PartyCode,
    string PartyName,
    string ChartAccountCode,
    string DocumentTypeCode,
    string DocumentNumber,
    DateTime? DueDate,
    decimal Balance,
    string? Glosa,
    string? VoucherNumber,
    DateTime? VoucherDate,
    DateTime? IssueDate);

/// <summary>
/// Parses the FENRINO "Pagar/Cobrar" open-items report, which has 15 columns from "Cuenta" onward.
/// The csv is latin-1 and ';'-separated and starts with one empty field; the Excel one starts with
/// the "Pagar/Cobrar" label in column A and carries real date cells.
/// </summary>
internal static class FenrinoOpenItemsParser
{
    /// <summary>
    /// The order matters: entry i must match header column i+2 (one-based), because the first
    /// column holds the label or the empty field and is never checked.
    /// </summary>
    private static readonly string[] ExpectedHeaderFromCuenta =
    [
        "Cuenta", "Código", "Razón Social", "Doc", "Número", "F.Venc.", "Saldo", "Glosa", "T", "Vou.", "F.Vou.", "F.Doc.", "Vend.Cob.", "Zona", "Mes"
    ];

    /// <summary>Parses the FENRINO csv export from the given stream (latin-1, ';'-separated, leading empty field).</summary>
    public static List<RawOpenItemCsvRow> ParseCsv(Stream csvStream)
    {
        // Latin-1 decoding keeps accented header names such as "Código" and "Razón Social" intact,
        // so the header check can match them.
        using var reader = new StreamReader(csvStream, Encoding.Latin1);

        var rows = new List<RawOpenItemCsvRow>();
        string? line;
        var isFirstLine = true;

        // An empty stream never reaches the header check and yields an empty list.
        while ((line = reader.ReadLine()) != null)
        {
            if (isFirstLine)
            {
                isFirstLine = false;
                // Index 0 of the split header is the leading empty field, which ValidateHeader
                // skips.
                ValidateHeader(line.Split(';').Select(h => h.Trim()).ToArray());
                continue;
            }

            if (string.IsNullOrWhiteSpace(line)) continue;

            // parts[0] is empty; column N of the file is parts[N-1].Trim()
            var parts = line.Split(';').Select(p => p.Trim()).ToArray();

            // The "T" column (parts[9]) and everything after "F.Doc." are not read. Missing
            // trailing fields come back null from ElementAtOrDefault, and TryBuildRow then drops
            // the row or leaves the field empty or null.
            var row = TryBuildRow(
                cuenta: parts.ElementAtOrDefault(1),
                codigo: parts.ElementAtOrDefault(2),
                razonSocial: parts.ElementAtOrDefault(3),
                doc: parts.ElementAtOrDefault(4),
                numero: parts.ElementAtOrDefault(5),
                fVenc: parts.ElementAtOrDefault(6),
                saldo: parts.ElementAtOrDefault(7),
                glosa: parts.ElementAtOrDefault(8),
                vou: parts.ElementAtOrDefault(10),
                fVou: parts.ElementAtOrDefault(11),
                fDoc: parts.ElementAtOrDefault(12));
            if (row != null) rows.Add(row);
        }

        return rows;
    }

    /// <summary>Parses the FENRINO excel export from the given stream (ClosedXML, date cells).</summary>
    public static List<RawOpenItemCsvRow> ParseExcel(Stream excelStream)
    {
        using var workbook = new XLWorkbook(excelStream);
        var workSheet = workbook.Worksheets.First();

        var actualHeader = new List<string>();
        // Sixteen cells are read so that list index k holds column k+1; column A is index 0 and is
        // skipped, like the csv's empty field.
        for (var col = 1; col <= 16; col++)
        {
            actualHeader.Add(workSheet.Row(1).Cell(col).GetString().Trim());
        }
        ValidateHeader(actualHeader);

        var rows = new List<RawOpenItemCsvRow>();
        // Skip(1) drops the header row, which the check above has shown is in use.
        foreach (var excelRow in workSheet.RowsUsed().Skip(1))
        {
            var cuenta = NullIfEmpty(excelRow.Cell(2).GetString());
            var codigo = NullIfEmpty(excelRow.Cell(3).GetString());
            var numero = NullIfEmpty(excelRow.Cell(6).GetString());
            // Same rule as TryBuildRow: rows without account, party code or document number are
            // left out.
            if (codigo == null || cuenta == null || numero == null) continue;

            // Cell 10 ("T") is not read, matching the csv path.
            rows.Add(new RawOpenItemCsvRow(
                PartyCode: codigo,
                PartyName: NullIfEmpty(excelRow.Cell(4).GetString()) ?? string.Empty,
                ChartAccountCode: cuenta,
                DocumentTypeCode: NullIfEmpty(excelRow.Cell(5).GetString()) ?? string.Empty,
                DocumentNumber: numero,
                DueDate: ReadExcelDate(excelRow, 7),
                Balance: (decimal)excelRow.Cell(8).GetValue<double>(),
                Glosa: NullIfEmpty(excelRow.Cell(9).GetString()),
                VoucherNumber: NullIfEmpty(excelRow.Cell(11).GetString()),
                VoucherDate: ReadExcelDate(excelRow, 12),
                IssueDate: ReadExcelDate(excelRow, 13)));
        }

        return rows;
    }

    private static RawOpenItemCsvRow? TryBuildRow(
        string? cuenta, string? codigo, string? razonSocial, string? doc, string? numero,
        string? fVenc, string? saldo, string? glosa, string? vou, string? fVou, string? fDoc)
    {
        // An empty party name or document type becomes string.Empty, while the other optional text
        // fields become null.
        if (string.IsNullOrWhiteSpace(codigo) || string.IsNullOrWhiteSpace(cuenta) || string.IsNullOrWhiteSpace(numero))
        {
            return null;
        }

        return new RawOpenItemCsvRow(
            PartyCode: codigo,
            PartyName: razonSocial ?? string.Empty,
            ChartAccountCode: cuenta,
            DocumentTypeCode: doc ?? string.Empty,
            DocumentNumber: numero,
            DueDate: ParseDate(fVenc),
            Balance: ParseDecimal(saldo),
            Glosa: NullIfEmpty(glosa),
            VoucherNumber: NullIfEmpty(vou),
            VoucherDate: ParseDate(fVou),
            IssueDate: ParseDate(fDoc));
    }

    private static void ValidateHeader(IReadOnlyList<string> actualHeader)
    {
        for (var i = 0; i < ExpectedHeaderFromCuenta.Length; i++)
        {
            var file = i + 1;
            // A header shorter than sixteen columns is compared as empty text and fails. Example:
            // ";Cuenta;Código;..." splits into ["", "Cuenta", "Código", ...], so i = 0 compares
            // actualHeader[1] with "Cuenta", and a mismatch is reported as column 2.
            var actual = file < actualHeader.Count ? actualHeader[file].Trim() : string.Empty;
            if (!string.Equals(actual, ExpectedHeaderFromCuenta[i], StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(
                    $"El archivo no tiene el formato del reporte de partidas abiertas de FENRINO " +
                    $"(Pagar/Cobrar;{string.Join(";", ExpectedHeaderFromCuenta)}). En la columna {file + 1} se " +
                    $"esperaba \"{ExpectedHeaderFromCuenta[i]}\" y el archivo tiene \"{actual}\".");
            }
        }
    }

    private static string? NullIfEmpty(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>Amounts with ',' thousands separators; an absent or unparseable amount is 0.</summary>
    private static decimal ParseDecimal(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return 0m;
        // Commas are removed before parsing, so "-1,234.50" becomes -1234.50.
        return decimal.TryParse(
                raw.Replace(",", "").Trim(),
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out var result)
            ? result
            : 0m;
    }

    private static DateTime? ParseDate(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Dates are day-first: "5/3/24" parses through "d/M/yy" as 5 March 2024, and the two-digit
        // year follows the invariant calendar's rule. Any other layout gives null rather than an
        // error.
        string[] formats = ["d/M/yyyy", "dd/MM/yyyy", "d/M/yy", "dd/MM/yy"];
        return DateTime.TryParseExact(
                raw.Trim(),
                formats,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var result)
            ? result
            : null;
    }

    private static DateTime? ReadExcelDate(IXLRow excelRow, int column)
    {
        var cell = excelRow.Cell(column);
        if (cell.IsEmpty()) return null;
        // A real date cell is used directly, and a date typed as text falls back to the csv date
        // formats.
        return cell.DataType == XLDataType.DateTime
            ? cell.GetDateTime()
            : ParseDate(cell.GetString());
    }
}
