namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Acceso rápido para agregar un ajuste porcentual a la tanda de matching.
/// </summary>
public sealed record MatchQuickAdjustment(string Name, decimal Percent, string AccountCode)
{
    /// <summary>
    /// 0.## drops trailing zeros and rounds to two places: 12.50 shows as 12.5, 3.333 as 3.33.
    /// </summary>
    public string Label => $"{Name} {Percent:0.##}%";

    public string Hint => $"Agrega un ajuste de {Percent:0.##}% del pendiente marcado con la cuenta {AccountCode}";
}
