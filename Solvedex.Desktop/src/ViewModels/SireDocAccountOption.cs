namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Una cuenta de FENRINO que se puede elegir para el comprobante.
/// </summary>
public sealed class SireDocAccountOption
{
    public string Code { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public string? CostCenter { get; init; }

    public string Detail { get; init; } = string.Empty;

    /// <summary>
    /// IsCurrent and IsDefault are independent flags; one option may carry both.
    /// </summary>
    public bool IsCurrent { get; init; }

    public bool IsDefault { get; init; }
}
