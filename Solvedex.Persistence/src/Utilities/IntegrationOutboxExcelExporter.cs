/*
 * Builds a two-sheet Excel workbook from entries already in memory and saves it to path. The
 * Movimientos sheet gets one summary row per entry, with its line count and its debit and credit
 * totals. The Detalle sheet gets one row per journal line, tagged with its entry's number, so rows
 * on both sheets can be matched by that number. Both sheets go through Style for the header look,
 * the frozen first row, the filter and the column widths.
 */
using ClosedXML.Excel;
using Solvedex.Application.Accounting;

namespace Solvedex.Persistence.Utilities;

/// <summary>
/// Exporta los movimientos del outbox de integración (con su detalle) a Excel,
/// para que el usuario controle la trazabilidad y su avance. Se invoca desde la
/// UI sobre datos ya materializados, por lo que no toca la base de datos.
/// </summary>
public static class IntegrationOutboxExcelExporter
{
    /// <summary>
    /// Pairs an outbox item with its preview lines; LinesError is shown only when the item carries
    /// no ErrorMessage of its own.
    /// </summary>
    public sealed record Entry(IntegrationOutboxDto Item, IReadOnlyList<JournalPreviewLineDto> Lines,
        string? LinesError);

    public static void Export(IReadOnlyList<Entry> entries, string path)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("Movimientos");
        string[] headers =
        {
            "N.º", "Creado", "Descripción", "Estado", "Comprobante FENRINO", "Enviado",
            "Líneas", "Total Debe", "Total Haber", "Error"
        };
        for (var h = 0; h < headers.Length; h++)
        {
            sheet.Cell(1, h + 1).Value = headers[h];
        }

        for (var i = 0; i < entries.Count; i++)
        {
            var (item, lines, _) = entries[i];
            // Row 1 holds the headers, so entry i goes to row i+2 and is numbered i+1, the same
            // number the Detalle sheet uses; the third entry lands on row 4 as number 3.
            var row = i + 2;
            sheet.Cell(row, 1).Value = i + 1;
            sheet.Cell(row, 2).Value = item.CreatedAt.ToLocalTime();
            sheet.Cell(row, 2).Style.DateFormat.Format = "dd/MM/yyyy HH:mm";
            sheet.Cell(row, 3).Value = item.Description;
            sheet.Cell(row, 4).Value = item.Status;
            // Columns 5 and 6 stay blank when ExternalVou or SentAt is null.
            if (item.ExternalVou is int vou)
            {
                sheet.Cell(row, 5).Value = vou;
            }

            if (item.SentAt is DateTime sent)
            {
                sheet.Cell(row, 6).Value = sent.ToLocalTime();
                sheet.Cell(row, 6).Style.DateFormat.Format = "dd/MM/yyyy HH:mm";
            }

            // An entry with no lines shows a count of 0 and zero totals.
            sheet.Cell(row, 7).Value = lines.Count;
            sheet.Cell(row, 8).Value = lines.Sum(l => l.Debit);
            sheet.Cell(row, 9).Value = lines.Sum(l => l.Credit);
            // The item's own error takes precedence over the lines error; the cell is empty when
            // both are null.
            sheet.Cell(row, 10).Value = item.ErrorMessage ?? entries[i].LinesError ?? string.Empty;
        }

        // The last row passed is entries.Count + 1 so that the header and every data row fall
        // inside the filter.
        Style(sheet, headers.Length, entries.Count + 1);
        sheet.Range(2, 8, entries.Count + 1, 9).Style.NumberFormat.Format = "#,##0.00";

        var detail = workbook.Worksheets.Add("Detalle");
        string[] detailHeaders =
        {
            "N.º mov.", "Operación", "Estado", "Línea", "Origen (T)", "Cuenta", "Debe", "Haber", "Glosa",
            "RUT", "DOC", "Número", "Moneda", "T.C.", "Flujo efectivo", "Medio de pago"
        };
        for (var h = 0; h < detailHeaders.Length; h++)
        {
            detail.Cell(1, h + 1).Value = detailHeaders[h];
        }

        var detailRow = 2;
        // detailRow carries on across entries, so each entry's lines sit directly below the
        // previous entry's. lineNo restarts at 1 for each entry, and entries without lines add no
        // rows.
        for (var i = 0; i < entries.Count; i++)
        {
            var (item, lines, _) = entries[i];
            var lineNo = 0;
            foreach (var line in lines)
            {
                lineNo++;
                detail.Cell(detailRow, 1).Value = i + 1;
                detail.Cell(detailRow, 2).Value = item.Description;
                detail.Cell(detailRow, 3).Value = item.Status;
                detail.Cell(detailRow, 4).Value = lineNo;
                detail.Cell(detailRow, 5).Value = line.Origen;
                detail.Cell(detailRow, 6).Value = line.AccountCode;
                detail.Cell(detailRow, 7).Value = line.Debit;
                detail.Cell(detailRow, 8).Value = line.Credit;
                detail.Cell(detailRow, 9).Value = line.Glosa;
                detail.Cell(detailRow, 10).Value = line.PartyCode ?? string.Empty;
                detail.Cell(detailRow, 11).Value = line.DocumentTypeCode ?? string.Empty;
                detail.Cell(detailRow, 12).Value = line.DocumentNumber ?? string.Empty;
                detail.Cell(detailRow, 13).Value = line.Currency;
                detail.Cell(detailRow, 14).Value = line.ExchangeRate;
                detail.Cell(detailRow, 15).Value = line.FlujoEfectivoCode ?? string.Empty;
                detail.Cell(detailRow, 16).Value = line.MedioPagoCode ?? string.Empty;
                detailRow++;
            }
        }

        // Clamping to 1 keeps the header row styled and filtered when no entry has lines. For
        // example, no lines leaves detailRow at 2, so detailLast becomes 1.
        var detailLast = Math.Max(detailRow - 1, 1);
        Style(detail, detailHeaders.Length, detailLast);
        // Number formats are applied only when at least one detail row was written.
        if (detailLast >= 2)
        {
            detail.Range(2, 7, detailLast, 8).Style.NumberFormat.Format = "#,##0.00";
            detail.Range(2, 14, detailLast, 14).Style.NumberFormat.Format = "0.0000000";
            // Code columns get Excel's text format "@" so their values are shown as text.
            foreach (var textColumn in new[] { 5, 6, 10, 11, 12, 15, 16 })
            {
                detail.Range(2, textColumn, detailLast, textColumn).Style.NumberFormat.Format = "@";
            }
        }

        workbook.SaveAs(path);
    }

    /// <summary>
    /// Bolds and colours the header row, freezes it, and puts an autofilter over rows 1 to lastRow.
    /// Column widths are sized from at most the first 200 rows and kept between 8 and 60; with 500
    /// rows, only rows 1 to 200 are measured.
    /// </summary>
    private static void Style(IXLWorksheet sheet, int columns, int lastRow)
    {
        var header = sheet.Range(1, 1, 1, columns);
        header.Style.Font.Bold = true;
        header.Style.Fill.BackgroundColor = XLColor.FromHtml("#0F766E");
        header.Style.Font.FontColor = XLColor.White;
        sheet.SheetView.FreezeRows(1);
        if (lastRow >= 1)
        {
            sheet.Range(1, 1, lastRow, columns).SetAutoFilter();
        }

        sheet.Columns(1, columns).AdjustToContents(1, Math.Min(lastRow, 200), 8, 60);
    }
}
