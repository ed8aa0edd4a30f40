/*
 * Builds two report results from the FENRINO voucher rows in the filter's date range: an income
 * statement by nature and an expense breakdown by account. It also has a static helper that
 * collapses register rows into one document each. Both reports open the connection, read every row
 * they need, and release it before computing, so all grouping and summing runs in memory over the
 * VouRow list. Accounts are matched on their first two characters. Months are matched by comparing
 * each row's Mesv text with the two-digit month number.
 */
using Solvedex.Application.Reports;

namespace Solvedex.Persistence.Reports;

// El estado de resultados por naturaleza y el reporte de gastos se arman con los asientos de
// FENRINO de la propia empresa (cada base es un ejercicio), en soles.
public sealed partial class ReportService : IReportService
{
    /// <summary>
    /// Turns the layout below into one row per line and one subtotal row per "=" marker, each with
    /// a column per month and a total. Subtotals are running sums, so each marker includes every
    /// line above it, not just its own section.
    /// </summary>
    async Task<ReportResult> IncomeStatementAsync(ReportDefinition d, ReportFilter f, CancellationToken ct)
    {
        // The connection is disposed right after the rows are read, before any of the in-memory
        // work below.
        List<VouRow> rows;
        await using (var connection = await OpenFenrinoAsync(ct))
            rows = await ReadVouAsync(connection, f.From, f.To, ct);

        // Clase 6: costos y gastos (salen en negativo). Clase 7: ventas netas y demás ingresos.
        IncomeLine[] sales = [new("Ventas netas (70, 74)", ["70", "74"], Credit: true)];
        // Each IncomeLine gives a label, the two-digit prefixes it sums, and an income flag. The
        // amount is always Haber minus Debe, so income comes out positive and costs negative
        // whatever the flag.
        IncomeLine[] cost =
        [
            new("Costo de ventas (69)", ["69"], false),
            new("Compras y variación de existencias (60, 61)", ["60", "61"], false),
        ];
        IncomeLine[] operatingCosts =
        [
            new("Gastos de personal (62)", ["62"], false),
            new("Servicios de terceros (63)", ["63"], false),
            new("Tributos (64)", ["64"], false),
            new("Otros gastos de gestión (65)", ["65"], false),
            new("Valuación y deterioro (68)", ["68"], false),
            new("Otros ingresos de gestión (75)", ["75"], true),
        ];
        IncomeLine[] finance =
        [
            new("Ingresos financieros (77)", ["77"], true),
            new("Descuentos obtenidos y ganancias por medición (73, 76)", ["73", "76"], true),
            new("Gastos financieros (67)", ["67"], false),
            new("Pérdidas por medición (66)", ["66"], false),
        ];
        IncomeLine[] taxes = [new("Impuesto a la renta y participaciones (87, 88)", ["87", "88"], false)];

        // A null Lines entry is a subtotal marker, not a section. The order of this list is the
        // row order, and it decides what each marker adds up.
        List<(string Label, IncomeLine[]? Lines)> statement =
        [
            ("Ventas netas", sales),
            ("Costo", cost),
            ("= Utilidad bruta", null),
            ("Gastos", operatingCosts),
            ("= Resultado de operación", null),
            ("Financieros", finance),
            ("= Resultado antes de impuestos", null),
            ("Impuestos", taxes),
            ("= Resultado del ejercicio", null),
        ];

        // Each (Year, Month) pair becomes a column, and its position is the index into every
        // per-month array below.
        var months = Months(f.From, f.To);
        var result = new ReportResult { Title = d.Title };
        result.AddColumn("Concepto", ReportColumnKind.Text);
        foreach (var (year, month) in months) result.AddColumn(MonthLabel(year, month), ReportColumnKind.Number);
        result.AddColumn("Total", ReportColumnKind.Number);

        var lineTotals = new decimal[months.Count]; // acumulado del estado hasta el renglón, por mes (= columna)
        var marks = new Dictionary<string, decimal[]>(); // mes a mes, para la gráfica
        decimal[]? revenueByMonth = null;               // lo vendido neto: punto de referencia de los costos
        decimal[] costsByMonth = new decimal[months.Count]; // costos y gastos sin signo: los que se gráfican

        foreach (var (label, lines) in statement)
        {
            if (lines is null)
            {
                // This is a copy because lineTotals keeps growing after the marker. For example,
                // sales of 1000 and a cost 69 of 600 in a month leave 400 under "= Utilidad
                // bruta".
                decimal[] mark = [.. lineTotals];
                marks[label] = mark;
                result.Rows.Add([label, .. mark.Cast<object>(), mark.Sum()]);
                continue;
            }

            foreach (var line in lines)
            {
                // Per month, sums Haber − Debe over rows whose account starts with one of the
                // line's prefixes, skipping accounts shorter than two characters. For example, 600
                // debited to 69 gives −600.
                var amounts = months.Select(m => rows.Where(x => x.Mesv == m.Month.ToString("00") && x.Cuenta is { Length: >= 2 } a && line.Prefixes.Contains(a[..2])).Sum(x => x.Haber - x.Debe)).ToArray();
                for (var index = 0; index < amounts.Length; index++)
                {
                    lineTotals[index] += amounts[index];
                    // Only non-credit lines feed the costs series, negated so they plot as
                    // positive, so the −600 above adds 600. Income lines such as 75 or 77 are not
                    // netted against it.
                    if (!line.Credit) costsByMonth[index] += -amounts[index];
                }

                // The sales section has a single line, so its monthly amounts become the revenue
                // behind the margins and the first chart series.
                if (label == "Ventas netas") revenueByMonth = amounts;
                result.Rows.Add([line.Label, .. amounts.Cast<object>(), amounts.Sum()]);
            }
        }

        revenueByMonth ??= new decimal[months.Count];
        var revenue = revenueByMonth.Sum();
        // These keys must match the marker labels in the statement list exactly, or the lookup
        // throws.
        var grossProfit = marks["= Utilidad bruta"].Sum();
        var operating = marks["= Resultado de operación"].Sum();
        var net = marks["= Resultado del ejercicio"].Sum();

        result.Kpis.Add(new("Ventas netas", Money(revenue, "S/"), null, ReportTone.Neutral));
        // The tone is Good for zero or positive results and Bad for losses. Each margin divides
        // the result by net sales through Ratio.
        result.Kpis.Add(new("Utilidad bruta", Money(grossProfit, "S/"), "margen " + Percent(Ratio(grossProfit, revenue)), grossProfit >= 0 ? ReportTone.Good : ReportTone.Bad));
        result.Kpis.Add(new("Resultado de operación", Money(operating, "S/"), "margen " + Percent(Ratio(operating, revenue)), operating >= 0 ? ReportTone.Good : ReportTone.Bad));
        result.Kpis.Add(new("Resultado del ejercicio", Money(net, "S/"), "margen " + Percent(Ratio(net, revenue)), net >= 0 ? ReportTone.Good : ReportTone.Bad));

        var categories = months.Select(m => MonthLabel(m.Year, m.Month)).ToArray();
        result.Charts.Add(new()
        {
            Title = "Ventas, costos y gastos por mes",
            Kind = ReportChartKind.Column,
            Categories = categories,
            Series =
            [
                new("Ventas netas", revenueByMonth.Select(x => (double)x).ToArray(), Blue),
                new("Costos y gastos", costsByMonth.Select(x => (double)x).ToArray(), Red),
            ],
        });
        result.Charts.Add(new()
        {
            Title = "Resultado por mes",
            Kind = ReportChartKind.Column,
            Categories = categories,
            Series = [new("Resultado del ejercicio", marks["= Resultado del ejercicio"].Select(x => (double)x).ToArray(), Green)],
        });

        result.Notes.Add("Estado por naturaleza armado con los asientos de FENRINO (clases 6 y 7, cuentas 87 y 88), sin asientos de cierre. Los costos y gastos se muestran en negativo. Importes en soles.");
        // With no rows the table still comes out full of zeros, and this note explains why.
        if (rows.Count == 0) result.Notes.Add("No hay asientos en ese periodo en la base de FENRINO de esta empresa (cada base es un ejercicio).");
        return result;
    }

    // Qué se gastó, por cuenta, por rubro y por mes, en soles: todo el movimiento de las cuentas de
    // gasto en los asientos de FENRINO, con o sin factura.
    async Task<ReportResult> ExpensesByAccountAsync(ReportDefinition d, ReportFilter f, CancellationToken ct)
    {
        List<VouRow> rows;
        Dictionary<string, string> plan;
        // The voucher rows and the account names are read one after the other on the same
        // connection, before it is disposed.
        await using (var connection = await OpenFenrinoAsync(ct))
        {
            rows = await ReadVouAsync(connection, f.From, f.To, ct);
            plan = await ReadNamesAsync(connection, "SELECT CUENTA, NOMBRE FROM mdh_plan", ct);
        }

        // Cuentas 62 a 68: gastos por naturaleza (personal, servicios, tributos, otros de gestión,
        // valuación, financieros). No entran las compras (60), la variación de existencias (61) ni
        // el costo de ventas (69) — esas no son "gastos" sino inventario y costo.
        string[] GastoGroups = ["62", "63", "64", "65", "66", "67", "68"];
        // When the plan has no name for a code, the code itself is shown.
        string NombreCuenta(string acct) => plan.TryGetValue(acct, out var n) ? n : acct;

        // Keeping only accounts of at least two characters is what lets the later [..2] slices run
        // safely.
        var gastos = rows.Where(x => x.Cuenta is { Length: >= 2 } a && GastoGroups.Contains(a[..2])).ToList();
        // Groups by full account code and takes Debe − Haber so spending is positive. Accounts
        // netting to zero are dropped, and the largest comes first.
        var byAccount = gastos.GroupBy(x => x.Cuenta).Select(g => (Account: g.Key, Soles: g.Sum(x => x.Debe - x.Haber)))
            .Where(x => x.Soles != 0).OrderByDescending(x => x.Soles).ToList();
        var total = byAccount.Sum(x => x.Soles);

        var result = new ReportResult { Title = d.Title };
        result.AddColumn("Cuenta", ReportColumnKind.Text);
        result.AddColumn("Nombre", ReportColumnKind.Text);
        result.AddColumn("Rubro", ReportColumnKind.Text);
        result.AddColumn("Importe", ReportColumnKind.Number);
        result.AddColumn("% del total", ReportColumnKind.Percent);
        foreach (var (Account, Soles) in byAccount)
            result.Rows.Add([Account, NombreCuenta(Account), Account[..2] + " " + NombreCuenta(Account[..2]), Soles, Ratio(Soles, total)]);
        // The share cell of the totals row is 100% unless the total is zero, when it shows 0.
        result.Totals = ["Total", null, null, total, total == 0 ? 0m : 1m];

        // Por rubro (62 a 68): la foto general de en qué se va el gasto
        var groupsTotal = GastoGroups.Select(gs => gastos.Where(x => x.Cuenta[..2] == gs).Sum(x => x.Debe - x.Haber)).ToArray();
        var byRubro = GastoGroups.Select((gs, i) => (Rubro: gs, Soles: groupsTotal[i])).Where(x => x.Soles != 0).OrderByDescending(x => x.Soles).ToList();

        var months = Months(f.From, f.To);
        // A month without expense rows gets 0, so the series has one value per month column.
        var monthly = months.Select(m => (double)gastos.Where(x => x.Mesv == m.Month.ToString("00")).Sum(x => x.Debe - x.Haber)).ToArray();

        result.Kpis.Add(new("Gasto total", Money(total, "S/"), null, ReportTone.Bad));
        // The main group is the first entry of the descending byRubro list. With no expense at
        // all, the KPI shows a dash and no share.
        result.Kpis.Add(new("Rubro principal", byRubro.Count > 0 ? $"{byRubro[0].Rubro} {NombreCuenta(byRubro[0].Rubro)}" : "—", byRubro.Count > 0 ? Percent(Ratio(byRubro[0].Soles, total)) : null));
        result.Kpis.Add(new("Cuentas con gasto", byAccount.Count.ToString("N0", Es)));
        // This is a plain average over every month in the range, including months with no
        // spending: 1,200 over three months shows 400.
        result.Kpis.Add(new("Promedio mensual", Money(months.Count > 0 ? total / months.Count : 0m, "S/"), months.Count + " mes(es)", ReportTone.Neutral));

        result.Charts.Add(new()
        {
            Title = "Gasto por rubro",
            Kind = ReportChartKind.DonutChart,
            Categories = byRubro.Select(x => x.Rubro + " " + NombreCuenta(x.Rubro)).ToArray(),
            Series = [new("Gasto", byRubro.Select(x => (double)x.Soles).ToArray())],
        });
        // Solo las primeras: el panorama entero vive en la tabla
        var topN = Math.Clamp(f.TopN, 3, 50);
        // TopN is clamped to 3–50 (0 becomes 3, 80 becomes 50). The title uses the count actually
        // taken, which is smaller when fewer accounts have spending.
        var top = byAccount.Take(topN).ToList();
        result.Charts.Add(new()
        {
            Title = $"Las {top.Count} cuentas con más gasto",
            Kind = ReportChartKind.Bar,
            Categories = top.Select(x => x.Account + " " + NombreCuenta(x.Account)).ToArray(),
            Series = [new("Gasto", top.Select(x => (double)x.Soles).ToArray(), Red)],
        });
        result.Charts.Add(new()
        {
            Title = "Gasto por mes",
            Kind = ReportChartKind.Column,
            Categories = months.Select(m => MonthLabel(m.Year, m.Month)).ToArray(),
            Series = [new("Gasto", monthly, Amber)],
        });
        // The account range in the note is read from the first and last entries of GastoGroups.
        result.Notes.Add($"Cuentas {GastoGroups.First()} a {GastoGroups.Last()} (gastos por naturaleza; no incluye compras 60, variación 61 ni costo de ventas 69). Importe = debe − haber de los asientos de FENRINO, en soles.");
        return result;
    }

    // Un comprobante por mes, subdiario, voucher, tipo, número y RUC del libro indicado.
    static List<RegisterDoc> RegisterDocs(IEnumerable<VouRow> rows, string tl) =>
        rows.Where(x => x.Tl == tl && x.Numero.Length > 0)
            .GroupBy(x => (x.Mesv, x.T, x.Vou, x.Doc, x.Numero, x.Rut))
            .Select(g =>
            {
                // La línea con mayor neto más IGV es la que trae los importes del comprobante
                var main = g.OrderByDescending(x => Math.Abs(x.Igv) + Math.Abs(x.Neto)).First();
                // El tipo 07 (nota de crédito) resta
                var sign = main.Doc.TrimStart('0') == "7" ? -1m : 1m;
                // Date, RUC and amounts all come from the main line; the other rows in the group
                // add nothing. The stored sign is discarded and only the type sets it, so "07" or
                // "7" with Neto 100 gives −100. On ties, the first row in input order wins.
                return new RegisterDoc(main.Fecha, main.Rut, sign * Math.Abs(main.Neto), sign * Math.Abs(main.Igv));
            })
            .ToList();
}
