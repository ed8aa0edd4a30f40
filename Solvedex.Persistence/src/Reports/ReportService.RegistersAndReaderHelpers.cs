/*
 * Builds a month-by-month report of sales and purchase registers from FENRINO rows, along with
 * helpers shared by the other report builders. RegistersByMonthAsync reads the rows for the
 * filter's dates and splits them into sales and purchase documents. It then emits one table row
 * and one chart point per month, plus grand totals, KPIs and notes. The helpers include tolerant
 * data-reader accessors that turn nulls and unreadable values into defaults, status-to-label
 * mappings, and a due-date range test on open documents.
 */
using System.Globalization;
using ClosedXML.Excel;
using ExcelDataReader;
using Solvedex.Application.Reports;
using Solvedex.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.Reports;

public sealed partial class ReportService : IReportService
{
    /// <summary>
    /// Each monthly row shows document counts, tax-exclusive NETO sums and IGV sums, with net IGV
    /// as sales IGV minus purchase IGV. For example, 180 of sales IGV and 50 of purchase IGV give
    /// 130.
    /// </summary>
    private async Task<ReportResult> RegistersByMonthAsync(ReportDefinition d, ReportFilter f, CancellationToken ct)
    {
        // The connection is disposed right after reading, before any grouping, so it is held only
        // for the query; the null check covers OpenFenrinoAsync returning null.
        var connection = await OpenFenrinoAsync(ct);
        List<VouRow> rows;
        try { rows = await ReadVouAsync(connection, f.From, f.To, ct); }
        finally { if (connection is not null) await connection.DisposeAsync(); }

        // According to the report's notes, "V" selects the sales register and "C" the purchase
        // register.
        var sales = RegisterDocs(rows, "V");
        var purchases = RegisterDocs(rows, "C");

        // Grain: month. Ventas/compras with IGV, net IGV = IGV ventas − IGV compras,
        // tax-exclusive values, and value = sales − purchases.
        var result = new ReportResult { Title = d.Title };
        result.AddColumn("Mes", ReportColumnKind.Text);
        result.AddColumn("Ventas (comprob.)", ReportColumnKind.Integer);
        result.AddColumn("Valor ventas", ReportColumnKind.Money);
        result.AddColumn("IGV ventas", ReportColumnKind.Money);
        result.AddColumn("Compras (comprob.)", ReportColumnKind.Integer);
        result.AddColumn("Valor compras", ReportColumnKind.Money);
        result.AddColumn("IGV compras", ReportColumnKind.Money);
        result.AddColumn("IGV resultante", ReportColumnKind.Money);

        // The loop runs once for every month returned here, so a month with no documents still
        // gets a row of zero counts and sums.
        var months = Months(f.From, f.To);
        List<string> labels = [];
        var salesTotal = new List<double>();
        var purchaseTotal = new List<double>();
        var salesIgv = new List<double>();
        var purchaseIgv = new List<double>();
        var netIgv = new List<double>();
        foreach (var (year, month) in months)
        {
            // Each month rescans the full lists, so cost grows with months × documents.
            var sm = sales.Where(x => x.Fecha.Year == year && x.Fecha.Month == month).ToList();
            var pm = purchases.Where(x => x.Fecha.Year == year && x.Fecha.Month == month).ToList();
            var label = MonthLabel(year, month);
            var sIgv = sm.Sum(x => x.Igv);
            var pIgv = pm.Sum(x => x.Igv);
            // The values must stay in the same order as the eight columns added above.
            result.Rows.Add(new object?[]
            {
                label, sm.Count, sm.Sum(x => x.Neto), sIgv, pm.Count, pm.Sum(x => x.Neto), pIgv, sIgv - pIgv,
            });
            labels.Add(label);
            // The charts plot IGV-inclusive Total, while the table shows NETO, so chart and table
            // figures differ by the IGV.
            salesTotal.Add((double)sm.Sum(x => x.Total));
            purchaseTotal.Add((double)pm.Sum(x => x.Total));
            salesIgv.Add((double)sIgv);
            purchaseIgv.Add((double)pIgv);
            netIgv.Add((double)(sIgv - pIgv));
        }

        // Totals are summed over the whole sales and purchase lists rather than by adding up the
        // monthly rows.
        var igvSales = sales.Sum(x => x.Igv);
        var igvPurchases = purchases.Sum(x => x.Igv);
        result.Totals = new object?[]
        {
            "Total", sales.Count, sales.Sum(x => x.Neto), igvSales,
            purchases.Count, purchases.Sum(x => x.Neto), igvPurchases, igvSales - igvPurchases,
        };
        result.Kpis.Add(new ReportKpi("Ventas (con IGV)", Money(sales.Sum(x => x.Total), "S/"), $"{sales.Count:N0} comprobantes", ReportTone.Good));
        result.Kpis.Add(new ReportKpi("Compras (con IGV)", Money(purchases.Sum(x => x.Total), "S/"), $"{purchases.Count:N0} comprobantes", ReportTone.Bad));
        // When sales IGV is at least purchase IGV, the balance is labelled "por pagar" with a
        // neutral tone. Otherwise it is shown as "saldo a favor" with a good tone. For example, 50
        // against 80 gives −30, which reads as "saldo a favor".
        result.Kpis.Add(new ReportKpi("IGV de ventas − compras", Money(igvSales - igvPurchases, "S/"), igvSales >= igvPurchases ? "por pagar" : "saldo a favor", igvSales >= igvPurchases ? ReportTone.Neutral : ReportTone.Good));
        var value = sales.Sum(x => x.Neto) - purchases.Sum(x => x.Neto);
        // A zero or positive difference is shown with the accent tone, and a negative one with the
        // bad tone.
        result.Kpis.Add(new ReportKpi("Valor ventas − compras", Money(value, "S/"), null, value >= 0 ? ReportTone.Accent : ReportTone.Bad));

        result.Charts.Add(new ReportChart
        {
            Title = "Ventas y compras por mes (con IGV)",
            Kind = ReportChartKind.Line,
            Categories = [.. labels],
            Series = new List<ReportSeries>
            {
                new("Ventas", [.. salesTotal], Blue),
                new("Compras", [.. purchaseTotal], Amber),
            },
        });
        // In this chart, only the net IGV series sets AsLine.
        result.Charts.Add(new ReportChart
        {
            Title = "IGV por mes",
            Kind = ReportChartKind.Line,
            Categories = [.. labels],
            Series = new List<ReportSeries>
            {
                new("IGV ventas", [.. salesIgv], Sky),
                new("IGV compras", [.. purchaseIgv], Purple),
                new("IGV resultante", [.. netIgv], Red, AsLine: true),
            },
        });
        result.Notes.Add("Registros de ventas (TL = V) y compras (TL = C) de FENRINO; valor = suma de las columnas NETO. Las notas de crédito restan.");
        result.Notes.Add("El IGV resultante es antes del saldo a favor de meses anteriores, retenciones y percepciones.");
        return result;
    }

    // ------------------------------------------------------------------ helpers

    private sealed record AccountInfo(Guid Id, string BankName, string Alias, string Number, string Currency)
    {
        /// <summary>
        /// Uses the alias when it is non-empty and falls back to the account number otherwise. Any
        /// currency other than "USD" is shown as soles. For example, bank "Banco", an empty alias,
        /// number "123" and "USD" give "Banco · 123 (US$)".
        /// </summary>
        public string Label => $"{BankName} · {(Alias.Length > 0 ? Alias : Number)} ({(Currency == "USD" ? "US$" : "S/")})";
        public string ShortLabel => BankName + " " + (Alias.Length > 0 ? Alias : Number);
    }

    private sealed record TxRow(Guid AccountId, DateTime Date, decimal Debit, decimal Credit, BankTransactionStatus Status);

    private sealed partial record OpenDoc(string PartyCode, string PartyName, string Document, DateTime? Issue, DateTime? Due, decimal Balance, string Currency)
    {
        /// <summary>
        /// Documents without a due date are treated as due on their issue date.
        /// </summary>
        public DateTime? EffectiveDue => Due ?? Issue;
    }

    /// <summary>
    /// Cached Peruvian Spanish culture, looked up once for the class.
    /// </summary>
    private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-PE");

    // DataReader-safe accessors: read GetValue, convert invariantly, and NEVER hard-cast.
    private static string Str(System.Data.Common.DbDataReader reader, int ordinal) =>
        ordinal < 0 || reader.IsDBNull(ordinal)
            ? string.Empty
            : (Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture)?.Trim() ?? string.Empty);

    /// <summary>
    /// A negative ordinal (no such column) or a DB null yields 0. String values have their commas
    /// removed and are parsed with invariant rules, so "1,234.50" becomes 1234.50. Any other type
    /// goes through Convert.
    /// </summary>
    private static decimal Dec(System.Data.Common.DbDataReader reader, int ordinal)
    {
        if (ordinal < 0 || reader.IsDBNull(ordinal))
        {
            return 0m;
        }

        var value = reader.GetValue(ordinal);
        try
        {
            return value is string s
                ? (decimal.TryParse(s.Trim().Replace(",", string.Empty), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0m)
                : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            // Unparseable or out-of-range values yield 0 instead of failing the whole read.
            return 0m;
        }
    }

    /// <summary>
    /// A negative ordinal or a DB null yields null, and a native DateTime is returned unchanged.
    /// </summary>
    private static DateTime? DateOf(System.Data.Common.DbDataReader reader, int ordinal)
    {
        if (ordinal < 0 || reader.IsDBNull(ordinal))
        {
            return null;
        }

        var value = reader.GetValue(ordinal);
        if (value is DateTime dt)
        {
            return dt;
        }

        // FENRINO PLE fields are dd/MM/yyyy text.
        if (value is string s && DateTime.TryParseExact(
                s.Trim(), ["dd/MM/yyyy", "dd/MM/yy", "yyyy-MM-dd", "yyyyMMdd"],
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
        {
            // Text is tried against the four formats in turn. For example, "05/03/2024" parses as
            // 5 March 2024.
            return parsed;
        }

        try
        {
            // This last attempt covers other value types. Any exception, not only format errors,
            // yields null.
            return Convert.ToDateTime(value, CultureInfo.InvariantCulture);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The five aging labels, ordered from not yet due to more than 90 days overdue.
    /// </summary>
    private static readonly string[] AgingBuckets =
        ["Por vencer", "1 a 30 días", "31 a 60 días", "61 a 90 días", "Más de 90 días"];

    /// <summary>Bank-movement funnel: work bucket (sub-states collapsed) → label.</summary>
    internal static string TxLabel(BankTransactionStatus s) => s switch
    {
        BankTransactionStatus.Enviar or BankTransactionStatus.Seleccion => "Por trabajar",
        BankTransactionStatus.Vinculado or BankTransactionStatus.Duplicado or BankTransactionStatus.Missing => "Vinculados",
        BankTransactionStatus.Outbox => "En cola",
        BankTransactionStatus.Enviado => "Enviados",
        _ => "Con error",
    };

    /// <summary>
    /// Sent and PartiallyPosted both count as sent, and OverrideRequired is shown as cancelled.
    /// Every status not listed, including pending ones, falls to "Pendiente".
    /// </summary>
    internal static string OutboxLabel(IntegrationOutboxStatus s) => s switch
    {
        IntegrationOutboxStatus.Sent or IntegrationOutboxStatus.PartiallyPosted => "Enviado",
        IntegrationOutboxStatus.Error or IntegrationOutboxStatus.Rejected => "Con error",
        IntegrationOutboxStatus.OverrideRequired => "Cancelado",
        _ => "Pendiente",
    };

    private static bool OverlapsRange(OpenDoc x, DateTime? from, DateTime? to)
    {
        // A document with neither due nor issue date gets DateTime.MaxValue. It therefore passes
        // only when there is no upper bound.
        var due = (x.EffectiveDue ?? DateTime.MaxValue).Date;
        // Only the due date's day is compared, but the bounds keep any time of day. A due date
        // equal to a midnight to bound is still included.
        return (from is null || due >= from) && (to is null || due <= to);
    }

    /// <summary>
    /// The prefix test is ordinal and case-sensitive against the account code.
    /// </summary>
    private static bool TaxLine(IgvLine l, string prefix) => l.Cuenta.StartsWith(prefix, StringComparison.Ordinal);
}
