namespace Solvedex.Application.Sunat;

/// <summary>
/// Lo guardado por comprobante en el archivo de glosas del periodo. Un campo en null deja el valor
/// guardado; los demás lo reemplazan.
/// </summary>
public sealed record SireGlosaEntry(
    string Glosa,
    string Origen,
    string? Cuenta = null,
    string? CentroCosto = null,
    string? Presupuesto = null,
    bool? PorItems = null,
    IReadOnlyList<SireItemChoice>? Items = null,
    decimal? TipoCambio = null,
    bool? Excluido = null,
    string? TipoBien = null,
    bool? NoGravado = null,
    SirePagoCaja? PagoCaja = null,
    IReadOnlyList<SireColumnMove>? Movimientos = null);

/// <summary>Resultado de guardar glosas: la glosa vigente de cada clave pedida y cuántas se escribieron.</summary>
public sealed class SireGlosaSaveResult
{
    public Dictionary<string, SireGlosaEntry> Glosas { get; } = new(StringComparer.Ordinal);
    public int Written { get; set; }
}

/// <summary>Glosas propuestas por clave de comprobante; <see cref="FromAi"/> dice cuáles vinieron de la IA.</summary>
public sealed class SireGlosaProposal
{
    public Dictionary<string, string> Glosas { get; } = new(StringComparer.Ordinal);
    public HashSet<string> FromAi { get; } = new(StringComparer.Ordinal);
    public bool IsError { get; set; }
    public string Message { get; set; } = string.Empty;
}

/// <summary>Glosas ya usadas en el registro de FENRINO: ejemplos de la empresa y las últimas por RUC.</summary>
public sealed class SirePreviousGlosas
{
    public IReadOnlyList<string> Ejemplos { get; init; } = Array.Empty<string>();
    public IReadOnlyDictionary<string, IReadOnlyList<string>> ByRut { get; init; } =
        new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
}
