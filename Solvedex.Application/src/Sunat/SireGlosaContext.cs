namespace Solvedex.Application.Sunat;

/// <summary>
/// Contexto del comprobante y de la contraparte de una glosa, para el LLM: datos del comprobante,
/// ítems y referencias, más el estado por comprobante: glosas anteriores y los ítems descartados.
/// </summary>
public sealed record SireGlosaContext
{
    public string Clave { get; init; } = string.Empty;            // tipo:numero
    public string Tipo { get; init; } = string.Empty;
    public string Numero { get; init; } = string.Empty;
    public string Contraparte { get; init; } = string.Empty;
    /// <summary>
    /// Null marks an unknown date, kept apart from any real date.
    /// </summary>
    public DateTime? Fecha { get; init; }
    public string Moneda { get; init; } = string.Empty;
    /// <summary>
    /// Null marks a missing total, which is distinct from a zero amount.
    /// </summary>
    public decimal? Total { get; init; }
    public string Items { get; init; } = string.Empty;
    public string OrdenCompra { get; init; } = string.Empty;
    public string Referencia { get; init; } = string.Empty;
    /// <summary>
    /// Both lists default to an empty array, so a context built without them can be iterated
    /// without a null check. Record equality compares these lists by reference, not by content.
    /// </summary>
    public IReadOnlyList<string> GlosasAnteriores { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Descartadas { get; init; } = Array.Empty<string>();
    public string TipoCp { get; init; } = string.Empty;
}
