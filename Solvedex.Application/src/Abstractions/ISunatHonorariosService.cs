using Solvedex.Application.Sunat;

namespace Solvedex.Application.Abstractions;

/// <summary>
/// Consulta de Retenciones FENRINO para trabajo independiente (código 020 / 12.20). La fuente
/// de verdad es el FenriNo: se leen las operaciones declaradas bajo 020 y se arma el lote por
/// (RUC, serie, número). El usuario sube el TXT procesado y la herramienta determina si en SUNAT
/// está VISIBLE, HABILITADO o INEXISTENTE, y marca cada operación para el siguiente paso del flujo.
/// Solo operación local del TXT y del FenriNo: no hay IA en este flujo.
/// </summary>
public interface ISunatHonorariosService
{
    /// <summary>
    /// Unlike the detracciones service, this reads for a period only, with no book selection,
    /// because the flow covers only the 020 code.
    /// </summary>
    Task<HonorariosListResult> ReadFenrinoAsync(
        string perTributario,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Carpeta de trabajo por área: <c>&lt;empresa&gt;/Sunat/&lt;Área&gt;/Consulta retenciones</c>.
    /// El área es dato pedido por el usuario, no dictado por el SIRE.
    /// Devuelve la carpeta raíz del área activa (Sunat_PLE/Área), para mostrársela al usuario.
    /// </summary>
    Task<string> GetAreaFolderAsync(string area, CancellationToken cancellationToken = default);

    /// <summary>Carpeta de la captura del área (Sunat_PLE/Área/…/Captura), creada si no existe.</summary>
    Task<string> CreateCaptureFolderAsync(string area, CancellationToken cancellationToken = default);

    /// <summary>Guarda la respuesta del lote y recalcula el estado de cada operación.</summary>
    Task<SunatOperationResult> SaveSunatResponseAsync(
        string perTributario,
        int status,
        string text,
        CancellationToken cancellationToken = default);

    /// <summary>Comparativo Solvedex ↔ SUNAT ya persistido del periodo.</summary>
    Task<HonorarioComparisonResult> CompareAsync(
        string perTributario,
        CancellationToken cancellationToken = default);

    /// <summary>Valores con que conviene llenar el diálogo de "confirmar en SUNAT".</summary>
    Task<HonorarioLlevarDefaults> GetLlevarDefaultsAsync(
        string perTributario,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Exports the comparison rows given by the caller, not a fresh read.
    /// </summary>
    Task ExportAsync(
        string perTributario,
        IReadOnlyList<HonorarioComparisonRow> rows,
        string filePath,
        CancellationToken cancellationToken = default);
}
