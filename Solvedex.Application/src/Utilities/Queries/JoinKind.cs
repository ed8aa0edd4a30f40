namespace Solvedex.Application.Utilities.Queries;

/// <summary>Tipo de unión entre tablas.</summary>
public enum JoinKind
{
    Inner,
    Left,

    // Nombre con que la pantalla (Desktop) llama a la unión izquierda.
    LeftJoin = Left,
}
