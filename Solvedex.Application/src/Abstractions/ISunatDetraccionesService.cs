using Solvedex.Application.Sunat;

namespace Solvedex.Application.Abstractions;

/// <summary>
/// Constancias de detracción (código 028 / 74.1).
/// La fuente de verdad es FenriNo: se leen los comprobantes que declaran detracción y se arman
/// los lotes por (RUC proveedor, serie, número); el usuario entrega los TXT procesados y este
/// servicio lee el comportamiento de cada operación para cerrar el ciclo.
/// Solo operación local del TXT y del FenriNo: no hay IA en este flujo.
/// </summary>
public interface ISunatDetraccionesService
{
    /// <summary>
    /// FenriNo is the source of truth: this builds the lots from FenriNo rather than from stored
    /// SUNAT responses. perTributario selects the tax period.
    /// </summary>
    Task<DetraccionListResult> ReadFenrinoAsync(
        SireBook book,
        string perTributario,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Carpeta de detracciones del periodo (Sunat_PLE/Año/Mes/Detracciones), creada si no existe.
    /// Devuelve la ruta para mostrársela al usuario.
    /// </summary>
    Task<string> CreateCaptureFolderAsync(CancellationToken cancellationToken = default);

    /// <summary>Carpeta Sunat_PLE de la empresa activa (sin crear nada). Solo para mostrarla.</summary>
    Task<string> GetBaseFolderAsync(CancellationToken cancellationToken = default);

    /// <summary>Guarda la respuesta del lote y recalcula el comportamiento de cada operación.</summary>
    Task<SunatOperationResult> SaveSunatResponseAsync(
        string perTributario,
        int status,
        string text,
        CancellationToken cancellationToken = default);

    /// <summary>Comparativo Solvedex ↔ SUNAT ya persistido del periodo.</summary>
    Task<DetraccionListResult> CompareAsync(
        SireBook book,
        string perTributario,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Lee los depósitos de detracción registrados en FenriNo (VouDetracciones) que cubren los
    /// comprobantes del listado.
    /// </summary>
    Task<IReadOnlyList<FenrinoDetraccionDoc>> ReadSunatDepositsAsync(
        SireBook book,
        string perTributario,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Exports only the rows passed in, together with the book and period for the file context.
    /// </summary>
    Task ExportAsync(
        SireBook book,
        string perTributario,
        IReadOnlyList<FenrinoDetraccionDoc> rows,
        string filePath,
        CancellationToken cancellationToken = default);
}
