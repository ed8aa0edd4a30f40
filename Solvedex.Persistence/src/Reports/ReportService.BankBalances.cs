/*
 * Builds a bank report per account for the filter currency. It keeps only accounts in that
 * currency and sums the credits and debits of their transactions in the period. Each account's
 * statement balance comes from its newest transaction that carries a balance up to the end date. A
 * single loop over the accounts fills the table rows and the chart series together, so chart
 * categories follow row order. Totals and KPIs are then taken from the whole transaction list and
 * the accumulated balance total.
 */
using Solvedex.Application.Reports;
using Solvedex.Domain.Entities;
using Solvedex.Persistence.CompanyDb;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.Reports;

public sealed partial class ReportService : IReportService
{
    /// <summary>Informe de movimientos bancarios por cuenta.</summary>
    private async Task<ReportResult> BankBalancesAsync(
        ReportDefinition d, ReportFilter f, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, ct);

        // ── Bancos y cuentas ──
        var accounts = (await LoadAccountsAsync(db, ct))
            .Where(a => a.Currency == f.Currency)
            .ToList();
        // The set of account ids limits both the period transactions and the balance rows to
        // accounts in the filter currency.
        var accountIds = accounts.Select(a => a.Id).ToHashSet();

        // ── Movimientos del periodo de las cuentas filtradas ──
        var txs = (await LoadTransactionsAsync(db, f.From, f.To, ct))
            .Where(t => accountIds.Contains(t.AccountId))
            .ToList();

        // Última transacción con saldo ≤ «Hasta» de cada cuenta: ese es su saldo
        // según extracto.
        var end = f.To.Date.AddDays(1);
        // Rows dated before the start date count too, so an account with no movement in the period
        // can still show a balance. Same-date rows are ordered by CreatedAt and then SourceRow,
        // with a missing SourceRow counting as 0. Rows from other accounts are loaded first and
        // dropped in memory.
        var lastBy = (await db.BankTransactions
                .Where(t => t.TransactionDate < end && t.Balance != null)
                .Select(t => new
                {
                    t.BankAccountId, t.TransactionDate, t.Balance,
                    t.CreatedAt, t.SourceRow
                })
                .ToListAsync(ct))
            .Where(t => accountIds.Contains(t.BankAccountId))
            .GroupBy(t => t.BankAccountId)
            .ToDictionary(
                g => g.Key,
                g => g.OrderByDescending(b => b.TransactionDate)
                    .ThenByDescending(b => b.CreatedAt)
                    .ThenByDescending(b => b.SourceRow ?? 0)
                    .First());

        var r = new ReportResult { Title = d.Title };
        r.AddColumn("Banco",                ReportColumnKind.Text);
        r.AddColumn("Cuenta",               ReportColumnKind.Text);
        r.AddColumn("N.º de cuenta",        ReportColumnKind.Text);
        r.AddColumn("Movimientos",          ReportColumnKind.Integer);
        r.AddColumn("Ingresos",             ReportColumnKind.Money);
        r.AddColumn("Egresos",              ReportColumnKind.Money);
        r.AddColumn("Neto del periodo",     ReportColumnKind.Money);
        r.AddColumn("Saldo según extracto", ReportColumnKind.Money);
        r.AddColumn("Fecha del saldo",      ReportColumnKind.Date);

        // Los datos de los gráficos se arman junto con las filas
        decimal saldoTotal = 0;
        var cats   = new List<string>();
        var saldos = new List<double>();
        var income = new List<double>();
        var expen  = new List<double>();

        foreach (var a in accounts)
        {
            var rows = txs.Where(t => t.AccountId == a.Id).ToList();
            var cr = rows.Sum(t => t.Credit);
            var dr = rows.Sum(t => t.Debit);

            // When an account has no balance row, TryGetValue leaves last null, so the balance and
            // its date are null.
            lastBy.TryGetValue(a.Id, out var last);
            var balance = last?.Balance;

            // Sin movimientos y sin saldo de extracto no aporta nada: fuera.
            if (rows.Count == 0 && balance is null) continue;

            // The balance total only adds accounts that pass the skip check and have a balance.
            if (balance is not null) saldoTotal += balance.Value;

            r.Rows.Add(new object?[] { a.BankName, a.Alias, a.Number,
                rows.Count, cr, dr, cr - dr, balance, last?.TransactionDate });
            cats.Add(a.ShortLabel);
            // In the chart a missing balance is plotted as 0, while the table row keeps it null.
            saldos.Add((double)(balance ?? 0));
            income.Add((double)cr);
            expen.Add((double)dr);
        }

        // Skipped accounts have no transactions, so these sums match the row sums.
        var totIn  = txs.Sum(t => t.Credit);
        var totOut = txs.Sum(t => t.Debit);
        r.Totals = new object?[] { "Total", null, null,
            txs.Count, totIn, totOut, totIn - totOut, saldoTotal, null };

        var ccy = Symbol(f.Currency);
        r.Kpis.Add(new ReportKpi("Saldo total según extractos", Money(saldoTotal, ccy),
            $"al {f.To:dd/MM/yyyy}", ReportTone.Info));
        r.Kpis.Add(new ReportKpi("Ingresos del periodo", Money(totIn, ccy),
            null, ReportTone.Positive));
        r.Kpis.Add(new ReportKpi("Egresos del periodo", Money(totOut, ccy),
            null, ReportTone.Negative));
        // Accounts with a balance but no movement count as active here, because this counts rows.
        r.Kpis.Add(new ReportKpi("Cuentas con actividad", r.Rows.Count.ToString("N0", Es),
            $"de {accounts.Count} en {CurrencyName(f.Currency)}", ReportTone.Neutral));

        r.Charts.Add(new ReportChart
        {
            Title = "Saldo por cuenta", Kind = ReportChartKind.Bar,
            Categories = cats.ToArray(),
            Series = new() { new("Saldo", saldos.ToArray(), Blue) }
        });
        r.Charts.Add(new ReportChart
        {
            Title = "Ingresos y egresos por cuenta", Kind = ReportChartKind.GroupedBar,
            Categories = cats.ToArray(),
            Series = new()
            {
                new("Ingresos", income.ToArray(), Green),
                new("Egresos",  expen.ToArray(),  Red)
            }
        });

        r.Notes.Add("El saldo es el del último movimiento del extracto que trae "
            + "saldo, hasta la fecha «Hasta».");
        return r;
    }
}
