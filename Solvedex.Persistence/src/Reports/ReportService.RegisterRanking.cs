/*
 * Builds a customer ranking from the sales register, or a supplier ranking from the purchase
 * register, for the filter period. Voucher rows and the RUT-to-name map are read on one FENRINO
 * connection, filtered to register documents, and grouped per RUT. The groups, sorted by total,
 * then feed the table rows, the totals row, the KPIs, three charts and a closing note.
 */
using Solvedex.Application.Integrations;
using Solvedex.Application.Reports;

namespace Solvedex.Persistence.Reports;

public sealed partial class ReportService : IReportService
{
    private async Task<ReportResult> RegisterRankingAsync(ReportDefinition d, ReportFilter f, bool sales, CancellationToken ct)
    {
        List<VouRow> rows;
        Dictionary<string, string> names;
        // The connection is disposed before any grouping, so everything after this block works in
        // memory.
        await using (var c = await OpenFenrinoAsync(ct))
        {
            rows  = await ReadVouAsync(c, f.From, f.To, ct);
            names = await ReadNamesAsync(c, "SELECT RUT, RS FROM mdh_pc", ct);
        }
        var docs = RegisterDocs(rows, sales ? "V" : "C");

        var who   = sales ? "Cliente" : "Proveedor";
        // Groups are ordered by total descending, so every Take below picks the largest customers
        // or suppliers. When the RUT has no row in mdh_pc, the RUT itself stands for the name.
        var groups = docs.GroupBy(x => x.Rut)
                         .Select(g => (rut: g.Key, name: names.GetValueOrDefault(g.Key, g.Key),
                                       count: g.Count(), net: g.Sum(x => x.Neto), igv: g.Sum(x => x.Igv),
                                       tot: g.Sum(x => x.Neto + x.Igv), last: g.Max(x => x.Fecha)))
                         .OrderByDescending(x => x.tot)
                         .ToList();
        // Equal to the sum of Neto + Igv over all docs, and used as the denominator for every
        // share.
        var total = groups.Sum(x => x.tot);

        var result = new ReportResult { Title = d.Title };
        result.AddColumn("#", ReportColumnKind.Integer);
        result.AddColumn(who, ReportColumnKind.Text);
        result.AddColumn("RUC / DNI", ReportColumnKind.Text);
        result.AddColumn("Comprobantes", ReportColumnKind.Integer);
        result.AddColumn("Valor", ReportColumnKind.Money);
        result.AddColumn("IGV", ReportColumnKind.Money);
        result.AddColumn("Total", ReportColumnKind.Money);
        result.AddColumn("Participación", ReportColumnKind.Percent);
        result.AddColumn("Última fecha", ReportColumnKind.Date);

        var i = 0;
        // Ranks run 1..n in table order; OrderByDescending is stable, so tied totals keep their
        // first-seen order.
        foreach (var r in groups)
            result.Rows.Add(new object[] { ++i, r.name, r.rut, r.count, r.net, r.igv, r.tot, Ratio(r.tot, total), r.last! });
        // Nine entries, one per column; the share column shows 1 (100%) unless the period total is
        // zero, in which case it shows 0.
        result.Totals = new object?[] { null, "Total", null, docs.Count, docs.Sum(x => x.Neto), docs.Sum(x => x.Igv), total, total == 0 ? 0m : 1m, null };

        // With fewer than five groups this sums all of them, giving a 100% concentration.
        var top5 = groups.Take(5).Sum(x => x.tot);
        result.Kpis.Add(new ReportKpi(sales ? "Ventas del periodo" : "Compras del periodo",
                                      Money(total, "S/"), $"{docs.Count:N0} comprobantes", ReportTone.Good));
        result.Kpis.Add(new ReportKpi(sales ? "Clientes" : "Proveedores", groups.Count.ToString("N0", Es)));
        // Example: a total of 1500 over 3 documents gives 500; with no documents it shows 0.
        result.Kpis.Add(new ReportKpi("Importe promedio",
                                      Money(docs.Count > 0 ? total / docs.Count : 0, "S/"), "por comprobante"));
        // Tone turns Warning when the top five exceed 60%, e.g. 700 of 1000 gives 0.7.
        result.Kpis.Add(new ReportKpi("Concentración top 5",
                                      Percent(Ratio(top5, total)),
                                      groups.Count > 0 ? "principal: " + Shorten(groups[0].name, 30) : null,
                                      Ratio(top5, total) > 0.6m ? ReportTone.Warning : ReportTone.Neutral));

        // TopN is clamped, so 0 becomes 3 and 80 becomes 50; with fewer groups Take returns fewer,
        // which is why the title uses top.Count.
        var top = groups.Take(Math.Clamp(f.TopN, 3, 50)).ToList();
        result.Charts.Add(new ReportChart
        {
            Title      = $"Los {top.Count} {(sales ? "clientes" : "proveedores")} principales",
            Kind       = ReportChartKind.Bars,
            Categories = top.Select(x => Shorten(x.name, 34)).ToArray(),
            Series     = new List<ReportSeries>
            {
                new("Total", top.Select(x => (double)x.tot).ToArray(), sales ? Blue : Amber)
            }
        });

        // Participación de los cinco principales y el resto.
        var cat  = groups.Take(5).Select(x => Shorten(x.name, 28)).ToList();
        var part = groups.Take(5).Select(x => (double)x.tot).ToList();
        // With 8 groups the doughnut gets five slices plus "Otros" holding the sum of the
        // remaining three; with five or fewer there is no "Otros" slice.
        if (groups.Count > 5) { cat.Add("Otros"); part.Add((double)groups.Skip(5).Sum(x => x.tot)); }
        result.Charts.Add(new ReportChart
        {
            Title = "Participación", Kind = ReportChartKind.Doughnut,
            Categories = cat.ToArray(), Series = new List<ReportSeries> { new("Total", part.ToArray()) }
        });

        // Evolución mensual.
        var months = Months(f.From, f.To);
        // Each month sums Neto + Igv of docs with the same year and month, so a month with no
        // documents plots as 0.
        result.Charts.Add(new ReportChart
        {
            Title = sales ? "Ventas por mes" : "Compras por mes", Kind = ReportChartKind.Line,
            Categories = months.Select(m => MonthLabel(m.Year, m.Month)).ToArray(),
            Series = new List<ReportSeries>
            {
                new("Total", months.Select(m => docs
                        .Where(x => x.Fecha.Year == m.Year && x.Fecha.Month == m.Month).Sum(x => (double)(x.Neto + x.Igv))).ToArray(),
                    sales ? Blue : Amber)
            }
        });

        result.Notes.Add($"Registro de {(sales ? "ventas (TL = V)" : "compras (TL = C)")} de FENRINO, " +
                         "con IGV y en soles. Las notas de crédito restan.");
        return result;
    }
}
