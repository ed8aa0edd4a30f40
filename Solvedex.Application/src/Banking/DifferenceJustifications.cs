namespace Solvedex.Application.Banking;

/// <summary>
/// Conceptos contables para justificar una diferencia residual de importes (p. ej. una detracción, una retención
/// o una comisión) en los envíos compuestos. Los porcentajes y códigos de cuenta son configurables
/// en el panel Parámetros; si un porcentaje es 0 o cualquier código está vacío, el concepto no se ofrece.
/// </summary>
public static class DifferenceJustifications
{
    /// <summary>
    /// Rate and account for one justification concept; IsUsable requires a positive percent and a
    /// non-blank account.
    /// </summary>
    public sealed record Concept(string Name, decimal Percent, string AccountCode)
    {
        public bool IsUsable => Percent > 0 && !string.IsNullOrWhiteSpace(AccountCode);
    }

    public static decimal DetraccionPercent { get; set; }
    public static decimal RetencionPercent { get; set; }
    public static decimal ComisionPercent { get; set; }

    public static string DetraccionAccount { get; set; } = string.Empty;
    public static string RetencionAccount { get; set; } = string.Empty;
    public static string ComisionAccount { get; set; } = string.Empty;

    /// <summary>
    /// Builds the concepts from the current settings on each call, with accounts trimmed; the order
    /// is Detracción, Retención, Comisión, and can be empty.
    /// </summary>
    public static IReadOnlyList<Concept> Usable() => new[]
        {
            new Concept("Detracción", DetraccionPercent, DetraccionAccount.Trim()),
            new Concept("Retención", RetencionPercent, RetencionAccount.Trim()),
            new Concept("Comisión de aplicativos", ComisionPercent, ComisionAccount.Trim()),
        }
        .Where(c => c.IsUsable)
        .ToList();
}
