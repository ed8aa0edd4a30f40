/*
 * Builds a monthly IGV settlement draft: voucher register rows and IGV ledger lines come from
 * ReadIgvDataAsync on a FENRINO connection, and IgvDocuments splits them into sales ("V") and
 * purchases ("C"). A credit balance is carried from the 40111 opening through every earlier month,
 * then 40113/40114 balances are applied. An income-tax advance from the filter's rate is added,
 * amounts are rounded, and the due date comes from CronogramaSunat using the company RUC. The
 * result is filled with rows, KPIs, charts and notes. LoadAccountsAsync separately joins banks to
 * bank accounts in memory.
 */
using Solvedex.Application.Reports;
using Solvedex.Application.Sunat;
using Solvedex.Persistence.CompanyDb;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.Reports;

public sealed partial class ReportService : IReportService
{
    /// <summary>
    /// Only the filter's To date sets the period: its year and month drive every figure, and the
    /// month before it bounds the carry-forward loop.
    /// </summary>
    private async Task<ReportResult> IgvSettlementAsync(ReportDefinition d, ReportFilter f, CancellationToken ct)
    {
        var year  = f.To.Year;
        var month = f.To.Month;
        // Two-digit month text, e.g. 3 becomes "03", used for reading the data and in row
        // captions.
        var mesv  = month.ToString("00");

        List<VouRow> register;
        List<IgvLine> igvLines;

        // The connection is disposed right after loading, so everything below works on the
        // in-memory lists.
        await using (var con = await OpenFenrinoAsync(ct))
        {
            (register, igvLines) = await ReadIgvDataAsync(con, mesv, ct);
        }

        var sales     = IgvDocuments(register, igvLines, "V");
        var purchases = IgvDocuments(register, igvLines, "C");

        // Saldo a favor: apertura de la 40111, arrastrado con el IGV resultante de cada mes.
        var opening        = igvLines.Where(l => l.Mes == 0 && IsAccount(l, "40111")).Sum(l => l.Debe - l.Haber);
        // A negative opening, meaning a payable rather than a credit, is treated as no credit.
        var previousCredit = Math.Max(0m, opening);
        // Replays months before the selected one; for month 1 the loop does not run and only the
        // opening counts. Example: opening 100, month 1 sales IGV 50 and purchases 200 gives
        // 50−200−100 = −250, so credit 250; month 2 with 400 and 100 gives 300−250 = 50, so credit
        // resets to 0.
        for (var m = 1; m < month; m++)
        {
            var monthResult = IgvFor(sales, m) - IgvFor(purchases, m) - previousCredit;
            // A positive result is treated as paid, so nothing carries; perceptions and retentions
            // are not part of this replay.
            previousCredit = monthResult < 0 ? -monthResult : 0m;
        }

        var percFavor = AccountBalance(igvLines, "40113", month);
        var retFavor  = AccountBalance(igvLines, "40114", month);

        var monthSales     = sales.Where(x => x.Mes == month).ToList();
        var monthPurchases = purchases.Where(x => x.Mes == month).ToList();

        var igvSales     = monthSales.Sum(x => x.Igv);
        var igvPurchases = monthPurchases.Sum(x => x.Igv);
        var igvResult    = igvSales - igvPurchases;

        // Worked case: result 1000 and credit 300 give 700 after credit and no carry; perceptions
        // plus retentions of 900 apply 700, leaving 0 due and 200 pending. A result of −200
        // instead carries 500 and applies nothing.
        var afterCredit     = igvResult - previousCredit;
        var igvCreditCarry  = afterCredit < 0 ? -afterCredit : 0m;
        var igvAfterCredit  = Math.Max(0m, afterCredit);
        var previousPercRet = percFavor + retFavor;
        var applied         = Math.Min(igvAfterCredit, previousPercRet);
        var igvDue          = igvAfterCredit - applied;
        var pendingPercRet  = previousPercRet - applied;

        var salesNet  = monthSales.Sum(x => x.Neto);
        // A negative rate is clamped to zero, and a negative net gives no advance. The rate is a
        // multiplier, so 0.015 on a net of 10,000 gives 150.
        var rentaRate = Math.Max(0m, f.RentaRate);
        var rentaDue  = Math.Max(0m, salesNet) * rentaRate;

        // Rounds to whole soles with halves away from zero, so 120.50 becomes 121. The total adds
        // the rounded figures, while the rows below show the unrounded IGV and renta.
        var igvPayableRounded = Math.Round(igvDue, 0, MidpointRounding.AwayFromZero);
        var rentaDueRounded   = Math.Round(rentaDue, 0, MidpointRounding.AwayFromZero);
        var total             = igvPayableRounded + rentaDueRounded;

        var ruc   = await CompanyRucAsync(ct);
        // Due may be null; the Vence KPI, the total row text and the schedule note all branch on
        // it.
        var due   = CronogramaSunat.Vencimiento(year, month, ruc);
        var label = MonthLabel(year, month);

        var result = new ReportResult
        {
            Title = $"{d.Title} — {label}"
        };

        result.AddColumn("Concepto", ReportColumnKind.Text);
        result.AddColumn("Base / valor", ReportColumnKind.Money);
        result.AddColumn("Importe", ReportColumnKind.Money);
        result.AddColumn("De dónde sale", ReportColumnKind.Text);

        // Each row must match the four columns in order. Null leaves the base cell empty, and
        // subtracted items are negated so the Importe column reads as a running subtraction.
        result.Rows.Add(new object[] { "Ventas del mes: débito fiscal (IGV de ventas)", monthSales.Sum(x => x.Neto), igvSales, $"Registro de ventas de FENRINO, mes {mesv}: {monthSales.Count:N0} comprobantes (las notas de crédito restan)" });
        result.Rows.Add(new object[] { "Compras del mes: crédito fiscal (IGV de compras)", monthPurchases.Sum(x => x.Neto), -igvPurchases, $"Registro de compras de FENRINO, mes {mesv}: {monthPurchases.Count:N0} comprobantes" });
        result.Rows.Add(new object[] { "IGV resultante del mes", null, igvResult, igvResult >= 0 ? "Débito − crédito" : "Más crédito que débito: saldo a favor" });
        result.Rows.Add(new object[] { "Saldo a favor de meses anteriores", null, -previousCredit, month == 1 ? "Apertura de la cuenta 40111" : $"Apertura de la 40111 y meses 01 a {month - 1:00}, arrastrado mes a mes" });
        result.Rows.Add(new object[] { "Percepciones por aplicar", null, -percFavor, "Cuenta 40113: saldo de meses anteriores + las del mes" });
        result.Rows.Add(new object[] { "Retenciones por aplicar", null, -retFavor, "Cuenta 40114: saldo de meses anteriores + las del mes" });
        result.Rows.Add(new object[] { "IGV por pagar", null, igvDue, $"Se declara y paga redondeado: S/ {igvPayableRounded:N0}" });
        result.Rows.Add(new object[] { "Saldo a favor para el mes siguiente", null, igvCreditCarry, igvCreditCarry > 0 ? "Pasa al siguiente periodo" : "—" });
        result.Rows.Add(new object[] { "Percepciones y retenciones que pasan al mes siguiente", null, pendingPercRet, pendingPercRet > 0 ? "No alcanzó IGV para aplicarlas" : "—" });
        result.Rows.Add(new object[] { $"Renta: pago a cuenta ({Percent(rentaRate)} de las ventas netas)", salesNet, rentaDue, rentaRate == 0 ? "Sin pago a cuenta (elige la tasa en el filtro)" : $"Se paga redondeado: S/ {rentaDueRounded:N0}" });
        // The total row shows the due date if the schedule has one, otherwise a prompt to check
        // SUNAT's calendar.
        result.Rows.Add(new object[] { "Total a pagar (IGV + renta)", null, total, due is { } dueOn ? $"Vence el {dueOn:dd/MM/yyyy}" : "Revisa el cronograma de SUNAT" });

        result.Kpis.Add(new ReportKpi("IGV por pagar", Money(igvPayableRounded, "S/"), igvCreditCarry > 0 ? $"saldo a favor S/ {igvCreditCarry:N2}" : $"resultante S/ {igvResult:N2}", igvPayableRounded > 0 ? ReportTone.Warning : ReportTone.Neutral));
        result.Kpis.Add(new ReportKpi("Renta: pago a cuenta", Money(rentaDueRounded, "S/"), rentaRate > 0 ? $"{Percent(rentaRate)} de S/ {salesNet:N2}" : "sin pago a cuenta", ReportTone.Attention));
        result.Kpis.Add(new ReportKpi("Total a pagar", Money(total, "S/"), "IGV + renta del mes", total > 0 ? ReportTone.Negative : ReportTone.Neutral));

        if (due is { } dueDate)
        {
            // Measured against the local DateTime.Today: 0 means due today and negative means
            // overdue. The tone turns Negative when overdue, Warning for 0 to 3 days left,
            // Positive otherwise.
            var daysLeft = (dueDate.Date - DateTime.Today).Days;
            var left = daysLeft > 0 ? $"faltan {daysLeft} día(s)" : daysLeft == 0 ? "vence hoy" : $"venció hace {-daysLeft} día(s)";
            result.Kpis.Add(new ReportKpi("Vence", dueDate.ToString("ddd dd/MM/yyyy", Es), $"{left} · RUC terminado en {ruc[^1]}", daysLeft < 0 ? ReportTone.Negative : daysLeft <= 3 ? ReportTone.Warning : ReportTone.Positive));
        }
        else
        {
            // Without a due date, an 11-character RUC means the schedule does not cover the year;
            // anything else is reported as a missing RUC.
            result.Kpis.Add(new ReportKpi("Vence", "—", ruc is { Length: 11 } ? $"Solvedex tiene el cronograma hasta {CronogramaSunat.UltimoEjercicio}: revísalo en sunat.gob.pe" : "Falta el RUC de la empresa", ReportTone.Warning));
        }

        // The breakdown chart plots purchases, credit and perceptions as positive bar heights,
        // even though they are subtracted in the rows.
        result.Charts.Add(new ReportChart { Title = $"Cómo se llega al IGV por pagar ({label})", Kind = ReportChartKind.Bar, Categories = new[] { "IGV ventas", "IGV compras", "Saldo a favor", "Percep. + reten.", "IGV por pagar", "Renta" }, Series = [new ReportSeries("Importe", new double[] { (double)igvSales, (double)igvPurchases, (double)previousCredit, (double)previousPercRet, (double)igvDue, (double)rentaDue }, Blue)] });
        // The yearly chart covers months 1 to the selected month, recomputing each month's debit,
        // credit and their difference.
        var yearMonths = Enumerable.Range(1, month).Select(m => m.ToString("00")).ToArray();
        result.Charts.Add(new ReportChart { Title = $"Débito y crédito fiscal del ejercicio {year}", Kind = ReportChartKind.Bar, Categories = yearMonths, Series = [new ReportSeries("IGV ventas", Enumerable.Range(1, month).Select(m => (double)IgvFor(sales, m)).ToArray(), Sky), new ReportSeries("IGV compras", Enumerable.Range(1, month).Select(m => (double)IgvFor(purchases, m)).ToArray(), Purple), new ReportSeries("Resultante", Enumerable.Range(1, month).Select(m => (double)(IgvFor(sales, m) - IgvFor(purchases, m))).ToArray(), Red, AsLine: true)] });

        result.Notes.Add("Es un borrador para revisar antes de declarar: compáralo con la propuesta del SIRE (SUNAT → SIRE Ventas y Compras) y con tu PDT 621.");
        result.Notes.Add("El saldo a favor se arrastra desde la apertura de la 40111 con el IGV resultante de cada mes; si en algún mes declaraste otra cosa (rectificatorias, saldo de otro ejercicio), ajústalo.");
        result.Notes.Add("El crédito fiscal es el IGV del registro de compras del mes. No resta compras sin derecho a crédito ni la detracción depositada fuera de plazo (ver las alertas de SIRE Compras).");
        result.Notes.Add("Renta: régimen general con el 1,5 % o tu coeficiente; MYPE Tributario 1 % hasta 300 UIT de ingresos. Elige la tasa en el filtro.");
        // The schedule note is added only when a due date was found.
        if (due is not null) result.Notes.Add("Vencimiento según el cronograma de obligaciones mensuales de SUNAT (último dígito del RUC); no considera buenos contribuyentes ni UESP.");

        // Ejercicio al que pertenecen la mayoría de los comprobantes del registro.
        var majorYear = register
            .Where(x => x.Fecha != default)
            .Select(x => x.Fecha.Year)
            .GroupBy(y => y)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Key)
            .FirstOrDefault();
        // FirstOrDefault yields 0 when no row has a date, which skips the check. On a tie in
        // counts, the year whose group came first in the register wins, because the descending
        // sort keeps that order.
        if (majorYear != 0 && majorYear != year)
        {
            // Inserted at index 0 so the mismatch warning comes before the standard notes.
            result.Notes.Insert(0, $"Atención: la base de FENRINO abierta parece ser del ejercicio {majorYear} y elegiste {label}. Cambia el ejercicio de la sesión o el periodo.");
        }

        // Inserted after the year check, so this message ends up first when both apply.
        if (sales.Count == 0 && purchases.Count == 0)
            result.Notes.Insert(0, "FENRINO no tiene comprobantes en los registros de ventas ni de compras hasta este mes.");

        // The subtitle falls back to "sin registrar" for a null or empty RUC and states whether a
        // renta rate was chosen.
        result.Subtitle = $"Periodo {label} · RUC {(ruc is { Length: > 0 } ? ruc : "sin registrar")}" + (rentaRate > 0 ? $" · Renta {Percent(rentaRate)}" : " · Sin pago a cuenta de renta");
        return result;
    }

    /// <summary>
    /// Runs two queries, then joins each account to its bank in memory. An unmatched bank gives an
    /// empty bank name, and null text fields become empty strings. Results are sorted by bank name,
    /// then alias.
    /// </summary>
    private static async Task<List<AccountInfo>> LoadAccountsAsync(CompanyDbContext db, CancellationToken ct)
    {
        var banks = await db.Banks
            .Select(b => new { b.Id, b.ShortCode, b.Name })
            .ToListAsync(ct);

        var rows = await db.BankAccounts
            .Select(a => new { a.Id, a.BankId, a.Alias, a.AccountNumber, a.Currency, a.IsActive })
            .ToListAsync(ct);

        return rows
            .Select(a =>
            {
                var bank = banks.FirstOrDefault(b => b.Id == a.BankId);
                return new AccountInfo(a.Id, bank?.Name ?? "", a.Alias ?? "", a.AccountNumber ?? "", a.Currency ?? "");
            })
            .OrderBy(a => a.BankName)
            .ThenBy(a => a.Alias)
            .ToList();
    }
}
