namespace Solvedex.Application.Utilities.Queries;

/// <summary>Función de totalización de una columna; None la muestra tal cual.</summary>
public enum AggregateFunction
{
    None,
    Sum,
    Count,
    Average,
    Min,
    Max,

    // Nombre con que la pantalla (Desktop) llama al promedio.
    Avg = Average,
}
