namespace Solvedex.Application.Utilities.Queries;

/// <summary>Qué hace la IA con el archivo adjunto: nada, filtrar por sus valores o cruzarlo.</summary>
public enum AiFileUseMode
{
    None,
    Filter,
    Compare,

    // Nombre con que la pantalla (Desktop) llama al filtro por valores del archivo.
    ValuesFilter = Filter,
}
