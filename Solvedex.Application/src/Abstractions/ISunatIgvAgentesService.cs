using Solvedex.Application.Sunat;

namespace Solvedex.Application.Abstractions;

/// <summary>
/// Consulta de retenciones y percepciones FENRINO (IGV agente y percepción venta interna,
/// códigos 027 / 034 y 040 / 804). La fuente de verdad es el FenriNo: se leen las operaciones
/// afectas al período y se arma el lote por (RUC, serie, número). El usuario sube el TXT procesado
/// y la herramienta determina si en SUNAT está VISIBLE, HABILITADO o INEXISTENTE, calcula el monto
/// total declarado y valida el cuadre con la línea Totales.
/// Solo operación local del TXT y del FenriNo: no hay IA en este flujo.
/// </summary>
public interface ISunatIgvAgentesService
{
    /// <summary>
    /// The kind picks which of the agent or perception codes is read; the same kind must be passed
    /// to CompareAsync and ExportAsync for one period.
    /// </summary>
    Task<IgvAgentListResult> ReadFenrinoAsync(
        IgvAgentKind kind,
        string perTributario,
        CancellationToken cancellationToken = default);

    /// <summary>Carpeta de consultas del período (Sunat_PLE/Consulta IGV agentes), creada si no existe.</summary>
    Task<string> CreateCaptureFolderAsync(CancellationToken cancellationToken = default);

    /// <summary>Carpeta Sunat_PLE de la empresa activa (sin crear nada). Solo para mostrarla.</summary>
    Task<string> GetBaseFolderAsync(CancellationToken cancellationToken = default);

    /// <summary>Guarda las respuestas de los lotes copiados y recalcula el estado de cada operación.</summary>
    Task<SunatOperationResult> SaveSunatResponsesAsync(
        string perTributario,
        IReadOnlyDictionary<string, (int StatusCode, string Body)> responses,
        CancellationToken cancellationToken = default);

    /// <summary>Comparativo Solvedex ↔ SUNAT ya persistido del período (para mostrar al reabrir).</summary>
    Task<IgvAgentComparisonResult> CompareAsync(
        IgvAgentKind kind,
        string perTributario,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Saldo a favor del período anterior declarado en el PDT 621 de ese PER, para la
    /// Conciliación tributaria automática. <c>null</c> si no se encuentra.
    /// </summary>
    Task<decimal?> GetSaldoAnteriorAsync(
        IgvAgentKind kind,
        string perTributario,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Kind and period label the export; the rows come from the caller.
    /// </summary>
    Task ExportAsync(
        IgvAgentKind kind,
        string perTributario,
        IReadOnlyList<IgvAgentComparisonRow> rows,
        string filePath,
        CancellationToken cancellationToken = default);
}
