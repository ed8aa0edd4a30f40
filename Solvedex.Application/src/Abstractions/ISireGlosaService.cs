using Solvedex.Application.Sunat;

namespace Solvedex.Application.Abstractions;

/// <summary>
/// Propone glosas para los faltantes del comparativo SIRE ↔ FenriNo, leyendo cada comprobante /
/// asiento desde FenriNo para que la IA sepa su detalle (concepto, proveedor, retención, etc.).
/// El documento sigue siendo "faltante" igual; la glosa se agrega de forma sugerida y editable.
/// </summary>
public interface ISireGlosaService
{
    /// <summary>
    /// Propone glosas usando IA (Claude) para los ítems sin regla reconocida; si la IA no está
    /// configurada o falla para un ítem, usa la propuesta automática.
    /// </summary>
    Task<SireGlosaProposal> ProposeAsync(
        SireBook book,
        IReadOnlyList<SireComparisonRow> rows,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? descartadas = null,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Propuesta hecha enteramente en el computador, sin IA. Los casos que no reconoce los deja
    /// para que los vea una persona. Con <paramref name="useAi"/> la misma consulta también pide
    /// a la IA los que quedaron sin esclarecer.
    /// </summary>
    Task<SireGlosaProposal> ProposeAutomaticAsync(
        SireBook book,
        IReadOnlyList<SireComparisonRow> rows,
        SirePreviousGlosas previous,
        bool useAi,
        CancellationToken cancellationToken = default);

    /// <summary>¿Hay API key de Anthropic configurada? Para habilitar la casilla "Consultar a la IA".</summary>
    Task<bool> IsAiConfiguredAsync(CancellationToken cancellationToken = default);
}
