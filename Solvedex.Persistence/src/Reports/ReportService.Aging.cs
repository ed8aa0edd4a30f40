/*
 * Builds the receivables or payables aging report for the current company as of the filter's end
 * date. Open documents are loaded, filtered to those issued by the cut-off date, and grouped into
 * one row per party. Each row spreads its balances over the aging buckets. Totals, KPIs, two
 * charts, a note and a subtitle are then filled from the same bucket arrays. The company database
 * context is opened at the start and disposed at the end, even when an error occurs.
 */
using Solvedex.Application.Reports;
using Solvedex.Domain.Entities;
using Solvedex.Persistence.CompanyDb;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.Reports;

public sealed partial class ReportService : IReportService
{
    // ════════════════════════════════════════════════════════════════════════
    // 1) CUENTAS POR COBRAR / PAGAR — antigüedad de saldos (aging)
    // ════════════════════════════════════════════════════════════════════════

    private async Task<ReportResult> AgingAsync(ReportDefinition d, ReportFilter f, bool receivable, CancellationToken ct)
    {
        var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, ct);
        try
        {
            // Only the date part of the filter's end is used, so any time of day on that date is
            // ignored.
            DateTime asOf = f.To.Date;

            // A document without an issue date counts as issued on the cut-off date, so it is
            // always kept.
            var docs = (await LoadOpenDocsAsync(db, receivable, ct))
                .Where(x => (x.Issue ?? asOf) <= asOf)
                .ToList();

            string who = receivable ? "Cliente" : "Proveedor";
            var r = new ReportResult { Title = d.Title };
            r.AddColumn(who, ReportColumnKind.Text);
            r.AddColumn("Código / RUC", ReportColumnKind.Text);
            r.AddColumn("Documentos", ReportColumnKind.Number);
            foreach (string b in AgingBuckets)
                r.AddColumn(b, ReportColumnKind.Money);
            r.AddColumn("Total vencido", ReportColumnKind.Money);
            r.AddColumn("Saldo total", ReportColumnKind.Money);

            // Un renglón por cliente / proveedor.
            var rows = docs
                .GroupBy(x => x.PartyCode.Length > 0 ? x.PartyCode : x.PartyName)
                .Select(g =>
                {
                    // Index 0 is the not-yet-due bucket, and every later index counts as overdue.
                    // For example, balances of 100 at index 0 and 50 at index 2 give overdue 50
                    // and total 150.
                    var amounts = new decimal[AgingBuckets.Length];
                    foreach (var doc in g)
                        amounts[AgingIndex(doc, asOf)] += doc.Balance;
                    // Name and code come from the first document in the group. Parties with an
                    // empty code are grouped by name instead.
                    return (
                        name: g.First().PartyName,
                        code: g.First().PartyCode,
                        count: g.Count(),
                        amounts,
                        overdue: amounts.Skip(1).Sum(),
                        total: amounts.Sum());
                })
                .OrderByDescending(p => p.total)
                .ToList();

            foreach (var p in rows)
            {
                // The cell order must match the columns added above: party, code, count, one cell
                // per bucket, overdue, total.
                var cells = new List<object>
                {
                    p.name, p.code, p.count,
                };
                cells.AddRange(p.amounts.Cast<object>());
                cells.Add(p.overdue);
                cells.Add(p.total);
                r.Rows.Add(cells.ToArray());
            }

            // Totales por antigüedad sobre todos los documentos.
            var agingTotals = new decimal[AgingBuckets.Length];
            // These totals come straight from the documents, so they equal the sum of the party
            // rows.
            foreach (var doc in docs)
                agingTotals[AgingIndex(doc, asOf)] += doc.Balance;

            decimal total = agingTotals.Sum();
            decimal overdue = agingTotals.Skip(1).Sum();
            // The code column has no total, so that cell is left null.
            var totalRow = new List<object> { "Total", null!, docs.Count };
            totalRow.AddRange(agingTotals.Cast<object>());
            totalRow.Add(overdue);
            totalRow.Add(total);
            r.Totals = totalRow.ToArray();

            string symbol = Symbol(f.Currency);
            r.Kpis.Add(new ReportKpi("Saldo pendiente", Money(total, symbol),
                $"{docs.Count:N0} documento(s)", ReportTone.Accent));
            r.Kpis.Add(new ReportKpi("Vencido", Money(overdue, symbol),
                $"{Percent(Ratio(overdue, total))} del saldo", overdue > 0 ? ReportTone.Bad : ReportTone.Good));
            // Bucket index 4 is the one reported as over 90 days. The code assumes the bucket list
            // has at least five entries.
            r.Kpis.Add(new ReportKpi("Más de 90 días", Money(agingTotals[4], symbol), null,
                agingTotals[4] > 0 ? ReportTone.Warn : ReportTone.Neutral));
            r.Kpis.Add(new ReportKpi(receivable ? "Clientes con saldo" : "Proveedores con saldo",
                rows.Count.ToString("N0", Es), null, ReportTone.Neutral));

            r.Charts.Add(new ReportChart
            {
                Title = "Saldo por antigüedad",
                Kind = ReportChartKind.Bar,
                Categories = AgingBuckets,
                Series = [new ReportSeries("Saldo", agingTotals.Select(x => (double)x).ToArray(), receivable ? Blue : Purple, false)],
            });
            // TopN is forced into the range 5 to 20, so 0 becomes 5 and 50 becomes 20. The rows
            // are already sorted by total, which makes these the largest balances.
            var top = rows.Take(Math.Clamp(f.TopN, 5, 20)).ToList();
            r.Charts.Add(new ReportChart
            {
                Title = receivable ? "Clientes con mayor saldo" : "Proveedores con mayor saldo",
                Kind = ReportChartKind.Stacked,
                Categories = top.Select(p => Shorten(p.name, 34)).ToArray(),
                Series =
                [
                    new ReportSeries("Por vencer", top.Select(p => (double)p.amounts[0]).ToArray(), Green, false),
                    new ReportSeries("Vencido", top.Select(p => (double)p.overdue).ToArray(), Red, false),
                ],
            });

            r.Notes.Add(receivable
                ? "Saldos de Contabilidad → Cuentas por Cobrar (leídos de FENRINO). Sin fecha de vencimiento se usa la de emisión."
                : "Saldos de Contabilidad → Cuentas por Pagar (leídos de FENRINO). Sin fecha de vencimiento se usa la de emisión.");
            r.Subtitle = $"Fecha de corte {asOf:dd/MM/yyyy} · {CurrencyName(f.Currency)}";
            return r;
        }
        finally
        {
            // The context is disposed here so it is released on both normal return and exceptions.
            if (db != null)
                await db.DisposeAsync();
        }
    }
}
