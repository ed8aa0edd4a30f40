namespace Solvedex.Application.Receivables;

/// <summary>
/// Resultado del import de cuentas por cobrar o por pagar desde FENRINO.
/// </summary>
public class ImportAccountsResult
{
    /// <summary>
    /// True si el import termino sin errores.
    /// </summary>
    public bool Succeeded { get; init; }

    /// <summary>
    /// Cantidad de documentos nuevos agregados.
    /// </summary>
    public int Imported { get; init; }

    /// <summary>
    /// Cantidad de documentos existentes que se actualizaron.
    /// </summary>
    public int Updated { get; init; }

    /// <summary>
    /// Cantidad de documentos cerrados por FENRINO que se borraron de Solvedex.
    /// </summary>
    public int Closed { get; init; }

    /// <summary>
    /// Avisos no bloqueantes (por ejemplo pagos imputados a una cuenta que FENRINO no entrego).
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Mensaje de error cuando <see cref="Succeeded"/> es <c>false</c>.
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// True cuando el sync requiere confirmación del usuario antes de continuar.
    /// </summary>
    public bool RequiresConfirmation { get; init; }
}
