/*
 * Backs the reports area. It builds the tabs from the report service catalog (a Panel tab plus one
 * per category) and lists each category's reports grouped by module. It shows only the filter
 * fields the chosen report declares, runs the report, and turns the result into a DataTable plus
 * KPI, total, note and chart collections for the view. Refresh must run first, because it loads
 * the catalog and the bank accounts. Choosing a report clears the previous result and applies its
 * default period. Reports that embed a screen raise EmbeddedScreenRequested and cannot be run
 * here. Every service call uses a new DI scope.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Solvedex.Application.Reports;
using Solvedex.Desktop.Services;
using Solvedex.Infrastructure.Security;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Área Reportes: la pestaña «Panel» (el tablero) y una pestaña por categoría del catálogo; el
/// reporte elegido se genera con sus filtros y el resultado queda en una tabla (columnas c0, c1…)
/// que la vista exporta a PDF, Excel o CSV.
/// </summary>
public partial class ReportesViewModel : ObservableObject
{
    /// <summary>
    /// Key of the Panel tab; IsPanelTab and SelectTab compare tab keys against it.
    /// </summary>
    public const string PanelKey = "panel";

    /// <summary>
    /// Used for Spanish month names in the month list.
    /// </summary>
    private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-PE");

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly SessionCompanyContext _session;
    /// <summary>
    /// Empty until the first Refresh; before that, selecting a tab lists no groups.
    /// </summary>
    private IReadOnlyList<ReportDefinition> _definitions = Array.Empty<ReportDefinition>();

    public ReportesViewModel(IServiceScopeFactory scopeFactory, SessionCompanyContext session)
    {
        _scopeFactory = scopeFactory;
        _session = session;

        // Los últimos 24 meses, del más reciente al más antiguo.
        var first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        // Months[0] is the current month and Months[23] is 23 months earlier, each starting on day
        // 1.
        Months = Enumerable.Range(0, 24)
            .Select(i => first.AddMonths(-i))
            .Select(d => new ReportMonthOption(d, Es.TextInfo.ToTitleCase(d.ToString("MMMM yyyy", Es))))
            .ToList();
        // Backing fields are set directly, so no change notifications fire in the constructor.
        // Currencies and RentaRates are property initializers, which run before this body, so
        // index 0 already exists.
        selectedMonth = Months[0];
        selectedCurrency = Currencies[0];
        selectedRentaRate = RentaRates[0];
    }

    public ObservableCollection<ReportTab> Tabs { get; } = new();
    public ObservableCollection<ReportListGroup> Groups { get; } = new();
    public ObservableCollection<ReportOption> BankAccounts { get; } = new();
    public ObservableCollection<KpiCard> Kpis { get; } = new();
    public ObservableCollection<TotalItem> Totals { get; } = new();
    public ObservableCollection<string> Notes { get; } = new();
    public ObservableCollection<ChartCard> Charts { get; } = new();

    public IReadOnlyList<ReportCurrencyOption> Currencies { get; } =
    [
        new("PEN", "Soles (S/)"),
        new("USD", "Dólares (US$)"),
    ];

    public IReadOnlyList<ReportMonthOption> Months { get; }

    public IReadOnlyList<ReportRateOption> RentaRates { get; } =
    [
        new(0.015m, "1.5 %"),
        new(0.01m, "1 %"),
    ];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPanelTab))]
    private ReportTab? selectedTab;

    /// <summary>
    /// Every derived flag that depends on the chosen report must be listed here; otherwise the view
    /// keeps showing a stale filter panel.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasReport), nameof(IsEmbedded), nameof(ShowParameters), nameof(ShowDateRange),
        nameof(ShowAsOfDate), nameof(ShowMonth), nameof(ShowCurrency), nameof(ShowBankAccount), nameof(ShowTopN),
        nameof(ShowRentaRate))]
    [NotifyCanExecuteChangedFor(nameof(RunCommand))]
    private ReportItem? selectedReport;

    /// <summary>
    /// By default the range runs from eleven months ago to today.
    /// </summary>
    [ObservableProperty] private DateTime fromDate = DateTime.Today.AddMonths(-11);
    [ObservableProperty] private DateTime toDate = DateTime.Today;
    [ObservableProperty] private ReportMonthOption selectedMonth;
    [ObservableProperty] private ReportCurrencyOption selectedCurrency;
    [ObservableProperty] private ReportOption? selectedBankAccount;
    [ObservableProperty] private int topN = 10;
    [ObservableProperty] private ReportRateOption selectedRentaRate;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasResult))]
    private ReportResult? result;

    [ObservableProperty] private DataView? resultView;

    /// <summary>
    /// Also listed for RunCommand, so the command is disabled while a report is running.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RunCommand))]
    private bool isBusy;

    [ObservableProperty] private string errorMessage = string.Empty;

    /// <summary>Pide a la vista que muestre una pantalla integrada (la clave del reporte).</summary>
    public event Action<string>? EmbeddedScreenRequested;

    public bool IsPanelTab => SelectedTab?.Key == PanelKey;
    public bool HasReport => SelectedReport is not null;
    public bool HasResult => Result is not null;
    public bool IsEmbedded => SelectedReport?.Definition.EmbedsScreen == true;
    public bool ShowParameters => HasReport && !IsEmbedded;
    public bool ShowDateRange => Has(ReportFilterFields.DateRange);
    public bool ShowAsOfDate => Has(ReportFilterFields.AsOfDate);
    public bool ShowMonth => Has(ReportFilterFields.Month);
    public bool ShowCurrency => Has(ReportFilterFields.Currency);
    public bool ShowBankAccount => Has(ReportFilterFields.BankAccount);
    public bool ShowTopN => Has(ReportFilterFields.TopN);
    public bool ShowRentaRate => Has(ReportFilterFields.RentaRate);

    /// <summary>Razón social de la empresa abierta, para el encabezado de lo exportado.</summary>
    public string CompanyName => _session.CompanyRazonSocial ?? string.Empty;

    /// <summary>
    /// Las filas tal como las muestra la rejilla (con su orden), con los valores originales de cada
    /// celda; es lo que se exporta.
    /// </summary>
    public IReadOnlyList<object[]> VisibleRows => ResultView is null
        ? Array.Empty<object[]>()
        : CollectionViewSource.GetDefaultView(ResultView).Cast<DataRowView>()
            .Select(r => r.Row.ItemArray.Select(v => v is DBNull ? null : v).ToArray())
            .ToList()!;

    /// <summary>
    /// Embedded reports show no filter fields even if their definition declares some.
    /// </summary>
    private bool Has(ReportFilterFields field) =>
        SelectedReport is { } item && !item.Definition.EmbedsScreen && item.Definition.Filters.HasFlag(field);

    /// <summary>
    /// Arma las pestañas y el catálogo la primera vez y vuelve a leer las cuentas bancarias cada vez
    /// que se muestra la vista.
    /// </summary>
    public void Refresh()
    {
        // Tabs.Count serves as the "already built" flag, so the catalog and tabs are built only
        // once.
        if (Tabs.Count == 0)
        {
            using (var scope = _scopeFactory.CreateScope())
            {
                // The definitions are read inside a scope and kept after that scope is disposed.
                _definitions = scope.ServiceProvider.GetRequiredService<IReportService>().Definitions;
            }

            Tabs.Add(new ReportTab("Panel", PanelKey));
            // Distinct keeps the order in which categories first appear. The category name is both
            // the tab title and its key.
            foreach (var category in _definitions.Select(d => d.Category).Distinct())
            {
                Tabs.Add(new ReportTab(category, category));
            }

            // Selecting the Panel tab first leaves the report list empty.
            SelectTab(Tabs[0]);
        }

        // The task is discarded; LoadBankAccountsAsync catches and logs its own errors.
        _ = LoadBankAccountsAsync();
    }

    private async Task LoadBankAccountsAsync()
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var accounts = await scope.ServiceProvider.GetRequiredService<IReportService>().GetBankAccountsAsync();
            // The selected id is remembered before rebuilding, so a reload keeps the same account
            // if it still exists.
            var selectedId = SelectedBankAccount?.Id;
            BankAccounts.Clear();
            // Guid.Empty es «todas las cuentas»: el filtro queda sin cuenta.
            BankAccounts.Add(new ReportOption(Guid.Empty, "Todas las cuentas", string.Empty));
            foreach (var account in accounts)
            {
                BankAccounts.Add(account);
            }

            // Falls back to "all accounts" when nothing was selected before or the account has
            // disappeared.
            SelectedBankAccount = BankAccounts.FirstOrDefault(a => a.Id == selectedId) ?? BankAccounts[0];
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Reportes: no se pudieron leer las cuentas bancarias");
        }
    }

    [RelayCommand]
    private void SelectTab(ReportTab? tab)
    {
        if (tab is null)
        {
            return;
        }

        foreach (var t in Tabs)
        {
            t.IsSelected = ReferenceEquals(t, tab);
        }

        SelectedTab = tab;
        Groups.Clear();
        if (tab.Key == PanelKey)
        {
            return;
        }

        // Dentro de la categoría, un grupo por módulo, en el orden del catálogo.
        foreach (var module in _definitions.Where(d => d.Category == tab.Key).GroupBy(d => d.Module))
        {
            // New items are built on every tab switch. The highlight is carried over by comparing
            // definition keys, because SelectedReport still holds the earlier item instance.
            var items = module.Select(d => new ReportItem(d) { IsSelected = d.Key == SelectedReport?.Definition.Key }).ToList();
            // GroupBy never yields an empty group, so items[0] exists. The group title is that
            // item's module.
            Groups.Add(new ReportListGroup(items[0].Module, items));
        }
    }

    [RelayCommand]
    private void SelectReport(ReportItem? item)
    {
        if (item is null)
        {
            return;
        }

        foreach (var other in Groups.SelectMany(g => g.Items))
        {
            other.IsSelected = ReferenceEquals(other, item);
        }

        // The result is cleared and the period applied before the embed request, so a handler sees
        // the updated state.
        SelectedReport = item;
        ClearResult();
        ApplyDefaultPeriod(item.Definition.DefaultPeriod);
        if (item.Definition.EmbedsScreen)
        {
            EmbeddedScreenRequested?.Invoke(item.Definition.Key);
        }
    }

    private void ApplyDefaultPeriod(ReportDefaultPeriod period)
    {
        // LastMonth runs from day 1 of the previous month to the day before day 1 of this month.
        // The default covers eleven months back to today.
        var today = DateTime.Today;
        var monthStart = new DateTime(today.Year, today.Month, 1);
        // Sin ejercicio en la sesión se toma el año en curso.
        var year = _session.CurrentFiscalYear > 0 ? _session.CurrentFiscalYear : today.Year;
        (FromDate, ToDate) = period switch
        {
            ReportDefaultPeriod.Today => (today, today),
            ReportDefaultPeriod.ThisMonth => (monthStart, today),
            ReportDefaultPeriod.LastMonth => (monthStart.AddMonths(-1), monthStart.AddDays(-1)),
            ReportDefaultPeriod.FiscalYear => (new DateTime(year, 1, 1), new DateTime(year, 12, 31)),
            _ => (today.AddMonths(-11), today),
        };
        // The month picker follows FromDate. If that month is outside the 24-month list, such as a
        // fiscal year before that window, it falls back to the current month.
        SelectedMonth = Months.FirstOrDefault(m => m.Start == new DateTime(FromDate.Year, FromDate.Month, 1)) ?? Months[0];
    }

    /// <summary>
    /// Embedded reports cannot run; they are shown through the embedded screen instead.
    /// </summary>
    private bool CanRun() => SelectedReport is { Definition.EmbedsScreen: false } && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RunAsync()
    {
        if (SelectedReport is not { } item)
        {
            return;
        }

        var definition = item.Definition;
        // The "all accounts" option (Guid.Empty) sends no account, so the report covers every
        // account.
        var filter = new ReportFilter
        {
            From = FromDate,
            To = ToDate,
            Currency = SelectedCurrency.Code,
            TopN = TopN,
            RentaRate = SelectedRentaRate.Rate,
            BankAccountId = SelectedBankAccount is { } account && account.Id != Guid.Empty ? account.Id : null,
        };
        // An as-of date report uses ToDate for both ends of the range.
        if (definition.Filters.HasFlag(ReportFilterFields.AsOfDate))
        {
            filter.From = filter.To = ToDate;
        }

        // Applied after the as-of date, so a report with both flags uses the month. For example, a
        // month starting on day 1 gives To = the day before next month's day 1, which is its last
        // day, 29 in a leap February.
        if (definition.Filters.HasFlag(ReportFilterFields.Month))
        {
            filter.From = SelectedMonth.Start;
            filter.To = SelectedMonth.Start.AddMonths(1).AddDays(-1);
        }

        // While IsBusy is true, CanRun is false, so a second run cannot start; finally always
        // clears it.
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var report = await scope.ServiceProvider.GetRequiredService<IReportService>()
                .RunAsync(definition.Key, filter);
            ShowResult(report);
        }
        catch (InvalidOperationException ex)
        {
            // These messages are shown as they are and are not logged.
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Reportes: no se pudo generar {Key}", definition.Key);
            ErrorMessage = "No se pudo generar el reporte: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ClearResult()
    {
        Result = null;
        ResultView = null;
        Kpis.Clear();
        Totals.Clear();
        Notes.Clear();
        Charts.Clear();
        ErrorMessage = string.Empty;
    }

    private void ShowResult(ReportResult report)
    {
        // Removes the previous result, including any error message, before filling in the new one.
        ClearResult();

        // Una columna «cN» por columna del reporte; la vista pone el encabezado y el formato.
        var table = new DataTable();
        for (var i = 0; i < report.Columns.Count; i++)
        {
            // Columns are named c0 to cN-1 with type object; invariant culture keeps the names as
            // plain digits.
            table.Columns.Add("c" + i.ToString(CultureInfo.InvariantCulture), typeof(object));
        }

        foreach (var row in report.Rows)
        {
            // Each row is fitted to the column count. Short rows are padded with DBNull, extra
            // values are dropped, and nulls become DBNull; VisibleRows turns DBNull back into
            // null.
            table.Rows.Add(Enumerable.Range(0, report.Columns.Count)
                .Select(i => i < row.Length ? row[i] ?? DBNull.Value : DBNull.Value).ToArray());
        }

        foreach (var kpi in report.Kpis)
        {
            Kpis.Add(new KpiCard(kpi.Label, kpi.Value, kpi.Hint ?? string.Empty, ToneColor(kpi.Tone)));
        }

        if (report.Totals is { } totals)
        {
            // Totals are matched to columns by index. Only columns whose formatted total is not
            // empty get an entry, and surplus totals are ignored.
            for (var i = 0; i < report.Columns.Count && i < totals.Length; i++)
            {
                var text = ReportExporter.Format(report.Columns[i].Kind, totals[i]);
                if (text.Length > 0)
                {
                    Totals.Add(new TotalItem(report.Columns[i].Header, text));
                }
            }
        }

        foreach (var note in report.Notes)
        {
            Notes.Add(note);
        }

        foreach (var chart in report.Charts)
        {
            Charts.Add(ChartCard.From(chart));
        }

        // Result first: the grid reads it while generating the columns of the new view.
        Result = report;
        // Assigned last so the grid already has Result when it builds its columns for the new
        // view.
        ResultView = table.DefaultView;
    }

    /// <summary>
    /// Positive, negative, warning and accent tones each map to their own color; any other tone
    /// gets the default color.
    /// </summary>
    private static string ToneColor(ReportTone tone) => tone switch
    {
        ReportTone.Positive => "#16A34A",
        ReportTone.Negative => "#DC2626",
        ReportTone.Warning => "#F59E0B",
        ReportTone.Accent => "#0265DA",
        _ => "#012989",
    };
}
