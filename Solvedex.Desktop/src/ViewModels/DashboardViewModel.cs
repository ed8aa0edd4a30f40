using System.Windows.Media;

namespace Solvedex.Desktop.ViewModels
{
    /// <summary>KPI band item: Icon (FA6 unicode), Label, Value, AccentBrush, optional SubLabel.</summary>
    public record KpiItem(
        string Icon,
        string Label,
        string Value,
        Brush AccentBrush,
        string? SubLabel = null);

    /// <summary>Single row in the last-movements table.</summary>
    public record DashboardMovementRow(
        string Fecha,
        string Descripcion,
        string Monto,
        string Cuenta,
        string Estado,
        bool IsPositive,
        Brush StatusBrush);

    /// <summary>Single row in the overdue receivables/payables table.</summary>
    public record DashboardOverdueRow(
        string Parte,
        string Documento,
        string Vencimiento,
        string Monto,
        int DiasVencido);
}
