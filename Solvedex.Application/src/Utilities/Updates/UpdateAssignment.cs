namespace Solvedex.Application.Utilities.Updates;

/// <summary>
/// Un cambio pedido: columna, modo y el texto escrito (valor, columna de origen o posición, según el modo).
/// </summary>
public sealed class UpdateAssignment
{
    public string Column { get; set; } = string.Empty;
    public UpdateMode Mode { get; set; }
    public string? Value { get; set; }
}
