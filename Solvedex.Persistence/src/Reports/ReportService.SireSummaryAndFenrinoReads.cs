/*
 * Builds a yearly SIRE reconciliation report from per-month summaries supplied by the SIRE
 * service, and provides helpers that read accounting data directly from a FENRINO connection. The
 * summary method asks the service for each calendar year the filter touches, keeps only the months
 * inside the range, and then lays out one row per month, a totals row, KPIs, two charts and notes.
 * ReadRowsAsync turns the rows of a voucher query into VouRow objects: it finds columns by name,
 * filters rows by date and period, and scales amounts by the exchange rate. ReadNamesAsync loads a
 * code-to-description map and still returns whatever it read if the query fails partway.
 */
using System.Data.Common;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Integrations;
using Solvedex.Application.Reports;
using Solvedex.Application.Sunat;
using Serilog;

namespace Solvedex.Persistence.Reports;

public sealed partial class ReportService : IReportService
{
    // ----------------------------------------------------------- SIRE

    private async Task<ReportResult> SireYearSummaryAsync(ReportDefinition d, ReportFilter f, SireBook book,
        CancellationToken ct)
    {
        // Both ends are cut back to the first of their month, so the check below compares whole
        // months. For example, From 15 Mar 2024 and To 10 Feb 2025 cover March 2024 through
        // February 2025 inclusive.
        var from = new DateTime(f.From.Year, f.From.Month, 1);
        var to = new DateTime(f.To.Year, f.To.Month, 1);
        var months = new List<(int Year, SireMonthSummary M)>();
        var messages = new List<string>();
        // Si un mes no se puede mirar en el SIRE se AVISA y se muestra el que sí, sin matar todo
        // el informe.
        for (var year = from.Year; year <= to.Year; year++)
        {
            var y = await _sireService.GetYearSummaryAsync(book, year, false, null, ct);
            // A year that cannot be fully read still contributes its months. Its non-empty message
            // is collected and shown later as a note.
            if (y.Message.Length > 0) { messages.Add(y.Message); }
            foreach (var m in y.Months)
            {
                var when = new DateTime(year, m.Mes, 1);
                if (when >= from && when <= to) { months.Add((year, m)); }
            }
        }
        // Rows, chart categories and chart series are all built from this sorted list, so their
        // indexes line up no matter what month order the service returns.
        months = months.OrderBy(x => x.Year).ThenBy(x => x.M.Mes).ToList();
        var kind = book == SireBook.Ventas ? "ventas (RVIE)" : "compras (RCE)";
        var r = new ReportResult { Title = d.Title };
        r.AddColumn("Mes", ReportColumnKind.Text);
        r.AddColumn("Propuesta", ReportColumnKind.Text);
        r.AddColumn("Compr.", ReportColumnKind.Number);
        r.AddColumn("Coinciden", ReportColumnKind.Number);
        r.AddColumn("Diferencias", ReportColumnKind.Number);
        r.AddColumn("Faltan en FENRINO", ReportColumnKind.Number);
        r.AddColumn("Otro mes", ReportColumnKind.Number);
        r.AddColumn("No en SUNAT", ReportColumnKind.Number);
        r.AddColumn("Observ.", ReportColumnKind.Number);
        r.AddColumn("Total SUNAT", ReportColumnKind.Money);
        r.AddColumn("Total FENRINO", ReportColumnKind.Money);
        r.AddColumn("Dif. total", ReportColumnKind.Money);
        r.AddColumn("IGV SUNAT", ReportColumnKind.Money);
        r.AddColumn("IGV FENRINO", ReportColumnKind.Money);
        r.AddColumn("Dif. IGV", ReportColumnKind.Money);
        r.AddColumn("Situación", ReportColumnKind.Text);
        r.AddColumn("Mensaje", ReportColumnKind.Text);
        foreach (var (year, m) in months)
        {
            // Missing proposal is checked before missing FENRINO data, so a month lacking both
            // shows "Sin propuesta".
            var situation = !m.HasProposal ? "Sin propuesta"
                : !m.FenrinoAvailable ? "Sin FENRINO"
                : m.Cuadrado ? "Cuadrado" : $"{m.Pendientes:N0} por revisar";
            // Values must follow the order of the seventeen AddColumn calls. Note that "Faltan en
            // FENRINO" takes SoloSunat and "No en SUNAT" takes SoloFenrino. Adding or moving a
            // column means editing this array and the Totals array together.
            r.Rows.Add(new object[]
            {
                MonthLabel(year, m.Mes), m.Estado, m.Comprobantes, m.Coinciden,
                m.ConDiferencia, m.SoloSunat, m.OtroMes, m.SoloFenrino, m.ConObservaciones,
                m.TotalSunat, m.TotalFenrino, m.DiferenciaTotal, m.IgvSunat, m.IgvFenrino,
                m.DiferenciaIgv, situation, m.Mensaje
            });
        }
        // This list holds every month in range, including those without a
        // proposal; they add to the totals with whatever values they carry.
        var summaries = months.Select(x => x.M).ToList();
        var every = summaries.Sum(x => x.Comprobantes);
        var revisar = summaries.Sum(x => x.Pendientes);
        var sunat = summaries.Sum(x => x.TotalSunat);
        var fenrino = summaries.Sum(x => x.TotalFenrino);
        var igvSunat = summaries.Sum(x => x.IgvSunat);
        var igvFenrino = summaries.Sum(x => x.IgvFenrino);
        // This counts months with at least one comprobante, and it is the figure the KPI and the
        // extra note treat as "with a saved proposal". So a month with a proposal but zero
        // comprobantes is counted as lacking one.
        var conDatos = summaries.Count(x => x.Comprobantes > 0);
        var cuadrados = summaries.Count(x => x.Cuadrado);
        // The difference columns are recomputed from the summed totals rather than by adding the
        // per-month differences. Nulls leave Propuesta, Situación and Mensaje blank in the totals
        // row.
        r.Totals =
        [
            "Total", null, every, summaries.Sum(x => x.Coinciden), summaries.Sum(x => x.ConDiferencia),
            summaries.Sum(x => x.SoloSunat), summaries.Sum(x => x.OtroMes),
            summaries.Sum(x => x.SoloFenrino), summaries.Sum(x => x.ConObservaciones),
            sunat, fenrino, sunat - fenrino, igvSunat, igvFenrino, igvSunat - igvFenrino, null, null
        ];
        // Example: 12 months, 9 cuadrados and 10 with data give "9 de 12" and "2 sin propuesta
        // guardada" with Warning tone. Good is used only when every month is cuadrado and there is
        // at least one month.
        r.Kpis.Add(new ReportKpi("Meses cuadrados", $"{cuadrados} de {summaries.Count}",
            conDatos < months.Count ? $"{months.Count - conDatos} sin propuesta guardada" : "todos con propuesta",
            cuadrados == summaries.Count && summaries.Count > 0 ? ReportTone.Good : ReportTone.Warning));
        r.Kpis.Add(new ReportKpi("Comprobantes", every.ToString("N0", Es),
            revisar > 0 ? $"{revisar:N0} por revisar" : "nada pendiente",
            revisar > 0 ? ReportTone.Warning : ReportTone.Good));
        r.Kpis.Add(new ReportKpi("Total SUNAT", Money(sunat, "S/"), "FENRINO " + Money(fenrino, "S/"),
            ReportTone.Info));
        // Any nonzero difference, even a single cent, turns the KPI to Danger.
        var difTotal = sunat - fenrino;
        r.Kpis.Add(new ReportKpi("Diferencia total", Money(difTotal, "S/"), "SUNAT − FENRINO",
            difTotal == 0 ? ReportTone.Good : ReportTone.Danger));
        var difIgv = igvSunat - igvFenrino;
        r.Kpis.Add(new ReportKpi("Diferencia de IGV", Money(difIgv, "S/"),
            "SUNAT " + Money(igvSunat, "S/") + " · FENRINO " + Money(igvFenrino, "S/"),
            difIgv == 0 ? ReportTone.Good : ReportTone.Danger));

        // Both charts share these labels, and each series is projected from the same sorted
        // months, so point i in every series belongs to label i.
        var labels = months.Select(x => MonthLabel(x.Year, x.M.Mes)).ToArray();
        r.Charts.Add(new ReportChart
        {
            Title = "Total por mes: SUNAT y FENRINO", Kind = ReportChartKind.Line, Categories = labels,
            Series =
            [
                new ReportSeries("SUNAT", months.Select(x => (double)x.M.TotalSunat).ToArray(), Blue),
                new ReportSeries("FENRINO", months.Select(x => (double)x.M.TotalFenrino).ToArray(), Navy)
            ]
        });
        r.Charts.Add(new ReportChart
        {
            Title = "Comprobantes por situación", Kind = ReportChartKind.StackedBar, Categories = labels,
            IsMoney = false,
            Series =
            [
                new ReportSeries("Coinciden", months.Select(x => (double)x.M.Coinciden).ToArray(), Green),
                new ReportSeries("Diferencias", months.Select(x => (double)x.M.ConDiferencia).ToArray(), Amber),
                new ReportSeries("Faltan en FENRINO", months.Select(x => (double)x.M.SoloSunat).ToArray(), Red),
                new ReportSeries("No en SUNAT", months.Select(x => (double)x.M.SoloFenrino).ToArray(), Purple),
                new ReportSeries("Otro mes", months.Select(x => (double)x.M.OtroMes).ToArray(), Gray)
            ]
        });
        // Any book other than Ventas is described as compras (RCE).
        r.Notes.Add($"Propuesta de {kind} guardada en esta PC, comparada con FENRINO. Este reporte no llama a SUNAT.");
        // The download hint appears only when some month in range has no comprobantes.
        if (conDatos < summaries.Count)
        {
            r.Notes.Add("Los meses «Sin propuesta» se bajan en SUNAT → SIRE: el mes con «Descargar de SUNAT», o todos los que faltan con ⚙ → «Bajar de SUNAT los meses que faltan del año».");
        }
        r.Notes.Add("Para ver o corregir los comprobantes de un mes, ábrelo en SUNAT → SIRE.");
        // Distinct keeps a message that the service repeats for several years from appearing more
        // than once.
        foreach (var note in messages.Distinct()) { r.Notes.Add(note); }
        return r;
    }

    // ----------------------------------------------------------- FENRINO / CONTABILIDAD

    /// <summary>La contabilidad se lee DIRECTO en FENRINO. No existe en esta base.</summary>
    private async Task<FenrinoConnection> OpenFenrinoAsync(CancellationToken ct) =>
        await _integrationService.OpenFenrinoConnectionAsync(ct) ??
        throw new InvalidOperationException("Este reporte lee la contabilidad de FENRINO y la integración no está configurada (Utilitarios → Integraciones).");

    private static async Task<List<VouRow>> ReadRowsAsync(DbCommand command, DateTime start,
        DateTime end, CancellationToken ct)
    {
        // The timeout is 180 seconds because the whole query result is read and filtered in memory
        // below.
        command.CommandTimeout = 180;
        await using var reader = await command.ExecuteReaderAsync(ct);
        // Column lookup ignores case, and TryAdd keeps the first ordinal when two columns share a
        // name.
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < reader.FieldCount; i++) { map.TryAdd(reader.GetName(i), i); }
        // Ord returns -1 for an absent column. Only FECHA, CUENTA, DEBE and HABER are required by
        // the check below; the other indexes are passed to the readers as they are.
        var fecha = Ord("FECHA"); var mesv = Ord("MESV"); var t = Ord("T"); var vou = Ord("VOU");
        var cuenta = Ord("CUENTA"); var debe = Ord("DEBE"); var haber = Ord("HABER");
        var moneda = Ord("MONEDA"); var tc = Ord("TC"); var doc = Ord("DOC"); var numero = Ord("NUMERO");
        var rut = Ord("RUT"); var tl = Ord("TL"); var igv = Ord("IGV");
        // Every column whose name starts with NETO, such as NETO1 and NETO2, is summed into Neto.
        var netos = map.Where(kv => kv.Key.StartsWith("NETO", StringComparison.OrdinalIgnoreCase))
            .Select(kv => kv.Value).ToArray();
        if (fecha < 0 || cuenta < 0 || debe < 0 || haber < 0)
        {
            throw new InvalidOperationException("La tabla mdh_vou de FENRINO no tiene las columnas FECHA, CUENTA, DEBE y HABER.");
        }
        var rows = new List<VouRow>();
        while (await reader.ReadAsync(ct))
        {
            var fecha0 = DateOf(reader, fecha);
            // Rows without a date are skipped, and the range is half-open: start is included and
            // end is excluded.
            if (fecha0 is null || fecha0.Value < start || fecha0.Value >= end) { continue; }
            var mesv0 = Str(reader, mesv);
            // Rows whose MESV is "00", "0" or "13" are left out of the result.
            if (mesv0 is "00" or "0" or "13") { continue; }
            // Si la moneda del asiento es dólar y trae el tipo de cambio, se convierten los valores.
            var factor = 1m;
            // Only MONEDA "D" is converted, and only when TC is positive. Example: TC 3.75 and
            // DEBE 100 give Debe 375. A zero or negative TC leaves the factor at 1, so amounts
            // stay as stored. Debe, Haber, Igv and Neto are all scaled by the same factor.
            if (Str(reader, moneda).Equals("D", StringComparison.OrdinalIgnoreCase))
            {
                var fc = Dec(reader, tc);
                if (fc > 0) { factor = fc; }
            }
            // Fecha keeps only the date part, and Tl is upper-cased so later comparisons need not
            // care about case.
            rows.Add(new VouRow
            {
                Fecha = fecha0.Value.Date,
                Mesv = mesv0,
                T = Str(reader, t),
                Vou = Str(reader, vou),
                Cuenta = Str(reader, cuenta),
                Debe = Dec(reader, debe) * factor,
                Haber = Dec(reader, haber) * factor,
                Doc = Str(reader, doc), Numero = Str(reader, numero), Rut = Str(reader, rut),
                Tl = Str(reader, tl).ToUpperInvariant(), Igv = Dec(reader, igv) * factor,
                Neto = netos.Sum(i => Dec(reader, i)) * factor
            });
        }
        return rows;
        // The local function reads the column map built above, so it must only be called after
        // that map is filled.
        int Ord(string name) => map.TryGetValue(name, out var o) ? o : -1;
    }

    /// <summary>Código y su descripción: primera y segunda columna de la consulta.</summary>
    private static async Task<Dictionary<string, string>> ReadNamesAsync(FenrinoConnection connection,
        string sql, CancellationToken ct)
    {
        // Keys ignore case; when a code repeats, the last row's description wins, and rows with an
        // empty code are skipped.
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            await using var command = connection.CreateCommand(sql);
            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                var code = Str(reader, 0);
                if (code.Length > 0) { names[code] = Str(reader, 1); }
            }
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Any failure except cancellation is logged as a warning and the method returns the
            // entries read so far, possibly none. Cancellation still propagates to the caller.
            Log.Warning(error, "Reportes: no se pudo leer {Sql}", sql);
        }
        return names;
    }
}
