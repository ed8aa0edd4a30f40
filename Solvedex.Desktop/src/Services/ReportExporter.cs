/*
 * Turns a report result and its row arrays into three outputs: a delimited CSV file, an Excel
 * workbook written through ClosedXML, and a self-contained HTML string whose charts are drawn as
 * inline SVG. Each exporter walks report.Columns by index and reads cells through Cell, so a row
 * shorter than the column list gives empty cells instead of failing. A first-column string
 * starting with "= " marks a group subtotal row, which the exporters highlight or strip. A totals
 * row, when present, follows the detail rows. The HTML path picks page orientation from the column
 * count and sizes each chart before handing it to the SVG renderers, which share NiceScale,
 * Legend, Compact and the palette.
 */
using ClosedXML.Excel;
using Solvedex.Application.Reports;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Solvedex.Desktop.Services;

/// <summary>
/// Exports a <see cref="ReportResult"/>: CSV (spreadsheet-friendly), Excel workbook and a
/// printable HTML document. The HTML carries the charts as inline SVG so the print layout
/// matches what the user sees on screen.
/// </summary>
public static class ReportExporter
{
    /// <summary>
    /// Culture for display text in Format, Compact, the Excel fallback strings and the HTML dates;
    /// the CSV path formats with the current culture instead.
    /// </summary>
    private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-PE");
    /// <summary>
    /// Excel custom number format with thousands grouping, two decimals and a leading minus for
    /// negatives; used for money cells and money chart data.
    /// </summary>
    private const string MoneyFormat = "#,##0.00;-#,##0.00";

    // ---- CSV ---------------------------------------------------------------

    public static void WriteCsv(ReportResult report, IReadOnlyList<object[]> rows, string path)
    {
        // The list separator follows the system regional settings so Excel opens the file
        // directly instead of dumping everything on one column.
        var culture = CultureInfo.CurrentCulture;
        var sep = culture.TextInfo.ListSeparator;
        // An empty list separator would put every value in one column, so a comma is used then.
        if (string.IsNullOrEmpty(sep))
        {
            sep = ",";
        }

        var sb = new StringBuilder();
        // Headers go through Quote with the same separator, so a header containing it stays a
        // single field.
        sb.AppendLine(string.Join(sep, report.Columns.Select(c => Quote(c.Header, sep))));
        foreach (var row in rows)
        {
            sb.AppendLine(string.Join(sep,
                report.Columns.Select((c, i) =>
                {
                    // Decimals use the current culture's decimal mark, so under a culture whose
                    // separator is a comma, a value such as 1,5 ends up quoted by Quote.
                    var v = CsvValue(c.Kind, Cell(row, i), culture);
                    // The "= " subtotal marker is stripped only from the first column and only
                    // after formatting, so "= Lima" is written as Lima.
                    return Quote(i == 0 && v.StartsWith("= ", StringComparison.Ordinal) ? v[2..] : v, sep);
                })));
        }

        // The totals row is formatted like a detail row, but its first cell keeps any "= " prefix.
        var totals = report.Totals;
        if (totals is not null)
        {
            sb.AppendLine(string.Join(sep,
                report.Columns.Select((c, i) => Quote(CsvValue(c.Kind, Cell(totals, i), culture), sep))));
        }

        // UTF-8 with BOM so Excel keeps the accents.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }

    /// <summary>Raw, parseable value for CSV (no currency symbols).</summary>
    private static string CsvValue(ReportColumnKind kind, object? value, CultureInfo culture) => value switch
    {
        null => string.Empty,
        DateTime d when kind == ReportColumnKind.DateTime => d.ToString("dd/MM/yyyy HH:mm", culture),
        DateTime d => d.ToString("dd/MM/yyyy", culture),
        decimal m when kind == ReportColumnKind.Percent => (m * 100m).ToString("0.##", culture),
        decimal m => m.ToString("0.00", culture),
        double f => f.ToString("0.##", culture),
        int i => i.ToString(culture),
        _ => Convert.ToString(value, culture) ?? string.Empty,
    };

    /// <summary>
    /// Wraps a field in double quotes when it holds the separator, a quote, CR or LF, and doubles
    /// any inner quotes, so He said "hi" becomes "He said ""hi""". The separator is matched as a
    /// whole string, so multi-character separators also work.
    /// </summary>
    private static string Quote(string value, string sep)
        => value.Contains(sep) || value.Contains('"') || value.Contains('\n') || value.Contains('\r')
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;

    // ---- Excel -------------------------------------------------------------

    public static void WriteExcel(ReportResult report, IReadOnlyList<object[]> rows, string company, string path)
    {
        // The using declaration disposes the workbook once SaveAs has run at the end of the
        // method.
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("Reporte");

        var brand = XLColor.FromHtml("#012989");
        var muted = XLColor.FromHtml("#EEF4FC");

        // Rows 1 to 3 hold title, company and subtitle with generation time; row 4 stays blank as
        // a spacer.
        sheet.Cell(1, 1).Value = report.Title;
        sheet.Cell(1, 1).Style.Font.SetBold().Font.SetFontSize(15).Font.SetFontColor(brand);
        sheet.Cell(2, 1).Value = company;
        sheet.Cell(2, 1).Style.Font.SetBold();
        sheet.Cell(3, 1).Value = $"{report.Subtitle} · Generado el {report.GeneratedAt:dd/MM/yyyy HH:mm}";
        sheet.Cell(3, 1).Style.Font.SetFontColor(XLColor.Gray);

        // Row cursor for the rest of the sheet; every block below writes at row and then advances
        // it.
        var row = 5;
        if (report.Kpis.Count > 0)
        {
            for (var k = 0; k < report.Kpis.Count; k++)
            {
                var kpi = report.Kpis[k];
                // Each KPI takes every other column (k=0 → column 1, k=1 → column 3), leaving an
                // empty column between them, with the label on top, the value below and the
                // optional hint below that.
                var col = 1 + k * 2;
                sheet.Cell(row, col).Value = kpi.Label;
                sheet.Cell(row, col).Style.Font.SetFontColor(XLColor.Gray).Font.SetFontSize(9);
                sheet.Cell(row + 1, col).Value = kpi.Value;
                sheet.Cell(row + 1, col).Style.Font.SetBold().Font.SetFontSize(12);
                if (!string.IsNullOrEmpty(kpi.Hint))
                {
                    sheet.Cell(row + 2, col).Value = kpi.Hint;
                    sheet.Cell(row + 2, col).Style.Font.SetFontColor(XLColor.Gray).Font.SetFontSize(9);
                }
            }
            // Skips the label, value and hint rows plus one blank row, so with KPIs the table
            // header lands on row 9, and without them on row 5.
            row += 4;
        }

        // Table header with the brand color.
        var headerRow = row;
        // One header cell per report column, styled in the brand color with wrapped text so long
        // headers do not widen columns.
        for (var i = 0; i < report.Columns.Count; i++)
        {
            var cell = sheet.Cell(row, i + 1);
            cell.Value = report.Columns[i].Header;
            cell.Style.Font.SetBold().Font.SetFontColor(XLColor.White).Fill.SetBackgroundColor(brand);
            cell.Style.Alignment.SetWrapText();
        }

        row++;
        foreach (var values in rows)
        {
            // WriteRow stores typed values, so Excel can sum and sort numbers and dates.
            WriteRow(sheet, row, report.Columns, values);
            // Group subtotals go in light blue so they stand out from the detail.
            if (values.Length > 0 && values[0] is string first && first.StartsWith("= ", StringComparison.Ordinal))
            {
                // The subtotal style covers every report column of the row, not just the cell that
                // carries the marker.
                sheet.Range(row, 1, row, report.Columns.Count).Style.Font.SetBold().Fill.SetBackgroundColor(muted);
            }

            row++;
        }

        // Recorded before the totals row is written, so the autofilter range below covers only the
        // header and detail rows. With no rows it equals headerRow.
        var lastDataRow = row - 1;
        if (report.Totals is { } totals)
        {
            WriteRow(sheet, row, report.Columns, totals);
            sheet.Range(row, 1, row, report.Columns.Count).Style.Font.SetBold()
                .Fill.SetBackgroundColor(muted).Border.SetTopBorder(XLBorderStyleValues.Thin);
            row++;
        }

        // With no detail rows the filter range would be the header alone, so no autofilter is
        // added.
        if (rows.Count > 0)
        {
            sheet.Range(headerRow, 1, lastDataRow, report.Columns.Count).SetAutoFilter();
        }

        // FreezeRows takes a count, so the title block, KPIs and header all stay in view while
        // scrolling.
        sheet.SheetView.FreezeRows(headerRow);
        // Leaves one blank row between the table (or totals) and the notes.
        row += 1;
        foreach (var note in report.Notes)
        {
            sheet.Cell(row, 1).Value = note;
            sheet.Cell(row, 1).Style.Font.SetItalic().Font.SetFontColor(XLColor.Gray);
            row++;
        }

        // Auto-sizing looks only at the header through the row after the last data row, which is
        // the totals row when there is one. Long titles and notes in column 1 therefore do not
        // stretch it.
        sheet.Columns(1, report.Columns.Count).AdjustToContents(headerRow, lastDataRow + 1);
        foreach (var column in sheet.Columns(1, report.Columns.Count))
        {
            // Widths are then clamped to 10..60, so a very long text value cannot produce an
            // unusably wide column.
            if (column.Width > 60)
            {
                column.Width = 60;
            }

            if (column.Width < 10)
            {
                column.Width = 10;
            }
        }

        // Chart data on its own sheet (Excel will not embed native charts here).
        if (report.Charts.Count > 0)
        {
            // Each chart becomes a block on this sheet: a title row, a header row with Categoría
            // and the series names, one row per category, and a blank row.
            var chartSheet = workbook.Worksheets.Add("Datos de gráficos");
            var r = 1;
            foreach (var chart in report.Charts)
            {
                chartSheet.Cell(r, 1).Value = chart.Title;
                chartSheet.Cell(r, 1).Style.Font.SetBold().Font.SetFontColor(brand);
                r++;
                chartSheet.Cell(r, 1).Value = "Categoría";
                for (var si = 0; si < chart.Series.Count; si++)
                {
                    chartSheet.Cell(r, si + 2).Value = chart.Series[si].Name;
                }

                chartSheet.Range(r, 1, r, chart.Series.Count + 1).Style.Font.SetBold().Fill.SetBackgroundColor(muted);
                r++;
                for (var ci = 0; ci < chart.Categories.Length; ci++)
                {
                    chartSheet.Cell(r, 1).Value = chart.Categories[ci];
                    for (var si = 0; si < chart.Series.Count; si++)
                    {
                        var cell = chartSheet.Cell(r, si + 2);
                        // A series with fewer values than categories is padded with 0 instead of
                        // leaving a gap.
                        cell.Value = ci < chart.Series[si].Values.Length ? chart.Series[si].Values[ci] : 0d;
                        // Non-money charts use integer grouping, so fractional values show rounded
                        // while the stored value is unchanged.
                        cell.Style.NumberFormat.Format = chart.IsMoney ? MoneyFormat : "#,##0";
                    }

                    r++;
                }

                r++;
            }

            chartSheet.Columns().AdjustToContents();
        }

        workbook.SaveAs(path);
    }

    /// <summary>
    /// Writes one table row. Each value is stored as a native Excel type, and its display format is
    /// picked from both the value's runtime type and the column kind.
    /// </summary>
    private static void WriteRow(IXLWorksheet ws, int row, IReadOnlyList<ReportColumn> columns, object[] values)
    {
        for (var i = 0; i < columns.Count; i++)
        {
            var cell = ws.Cell(row, i + 1);
            var value = Cell(values, i);
            switch (value)
            {
                // Null leaves the cell untouched, so it stays empty but keeps any row styling
                // applied later.
                case null:
                    break;
                case DateTime d:
                    cell.Value = d;
                    cell.Style.DateFormat.Format = columns[i].Kind == ReportColumnKind.DateTime ? "dd/MM/yyyy HH:mm" : "dd/MM/yyyy";
                    break;
                case decimal dec:
                    cell.Value = dec;
                    // Percent values are stored as ratios, and the 0.0% format multiplies for
                    // display, so 0.125 shows as 12.5%.
                    cell.Style.NumberFormat.Format = columns[i].Kind == ReportColumnKind.Percent ? "0.0%" : MoneyFormat;
                    break;
                case int n:
                    cell.Value = n;
                    cell.Style.NumberFormat.Format = "#,##0";
                    break;
                case double f:
                    cell.Value = f;
                    break;
                default:
                    // Any other type is stored as text produced with the es-PE culture.
                    cell.SetValue(Convert.ToString(value, Es) ?? string.Empty);
                    break;
            }
        }
    }

    /// <summary>
    /// Missing trailing cells read as null, which every formatter turns into an empty value.
    /// </summary>
    internal static object? Cell(object[] row, int index) => index < row.Length ? row[index] : null;

    /// <summary>Formats one cell for display: Spanish dates/money, percentages already stored as ratio.</summary>
    public static string Format(ReportColumnKind kind, object? value) => value switch
    {
        null => string.Empty,
        DateTime d when kind == ReportColumnKind.DateTime => d.ToString("dd/MM/yyyy HH:mm", Es),
        DateTime d => d.ToString("dd/MM/yyyy", Es),
        decimal m when kind == ReportColumnKind.Percent => (m * 100m).ToString("N1", Es) + " %",
        decimal m => m.ToString("N2", Es),
        int n => n.ToString("N0", Es),
        double f => f.ToString("N2", Es),
        _ => Convert.ToString(value, Es) ?? string.Empty,
    };

    /// <summary>Compact axis label (1.2 M / 350 k) so big amounts fit.</summary>
    internal static string Compact(double value)
    {
        // Amounts from one million use an M suffix and amounts from 10,000 use a k suffix, each
        // with at most one decimal; smaller values are printed in full with grouping and up to two
        // decimals. For example, 1,240,000 gives 1.2 M, 350,000 gives 350 k, and 9,500 stays
        // whole, all in es-PE separators.
        var abs = Math.Abs(value);
        return abs >= 1_000_000
            ? (value / 1_000_000).ToString("0.#", Es) + " M"
            : abs >= 10_000
                ? (value / 1_000).ToString("0.#", Es) + " k"
                : value.ToString("#,##0.##", Es);
    }

    // ---- HTML / printable --------------------------------------------------

    public static string BuildHtml(ReportResult report, IReadOnlyList<object[]> rows, string company)
    {
        var sb = new StringBuilder();
        // The same test as IsLandscape, so a caller that prints with IsLandscape matches the @page
        // size written below.
        var landscape = report.Columns.Count > 7;

        // Every report-supplied string goes through E, so characters such as < or & in titles,
        // labels or cells cannot break the markup.
        sb.Append("<!DOCTYPE html><html lang=\"es\"><head><meta charset=\"utf-8\"><title>").Append(E(report.Title)).Append("</title><style>");
        // The table header uses table-header-group so it repeats on each printed page, and charts
        // and rows avoid page breaks inside them.
        sb.Append(@"* { box-sizing: border-box; }
body { font-family: 'Segoe UI', Arial, sans-serif; color: #0B1E4A; margin: 0; font-size: 10.5px; }
.head { border-bottom: 3px solid #0265DA; padding-bottom: 8px; margin-bottom: 12px; display: flex; justify-content: space-between; align-items: flex-end; }
h1 { margin: 0; font-size: 19px; color: #012989; }
.company { font-size: 12px; font-weight: 600; margin-top: 2px; }
.sub { color: #4A5878; font-size: 10.5px; margin-top: 2px; }
.gen { color: #4A5878; font-size: 9.5px; text-align: right; }
.kpis { display: flex; gap: 8px; margin-bottom: 12px; }
.kpi { flex: 1; border: 1px solid #DCE6F3; border-radius: 8px; padding: 8px 10px; border-left-width: 4px; }
.kpi .l { color: #4A5878; font-size: 9.5px; }
.kpi .v { font-size: 14px; font-weight: 700; margin-top: 2px; }
.kpi .h { color: #4A5878; font-size: 9px; margin-top: 1px; }
.charts { display: flex; flex-wrap: wrap; gap: 10px; margin-bottom: 12px; }
.chart { border: 1px solid #DCE6F3; border-radius: 8px; padding: 8px; break-inside: avoid; page-break-inside: avoid; }
.chart h3 { margin: 0 0 4px 0; font-size: 11.5px; color: #012989; }
table { width: 100%; border-collapse: collapse; }
thead { display: table-header-group; }
th { background: #012989; color: #fff; font-weight: 600; text-align: left; padding: 5px 6px; font-size: 9.5px; }
td { padding: 4px 6px; border-bottom: 1px solid #E5ECF6; vertical-align: top; }
tr { page-break-inside: avoid; }
tbody tr:nth-child(even) td { background: #F7FAFE; }
td.n, th.n { text-align: right; white-space: nowrap; }
tr.sub td { font-weight: 700; background: #EEF4FC !important; }
tr.tot td { font-weight: 700; background: #EEF4FC !important; border-top: 2px solid #012989; }
.notes { margin-top: 10px; color: #4A5878; font-size: 9.5px; }
.notes p { margin: 2px 0; }");
        // Page orientation follows the column count, with a 12 mm margin on every side.
        sb.Append("@page { size: A4 ").Append(landscape ? "landscape" : "portrait").Append("; margin: 12mm; }");
        sb.Append("</style></head><body>");

        sb.Append("<div class=\"head\"><div><h1>").Append(E(report.Title)).Append("</h1><div class=\"company\">").Append(E(company))
            .Append("</div><div class=\"sub\">").Append(E(report.Subtitle)).Append("</div></div>")
            .Append("<div class=\"gen\">Solvedex · Generado el ").Append(report.GeneratedAt.ToString("dd/MM/yyyy HH:mm", Es)).Append("</div></div>");

        if (report.Kpis.Count > 0)
        {
            sb.Append("<div class=\"kpis\">");
            foreach (var k in report.Kpis)
            {
                // The KPI's left border color comes from its tone through ToneColor.
                sb.Append("<div class=\"kpi\" style=\"border-left-color:").Append(ToneColor(k.Tone)).Append("\">");
                sb.Append("<div class=\"l\">").Append(E(k.Label)).Append("</div><div class=\"v\">").Append(E(k.Value)).Append("</div>");
                if (!string.IsNullOrEmpty(k.Hint))
                {
                    sb.Append("<div class=\"h\">").Append(E(k.Hint)).Append("</div>");
                }

                sb.Append("</div>");
            }

            sb.Append("</div>");
        }

        // Charts whose HasData is false are left out, and they are not counted when deciding
        // whether a single chart should span the full width.
        var charts = report.Charts.Where(c => c.HasData).ToList();
        if (charts.Count > 0)
        {
            var pageW = landscape ? 1040 : 720;
            // Two charts fit side by side with the 10px flex gap: 720 gives 355px each, and 1040
            // gives 515px.
            var half = (pageW - 10) / 2;
            sb.Append("<div class=\"charts\">");
            foreach (var chart in charts)
            {
                // A chart takes the full page width when it is the only one, or when it is a
                // horizontal bar chart with more than 8 categories.
                var w = charts.Count == 1 || (chart.Kind == ReportChartKind.Bar && chart.Categories.Length > 8) ? pageW : half;
                sb.Append("<div class=\"chart\" style=\"width:").Append(w).Append("px\">");
                sb.Append("<h3>").Append(E(chart.Title)).Append("</h3>");
                // The 18px removed matches the chart box's 8px padding and 1px border on each side
                // under border-box sizing. Bar charts grow by 26px per category plus 50, with a
                // 200px minimum (12 categories → 362px); other kinds are 230px tall.
                sb.Append(Svg(chart, w - 18, chart.Kind == ReportChartKind.Bar ? Math.Max(200, 26 * chart.Categories.Length + 50) : 230));
                sb.Append("</div>");
            }

            sb.Append("</div>");
        }

        sb.Append("<table><thead><tr>");
        foreach (var col in report.Columns)
        {
            // Numeric column headers get class n, so they right-align over their right-aligned
            // values.
            sb.Append("<th").Append(IsNumeric(col.Kind) ? " class=\"n\"" : string.Empty).Append('>').Append(E(col.Header)).Append("</th>");
        }

        sb.Append("</tr></thead><tbody>");
        foreach (var values in rows)
        {
            // Only a string first cell starting with "= " counts as a subtotal; AppendRow then
            // strips the marker from the printed text.
            var sub = values.Length > 0 && values[0] is string s && s.StartsWith("= ", StringComparison.Ordinal);
            AppendRow(sb, report.Columns, values, sub ? "sub" : null);
        }

        if (report.Totals is { } totals)
        {
            // Totals use the tot class, which adds a thicker top rule over the subtotal styling.
            AppendRow(sb, report.Columns, totals, "tot");
        }

        sb.Append("</tbody></table>");

        if (report.Notes.Count > 0)
        {
            sb.Append("<div class=\"notes\">");
            foreach (var note in report.Notes)
            {
                sb.Append("<p>").Append(E(note)).Append("</p>");
            }

            sb.Append("</div>");
        }

        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>Landscape when the table has many columns (needs the width).</summary>
    public static bool IsLandscape(ReportResult report) => report.Columns.Count > 7;

    /// <summary>
    /// Shared by detail, subtotal and totals rows: formats each cell with Format, removes the
    /// first-column marker, HTML-encodes the text and right-aligns numeric kinds.
    /// </summary>
    private static void AppendRow(StringBuilder sb, IReadOnlyList<ReportColumn> columns, object[] row, string? css)
    {
        sb.Append("<tr").Append(css is null ? string.Empty : " class=\"" + css + "\"").Append('>');
        for (var i = 0; i < columns.Count; i++)
        {
            var text = Format(columns[i].Kind, Cell(row, i));
            // Group-subtotal markers are indentation signals, not printable text.
            if (i == 0 && text.StartsWith("= ", StringComparison.Ordinal))
            {
                // Removes only the two marker characters; the rest of the label is printed as is.
                text = text[2..];
            }

            sb.Append("<td").Append(IsNumeric(columns[i].Kind) ? " class=\"n\"" : string.Empty).Append('>').Append(E(text)).Append("</td>");
        }

        sb.Append("</tr>");
    }

    /// <summary>
    /// Only these three kinds right-align in the table; dates and all other kinds stay
    /// left-aligned.
    /// </summary>
    private static bool IsNumeric(ReportColumnKind kind)
        => kind is ReportColumnKind.Money or ReportColumnKind.Quantity or ReportColumnKind.Percent;

    /// <summary>
    /// Any tone not listed falls back to the neutral gray.
    /// </summary>
    private static string ToneColor(ReportTone tone) => tone switch
    {
        ReportTone.Positive => "#16A34A",
        ReportTone.Negative => "#DC2626",
        ReportTone.Warning => "#F59E0B",
        ReportTone.Accent => "#0265DA",
        _ => "#94A3B8",
    };

    /// <summary>
    /// Null becomes an empty string before encoding, so callers can pass possibly null text.
    /// </summary>
    private static string E(string text) => WebUtility.HtmlEncode(text ?? string.Empty);

    /// <summary>
    /// SVG coordinates always use the invariant culture, giving a dot as decimal mark and no
    /// grouping, with at most two decimals. A culture comma would corrupt the attribute lists.
    /// </summary>
    private static string N(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Twelve colors, cycled by index when a chart has more series or slices than that.
    /// </summary>
    internal static readonly string[] Palette =
    {
        "#0265DA", "#16A34A", "#F59E0B", "#DC2626", "#7C3AED", "#02A5EA",
        "#0F766E", "#DB2777", "#64748B", "#012989", "#EA580C", "#65A30D",
    };

    /// <summary>
    /// An explicit series color wins; otherwise the palette is indexed modulo its length, so index
    /// 13 gets Palette[1].
    /// </summary>
    internal static string SeriesColor(ReportSeries series, int index) => series.Color ?? Palette[index % Palette.Length];

    /// <summary>
    /// Renders a chart to inline SVG. No chart library needed to print: the exported
    /// document opens in any browser and keeps the colors.
    /// </summary>
    private static string Svg(ReportChart chart, int width, int height) => chart.Kind switch
    {
        ReportChartKind.Bar => BarSvg(chart, width, height),
        ReportChartKind.Pie => PieSvg(chart, width, height),
        _ => CartesianSvg(chart, width, height),
    };

    /// <summary>"Nice" ticks so the y axis does not come out at an odd number.</summary>
    private static (double Min, double Max, double Step) NiceScale(double min, double max)
    {
        // Clamping pulls zero into the range, so the axis always shows a baseline at 0.
        if (min > 0) min = 0;
        if (max < 0) max = 0;
        // A flat range (only possible when both ends are 0) becomes 0..1, keeping Log10 below away
        // from zero.
        if (Math.Abs(max - min) < 1e-9) max = min + 1;

        var raw = (max - min) / 5d;
        // Aims at about five intervals and rounds the step up to 1, 2, 2.5, 5 or 10 times a power
        // of ten. For min 0 and max 870: raw is 174, magnitude 100, step 200, and the axis runs
        // 0..1000.
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        var step = new[] { 1d, 2d, 2.5d, 5d, 10d }.Select(m => m * magnitude).First(s => s >= raw);
        return (Math.Floor(min / step) * step, Math.Ceiling(max / step) * step, step);
    }

    /// <summary>
    /// Lays out legend swatches left to right, estimating text width at 5.6px per character plus
    /// 18px. An item moves to a new 14px-lower line only when it would overflow and is not already
    /// first on its line.
    /// </summary>
    private static string Legend(IEnumerable<(string Name, string Color)> items, double x, double y, double maxWidth)
    {
        var sb = new StringBuilder();
        var cx = x;
        var cy = y;
        foreach (var (name, color) in items)
        {
            var itemWidth = 18 + name.Length * 5.6;
            if (cx + itemWidth > x + maxWidth && cx > x)
            {
                cx = x;
                cy += 14;
            }

            sb.Append($"<rect x=\"{N(cx)}\" y=\"{N(cy - 8)}\" width=\"9\" height=\"9\" rx=\"2\" fill=\"{color}\"/>");
            sb.Append($"<text x=\"{N(cx + 13)}\" y=\"{N(cy)}\" font-size=\"9.5\" fill=\"#4A5878\">{E(name)}</text>");
            cx += itemWidth + 10;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Draws column, stacked-column and line charts on one shared axis. For the Line kind every
    /// series is a line; otherwise AsLine series are drawn as lines over the bars.
    /// </summary>
    private static string CartesianSvg(ReportChart chart, int width, int height)
    {
        const double Left = 62, Right = 10, Top = 22;
        var categories = chart.Categories.Length;
        var stacked = chart.Kind == ReportChartKind.Stacked;
        var rotate = categories > 8;
        var bars = chart.Kind == ReportChartKind.Line
            ? new List<ReportSeries>()
            : chart.Series.Where(s => !s.AsLine).ToList();
        var lines = chart.Kind == ReportChartKind.Line ? chart.Series.ToList() : chart.Series.Where(s => s.AsLine).ToList();

        // The range starts at zero. Stacked charts sum positive and negative parts separately per
        // category, because stacks grow both ways from the baseline: values 5, -2 and 3 give max 8
        // and min -2.
        double min = 0, max = 0;
        for (var i = 0; i < categories; i++)
        {
            if (stacked)
            {
                max = Math.Max(max, bars.Sum(s => Math.Max(0, Value(s, i))));
                min = Math.Min(min, bars.Sum(s => Math.Min(0, Value(s, i))));
            }
            else
            {
                foreach (var s in bars)
                {
                    max = Math.Max(max, Value(s, i));
                    min = Math.Min(min, Value(s, i));
                }
            }

            foreach (var s in lines)
            {
                max = Math.Max(max, Value(s, i));
                min = Math.Min(min, Value(s, i));
            }
        }

        var (lo, hi, step) = NiceScale(min, max);
        // Rotated category labels need more room below the plot.
        var labelHeight = rotate ? 58.0 : 30;
        // Maps a value to a pixel row, with lo at the plot bottom and hi at Top. With height 230
        // and no rotation, the plot spans 178px, so lo maps to 200 and hi maps to 22.
        double Y(double v) => Top + (height - Top - labelHeight) - (v - lo) / (hi - lo) * (height - Top - labelHeight);

        var plot = width - Left - Right;
        // Each category gets an equal horizontal slot; with no categories the whole plot width is
        // used to avoid dividing by zero.
        var group = categories > 0 ? plot / categories : plot;
        var sb = new StringBuilder();
        sb.Append($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{width}\" height=\"{height}\" viewBox=\"0 0 {width} {height}\">");

        // The legend lists every series, bars and lines alike, at y 10 above the plot.
        sb.Append(Legend(chart.Series.Select((s, i) => (s.Name, SeriesColor(s, i))), Left, 10, plot));

        // The half-step tolerance keeps floating-point drift from dropping the top tick. The zero
        // line gets a darker stroke than the other gridlines.
        for (var tick = lo; tick <= hi + step / 2; tick += step)
        {
            var y = Y(tick);
            sb.Append($"<line x1=\"{N(Left)}\" x2=\"{N(width - Right)}\" y1=\"{N(y)}\" y2=\"{N(y)}\" stroke=\"{(Math.Abs(tick) < 1e-9 ? "#94A3B8" : "#E5ECF6")}\" stroke-width=\"1\"/>");
            sb.Append($"<text x=\"{N(Left - 6)}\" y=\"{N(y + 3)}\" font-size=\"9\" text-anchor=\"end\" fill=\"#4A5878\">{E(Compact(tick))}</text>");
        }

        // Bars fill 72% of the slot with 14% margin on each side. Grouped bars share that width,
        // stacked ones use all of it, and no bar is narrower than 2px.
        var barSlots = stacked ? 1 : Math.Max(bars.Count, 1);
        var barWidth = Math.Max(2, group * 0.72 / barSlots);
        for (var i = 0; i < categories; i++)
        {
            var groupX = Left + group * i + group * 0.14;
            var posAcc = 0d;
            var negAcc = 0d;
            for (var si = 0; si < bars.Count; si++)
            {
                var s = bars[si];
                // The color index is the series' position in the full Series list, so bar colors
                // match the legend even when line series are interleaved.
                var color = SeriesColor(s, chart.Series.IndexOf(s));
                var v = Value(s, i);

                double top, bottom, x;
                if (stacked)
                {
                    x = groupX;
                    // Positive parts stack upward from posAcc and negative ones downward from
                    // negAcc. For 5, -2, 3 the rectangles span 0→5, 0→-2 and 5→8.
                    if (v >= 0) { top = Y(posAcc + v); bottom = Y(posAcc); posAcc += v; }
                    else { top = Y(negAcc); bottom = Y(negAcc + v); negAcc += v; }
                }
                else
                {
                    x = groupX + barWidth * si;
                    top = Y(Math.Max(v, 0));
                    bottom = Y(Math.Min(v, 0));
                }

                var barHeight = bottom - top;
                // Bars under 0.1px, such as zero values, are not drawn.
                if (Math.Abs(barHeight) < 0.1)
                {
                    continue;
                }

                // Grouped bars are drawn 1px narrower than their slot to leave a gap between
                // neighbors; stacked segments touch.
                sb.Append($"<rect x=\"{N(x)}\" y=\"{N(top)}\" width=\"{N(barWidth - (stacked ? 0 : 1))}\" height=\"{N(barHeight)}\" fill=\"{color}\" rx=\"1.5\"/>");
            }

            // Labels are centred under each slot. Above 8 categories they are rotated -40° about
            // their anchor point and end-anchored, so the text runs down-left from the tick.
            var cxPos = Left + group * i + group / 2;
            var label = E(Short(chart.Categories[i], rotate ? 14 : 12));
            sb.Append(rotate
                ? $"<text x=\"{N(cxPos)}\" y=\"{N(Top + (height - Top - labelHeight) + 10)}\" font-size=\"8.5\" text-anchor=\"end\" fill=\"#4A5878\" transform=\"rotate(-40 {N(cxPos)} {N(Top + (height - Top - labelHeight) + 10)})\">{label}</text>"
                : $"<text x=\"{N(cxPos)}\" y=\"{N(Top + (height - Top - labelHeight) + 14)}\" font-size=\"9\" text-anchor=\"middle\" fill=\"#4A5878\">{label}</text>");
        }

        foreach (var s in lines)
        {
            var color = SeriesColor(s, chart.Series.IndexOf(s));
            // Each line passes through the centre of every category slot, with a dot at each
            // point; missing values plot as 0.
            var points = string.Join(" ", Enumerable.Range(0, categories)
                .Select(i => N(Left + group * i + group / 2) + "," + N(Y(Value(s, i)))));
            sb.Append($"<polyline points=\"{points}\" fill=\"none\" stroke=\"{color}\" stroke-width=\"2\"/>");
            for (var i = 0; i < categories; i++)
            {
                sb.Append($"<circle cx=\"{N(Left + group * i + group / 2)}\" cy=\"{N(Y(Value(s, i)))}\" r=\"2.6\" fill=\"{color}\"/>");
            }
        }

        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>
    /// Draws horizontal bars, one row per category, with series segments laid end to end. Length is
    /// scaled to the largest row sum, and negative values count as zero.
    /// </summary>
    private static string BarSvg(ReportChart chart, int width, int height)
    {
        const double labelWidth = 190;
        var rows = chart.Categories.Length;
        var avail = width - labelWidth - 56;
        // The height minus 22px at the top for the legend and 8px at the bottom is split among
        // rows. With the 26n+50 height from BuildHtml, each row is a little over 26px.
        var rowH = rows > 0 ? (height - 22 - 8d) / rows : 20;

        var sums = Enumerable.Range(0, rows).Select(i => chart.Series.Sum(s => Math.Max(0, Value(s, i)))).ToArray();
        // With the largest row sum as the full length, row sums of 40 and 100 fill 40% and 100% of
        // avail. The 1e-9 floor avoids dividing by zero when every value is zero.
        var total = Math.Max(sums.Length != 0 ? sums.Max() : 1, 1e-9);

        var sb = new StringBuilder();
        sb.Append($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{width}\" height=\"{height}\" viewBox=\"0 0 {width} {height}\">");
        // A single-series chart needs no legend, since the chart title already names it.
        if (chart.Series.Count > 1)
        {
            sb.Append(Legend(chart.Series.Select((s, i) => (s.Name, SeriesColor(s, i))), labelWidth, 10, avail));
        }

        for (var i = 0; i < rows; i++)
        {
            var y = 22 + rowH * i;
            var x = labelWidth;
            sb.Append($"<text x=\"{N(labelWidth - 6)}\" y=\"{N(y + rowH / 2 + 3)}\" font-size=\"9\" text-anchor=\"end\" fill=\"#0B1E4A\">{E(Short(chart.Categories[i], 34))}</text>");
            for (var si = 0; si < chart.Series.Count; si++)
            {
                var v = Math.Max(0, Value(chart.Series[si], i));
                var w = v / total * avail;
                if (w < 0.1)
                {
                    continue;
                }

                sb.Append($"<rect x=\"{N(x)}\" y=\"{N(y + rowH * 0.18)}\" width=\"{N(w)}\" height=\"{N(rowH * 0.64)}\" fill=\"{SeriesColor(chart.Series[si], si)}\" rx=\"1.5\"/>");
                x += w;
            }

            // The row total is printed just past the end of its bar.
            sb.Append($"<text x=\"{N(x + 4)}\" y=\"{N(y + rowH / 2 + 3)}\" font-size=\"8.5\" fill=\"#4A5878\">{E(Compact(sums[i]))}</text>");
        }

        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>
    /// Draws a donut from the first series only, slicing by each positive value's share. Slice
    /// colors come from the palette by category index, not from series colors.
    /// </summary>
    private static string PieSvg(ReportChart chart, int width, int height)
    {
        var values = chart.Series.Count > 0 ? chart.Series[0].Values : Array.Empty<double>();
        var total = values.Where(v => v > 0).Sum();
        // The radius is limited by the height and by 22% of the width, leaving the rest of the
        // width for the legend on the right.
        var radius = Math.Min(height / 2d - 12, width * 0.22);
        var cx = radius + 14;
        var cy = height / 2d;
        const double Inner = 0.55;

        // Returns the point at radius rad and angle a around the centre. Because SVG's y axis
        // points down, increasing angles run clockwise.
        string P(double rad, double a) => N(cx + rad * Math.Cos(a)) + " " + N(cy + rad * Math.Sin(a));

        var sb = new StringBuilder();
        sb.Append($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{width}\" height=\"{height}\" viewBox=\"0 0 {width} {height}\">");

        // The first slice starts at twelve o'clock.
        var angle = -Math.PI / 2;
        for (var i = 0; i < values.Length && total > 0; i++)
        {
            if (values[i] <= 0)
            {
                continue;
            }

            var sweep = values[i] / total * Math.PI * 2;
            var color = Palette[i % Palette.Length];
            // A stroked circle at the mid radius, with stroke width equal to the ring thickness,
            // draws the full ring.
            if (sweep >= Math.PI * 2 - 1e-6)
            {
                // A single 100 % slice cannot be drawn as one arc.
                sb.Append($"<circle cx=\"{N(cx)}\" cy=\"{N(cy)}\" r=\"{N((radius + radius * Inner) / 2)}\" fill=\"none\" stroke=\"{color}\" stroke-width=\"{N(radius - radius * Inner)}\"/>");
                break;
            }

            var next = angle + sweep;
            // The large-arc flag is set past 180°. The outer arc runs clockwise and the inner arc
            // runs back counter-clockwise, closing the ring segment.
            var large = sweep > Math.PI ? 1 : 0;
            sb.Append($"<path d=\"M {P(radius, angle)} A {N(radius)} {N(radius)} 0 {large} 1 {P(radius, next)} L {P(radius * Inner, next)} A {N(radius * Inner)} {N(radius * Inner)} 0 {large} 0 {P(radius * Inner, angle)} Z\" fill=\"{color}\"/>");
            angle = next;
        }

        // The legend is centred vertically around the donut at 16px per item, but never starts
        // above y 14.
        var legendTop = Math.Max(14.0, cy - values.Length * 8);
        for (var i = 0; i < values.Length; i++)
        {
            // Non-positive values show 0 %: values 30, 10 and -5 give a total of 40 and read 75 %,
            // 25 % and 0 %.
            var pct = total > 0 ? Math.Max(0, values[i]) / total * 100 : 0;
            var y = legendTop + i * 16;
            sb.Append($"<rect x=\"{N(cx + radius + 18)}\" y=\"{N(y - 8)}\" width=\"9\" height=\"9\" rx=\"2\" fill=\"{Palette[i % Palette.Length]}\"/>");
            // ElementAtOrDefault leaves the label empty when there are fewer categories than
            // values.
            sb.Append($"<text x=\"{N(cx + radius + 32)}\" y=\"{N(y)}\" font-size=\"9.5\" fill=\"#0B1E4A\">{E(Short(chart.Categories.ElementAtOrDefault(i) ?? string.Empty, 30))} · {pct.ToString("0.#", Es)} %</text>");
        }

        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>
    /// Indices past the end of a series read as 0, so ragged series still render.
    /// </summary>
    private static double Value(ReportSeries s, int i) => i < s.Values.Length ? s.Values[i] : 0d;

    /// <summary>
    /// Keeps max-1 characters and adds an ellipsis, so the result is exactly max characters long: a
    /// 20-character name with max 12 keeps 11 characters plus the ellipsis.
    /// </summary>
    private static string Short(string text, int max) => text.Length > max ? text[..(max - 1)] + "…" : text;
}
