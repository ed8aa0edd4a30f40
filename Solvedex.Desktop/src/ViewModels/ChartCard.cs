/*
 * Turns a ReportChart into a ChartCard that holds LiveCharts series and axes for binding. From
 * picks a layout by chart kind. A pie becomes one donut series per value. A stacked column chart
 * becomes horizontal stacked rows, with the categories on Y. Every other kind gets one series per
 * report series, drawn as a line, stacked column or plain column. Both axes of a card share the
 * label and separator paints, and the value axis formats numbers through ReportExporter.Compact.
 */
using Solvedex.Application.Reports;
using Solvedex.Desktop.Services;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Gráfico listo para enlazar a un CartesianChart de LiveCharts2: series
/// con la paleta de <see cref="ReportExporter"/>, ejes y altura razonable.
/// </summary>
public sealed class ChartCard
{
    public string Title { get; private init; } = string.Empty;
    public bool IsPie { get; private init; }
    public bool IsCartesian => !IsPie;
    public bool HasData { get; private init; }
    public bool IsEmpty => !HasData;
    /// <summary>
    /// The horizontal branch is the only one that sets its own height, so pie and vertical cards
    /// keep 260.
    /// </summary>
    public double Height { get; private init; } = 260;
    /// <summary>
    /// The pie path sets no axes, so they stay as empty arrays.
    /// </summary>
    public ISeries[] Series { get; private init; } = [];
    public Axis[] XAxes { get; private init; } = [];
    public Axis[] YAxes { get; private init; } = [];

    private static SolidColorPaint Paint(string hex) => new(SKColor.Parse(hex));

    public static ChartCard From(ReportChart chart)
    {
        var label = new SolidColorPaint(SKColor.Parse("#4A5878"));
        var separator = new SolidColorPaint(SKColor.Parse("#E5ECF6"));
        string Money(double v) => ReportExporter.Compact(v);
        var hasData = chart.HasData;

        // Donut: cada segmento es su propia PieSeries.
        if (chart.Kind == ReportChartKind.Pie)
        {
            // Only the first series feeds the donut, and a chart with no series gives no segments.
            var values = chart.Series.Count > 0 ? chart.Series[0].Values : Array.Empty<double>();
            // The index i names each slice and picks its colour. When there are fewer categories
            // than values, a slice falls back to a name such as "#3", and colours wrap around the
            // palette.
            var pie = values.Select((v, i) => (ISeries)new PieSeries<double>
            {
                // A negative value is clamped to a zero-size slice, so -5 becomes 0.
                Values = [Math.Max(0, v)],
                Name = i < chart.Categories.Length ? chart.Categories[i] : $"#{i + 1}",
                Fill = Paint(ReportExporter.Palette[i % ReportExporter.Palette.Length]),
                InnerRadius = 60
            }).ToArray();
            return new ChartCard { Title = chart.Title, IsPie = true, HasData = hasData, Series = pie };
        }

        // Barras horizontales: categorías en Y, cada serie apilada. El alto
        // crece con el número de categorías para que las barras no queden
        // aplastadas.
        if (chart.Kind == ReportChartKind.ColumnStacked)
        {
            // Categories and values are both reversed, so each label stays paired with its own
            // bar.
            var cats = chart.Categories.Reverse().ToArray();
            var rows = chart.Series.Select((s, i) => (ISeries)new StackedRowSeries<double>
            {
                Values = s.Values.Reverse().ToArray(),
                Name = s.Name,
                Fill = Paint(ReportExporter.SeriesColor(s, i)),
                MaxBarWidth = 22
            }).ToArray();
            // The height gives each category 30 px plus 60, with 240 as the minimum. Five
            // categories give 210, which becomes 240; ten give 360.
            return new ChartCard
            {
                Title = chart.Title,
                HasData = hasData,
                Series = rows,
                Height = Math.Max(240, 30 * cats.Length + 60),
                YAxes = [new Axis
                {
                    // MinStep = 1 keeps a label for every category.
                    Labels = cats,
                    LabelsPaint = label,
                    TextSize = 11,
                    MinStep = 1
                }],
                XAxes = [new Axis
                {
                    // In this layout the values run along X, so the money labeler goes on the X
                    // axis.
                    Labeler = Money,
                    LabelsPaint = label,
                    SeparatorsPaint = separator,
                    TextSize = 11
                }]
            };
        }

        var series = new List<ISeries>();
        for (var i = 0; i < chart.Series.Count; i++)
        {
            var s = chart.Series[i];
            var color = SKColor.Parse(ReportExporter.SeriesColor(s, i));

            // An Area chart draws every series as a line. In other kinds, AsLine lets a single
            // series show as a line among the columns.
            if (chart.Kind == ReportChartKind.Area || s.AsLine)
            {
                // Area lines get a fill of the same colour at alpha 28 of 255. Plain lines get no
                // fill.
                series.Add(new LineSeries<double>
                {
                    Values = s.Values,
                    Name = s.Name,
                    Stroke = new SolidColorPaint(color) { StrokeThickness = 2.5f },
                    Fill = chart.Kind == ReportChartKind.Area ? new SolidColorPaint(color.WithAlpha(28)) : null,
                    GeometrySize = 7,
                    GeometryStroke = new SolidColorPaint(color) { StrokeThickness = 2 },
                    GeometryFill = new SolidColorPaint(SKColors.White),
                    LineSmoothness = 0.2
                });
            }
            else if (chart.Kind == ReportChartKind.ColumnGrouped)
            {
                // Series of this kind are stacked on one another within each category.
                series.Add(new StackedColumnSeries<double>
                {
                    Values = s.Values,
                    Name = s.Name,
                    Fill = new SolidColorPaint(color),
                    MaxBarWidth = 40
                });
            }
            else
            {
                // Every remaining kind places its series as columns side by side.
                series.Add(new ColumnSeries<double>
                {
                    Values = s.Values,
                    Name = s.Name,
                    Fill = new SolidColorPaint(color),
                    MaxBarWidth = 34
                });
            }
        }

        return new ChartCard
        {
            Title = chart.Title,
            HasData = hasData,
            Series = [.. series],
            XAxes = [new Axis
            {
                // Labels tilt by -35 degrees only when there are more than 8 categories, so 9 tilt
                // and 8 stay level.
                Labels = chart.Categories,
                LabelsPaint = label,
                TextSize = 11,
                MinStep = 1,
                LabelsRotation = chart.Categories.Length > 8 ? -35 : 0
            }],
            YAxes = [new Axis
            {
                Labeler = Money,
                LabelsPaint = label,
                SeparatorsPaint = separator,
                TextSize = 11
            }]
        };
    }
}
