namespace Solvedex.Application.Utilities.Queries;

/// <summary>Clase genérica de una columna de FENRINO.</summary>
public enum ColumnKind
{
    Text,
    Number,
    Date,
    Boolean,

    // Nombres con que la pantalla (Desktop) llama a las mismas clases.
    Numeric = Number,
    Logical = Boolean,
}
