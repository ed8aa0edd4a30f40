/*
 * Turns an attached Excel, CSV or PDF file into an AttachedTable of headers, string rows and notes
 * for the user. ReadAsync checks that the file exists and its size, then runs one reader by
 * extension on a worker task. Each reader finds a header row, collects at most MaxReadRows data
 * rows, and adds notes about anything it dropped. All three finish in Build, which makes the
 * headers unique and rejects a table with no rows. Every failure the user can act on is raised as
 * InvalidOperationException with a message meant for display.
 */
using ClosedXML.Excel;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Utilities.Queries;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Exceptions;

namespace Solvedex.Persistence.Utilities;

public class AttachmentReader : IAttachmentReader
{
    /// <summary>
    /// The limits come from the interface, so callers and this reader share one value.
    /// </summary>
    private const long MaxAttachmentBytes = IAttachmentReader.MaxBytes;
    private const int MaxReadRows = IAttachmentReader.MaxRows;

    /// <summary>
    /// The existence and size checks run before the task is created, so their exceptions come
    /// straight from the call. Errors inside a reader come back as a faulted task instead.
    /// </summary>
    public Task<AttachedTable> ReadAsync(string filePath, CancellationToken cancellationToken = default)
    {
        var info = new FileInfo(filePath);
        if (!info.Exists)
            throw new InvalidOperationException("No se encontró el archivo.");
        if (info.Length > MaxAttachmentBytes)
            throw new InvalidOperationException($"El archivo pesa {info.Length / 1024 / 1024:N0} MB; el máximo es {MaxAttachmentBytes / 1024 / 1024} MB.");

        var extension = info.Extension.ToLowerInvariant();
        // The extension is lowercased first, so ".XLSX" and ".xlsx" take the same branch.
        return Task.Run(() => extension switch
        {
            ".xlsx" or ".xlsm" => ReadExcel(filePath),
            ".xls" => throw new InvalidOperationException("El archivo está en el formato antiguo de Excel (.xls). Ábrelo en Excel y guárdalo como .xlsx."),
            ".csv" or ".txt" => ReadCsv(filePath),
            ".pdf" => ReadPdf(filePath),
            _ => throw new InvalidOperationException("Solo se pueden adjuntar archivos Excel (.xlsx), CSV o PDF.")
        }, cancellationToken);
    }

    // -- Excel -----------------------------------------------------------

    private static AttachedTable ReadExcel(string filePath)
    {
        // FileShare.ReadWrite lets the file be read while another program still holds it open for
        // writing.
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var workbook = new XLWorkbook(stream);
        // Takes the first worksheet that has any used range, which is why RangeUsed() below can be
        // null-forgiven.
        var sheet = workbook.Worksheets.FirstOrDefault(w => w.RangeUsed() is not null)
                    ?? throw new InvalidOperationException("El Excel no tiene datos.");
        var used = sheet.RangeUsed()!;
        var firstColumn = used.FirstColumn().ColumnNumber();
        var lastColumn = used.LastColumn().ColumnNumber();
        var firstRow = used.FirstRow().RowNumber();
        var lastRow = used.LastRow().RowNumber();

        // Encabezado real: la fila más alta, dentro de las 20 primeras, con al
        // menos 2 celdas de texto no vacías.
        var headerRow = firstRow;
        // Scans at most 20 rows. For example, a title in row 1 and headers in row 3 give headerRow
        // 3. If no row has two text cells, the first used row is taken as the header.
        for (var row = firstRow; row <= Math.Min(lastRow, firstRow + 19); row++)
        {
            var texts = 0;
            for (var col = firstColumn; col <= lastColumn; col++)
            {
                var cell = sheet.Cell(row, col);
                // Only text-typed cells count, so a row of numbers or dates is never taken for the
                // header.
                if (cell.Value.IsText && cell.GetString().Trim().Length > 0) texts++;
            }
            if (texts >= 2) { headerRow = row; break; }
        }

        var headers = new List<string>();
        for (var col = firstColumn; col <= lastColumn; col++)
        {
            var raw = sheet.Cell(headerRow, col).GetFormattedString().Trim();
            // A blank header cell is named after its sheet column letter, so it stays
            // identifiable.
            headers.Add(raw.Length == 0 ? $"Columna {XLHelper.GetColumnLetterFromNumber(col)}" : raw);
        }

        var rows = new List<IReadOnlyList<string>>();
        // Wholly blank rows are skipped and do not use up the MaxReadRows allowance.
        for (var row = headerRow + 1; row <= lastRow && rows.Count < MaxReadRows; row++)
        {
            var values = new string[headers.Count];
            var anyValue = false;
            for (var i = 0; i < headers.Count; i++)
            {
                // Header index i maps back to sheet column firstColumn + i, so every row is as
                // wide as the header.
                values[i] = CellText(sheet.Cell(row, firstColumn + i).Value);
                if (values[i].Length > 0) anyValue = true;
            }
            if (anyValue) rows.Add(values);
        }

        var notes = new List<string>();
        // The note appears only when more than one sheet has data, since only the first one is
        // read.
        if (workbook.Worksheets.Count(w => w.RangeUsed() is not null) > 1)
            notes.Add($"Se usó la hoja «{sheet.Name}» (la primera con datos).");
        if (lastRow - headerRow > MaxReadRows)
            notes.Add($"Solo se leyeron las primeras {MaxReadRows:N0} filas.");

        return Build(filePath, "Excel", headers, rows, notes);
    }

    /// <summary>
    /// Values are rendered culture-independently. Numbers keep up to ten decimals and no group
    /// separator, so 1234.5 becomes "1234.5". Dates keep only the day, so any time of day is
    /// dropped. Booleans become "SI" or "NO".
    /// </summary>
    private static string CellText(XLCellValue value) => value.Type switch
    {
        XLDataType.Blank => string.Empty,
        XLDataType.Boolean => value.GetBoolean() ? "SI" : "NO",
        XLDataType.Number => value.GetNumber().ToString("0.##########", System.Globalization.CultureInfo.InvariantCulture),
        XLDataType.DateTime => value.GetDateTime().ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture),
        XLDataType.Text => value.GetText().Trim(),
        XLDataType.TimeSpan => value.GetTimeSpan().ToString(),
        _ => string.Empty
    };

    // -- CSV -------------------------------------------------------------

    private static AttachedTable ReadCsv(string filePath)
    {
        var bytes = File.ReadAllBytes(filePath);
        string content;
        try
        {
            // UTF-8 estricto primero; si falla, se trata como Latin-1.
            content = new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes);
            // GetString keeps a byte-order mark as U+FEFF, so it is removed here to keep it out of
            // the first header.
            if (content.Length > 0 && content[0] == '\uFEFF') content = content[1..];
        }
        catch (System.Text.DecoderFallbackException)
        {
            // Latin-1 maps every byte to a character, so this fallback cannot fail.
            content = System.Text.Encoding.Latin1.GetString(bytes);
        }

        // After this, only '\n' separates records, so the splitting below needs to handle a single
        // line-break character.
        var normalized = content.Replace("\r\n", "\n").Replace('\r', '\n');
        var firstLine = normalized.Split('\n').FirstOrDefault(l => l.Trim().Length > 0) ?? string.Empty;

        // Picks the candidate that occurs most often in the first non-blank line. The sort is
        // stable, so ties, and a line with none of them, go to the earlier candidate; "a,b;c,d"
        // gives ','.
        var delimiter = new[] { ';', ',', '\t', '|' }
            .OrderByDescending(d => firstLine.Count(c => c == d))
            .First();

        // Quote-aware splitting keeps a line break inside a quoted field within its record. Blank
        // records, such as the one after a trailing newline, are dropped.
        var lines = SplitCsvRecords(normalized, delimiter)
            .Where(l => l.Trim().Length > 0)
            .ToList();
        if (lines.Count == 0)
            throw new InvalidOperationException("El archivo está vacío.");

        // Empty header fields become "Columna 1", "Columna 2" and so on, by 1-based position.
        var headers = SplitCsvLine(lines[0], delimiter).Select((h, i) => h.Length == 0 ? $"Columna {i + 1}" : h).ToList();
        var rows = lines.Skip(1).Take(MaxReadRows).Select(l => SplitCsvLine(l, delimiter)).ToList<IReadOnlyList<string>>();
        var notes = lines.Count - 1 <= MaxReadRows
            ? new List<string>()
            : new List<string> { $"Solo se leyeron las primeras {MaxReadRows:N0} filas." };
        return Build(filePath, "CSV", headers, rows, notes);
    }

    /// <summary>
    /// Splits text into records at newlines outside quotes, keeping every quote character, so
    /// SplitCsvLine can parse the fields later. A quote opens a quoted section only at the start of
    /// a field; in `ab"c` it is literal.
    /// </summary>
    internal static List<string> SplitCsvRecords(string content, char delimiter)
    {
        var records = new List<string>();
        var current = new System.Text.StringBuilder();
        var inQuotes = false;
        var fieldStart = true;
        for (var i = 0; i < content.Length; i++)
        {
            var c = content[i];
            if (inQuotes)
            {
                // A doubled quote is copied whole and both characters are consumed, so the second
                // one is not read as the closing quote.
                if (c == '"' && i + 1 < content.Length && content[i + 1] == '"') { current.Append(c).Append(c); i++; continue; }
                if (c == '"') inQuotes = false;
                current.Append(c);
            }
            else if (c == '\n') { records.Add(current.ToString()); current.Clear(); fieldStart = true; }
            else
            {
                if (c == '"' && fieldStart) inQuotes = true;
                // fieldStart stays true only right after a delimiter, or after a newline as set
                // above.
                fieldStart = c == delimiter;
                current.Append(c);
            }
        }
        // The last record is added even when empty; the caller filters it out.
        records.Add(current.ToString());
        return records;
    }

    /// <summary>
    /// Splits one record into trimmed fields. With ';', `"a;b";"say ""hi""";x` gives `a;b`, `say
    /// "hi"` and `x`. A quote opens only when nothing has been collected for the field yet, so a
    /// space before it makes it literal.
    /// </summary>
    public static List<string> SplitCsvLine(string line, char delimiter)
    {
        var result = new List<string>();
        var current = new System.Text.StringBuilder();
        var inQuotes = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (inQuotes)
            {
                if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
                else if (c == '"') inQuotes = false;
                else current.Append(c);
            }
            else if (c == '"' && current.Length == 0) inQuotes = true;
            else if (c == delimiter) { result.Add(current.ToString().Trim()); current.Clear(); }
            else current.Append(c);
        }
        // The final field is always added, so an empty line yields one empty field.
        result.Add(current.ToString().Trim());
        return result;
    }

    // -- PDF -------------------------------------------------------------
    // PdfPig expone sólo posiciones de palabra; se reconstruyen líneas, se
    // deduce la estructura de tabla (columnas por posición x) y se renderiza a
    // celdas.

    private sealed record PdfCell(double Left, double Right, string Text);

    private static AttachedTable ReadPdf(string filePath)
    {
        PdfDocument document;
        try
        {
            // Encrypted or malformed documents are turned into a message the user can act on.
            // Other exceptions pass through unchanged.
            document = PdfDocument.Open(File.ReadAllBytes(filePath));
        }
        catch (Exception ex) when (ex is PdfDocumentEncryptedException or PdfDocumentFormatException)
        {
            throw new InvalidOperationException("El PDF está protegido con contraseña o dañado. Quita la contraseña (o expórtalo a Excel) y vuelve a adjuntarlo.");
        }

        // Líneas de cada página: palabras agrupadas por cota vertical.
        var lines = new List<List<PdfCell>>();
        // PdfCell keeps only coordinates and text, so the lines stay usable after the document is
        // disposed.
        using (document)
        {
            foreach (var page in document.GetPages())
                lines.AddRange(PageLines(page));
        }

        if (lines.Count == 0)
            throw new InvalidOperationException("El PDF no tiene texto que leer (parece escaneado). Usa un PDF generado por el sistema o un Excel.");

        // Modo de recuento de celdas entre las líneas con 3 o más.
        var modeCount = lines.Where(l => l.Count >= 3).GroupBy(l => l.Count)
            .OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault();

        // A core line has between modeCount-2 and modeCount+1 cells, and at least two of them
        // contain a digit. With mode 5, that means 3 to 6 cells.
        var core = lines.Select(l =>
            modeCount > 0
            && l.Count >= modeCount - 2 && l.Count <= modeCount + 1
            && l.Count(c => c.Text.Any(char.IsAsciiDigit)) >= 2).ToList();

        // Inicio del bloque: la primera línea núcleo con al menos 4 líneas
        // núcleo entre las 6 que empiezan en ella.
        var start = -1;
        // Requiring 4 core lines among 6 keeps a stray numeric title line from starting the table.
        for (var i = 0; i < lines.Count; i++)
            if (core[i] && core.Skip(i).Take(6).Count(x => x) >= 4) { start = i; break; }

        if (start < 0)
        {
            // Sin tabla reconocible: una fila de una celda por línea.
            var fallback = lines.Take(MaxReadRows).Select(l => (IReadOnlyList<string>)new[] { string.Join(" ", l.Select(c => c.Text)) }).ToList();
            return Build(filePath, "PDF", new List<string> { "Texto" }, fallback,
                new List<string> { "No se reconoció una tabla en el PDF: cada línea quedó como una fila de texto." });
        }

        // Columnas por posición: celdas estrechas (ancho < 40 % de página) de las
        // líneas núcleo; los intervalos que se solapan se fusionan.
        var pageWidth = lines.SelectMany(l => l).Max(c => c.Right) - lines.SelectMany(l => l).Min(c => c.Left);
        var anchorColumns = new List<(double Left, double Right)>();
        // Cells sorted by Left are merged into intervals, so each overlapping run becomes one
        // column. Wide cells are left out, so a spanning title does not swallow every column.
        foreach (var cell in lines.Where((_, i) => i >= start && core[i]).SelectMany(l => l)
                     .Where(c => c.Right - c.Left < pageWidth * 0.4)
                     .OrderBy(c => c.Left))
        {
            // Because of the sort, only the last interval can overlap the current cell.
            if (anchorColumns.Count > 0 && cell.Left <= anchorColumns[^1].Right)
                anchorColumns[^1] = (anchorColumns[^1].Left, Math.Max(anchorColumns[^1].Right, cell.Right));
            else
                anchorColumns.Add((cell.Left, cell.Right));
        }

        // Encabezado: hasta 4 líneas inmediatamente anteriores al bloque que no
        // son de la tabla.
        var headerLines = new List<List<PdfCell>>();
        // Walks upward from the table and stops at the first core line, keeping at most 4 lines in
        // reading order.
        for (var i = start - 1; i >= 0 && headerLines.Count < 4 && !core[i]; i--)
            headerLines.Insert(0, lines[i]);
        var headers = anchorColumns.Select((col, index) =>
        {
            var raw = string.Join(" ", headerLines.SelectMany(l => l).Where(c => Overlaps(c, col)).Select(c => c.Text)).Trim();
            // Header text longer than 40 characters is likely a paragraph, so it is replaced by a
            // positional name.
            return raw.Length is > 0 and <= 40 ? raw : $"Columna {index + 1}";
        }).ToList();

        // Pies de página repetidos: líneas iguales que aparecen más de una vez.
        string Key(List<PdfCell> l) => string.Join("|", l.Select(c => c.Text));
        // Any line whose exact text occurs more than once in the document counts as repeated, such
        // as page footers or repeated headings.
        var repeated = lines.GroupBy(Key).Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet();

        var dataRows = new List<IReadOnlyList<string>>();
        var skipped = 0;
        for (var i = start; i < lines.Count && dataRows.Count < MaxReadRows; i++)
        {
            var line = lines[i];
            // Besides core lines, a line is accepted if it has digits in at least two cells, spans
            // from the first column to the last, and is not repeated text.
            var isData = core[i]
                         || (line.Count >= 2
                             && line.Count(c => c.Text.Any(char.IsAsciiDigit)) >= 2
                             && Overlaps(line[0], anchorColumns[0])
                             && Overlaps(line[^1], anchorColumns[^1])
                             && !repeated.Contains(Key(line)));
            if (!isData) { skipped++; continue; }

            var cells = new string[anchorColumns.Count];
            foreach (var cell in line)
            {
                var column = ColumnFor(anchorColumns, cell);
                // Cells that land in the same column are joined with a space, in left-to-right
                // order.
                cells[column] = cells[column] is { Length: > 0 } existing ? existing + " " + cell.Text : cell.Text;
            }
            // Columns that got no cell become empty strings rather than null.
            for (var i2 = 0; i2 < cells.Length; i2++) cells[i2] ??= string.Empty;
            dataRows.Add(cells);
        }

        var notes = new List<string> { "PDF leído por posición de columnas: revisa la muestra antes de usarlo." };
        if (skipped > 0) notes.Add($"Se omitieron {skipped:N0} líneas que no son de la tabla (títulos, totales, encabezados de página).");
        return Build(filePath, "PDF", headers, dataRows, notes);
    }

    private static bool Overlaps(PdfCell cell, (double Left, double Right) column)
        => cell.Left < column.Right + 2 && cell.Right > column.Left - 2;

    /// <summary>
    /// Assigns a cell to the column containing its center, or otherwise to the column with the
    /// nearest edge. Ties keep the lower index, so a center at 160 between columns 100–150 and
    /// 170–200 goes to the first.
    /// </summary>
    private static int ColumnFor(IReadOnlyList<(double Left, double Right)> columns, PdfCell cell)
    {
        var center = (cell.Left + cell.Right) / 2;
        var best = 0;
        var distance = double.MaxValue;
        for (var i = 0; i < columns.Count; i++)
        {
            var d = center >= columns[i].Left && center <= columns[i].Right ? 0 : Math.Min(Math.Abs(center - columns[i].Left), Math.Abs(center - columns[i].Right));
            if (d < distance) { distance = d; best = i; }
        }
        return best;
    }

    /// <summary>
    /// Groups words into lines from top to bottom, by descending Bottom. A word joins the first
    /// line whose first word's bottom is within 3 units of its own. Within a line, words are merged
    /// into one cell when the gap is at most 1.2 times the line's average character width. A width
    /// of 60 over 12 characters gives 5, so gaps of 6 or less merge.
    /// </summary>
    private static IEnumerable<List<PdfCell>> PageLines(UglyToad.PdfPig.Content.Page page)
    {
        var words = page.GetWords();
        var grouped = new List<List<UglyToad.PdfPig.Content.Word>>();
        foreach (var word in words.OrderByDescending(w => w.BoundingBox.Bottom))
        {
            var row = grouped.FirstOrDefault(r => Math.Abs(r[0].BoundingBox.Bottom - word.BoundingBox.Bottom) < 3);
            if (row is null) grouped.Add(new List<UglyToad.PdfPig.Content.Word> { word });
            else row.Add(word);
        }
        foreach (var row in grouped)
        {
            row.Sort((a, b) => a.BoundingBox.Left.CompareTo(b.BoundingBox.Left));
            var averageWidth = row.Sum(w => w.BoundingBox.Width) / Math.Max(1, row.Sum(w => w.Text.Length));
            var cells = new List<PdfCell>();
            PdfCell? current = null;
            foreach (var word in row)
            {
                if (current is not null && word.BoundingBox.Left - current.Right <= averageWidth * 1.2)
                {
                    current = current with { Right = word.BoundingBox.Right, Text = current.Text + " " + word.Text };
                    cells[^1] = current;
                }
                else
                {
                    current = new PdfCell(word.BoundingBox.Left, word.BoundingBox.Right, word.Text);
                    cells.Add(current);
                }
            }
            if (cells.Count > 0) yield return cells;
        }
    }

    // -- Común -----------------------------------------------------------

    private static AttachedTable Build(string filePath, string kind, List<string> headers,
        List<IReadOnlyList<string>> rows, List<string> notes)
    {
        // Encabezados vacíos o repetidos tienen que ser únicos para el resto del flujo.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < headers.Count; i++)
        {
            var candidate = headers[i];
            var n = 2;
            while (!seen.Add(candidate)) candidate = $"{headers[i]} ({n++})";
            headers[i] = candidate;
        }

        // Checked after the header pass, so every reader fails the same way when only a header was
        // found.
        if (rows.Count == 0)
            throw new InvalidOperationException("El archivo no tiene filas de datos debajo de los encabezados.");

        return new AttachedTable
        {
            FileName = Path.GetFileName(filePath),
            SourceKind = kind,
            Headers = headers,
            Rows = rows,
            Notes = notes
        };
    }
}
