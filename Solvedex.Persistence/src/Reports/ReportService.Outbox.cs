/*
 * Builds the integration-outbox report from the outbox rows created within the filter's local date
 * range. A single query loads them into memory, and the table rows, KPIs and both charts are all
 * derived from that one list, so every section covers the same rows. The four Spanish status
 * labels must stay in the status enum's numeric order, because the monthly series matches on the
 * number while the totals match on the label text.
 */
using ClosedXML.Excel;
using Solvedex.Application.Integrations;
using Solvedex.Application.Reports;
using Solvedex.Persistence.CompanyDb;
using Microsoft.EntityFrameworkCore;
using System.Data.Common;
using System.Globalization;

namespace Solvedex.Persistence.Reports;

public sealed partial class ReportService : IReportService
{
    private async Task<ReportResult> OutboxAsync(ReportDefinition d, ReportFilter f, CancellationToken ct)
    {
        // The database context is opened for the current company and disposed when the method
        // returns.
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, ct);

        // Whole local days are converted to UTC bounds, and the end bound is exclusive, so the
        // full To day is included. For example, From = To = 5 Mar gives the range from 5 Mar 00:00
        // local up to, but not including, 6 Mar 00:00 local.
        var start = DateTime.SpecifyKind(f.From.Date, DateTimeKind.Local).ToUniversalTime();
        var end = DateTime.SpecifyKind(f.To.Date.AddDays(1), DateTimeKind.Local).ToUniversalTime();

        var items = await db.IntegrationOutboxes
            .Where(o => o.CreatedAt >= start && o.CreatedAt < end)
            .Select(o => new
            {
                CreatedAt = o.CreatedAt,
                o.Status,
                o.Description,
                o.ExternalVou,
                o.ErrorMessage,
                o.SentAt
            })
            .ToListAsync(ct);

        // Positions 0 to 3 are read below as pending, sent, error and cancelled, and colors must
        // line up with them index by index.
        var statusLabels = new[] { "Pendiente", "Enviado", "Con error", "Cancelado" };
        var colors = new[] { Amber, Green, Red, Gray };

        var r = new ReportResult { Title = d.Title };

        r.AddColumn("Preparado el", ReportColumnKind.DateTime);
        r.AddColumn("Descripción");
        r.AddColumn("Estado");
        r.AddColumn("Voucher FENRINO");
        r.AddColumn("Enviado el", ReportColumnKind.DateTime);
        r.AddColumn("Error");

        // Ordering happens in memory after the query, so the newest row appears first in the
        // table.
        foreach (var o in items.OrderByDescending(x => x.CreatedAt))
        {
            r.Rows.Add(new object[]
            {
                ToLocal(o.CreatedAt),
                o.Description,
                OutboxLabel(o.Status),
                o.ExternalVou?.ToString(CultureInfo.InvariantCulture),
                o.SentAt is null ? null : ToLocal(o.SentAt.Value),
                o.ErrorMessage
            });
        }

        // Serie mensual por estado.
        var months = Months(f.From, f.To);
        var monthNames = months.Select(m => new DateTime(m.Year, m.Month, 1).ToString("MMM yyyy", Es)).ToArray();
        // Each series counts the rows whose local creation month matches and whose numeric status
        // equals the label's index, so a status outside 0 to 3 is charted in no series.
        var series = statusLabels
            .Select((name, si) => new ReportSeries(name, months
                .Select(m => (double)items.Count(o => ToLocal(o.CreatedAt).Year == m.Year && ToLocal(o.CreatedAt).Month == m.Month && (int)o.Status == si))
                .ToArray(), colors[si]))
            .ToList();

        // This counts rows by comparing label text, so a row whose OutboxLabel result is not one
        // of the four labels is left out of every count.
        var counts = statusLabels.Select(name => items.Count(o => OutboxLabel(o.Status) == name)).ToArray();

        r.Kpis.Add(new ReportKpi("Asientos preparados", items.Count.ToString("N0", Es)));
        // The sent percentage uses all loaded rows as its base, including the cancelled ones.
        r.Kpis.Add(new ReportKpi("Enviados", counts[1].ToString("N0", Es),
            Percent(Ratio(counts[1], items.Count)), ReportTone.Good));
        r.Kpis.Add(new ReportKpi("Pendientes", counts[0].ToString("N0", Es), null,
            counts[0] > 0 ? ReportTone.Warning : ReportTone.Normal));
        r.Kpis.Add(new ReportKpi("Con error", counts[2].ToString("N0", Es), null,
            counts[2] > 0 ? ReportTone.Bad : ReportTone.Normal));

        r.Charts.Add(new ReportChart
        {
            Title = "Asientos por mes y estado",
            Kind = ReportChartKind.Column,
            IsMoney = false,
            Categories = monthNames,
            Series = series
        });
        r.Charts.Add(new ReportChart
        {
            Title = "Estado de los asientos",
            Kind = ReportChartKind.Donut,
            IsMoney = false,
            Categories = statusLabels,
            Series = new List<ReportSeries> { new("Asientos", counts.Select(c => (double)c).ToArray(), null) }
        });

        r.Notes.Add("Asientos de Bancos preparados en la Cola de Integración en el periodo (por fecha de preparación).");
        return r;
    }
}
