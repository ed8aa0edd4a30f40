/*
 * Builds a cash-flow projection report of open receivables and payables bucketed by due date, and
 * supplies shared helpers for currency, number and date formatting, filter captions, the company
 * RUC lookup and reading IGV voucher rows. DueProjectionAsync opens a company database, loads open
 * documents for both sides and feeds them through a local period function that fills table rows,
 * chart series and a running net together, so rows and charts stay aligned index by index. The
 * formatting helpers are internal statics reused by the other parts of ReportService.
 * ReadIgvRowsAsync maps reader columns by name and splits each voucher line into register rows and
 * IGV account lines.
 */
using Solvedex.Domain.Entities;
using Solvedex.Persistence.Reports;

namespace Solvedex.Persistence.Reports
{
    using System.Data;
    using DocumentFormat.OpenXml;
    using DocumentFormat.OpenXml.Packaging;
    using DocumentFormat.OpenXml.Spreadsheet;
    using System.Text.Json;
    using ClosedXML.Excel;
    using Solvedex.Application;
    using Solvedex.Application.Reports;
    using Solvedex.Domain.Interfaces;
    using Solvedex.Persistence.CompanyDb;
    using Solvedex.Persistence.Master;
    using Solvedex.Persistence.Routing;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.Extensions.Configuration;
    using Serilog;
    using ExcelCell = DocumentFormat.OpenXml.Spreadsheet.Cell;

    public sealed partial class ReportService : IReportService
    {
        /// <summary>
        /// Maps a document to an aging bucket by days past due as of asOf: 0 for no due date or not
        /// yet due, 1 for 1–30, 2 for 31–60, 3 for 61–90 and 4 beyond. For example, 45 days past
        /// due falls in bucket 2.
        /// </summary>
        private static int AgingIndex(OpenDoc doc, DateTime asOf)
        {
            var date = doc.EffectiveDue;
            if (date is null)
            {
                return 0;
            }
            var days = (asOf.Date - date.Value.Date).Days;
            if (days <= 0)
            {
                return 0;
            }
            if (days <= 30)
            {
                return 1;
            }
            if (days <= 60)
            {
                return 2;
            }
            if (days <= 90)
            {
                return 3;
            }
            return 4;
        }

        private async Task<ReportResult> DueProjectionAsync(ReportDefinition d, ReportFilter f, CancellationToken ct)
        {
            // The company database is created per call, and the finally block disposes it even
            // when loading or building the report throws.
            var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, ct);
            try
            {
                // Time of day is dropped so every due-date comparison below works on whole days.
                var asOf = f.To.Date;
                // Only documents in the filter currency are kept, so amounts are never mixed
                // across currencies.
                var receivable = (await LoadOpenDocsAsync(db, true, ct)).Where(x => x.Currency == f.Currency).ToList();
                var payable = (await LoadOpenDocsAsync(db, false, ct)).Where(x => x.Currency == f.Currency).ToList();

                var report = new ReportResult { Title = d.Title };
                report.AddColumn("Periodo", ReportColumnKind.Text);
                report.AddColumn("Desde", ReportColumnKind.Date);
                report.AddColumn("Hasta", ReportColumnKind.Date);
                report.AddColumn("Por cobrar", ReportColumnKind.Money);
                report.AddColumn("Por pagar", ReportColumnKind.Money);
                report.AddColumn("Neto", ReportColumnKind.Money);
                report.AddColumn("Neto acumulado", ReportColumnKind.Money);

                var labels = new List<string>();
                var inflow = new List<double>();
                var outflow = new List<double>();
                var cumulative = new List<double>();
                // Running net carried across calls to AddPeriod, so periods must be added in
                // chronological order for the cumulative column to make sense.
                var running = 0m;

                void AddPeriod(string label, DateTime? from, DateTime? to)
                {
                    // Default sums cover overdue items, meaning due before asOf or with no due
                    // date at all; they are used only when from is null, which is the "Vencido"
                    // row.
                    var cobrar = receivable.Where(x => x.EffectiveDue is null || (x.EffectiveDue.Value.Date < asOf)).Sum(x => x.Balance);
                    var pagar = payable.Where(x => x.EffectiveDue is null || (x.EffectiveDue.Value.Date < asOf)).Sum(x => x.Balance);
                    if (from is not null)
                    {
                        // With a start date the range is inclusive at both ends, and a null end
                        // leaves it open, as the final "Después" row uses.
                        cobrar = receivable.Where(x => x.EffectiveDue is not null && x.EffectiveDue.Value.Date >= from.Value.Date && (to is null || x.EffectiveDue.Value.Date <= to.Value.Date)).Sum(x => x.Balance);
                        pagar = payable.Where(x => x.EffectiveDue is not null && x.EffectiveDue.Value.Date >= from.Value.Date && (to is null || x.EffectiveDue.Value.Date <= to.Value.Date)).Sum(x => x.Balance);
                    }

                    var net = cobrar - pagar;
                    running += net;
                    labels.Add(label);
                    // Parallel lists hold the same values as doubles for the charts; index 0 is
                    // always the overdue row.
                    inflow.Add((double)cobrar);
                    outflow.Add((double)pagar);
                    cumulative.Add((double)running);
                    report.Rows.Add(new object?[] { label, from, to, cobrar, pagar, net, running });
                }

                // The end date asOf-1 is only displayed, because a null start makes AddPeriod use
                // the overdue default sums.
                AddPeriod("Vencido", null, asOf.AddDays(-1));
                for (var week = 0; week < 12; week++)
                {
                    // Week n covers asOf+7n through asOf+7n+6; for example, index 2 runs from
                    // asOf+14 to asOf+20, and the last week ends on asOf+83.
                    var start = asOf.AddDays(week * 7);
                    AddPeriod($"Semana {week + 1}", start, start.AddDays(6));
                }
                // Starts on asOf+84, the day after the twelfth week, so no due date is counted
                // twice.
                AddPeriod("Después", asOf.AddDays(7 * 12), null);

                var pending = receivable.Sum(x => x.Balance);
                var payableTotal = payable.Sum(x => x.Balance);
                // Totals sum every open balance, overdue items included; the cumulative column is
                // left empty here.
                report.Totals = new object?[] { "Total", null, null, pending, payableTotal, pending - payableTotal, null };
                // The window [asOf, asOf+84) is exactly the span of the twelve weekly rows, so
                // these KPIs match the sum of those rows.
                var pendingWindow = receivable.Where(x => x.EffectiveDue is not null && x.EffectiveDue.Value.Date >= asOf && x.EffectiveDue.Value.Date < asOf.AddDays(7 * 12)).Sum(x => x.Balance);
                var payableWindow = payable.Where(x => x.EffectiveDue is not null && x.EffectiveDue.Value.Date >= asOf && x.EffectiveDue.Value.Date < asOf.AddDays(7 * 12)).Sum(x => x.Balance);
                var symbol = Symbol(f.Currency);
                report.Kpis.Add(new ReportKpi("Por cobrar (12 semanas)", Money(pendingWindow, symbol), null, ReportTone.Positive));
                report.Kpis.Add(new ReportKpi("Por pagar (12 semanas)", Money(payableWindow, symbol), null, ReportTone.Negative));
                report.Kpis.Add(new ReportKpi("Neto (12 semanas)", Money(pendingWindow - payableWindow, symbol), null, pendingWindow >= payableWindow ? ReportTone.Positive : ReportTone.Negative));
                // Index 0 is the overdue row added first, so this KPI reports overdue receivables
                // minus overdue payables.
                var net = (decimal)(inflow[0] - outflow[0]);
                report.Kpis.Add(new ReportKpi("Vencido neto", Money(net, symbol), $"cobrar {Money((decimal)inflow[0], symbol)} · pagar {Money((decimal)outflow[0], symbol)}", ReportTone.Warning));

                report.Charts.Add(new ReportChart
                {
                    Title = "Por cobrar y por pagar",
                    Kind = ReportChartKind.Column,
                    Categories = [.. labels],
                    Series =
                    [
                        new("Por cobrar", [.. inflow], Green, false),
                        new("Por pagar", [.. outflow], Red, false)
                    ]
                });
                report.Charts.Add(new ReportChart
                {
                    Title = "Neto acumulado",
                    Kind = ReportChartKind.Area,
                    Categories = [.. labels],
                    Series = [new("Neto acumulado", [.. cumulative], Blue, false)]
                });
                report.Notes.Add("Saldos pendientes de Cuentas por Cobrar y por Pagar según su fecha de vencimiento (o de emisión si no tiene). No incluye el saldo de bancos.");
                report.Subtitle = $"Desde {asOf:dd/MM/yyyy} · {CurrencyName(f.Currency)}";
                return report;
            }
            finally
            {
                await db.DisposeAsync();
            }
        }

        internal static string NormalizeCurrency(string? code)
        {
            // Null becomes empty before trimming, so any unrecognised or missing code falls
            // through to "PEN".
            var value = (code ?? string.Empty).Trim().ToUpperInvariant();
            return value is "D" or "USD" or "US$" or "$" or "02" or "2" ? "USD" : "PEN";
        }

        /// <summary>
        /// Any value other than "USD" gets the soles symbol.
        /// </summary>
        internal static string Symbol(string currency) => currency == "USD" ? "US$" : "S/";

        internal static string CurrencyName(string currency) => currency == "USD" ? "dólares" : "soles";

        internal static string Money(decimal value, string symbol) => symbol + " " + value.ToString("N2", Es);

        /// <summary>
        /// Scales a ratio to a percentage with one decimal; for example, 0.125 gives 12.5 written
        /// in the Es format followed by " %".
        /// </summary>
        internal static string Percent(decimal ratio) => (ratio * 100m).ToString("N1", Es) + " %";

        /// <summary>
        /// A zero total returns 0 instead of throwing a division error.
        /// </summary>
        internal static decimal Ratio(decimal part, decimal total) => total == 0 ? 0 : part / total;

        internal static string Shorten(string text, int max)
        {
            // Keeps max-1 characters plus an ellipsis so the result fits within max; max must be
            // at least 1 whenever the text is longer than max.
            return text.Length <= max ? text : text[..(max - 1)].TrimEnd() + "…";
        }

        internal static DateTime ToLocal(DateTime value)
        {
            // Values whose Kind is not Local, including Unspecified, are treated as UTC before
            // conversion.
            return value.Kind == DateTimeKind.Local ? value : DateTime.SpecifyKind(value, DateTimeKind.Utc).ToLocalTime();
        }

        /// <summary>
        /// Lists each calendar month from from's month through to's month, inclusive at both ends;
        /// for example, 15 November to 3 February yields four months. A from later than to gives an
        /// empty list.
        /// </summary>
        internal static List<(int Year, int Month)> Months(DateTime from, DateTime to)
        {
            var months = new List<(int, int)>();
            var cursor = new DateTime(from.Year, from.Month, 1);
            var last = new DateTime(to.Year, to.Month, 1);
            // Stops after 120 months so a very wide range cannot produce an unbounded list.
            while (cursor <= last && months.Count < 120)
            {
                months.Add((cursor.Year, cursor.Month));
                cursor = cursor.AddMonths(1);
            }
            return months;
        }

        internal static string MonthLabel(int year, int month)
        {
            // Removes the trailing dot that abbreviated month names may carry, then capitalises
            // the first letter using the Es culture.
            var name = Es.DateTimeFormat.GetAbbreviatedMonthName(month).TrimEnd('.');
            return char.ToUpper(name[0], Es) + name[1..] + " " + year;
        }

        private static string DescribeFilter(ReportDefinition d, ReportFilter f)
        {
            // Each filter flag declared by the definition adds one caption part; with no flags the
            // result is an empty string.
            var parts = new List<string>();
            if (d.Filters.HasFlag(ReportFilterFields.Range))
            {
                parts.Add($"Del {f.From:dd/MM/yyyy} al {f.To:dd/MM/yyyy}");
            }
            if (d.Filters.HasFlag(ReportFilterFields.Cutoff))
            {
                // Cutoff and Period both read f.To, so they describe the end of the selected
                // range.
                parts.Add($"Fecha de corte {f.To:dd/MM/yyyy}");
            }
            if (d.Filters.HasFlag(ReportFilterFields.Period))
            {
                parts.Add("Periodo " + MonthLabel(f.To.Year, f.To.Month));
            }
            if (d.Filters.HasFlag(ReportFilterFields.Currency))
            {
                parts.Add("En " + CurrencyName(f.Currency));
            }
            return string.Join(" · ", parts);
        }

        private async Task<string?> CompanyRucAsync(CancellationToken ct)
        {
            try
            {
                // Reads the master database without tracking, since the entity is only read.
                var company = await _masterDb.Companies.AsNoTracking().FirstOrDefaultAsync(c => c.Id == _companyContext.CompanyId, ct);
                return company?.RUC?.Trim();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log.Warning(ex, "Reportes: no se pudo leer el RUC de la empresa");
                return null;
            }
        }

        private static async Task<(List<VouRow> Register, List<IgvLine> Igv)> ReadIgvRowsAsync(System.Data.Common.DbCommand command, string mesv, CancellationToken ct)
        {
            // Timeout in seconds, set on the caller's command before it runs.
            command.CommandTimeout = 180;
            // mesv must be numeric; a non-numeric value throws here before the query executes.
            var limit = int.Parse(mesv);
            await using var reader = await command.ExecuteReaderAsync(ct);

            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < reader.FieldCount; i++)
            {
                // Column names are matched without regard to case, and the first column with a
                // given name wins.
                map.TryAdd(reader.GetName(i), i);
            }

            // Returns -1 for a missing column; only MESV, CUENTA, DEBE and HABER are checked as
            // required below.
            int Col(string name) => map.TryGetValue(name, out var index) ? index : -1;

            var fecha = Col("FECHA");
            var mesvCol = Col("MESV");
            var t = Col("T");
            var vou = Col("VOU");
            var cuenta = Col("CUENTA");
            var debe = Col("DEBE");
            var haber = Col("HABER");
            var moneda = Col("MONEDA");
            var tc = Col("TC");
            var doc = Col("DOC");
            var numero = Col("NUMERO");
            var rut = Col("RUT");
            var tl = Col("TL");
            var igv = Col("IGV");
            // Every column whose name starts with NETO is collected, and their values are summed
            // into a single Neto per row.
            var netos = map.Where(kv => kv.Key.StartsWith("NETO", StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Value).ToArray();

            if (mesvCol < 0 || cuenta < 0 || debe < 0 || haber < 0)
            {
                throw new InvalidOperationException("La tabla mdh_vou de FENRINO no tiene las columnas MESV, CUENTA, DEBE y HABER.");
            }

            var register = new List<VouRow>();
            var igvLines = new List<IgvLine>();

            while (await reader.ReadAsync(ct))
            {
                // Skips rows whose month cannot be parsed or lies past the requested month or past
                // 12.
                if (!int.TryParse(Str(reader, mesvCol), out var month) || month > limit || month > 12)
                {
                    continue;
                }

                var account = Str(reader, cuenta);
                var side = Str(reader, tl).ToUpperInvariant();
                // Lines on accounts starting with 4011 are kept as IGV lines whatever their TL
                // value; other lines need TL "V" or "C".
                var isIgv = account.StartsWith("4011", StringComparison.Ordinal);
                if (!isIgv && side is not ("V" or "C"))
                {
                    continue;
                }

                var rate = 1m;
                // Dollar lines are converted with their exchange rate when it is positive,
                // otherwise at 1; for example, a DEBE of 100 at a TC of 3.75 becomes 375.
                if (Str(reader, moneda).Equals("D", StringComparison.OrdinalIgnoreCase))
                {
                    var candidate = Dec(reader, tc);
                    if (candidate > 0)
                    {
                        rate = candidate;
                    }
                }
                DateTime? date = DateOf(reader, fecha);

                if (isIgv)
                {
                    // IGV lines are recorded before the month and side check below, so month-0
                    // lines and lines without a V or C side still reach the IGV list.
                    igvLines.Add(new IgvLine(month, account, Dec(reader, debe) * rate, Dec(reader, haber) * rate, date));
                }

                // Register rows need a real month (1–12 after the earlier check) and a sales or
                // purchase side.
                if (month < 1 || side is not ("V" or "C"))
                {
                    continue;
                }
                register.Add(new VouRow
                {
                    Fecha = (date ?? default).Date,
                    Mesv = month.ToString("00"),
                    T = Str(reader, t),
                    Vou = Str(reader, vou),
                    Cuenta = account,
                    Debe = Dec(reader, debe) * rate,
                    Haber = Dec(reader, haber) * rate,
                    Doc = Str(reader, doc),
                    Numero = Str(reader, numero),
                    Rut = Str(reader, rut),
                    Tl = side,
                    Igv = Dec(reader, igv) * rate,
                    Neto = netos.Sum(i => Dec(reader, i)) * rate
                });
            }

            return (register, igvLines);
        }
    }
}
