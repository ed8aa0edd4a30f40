namespace Solvedex.Application.Utilities.Updates;

/// <summary>Tipo de cambio de una asignación.</summary>
public enum UpdateMode
{
    /// <summary>Poner el valor escrito.</summary>
    SetLiteral,

    /// <summary>Dejar vacío (cero, fecha vacía de FENRINO, falso o texto en blanco).</summary>
    SetEmpty,

    /// <summary>Copiar otra columna de la misma fila.</summary>
    CopyFromColumn,

    /// <summary>Quitar del número el carácter en una posición.</summary>
    RemoveDigitAt,

    // Nombres con que la pantalla (Desktop) llama a los mismos modos.
    SetNull = SetEmpty,
    CopyColumn = CopyFromColumn,
    RemoveDigit = RemoveDigitAt,

    /// <summary>Nombre con que la ejecución agrupada (Persistence) lee la corrección de caracteres.</summary>
    CorrectChars = RemoveDigitAt,
}
