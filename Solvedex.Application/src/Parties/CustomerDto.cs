namespace Solvedex.Application.Parties;

/// <summary>
/// Cliente centralizado desde FENRINO (cuentas por cobrar).
/// </summary>
public class CustomerDto
{
    /// <summary>
    /// Identificador interno.
    /// </summary>
    public Guid Id { get; init; }

    /// <summary>
    /// Codigo FENRINO (RUC o DNI).
    /// </summary>
    public string Code { get; init; } = string.Empty;

    /// <summary>
    /// Nombre o razon social tal como viene en FENRINO.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Indica si el registro esta activo.
    /// </summary>
    public bool IsActive { get; init; }

    /// <summary>
    /// Fecha de la ultima sincronizacion con FENRINO.
    /// </summary>
    public DateTime? LastSyncedAt { get; init; }

    /// <summary>
    /// True cuando el nombre es igual al código (sin nombre real en FENRINO).
    /// Ocurre en clientes con código tipo dirección (ej. LE520).
    /// </summary>
    public bool HasNoRealName =>
        !string.IsNullOrEmpty(Code) &&
        string.Equals(Code.Trim(), Name.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Nombre a mostrar en pantalla. Si no hay nombre real devuelve un placeholder amigable.
    /// </summary>
    public string DisplayName => HasNoRealName
        ? "(sin nombre real en FENRINO)"
        : Name;

    /// <summary>
    /// True cuando el código es un DNI (8 dígitos) o RUC (11 dígitos) y no tiene nombre real,
    /// por lo que se puede autocompletar consultando apis.net.pe.
    /// </summary>
    public bool CanAutoResolve =>
        HasNoRealName &&
        Code.All(char.IsDigit) &&
        (Code.Length == 8 || Code.Length == 11);
}
