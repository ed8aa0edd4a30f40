/*
 * Loads a dashboard summary from a scoped service and turns it into bindable collections, KPI
 * cards and LiveCharts series for a WPF view. LoadAsync runs through the toolkit-generated
 * command. It creates a DI scope, awaits the summary and refills the collections in place. It then
 * sets IsEmpty and calls three chart builders. Each builder sets its Has...Data flag and then
 * either clears or fills its series and axes. Colours come from application resources through
 * ThemeBrush and are converted to SkiaSharp colours for the charts, while IsBusy and ErrorMessage
 * bracket every load.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Domain.Entities;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using SkiaSharp;
using WpfApp = System.Windows.Application;

namespace Solvedex.Desktop.ViewModels;

public partial class HomeDashboardViewModel : ObservableObject
{
    /// <summary>
    /// A new scope is created on each load, so the dashboard service and its scoped dependencies
    /// are disposed after that load rather than living as long as the view model.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private bool isEmpty;

    /// <summary>
    /// Each Has...Data flag is assigned by its chart builder before the series; when the flag is
    /// false, the matching series and axes are reset to empty arrays.
    /// </summary>
    [ObservableProperty]
    private bool hasMovementStatusData;

    [ObservableProperty]
    private bool hasAgingData;

    [ObservableProperty]
    private bool hasComparisonData;

    /// <summary>
    /// These collections are get-only and are cleared and refilled on each load, so bindings keep
    /// the same instance.
    /// </summary>
    public ObservableCollection<KpiItem> Kpis { get; } = [];
    public ObservableCollection<DashboardMovementRow> RecentMovements { get; } = [];
    public ObservableCollection<DashboardOverdueRow> OverdueReceivables { get; } = [];
    public ObservableCollection<DashboardOverdueRow> OverduePayables { get; } = [];

    /// <summary>
    /// Series and axis arrays are replaced wholesale, because only assigning the generated property
    /// raises change notification; editing an element of the array would not.
    /// </summary>
    [ObservableProperty]
    private ISeries[] movementStatusSeries = [];

    [ObservableProperty]
    private ISeries[] agingSeries = [];

    [ObservableProperty]
    private Axis[] agingXAxes = [];

    [ObservableProperty]
    private ISeries[] comparisonSeries = [];

    [ObservableProperty]
    private Axis[] comparisonXAxes = [];

    /// <summary>
    /// An empty string means no error; it is reset at the start of every load.
    /// </summary>
    [ObservableProperty]
    private string errorMessage = string.Empty;

    public HomeDashboardViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        // IsBusy is raised before the try so the finally block lowers it on both success and
        // failure.
        IsBusy = true;
        ErrorMessage = string.Empty;

        try
        {
            // The scope is disposed when the try block ends, after all three charts have been
            // built.
            using var scope = _scopeFactory.CreateScope();
            var dashboardService = scope.ServiceProvider.GetRequiredService<IDashboardService>();

            var summary = await dashboardService.GetSummaryAsync();

            Kpis.Clear();
            // KPI cards are always added in this fixed order; "N0" uses the current culture, so
            // 12345 becomes "12,345" under en-US.
            Kpis.Add(new KpiItem("Solid_ArrowRightArrowLeft", "Movimientos por procesar", summary.PendingMovementsCount.ToString("N0"), ThemeBrush("WarningBrush"), null));
            Kpis.Add(new KpiItem("Solid_PaperPlane", "En Cola de Integración", summary.QueuedForSendCount.ToString("N0"), ThemeBrush("TealPrimaryBrush"), null));
            // The subtitle shows a count only when it is positive; 3 gives "3 vencida(s)", while
            // zero gives "Sin vencidas".
            Kpis.Add(new KpiItem("Solid_UserCheck", "Cuentas por Cobrar",
                FormatAmount(summary.TotalReceivableBalance),
                ThemeBrush("SuccessBrush"),
                summary.OverdueReceivablesCount > 0 ? $"{summary.OverdueReceivablesCount} vencida(s)" : "Sin vencidas"));
            Kpis.Add(new KpiItem("Solid_FileInvoiceDollar", "Cuentas por Pagar",
                FormatAmount(summary.TotalPayableBalance),
                ThemeBrush("DangerBrush"),
                summary.OverduePayablesCount > 0 ? $"{summary.OverduePayablesCount} vencida(s)" : "Sin vencidas"));
            Kpis.Add(new KpiItem("Solid_Sitemap", "Reglas para Gastos activas", summary.ActiveRulesCount.ToString("N0"), ThemeBrush("BrandPurpleBrush"), null));

            RecentMovements.Clear();
            foreach (var item in summary.RecentMovements)
            {
                // A positive credit selects the credit amount; otherwise the debit is shown. For
                // example, credit 0 and debit 150 gives "150.00" with isCredit false.
                var isCredit = item.Credit > 0;
                // StatusBrush matches on the translated Spanish labels ("Procesado", "Error", "En
                // cola"), so the raw status must be translated first. Passing the raw value would
                // give every row the secondary brush.
                var statusLabel = StatusLabel(item.StatusLabel);
                RecentMovements.Add(new DashboardMovementRow(
                    item.TransactionDate.ToString("dd/MM/yyyy"),
                    item.Description,
                    FormatAmount(isCredit ? item.Credit : item.Debit),
                    item.BankAccountLabel,
                    statusLabel,
                    isCredit,
                    StatusBrush(statusLabel)));
            }

            OverdueReceivables.Clear();
            foreach (var item in summary.TopOverdueReceivables)
            {
                // A null due date is shown as a dash instead of a date.
                OverdueReceivables.Add(new DashboardOverdueRow(
                    item.PartyName,
                    item.DocumentNumber,
                    item.DueDate?.ToString("dd/MM/yyyy") ?? "—",
                    FormatAmount(item.Balance),
                    item.DaysOverdue));
            }

            OverduePayables.Clear();
            foreach (var item in summary.TopOverduePayables)
            {
                OverduePayables.Add(new DashboardOverdueRow(
                    item.PartyName,
                    item.DocumentNumber,
                    item.DueDate?.ToString("dd/MM/yyyy") ?? "—",
                    FormatAmount(item.Balance),
                    item.DaysOverdue));
            }

            // IsEmpty ignores the overdue lists and the rules count, and it reads RecentMovements
            // after the refill. A nonzero balance alone is enough to make the dashboard non-empty.
            IsEmpty = summary.PendingMovementsCount == 0
                && summary.QueuedForSendCount == 0
                && summary.TotalReceivableBalance == 0
                && summary.TotalPayableBalance == 0
                && RecentMovements.Count == 0;

            BuildMovementStatusChart(summary.MovementStatusBreakdown);
            BuildAgingChart(summary.ReceivableAging, summary.PayableAging);
            BuildComparisonChart(summary.TotalReceivableBalance, summary.TotalPayableBalance);
        }
        catch (Exception ex)
        {
            // The user sees only this fixed message; the exception details go to the log.
            Log.Error(ex, "Error al cargar el dashboard de Inicio");
            ErrorMessage = "No se pudieron cargar los datos del dashboard.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Uses two decimals and current-culture grouping, so 1234.5 becomes "1,234.50".
    /// </summary>
    private static string FormatAmount(decimal amount) => amount.ToString("N2");

    /// <summary>
    /// The raw text is read back as the status (its other names included). Unknown statuses pass
    /// through untranslated, and StatusBrush then gives them the secondary brush.
    /// </summary>
    private static string StatusLabel(string rawStatus) => !Enum.TryParse<BankTransactionStatus>(rawStatus, out var status) ? rawStatus
        : Solvedex.Application.Banking.BankTransactionDto.LabelOf(status);

    /// <summary>
    /// Reads the application-wide resource dictionary at call time, so charts and cards take the
    /// brushes that are loaded when LoadAsync runs.
    /// </summary>
    private static Brush ThemeBrush(string resourceKey) =>
        (Brush)WpfApp.Current.Resources[resourceKey];

    private static SKColor ToSkColor(Brush brush)
    {
        // Only a SolidColorBrush can be converted; any other brush type makes this cast throw
        // InvalidCastException.
        var color = ((System.Windows.Media.SolidColorBrush)brush).Color;
        // WPF exposes the channels as bytes, and SKColor takes them in red, green, blue, alpha
        // order.
        return new SKColor(color.R, color.G, color.B, color.A);
    }

    private void BuildMovementStatusChart(IReadOnlyList<Solvedex.Application.Dashboard.StatusBreakdownItemDto> breakdown)
    {
        // Both conditions are needed: a non-empty breakdown whose counts are all zero still yields
        // false.
        HasMovementStatusData = breakdown.Count > 0 && breakdown.Sum(b => b.Count) > 0;

        if (!HasMovementStatusData)
        {
            MovementStatusSeries = [];
            return;
        }

        // Builds one single-value pie slice per status, and InnerRadius turns the pie into a
        // donut. Slice colours depend on StatusBrush matching the breakdown's labels exactly;
        // labels it does not know get the secondary brush.
        MovementStatusSeries = breakdown
            .Select(b => (ISeries)new PieSeries<int>
            {
                Values = new[] { b.Count },
                Name = b.StatusLabel,
                Fill = new SolidColorPaint(ToSkColor(StatusBrush(b.StatusLabel))),
                InnerRadius = 55
            })
            .ToArray();
    }

    private void BuildAgingChart(
        IReadOnlyList<Solvedex.Application.Dashboard.AgingBucketDto> receivableAging,
        IReadOnlyList<Solvedex.Application.Dashboard.AgingBucketDto> payableAging)
    {
        // The test is on the combined sum, so receivable buckets totalling 100 and payable buckets
        // totalling -100 give 0 and hide the chart.
        HasAgingData = receivableAging.Sum(b => b.Amount) + payableAging.Sum(b => b.Amount) > 0;

        if (!HasAgingData)
        {
            AgingSeries = [];
            AgingXAxes = [];
            return;
        }

        // X labels come only from the receivable buckets. Payable amounts are plotted by position,
        // so both lists must share the same bucket order and count.
        AgingXAxes = new[]
        {
            new Axis { Labels = receivableAging.Select(b => b.BucketLabel).ToArray() }
        };

        AgingSeries = new ISeries[]
        {
            new ColumnSeries<decimal>
            {
                Values = receivableAging.Select(b => b.Amount).ToArray(),
                Name = "Cuentas por Cobrar",
                Fill = new SolidColorPaint(ToSkColor(ThemeBrush("SuccessBrush")))
            },
            new ColumnSeries<decimal>
            {
                Values = payableAging.Select(b => b.Amount).ToArray(),
                Name = "Cuentas por Pagar",
                Fill = new SolidColorPaint(ToSkColor(ThemeBrush("DangerBrush")))
            }
        };
    }

    private void BuildComparisonChart(decimal totalReceivable, decimal totalPayable)
    {
        // Unlike the aging chart, this test uses != 0, so negative totals still produce a chart.
        HasComparisonData = totalReceivable != 0 || totalPayable != 0;

        if (!HasComparisonData)
        {
            ComparisonSeries = [];
            ComparisonXAxes = [];
            return;
        }

        // A single "Total" category holds both columns side by side, one per series.
        ComparisonXAxes = new[] { new Axis { Labels = new[] { "Total" } } };

        ComparisonSeries = new ISeries[]
        {
            new ColumnSeries<decimal>
            {
                Values = new[] { totalReceivable },
                Name = "Cuentas por Cobrar",
                Fill = new SolidColorPaint(ToSkColor(ThemeBrush("SuccessBrush")))
            },
            new ColumnSeries<decimal>
            {
                Values = new[] { totalPayable },
                Name = "Cuentas por Pagar",
                Fill = new SolidColorPaint(ToSkColor(ThemeBrush("DangerBrush")))
            }
        };
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so any other label, including raw untranslated
    /// statuses, falls through to the secondary brush.
    /// </summary>
    private static Brush StatusBrush(string label) => label switch
    {
        "Procesado" => ThemeBrush("SuccessBrush"),
        "Error" => ThemeBrush("DangerBrush"),
        "En cola" => ThemeBrush("TealPrimaryBrush"),
        _ => ThemeBrush("TextSecondaryBrush")
    };
}
