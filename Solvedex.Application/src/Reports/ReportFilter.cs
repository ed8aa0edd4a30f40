namespace Solvedex.Application.Reports;

/// <summary>Filtro del informe. Se ajusta a la cuenta de banco, el rango, la moneda y la tasa.</summary>
public sealed class ReportFilter
{
    /// <summary>
    /// The default range spans the current month and the 11 before it, counted from today, so 12
    /// months in all.
    /// </summary>
    public DateTime From { get; set; } = DateTime.Today.AddMonths(-11);
    public DateTime To { get; set; } = DateTime.Today;
    public Guid? BankAccountId { get; set; }
    public string Currency { get; set; } = "PEN";
    public int TopN { get; set; } = 10;
    /// <summary>
    /// 0.015 means 1.5%, a fraction rather than a percentage.
    /// </summary>
    public decimal RentaRate { get; set; } = 0.015m;
}

/// <summary>Opción para llenar un combo del filtro.</summary>
public sealed record ReportOption(Guid Id, string Label, string Currency);

/// <summary>Indicador grande que resume la consulta (saldo, ingresos del mes, etc.).</summary>
public sealed record ReportKpi(string Label, string Value, string? Hint = null, ReportTone Tone = ReportTone.Neutral);
