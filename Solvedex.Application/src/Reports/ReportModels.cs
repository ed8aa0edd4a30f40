namespace Solvedex.Application.Reports;

using Solvedex.Domain.Entities;

/// <summary>Una columna de tabla: encabezado y tipo de celda.</summary>
public sealed record ReportColumn(string Header, ReportColumnKind Kind);

/// <summary>Serie de valores para un gráfico (barras o pastel). <paramref name="Color"/> es hex (#RRGGBB); vacío = paleta por defecto. <paramref name="AsLine"/> dibuja la serie como línea.</summary>
public sealed record ReportSeries(string Name, double[] Values, string? Color = null, bool AsLine = false);

/// <summary>Gráfico del reporte: barras agrupadas (una categoría por fila/eje) o pastel (una rebanada por serie).</summary>
public sealed class ReportChart
{
    /// <summary>Título del gráfico.</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>Barras agrupadas o pastel.</summary>
    public ReportChartKind Kind { get; init; }

    /// <summary>Categorías: para barras, una barra por serie por categoría (ej. el mes); para pastel unifica las etiquetas de las rebanadas.</summary>
    public string[] Categories { get; init; } = Array.Empty<string>();

    /// <summary>Series del gráfico: barras agrupadas por categoría, o rebanadas del pastel.</summary>
    public List<ReportSeries> Series { get; init; } = new();

    /// <summary>Si los valores son montos (formato moneda) o decimales (tasas, porcentajes).</summary>
    public bool IsMoney { get; init; } = true;

    /// <summary>Si la vista puede dibujarlo: alguna serie con un valor distinto de cero.</summary>
    public bool HasData => Series.Any(s => s.Values.Any(v => Math.Abs(v) > 0.0000001));
}

/// <summary>Resultado tabular de un reporte: encabezado, KPIs, columnas, filas y totales.</summary>
public sealed class ReportResult
{
    /// <summary>Título del reporte.</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>Subtítulo (periodo, filtros) debajo del título.</summary>
    public string Subtitle { get; set; } = string.Empty;

    /// <summary>Fecha y hora de generación (pie del reporte).</summary>
    public DateTime GeneratedAt { get; init; } = DateTime.Now;

    /// <summary>KPIs del resumen, en orden de lectura.</summary>
    public List<ReportKpi> Kpis { get; } = new();

    /// <summary>Gráficos (barras o pastel) debajo de los KPIs y arriba de la tabla.</summary>
    public List<ReportChart> Charts { get; } = new();

    /// <summary>Encabezados de la tabla, en orden.</summary>
    public List<ReportColumn> Columns { get; } = new();

    /// <summary>Filas de la tabla: cada fila es un arreglo de celdas alineado con <see cref="Columns"/>.</summary>
    public List<object?[]> Rows { get; } = new();

    /// <summary>Fila de totales (mismo orden que <see cref="Columns"/>); celdas vacías donde no haya total. Null = sin totales.</summary>
    public object?[]? Totals { get; set; }

    /// <summary>Agrega una columna (encabezado + tipo).</summary>
    public void AddColumn(string header, ReportColumnKind kind = ReportColumnKind.Text) => Columns.Add(new ReportColumn(header, kind));

    /// <summary>Avisos bajo la tabla: datos fuera del periodo, filas sin centro de costo, etc.</summary>
    public List<string> Notes { get; } = new();
}
