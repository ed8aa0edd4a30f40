namespace Solvedex.Application.Utilities.Updates;

/// <summary>Si una columna de FENRINO se puede actualizar desde Solvedex.</summary>
public enum ColumnProtection
{
    Free,
    Sensitive,
    Blocked,
}
