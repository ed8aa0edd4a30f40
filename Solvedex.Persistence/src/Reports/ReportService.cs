/*
 * Builds the predefined reports of the Reportes area from a fixed catalog. RunAsync finds the
 * catalog entry for a key, checks the period, and sends the call to a per-report builder. Each
 * builder reads its data: bank data from a per-company database opened for the current company id,
 * or activity from the audit log service. It then fills one ReportResult with columns, rows,
 * totals, KPIs, charts and notes. The shared hex colour constants give the chart series their
 * colours, and RunAsync fills in a subtitle from the filter when a builder leaves it empty.
 */
using ClosedXML.Excel;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Auditing;
using Solvedex.Application.Reports;
using Solvedex.Domain.Interfaces;
using Solvedex.Persistence.CompanyDb;
using Solvedex.Persistence.Master;
using Solvedex.Persistence.Routing;
using Solvedex.Application.Sunat;
using Microsoft.EntityFrameworkCore;
namespace Solvedex.Persistence.Reports;

/// <summary>Motor de reportes predefinidos del área Reportes.</summary>
public sealed partial class ReportService : IReportService
{
    /// <summary>
    /// Hex colours used as chart series colours; they are internal so code outside this class
    /// declaration can use the same palette.
    /// </summary>
    internal const string Green = "#16A34A";
    internal const string Red = "#DC2626";
    internal const string Blue = "#0265DA";
    internal const string Sky = "#02A5EA";
    internal const string Navy = "#012989";
    internal const string Amber = "#F59E0B";
    internal const string Gray = "#94A3B8";
    internal const string Purple = "#7C3AED";

    /// <summary>
    /// Together with _companyContext.CompanyId this opens the current company's database; the
    /// methods here create it per call with await using, so no context outlives a request.
    /// </summary>
    private readonly ICompanyDbContextFactory _dbFactory;
    private readonly ICompanyContext _companyContext;
    private readonly IIntegrationConfigurationService _integrationService;
    private readonly IAuditLogService _auditLogService;
    private readonly MasterDbContext _masterDb;
    private readonly ISunatSireService _sireService;
    /// <summary>
    /// Caps how many audit entries one report loads; the same value later tells whether the list
    /// was probably cut short.
    /// </summary>
    private const int AuditMax = 10000;

    public ReportService(ICompanyDbContextFactory dbFactory, ICompanyContext companyContext,
        IIntegrationConfigurationService integrationService, IAuditLogService auditLogService,
        MasterDbContext masterDb, ISunatSireService sireService)
    {
        _masterDb = masterDb;
        _sireService = sireService;
        _dbFactory = dbFactory;
        _companyContext = companyContext;
        _integrationService = integrationService;
        _auditLogService = auditLogService;
    }

    /// <summary>
    /// Exposes the same static catalog that RunAsync searches, so any key a caller takes from here
    /// can be resolved.
    /// </summary>
    public IReadOnlyList<ReportDefinition> Definitions => ReportCatalog.All;

    /// <summary>
    /// Turns the company's bank accounts into options carrying id, label and currency, the values a
    /// caller can pass back as BankAccountId and Currency.
    /// </summary>
    public async Task<IReadOnlyList<ReportOption>> GetBankAccountsAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var accounts = await LoadAccountsAsync(db, cancellationToken);
        return accounts.Select(a => new ReportOption(a.Id, a.Label, a.Currency)).ToList();
    }

    public async Task<ReportResult> RunAsync(string key, ReportFilter filter, CancellationToken cancellationToken = default)
    {
        // Keys are matched with ordinal, case-sensitive string equality; an unknown key throws
        // before any data is read.
        var definition = ReportCatalog.All.FirstOrDefault(d => d.Key == key)
                         ?? throw new InvalidOperationException($"No existe el reporte «{key}».");
        // Only calendar dates are compared, so From 10/03 14:00 with To 10/03 09:00 passes;
        // reports whose definition lacks the Period flag skip this check entirely.
        if (filter.To.Date < filter.From.Date
            && definition.Filters.HasFlag(ReportFilterFields.Period))
            throw new InvalidOperationException("La fecha «Desde» es posterior a «Hasta».");

        // A catalog entry with no branch here reaches the default arm and fails with its own
        // title. The aging and ranking builders are shared and switched by a boolean flag, and the
        // two SIRE summaries differ only in the book passed.
        var result = key switch
        {
            "bancos-flujo" => await BankCashFlowAsync(definition, filter, cancellationToken),
            "bancos-saldos" => await BankBalancesAsync(definition, filter, cancellationToken),
            "bancos-conciliacion" => await BankReconciliationAsync(definition, filter, cancellationToken),
            "cola-integracion" => await OutboxAsync(definition, filter, cancellationToken),
            "auditoria-actividad" => await AuditActivityAsync(definition, filter, cancellationToken),
            "cxc-antiguedad" => await AgingAsync(definition, filter, true, cancellationToken),
            "cxp-antiguedad" => await AgingAsync(definition, filter, false, cancellationToken),
            "proyeccion-caja" => await DueProjectionAsync(definition, filter, cancellationToken),
            "fenrino-resultados" => await IncomeStatementAsync(definition, filter, cancellationToken),
            "sunat-registros" => await RegistersByMonthAsync(definition, filter, cancellationToken),
            "fenrino-ventas-cliente" => await RegisterRankingAsync(definition, filter, true, cancellationToken),
            "fenrino-compras-proveedor" => await RegisterRankingAsync(definition, filter, false, cancellationToken),
            "fenrino-gastos" => await ExpensesByAccountAsync(definition, filter, cancellationToken),
            "igv-liquidacion" => await IgvSettlementAsync(definition, filter, cancellationToken),
            "sire-resumen-ventas" => await SireYearSummaryAsync(definition, filter, SireBook.Ventas, cancellationToken),
            "sire-resumen-compras" => await SireYearSummaryAsync(definition, filter, SireBook.Compras, cancellationToken),
            _ => throw new InvalidOperationException($"El reporte «{definition.Title}» todavía no está disponible.")
        };
        // A builder that sets its own subtitle keeps it; an empty subtitle is replaced by a
        // description of the filter.
        if (result.Subtitle.Length == 0)
            result.Subtitle = DescribeFilter(definition, filter);
        return result;
    }

    /// <summary>
    /// Monthly bank cash flow: credits as income, debits as outflow, with a running net from the
    /// start of the period.
    /// </summary>
    private async Task<ReportResult> BankCashFlowAsync(ReportDefinition d, ReportFilter f, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, ct);
        var accounts = await LoadAccountsAsync(db, ct);
        // Keeps accounts in the filter currency and, when an account id is given, only that one;
        // an id whose account has another currency leaves the set empty, which triggers the note
        // at the end.
        var accountIds = accounts.Where(a => a.Currency == f.Currency
                                         && (f.BankAccountId == null || a.Id == f.BankAccountId))
            .Select(a => a.Id).ToHashSet();
        // Transactions are loaded for the whole period and then narrowed to the chosen accounts in
        // memory.
        var transactions = (await LoadTransactionsAsync(db, f.From, f.To, ct))
            .Where(t => accountIds.Contains(t.AccountId)).ToList();

        var result = new ReportResult { Title = d.Title };
        result.AddColumn("Mes");
        result.AddColumn("Movimientos", ReportColumnKind.Whole);
        result.AddColumn("Ingresos", ReportColumnKind.Money);
        result.AddColumn("Egresos", ReportColumnKind.Money);
        result.AddColumn("Flujo neto", ReportColumnKind.Money);
        result.AddColumn("Acumulado", ReportColumnKind.Money);

        var months = Months(f.From, f.To);
        var categories = new List<string>();
        var credits = new List<double>();
        var debits = new List<double>();
        var running = new List<double>();
        // The running total starts at zero, not at any opening balance: January credit 1,000 and
        // debit 400 gives 600, then February credit 200 and debit 500 gives 300.
        decimal cumulative = 0;
        foreach (var (year, month) in months)
        {
            var rows = transactions.Where(t => t.Date.Year == year && t.Date.Month == month).ToList();
            decimal credit = rows.Sum(t => t.Credit);
            decimal debit = rows.Sum(t => t.Debit);
            cumulative += credit - debit;
            var label = MonthLabel(year, month);
            // Cell order must follow the AddColumn order above: month, count, credit, debit, net,
            // running total.
            result.Rows.Add([label, rows.Count, credit, debit, credit - debit, cumulative]);
            categories.Add(label);
            // Charts take doubles, so values are converted only for the series; the table rows
            // keep exact decimals.
            credits.Add((double)credit);
            debits.Add((double)debit);
            running.Add((double)cumulative);
        }

        decimal totalCredit = transactions.Sum(t => t.Credit);
        decimal totalDebit = transactions.Sum(t => t.Debit);
        // The running-total column gets null in the totals row because a cumulative value has no
        // meaningful sum.
        result.Totals = ["Total", transactions.Count, totalCredit, totalDebit, totalCredit - totalDebit, null];

        var symbol = Symbol(f.Currency);
        // A transaction with both a credit and a debit counts in both KPI subtitles.
        result.Kpis.Add(new ReportKpi("Ingresos", Money(totalCredit, symbol),
            $"{transactions.Count(t => t.Credit > 0):N0} abonos", ReportTone.Success));
        result.Kpis.Add(new ReportKpi("Egresos", Money(totalDebit, symbol),
            $"{transactions.Count(t => t.Debit > 0):N0} cargos", ReportTone.Danger));
        result.Kpis.Add(new ReportKpi("Flujo neto", Money(totalCredit - totalDebit, symbol), null,
            totalCredit >= totalDebit ? ReportTone.Success : ReportTone.Danger));
        // Average monthly net, guarded against an empty month list: a net of 300 over 3 months
        // gives 100.
        decimal average = months.Count > 0 ? (totalCredit - totalDebit) / months.Count : 0;
        result.Kpis.Add(new ReportKpi("Promedio mensual", Money(average, symbol), $"{months.Count} mes(es)", ReportTone.Info));

        result.Charts.Add(new ReportChart
        {
            Title = "Ingresos y egresos por mes",
            Kind = ReportChartKind.Bar,
            Categories = [.. categories],
            Series =
            [
                new ReportSeries("Ingresos", [.. credits], Green),
                new ReportSeries("Egresos", [.. debits], Red)
            ]
        });
        result.Charts.Add(new ReportChart
        {
            Title = "Flujo neto acumulado",
            Kind = ReportChartKind.Line,
            Categories = [.. categories],
            Series = [new ReportSeries("Acumulado", [.. running], Blue)]
        });
        // Notes are appended in order, so the explanation always comes before the optional
        // no-accounts warning.
        result.Notes.Add("Ingresos = abonos y egresos = cargos de los extractos importados en " +
                         "Bancos → Movimientos Bancarios.");
        if (accountIds.Count == 0)
            result.Notes.Add($"No hay cuentas bancarias en {CurrencyName(f.Currency)}.");
        return result;
    }

    // ---------- Auditoría ----------

    /// <summary>Registro de actividad del periodo: acciones más frecuentes, usuarios más activos y
    /// movimiento por día, con el detalle de cada acción.</summary>
    private async Task<ReportResult> AuditActivityAsync(ReportDefinition d, ReportFilter f, CancellationToken ct)
    {
        // The audit query filters by date only and is capped at AuditMax entries.
        var entries = await _auditLogService.QueryAsync(
            new AuditQuery { From = f.From.Date, To = f.To.Date, Max = AuditMax }, ct);

        var result = new ReportResult { Title = d.Title };
        result.AddColumn("Fecha y hora", ReportColumnKind.DateTime);
        result.AddColumn("Usuario");
        result.AddColumn("Acción");
        result.AddColumn("Grupo");
        result.AddColumn("Detalle");
        result.AddColumn("Equipo");
        foreach (var entry in entries)
            result.Rows.Add([entry.OccurredAt, entry.UserName, entry.ActionLabel, entry.ActionGroup,
                entry.Detail, entry.MachineName]);

        // Actividad por día (exacta) o por mes (rangos largos).
        int days = (f.To.Date - f.From.Date).Days + 1;
        string[] activityCategories;
        double[] activityValues;
        // Ranges of up to 62 days get one point per day; longer ranges use monthly buckets. For
        // example, 1–31 March gives 31 daily points.
        if (days <= 62)
        {
            // Math.Max guarantees at least one tick when the dates are reversed and days is zero
            // or negative.
            var ticks = Enumerable.Range(0, Math.Max(days, 1)).Select(i => f.From.Date.AddDays(i)).ToList();
            activityCategories = ticks.Select(t => t.ToString("dd/MM", Es)).ToArray();
            // Each day counts entries by calendar date, so the cost grows with days times entries.
            activityValues = ticks.Select(t => (double)entries.Count(e => e.OccurredAt.Date == t)).ToArray();
        }
        else
        {
            var months = Months(f.From, f.To);
            activityCategories = months.Select(m => MonthLabel(m.Year, m.Month)).ToArray();
            activityValues = months.Select(m => (double)entries.Count(e => e.OccurredAt.Year == m.Year
                                                                           && e.OccurredAt.Month == m.Month)).ToArray();
        }
        // Shows at least 10 users: TopN 5 still yields 10 bars and TopN 20 yields 20. Grouping
        // uses the default case-sensitive comparer, so "ADMIN" and "admin" become two bars, while
        // the KPI below counts them as one user.
        var byUser = entries.GroupBy(e => e.UserName).Select(g => (User: g.Key, Count: g.Count()))
            .OrderByDescending(t => t.Count).Take(Math.Max(f.TopN, 10)).ToList();
        // All action types are kept, with no top-N limit, so the doughnut shows every label
        // present.
        var byAction = entries.GroupBy(e => e.ActionLabel).Select(g => (Action: g.Key, Count: g.Count()))
            .OrderByDescending(t => t.Count).ToList();

        // Logins are found by comparing display labels, so this count depends on the labels
        // matching AuditActions.LabelFor exactly.
        int loginCount = entries.Count(e => e.ActionLabel == AuditActions.LabelFor(AuditActions.SesionIngreso));
        // Ties keep the first group in encounter order because OrderByDescending is stable; with
        // no entries the result is null and the KPI shows "—".
        var topAction = entries.GroupBy(e => e.ActionLabel).OrderByDescending(g => g.Count()).FirstOrDefault();
        result.Kpis.Add(new ReportKpi("Acciones registradas", entries.Count.ToString("N0", Es)));
        result.Kpis.Add(new ReportKpi("Usuarios activos",
            entries.Select(e => e.UserName).Distinct(StringComparer.OrdinalIgnoreCase).Count().ToString("N0", Es)));
        result.Kpis.Add(new ReportKpi("Ingresos al sistema", loginCount.ToString("N0", Es), null, ReportTone.Info));
        result.Kpis.Add(new ReportKpi("Acción más frecuente", topAction?.Key ?? "—",
            topAction == null ? null : $"{topAction.Count():N0} veces"));

        result.Charts.Add(new ReportChart
        {
            Title = days <= 62 ? "Acciones por día" : "Acciones por mes", Kind = ReportChartKind.Line, IsMoney = false,
            Categories = activityCategories,
            Series = [new ReportSeries("Acciones", activityValues, Blue, false)]
        });
        result.Charts.Add(new ReportChart
        {
            Title = "Acciones por usuario", Kind = ReportChartKind.HorizontalBar, IsMoney = false,
            Categories = byUser.Select(t => t.User).ToArray(),
            Series = [new ReportSeries("Acciones", byUser.Select(t => (double)t.Count).ToArray(), Navy, false)]
        });
        result.Charts.Add(new ReportChart
        {
            Title = "Por tipo de acción", Kind = ReportChartKind.Doughnut, IsMoney = false,
            Categories = byAction.Select(t => t.Action).ToArray(),
            Series = [new ReportSeries("Acciones", byAction.Select(t => (double)t.Count).ToArray(), null, false)]
        });

        // Reaching exactly AuditMax means the query probably dropped entries, so the user is told
        // to narrow the dates.
        if (entries.Count >= AuditMax)
            result.Notes.Add($"Se muestran las últimas {AuditMax:N0} acciones del periodo: acorta las fechas para ver todas.");
        result.Notes.Add("Solo se registran las acciones activadas en Configuración → Auditoría.");
        return result;
    }
}
