using Solvedex.Application.Reports;
using Solvedex.Persistence.CompanyDb;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.Reports;

/// <summary>
/// Reportes del módulo Integración FENRINO —Central de Integración (CdI)—. A diferencia
/// de los reportes de la app nativa, los datos están en la base de la EMPRESA
/// (integration_* y fenrino_*): se abre aparte con el <see cref="CompanyDbFactory"/>.
///
/// Read-only e idempotente: no modifica nada y se puede correr todas las veces que se
/// quiera. Son reportes de seguimiento, no contables oficiales.
/// </summary>
public sealed partial class ReportService : IReportService
{
    private async Task<ReportResult> BankReconciliationAsync(
        ReportDefinition d, ReportFilter f, CancellationToken ct = default)
    {
        // The company database is opened per call and disposed on return; every query below uses
        // this context.
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, ct);

        var accounts = (await LoadAccountsAsync(db, ct))
            .Where(a => f.BankAccountId == null || a.Id == f.BankAccountId)
            .ToList();
        var ids = accounts.Select(a => a.Id).ToHashSet();
        // The period filter is applied by LoadTransactionsAsync; movements of other accounts are
        // then dropped, so every total covers the chosen accounts only.
        var txs = (await LoadTransactionsAsync(db, f.From, f.To, ct))
            .Where(t => ids.Contains(t.AccountId))
            .ToList();

        // Order matters: index 3 is Enviados and index 4 Con error for Ratio and the KPIs, index 0
        // is Por trabajar, and colors pair with buckets by position.
        var buckets = new[] { "Por trabajar", "Vinculados", "En cola", "Enviados", "Con error" };
        var colors = new[] { Amber, Sky, Purple, Green, Red };

        var r = new ReportResult { Title = d.Title };
        r.AddColumn("Cuenta");
        r.AddColumn("Moneda");
        r.AddColumn("Movimientos", ReportColumnKind.Integer);
        foreach (var b in buckets) r.AddColumn(b, ReportColumnKind.Integer);
        r.AddColumn("% enviado", ReportColumnKind.Percent);

        var categories = new List<string>();
        var perBucket = buckets.ToDictionary(b => b, _ => new List<double>());

        // Por cuenta, desde los propios importados: cada FENRINO alimenta su cuenta.
        foreach (var a in accounts)
        {
            var mine = txs.Where(t => t.AccountId == a.Id).ToList();
            // Accounts without movements in the period get no row and no chart category, so
            // categories and each per-bucket list stay aligned by index.
            if (mine.Count == 0) continue;

            // Each movement counts in the single bucket whose label equals TxLabel(t.Status), so TxLabel
            // must return these exact strings; any other value falls in no column and the buckets
            // then sum to less than Movimientos.
            var counts = buckets.Select(x => mine.Count(t => TxLabel(t.Status) == x))
                .ToArray();
            r.Rows.Add(
            [
                a.ShortLabel,
                CurrencyName(a.Currency),
                mine.Count,
                .. counts.Cast<object>(),
                Ratio(counts[3], mine.Count)
            ]);
            categories.Add(a.ShortLabel);
            for (var i = 0; i < buckets.Length; i++)
                perBucket[buckets[i]].Add(counts[i]);
        }

        // Totals are recounted over all filtered movements, not summed from the rows; they agree
        // because every movement belongs to exactly one account and accounts with zero
        // movements add nothing.
        var totals = buckets.Select(b => txs.Count(t => TxLabel(t.Status) == b)).ToArray();
        // Moneda is left null because the total mixes currencies.
        r.Totals = ["Total", null, txs.Count, .. totals.Cast<object>(), Ratio(totals[3], txs.Count)];

        // Indicadores: lo que hay que destrabar (por trabajar / con error) y lo logrado.
        r.Kpis.Add(new ReportKpi("Movimientos", txs.Count.ToString("N0", Es), $"{r.Rows.Count} cuenta(s)", ReportTone.Normal));
        r.Kpis.Add(new ReportKpi("Por trabajar", totals[0].ToString("N0", Es),
            "importados sin vincular", totals[0] > 0 ? ReportTone.Warning : ReportTone.Good));
        r.Kpis.Add(new ReportKpi("Enviados a FENRINO", Percent(Ratio(totals[3], txs.Count)),
            $"{totals[3]:N0} movimientos", ReportTone.Good));
        r.Kpis.Add(new ReportKpi("Con error", totals[4].ToString("N0", Es), null,
            totals[4] > 0 ? ReportTone.Danger : ReportTone.Normal));

        // Una barra por cuenta y, dentro de cada una, segmentada por estado: muestra de
        // un vistazo el avance de destrabe y cuánto ya se envió.
        r.Charts.Add(new ReportChart
        {
            Title = "Movimientos por estado y cuenta",
            Kind = ReportChartKind.StackedBar,
            IsMoney = false,
            Categories = categories.ToArray(),
            Series = buckets.Select((b, i) => new ReportSeries(b, [.. perBucket[b]], colors[i])).ToList()
        });

        // Distribución general: estado de todos los movimientos del período.
        r.Charts.Add(new ReportChart
        {
            Title = "Estado de todos los movimientos",
            Kind = ReportChartKind.Donut,
            IsMoney = false,
            Categories = buckets,
            Series = [new ReportSeries("Movimientos", totals.Select(x => (double)x).ToArray(), null, false)]
        });

        r.Notes.Add("Por trabajar = importados sin vincular ni regla; Vinculados = con documento o regla, " +
                    "aún sin preparar; En cola = asiento preparado en la Cola de Integración; " +
                    "Enviados = ya escritos en FENRINO.");
        return r;
    }
}
