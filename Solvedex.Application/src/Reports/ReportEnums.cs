namespace Solvedex.Application.Reports;

/// <summary>Tipo de gráfico. Los nombres repetidos son sinónimos de uno de los cinco tipos.</summary>
public enum ReportChartKind
{
    /// <summary>Barras horizontales, una por categoría.</summary>
    Bar,
    /// <summary>Columnas agrupadas por categoría.</summary>
    Column,
    /// <summary>Columnas apiladas.</summary>
    Stacked,
    Line,
    Pie,

    Bars = Bar,
    /// <summary>Barras horizontales apiladas (ChartCard), como el exportador dibuja Bar.</summary>
    ColumnStacked = Bar,
    HorizontalBar = Bar,
    GroupedBar = Column,
    /// <summary>Columnas apiladas (ChartCard), como el exportador dibuja Stacked.</summary>
    ColumnGrouped = Stacked,
    StackedBar = Stacked,
    /// <summary>Línea con área (ChartCard), como el exportador dibuja Line.</summary>
    Area = Line,
    Donut = Pie,
    DonutChart = Pie,
    Doughnut = Pie,
}

/// <summary>Tipo de celda de una columna: decide formato y alineación.</summary>
public enum ReportColumnKind
{
    Text,
    /// <summary>Entero (N0).</summary>
    Integer,
    /// <summary>Importe con dos decimales.</summary>
    Money,
    /// <summary>Cantidad o número con decimales.</summary>
    Number,
    /// <summary>Fracción que se muestra como porcentaje.</summary>
    Percent,
    Date,
    DateTime,

    String = Text,
    Whole = Integer,
    Decimal = Money,
    Quantity = Number,
    Ratio = Percent,
}

/// <summary>Periodo con que se abre un reporte.</summary>
public enum ReportDefaultPeriod
{
    Today,
    ThisMonth,
    LastMonth,
    Last12Months,
    FiscalYear,
}

/// <summary>Filtros que pide un reporte (combinables).</summary>
[Flags]
public enum ReportFilterFields
{
    None = 0,
    DateRange = 1,
    AsOfDate = 2,
    Month = 4,
    Currency = 8,
    BankAccount = 16,
    TopN = 32,
    RentaRate = 64,

    Range = DateRange,
    Cutoff = AsOfDate,
    Period = Month,
}

/// <summary>Color con que se muestra un KPI.</summary>
public enum ReportTone
{
    Neutral,
    Positive,
    Negative,
    Warning,
    Accent,

    Normal = Neutral,
    Good = Positive,
    Success = Positive,
    Bad = Negative,
    Danger = Negative,
    Warn = Warning,
    Attention = Warning,
    Info = Accent,
}
