namespace Solvedex.Application.Parties;

/// <summary>
/// Resultado del import de terceros desde FENRINO.
/// </summary>
public class ImportPartiesResult
{
    /// <summary>
    /// True si el import termino sin errores.
    /// </summary>
    public bool Succeeded { get; init; }

    /// <summary>
    /// Cantidad de terceros nuevos agregados.
    /// </summary>
    public int Imported { get; init; }

    /// <summary>
    /// Cantidad de terceros existentes que se actualizaron.
    /// </summary>
    public int Updated { get; init; }

    /// <summary>
    /// Mensaje de error cuando <see cref="Succeeded"/> es <c>false</c>.
    /// </summary>
    public string? ErrorMessage { get; init; }
}
