using Solvedex.Application.Utilities.Queries;
using Solvedex.Application.Utilities.Updates;

namespace Solvedex.Application.Abstractions;

/// <summary>
/// Actualización masiva de datos en FenriNo. Política de Solvedex: FenriNo es SQL Server y las
/// escrituras se hacen con SQL / ADO.NET. Esta interfaz es la única puerta válida para escribir en
/// las tablas del FenriNo: prevista-antes-de-ejecutar, con respaldo y auditoría, y atómica por lote.
/// </summary>
public interface IFenrinoUpdateService
{
    /// <summary>Máximo de filas por <see cref="ExecuteAsync"/>. Más allá de esto se parte en lotes.</summary>
    public const int MaxRowsPerUpdate = 5000;

    /// <summary>Permiso requerido (modifica datos del conector FenriNo).</summary>
    public const string RequiredPermission = "Integraciones.Configurar";

    /// <summary>True si la conexión actual permite escribir (el catálogo se sirve de respaldo sólo de lectura).</summary>
    bool CanUpdate { get; }

    /// <summary>Cuántas filas coinciden y qué cambiaría, sin modificar nada. No escribe, no respalda.</summary>
    Task<UpdatePreview> PreviewAsync(
        UpdateDefinition definition,
        FenrinoSchema schema,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Respalda las filas afectadas, aplica el cambio en transacción y registra la auditoría.
    /// Re-resuelve los nombres de las columnas contra el esquema. Aborta si primero supera
    /// <see cref="MaxRowsPerUpdate"/> (¡un filtro mal escrito no puede comerse la tabla!).
    /// </summary>
    Task<UpdateExecutionResult> ExecuteAsync(
        UpdateExecutionRequest request,
        FenrinoSchema schema,
        string userName,
        CancellationToken cancellationToken = default);

    /// <summary>Los cambios más recientes, del más nuevo al más antiguo.</summary>
    Task<IReadOnlyList<UpdateBatchSummary>> ListHistoryAsync(
        int max = 50,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deshace TODAS las filas de un lote desde su copia de respaldo, verificando que sigan
    /// como las dejó la actualización (ver <see cref="UpdateUndoResult"/>).
    /// </summary>
    Task<UpdateUndoResult> UndoAsync(
        string batchId,
        FenrinoSchema schema,
        string userName,
        CancellationToken cancellationToken = default);

    /// <summary>Filas de Solvedex cuya Fecha y/o Fecha_Documento no es la del comprobante en FenriNo,
    /// como <see cref="UpdatePreview"/>. No escribe (ni resuelve IDSis).</summary>
    Task<UpdatePreview> PreviewSolvedexDocumentDatesAsync(
        FenrinoSchema schema,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Alinea la Fecha y la Fecha_Documento de lo enviado en Solvedex con las del comprobante en
    /// FenriNo (no reconsulta, va por IDSis), de forma transaccional, guardando respaldo. Aborta si
    /// las filas difieren de <paramref name="expectedRows"/>.
    /// </summary>
    Task<UpdateExecutionResult> RepairSolvedexDocumentDatesAsync(
        FenrinoSchema schema,
        int expectedRows,
        bool acknowledgedOpenElsewhere,
        string userName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Registra las constancias de detracción anotadas por el usuario en <b>Ctas bancarias · Pagos
    /// del proveedor</b> (Gestión del proveedor) en los depósitos de FenriNo, de forma transaccional
    /// y guardando respaldo. Aborta si las filas difieren de lo enviado o alguna ya está registrada.
    /// </summary>
    Task<UpdateExecutionResult> RegisterDetraccionConstanciasAsync(
        FenrinoSchema schema,
        IReadOnlyList<DetraccionConstanciaUpdate> updates,
        bool acknowledgedOpenElsewhere,
        string userName,
        CancellationToken cancellationToken = default);

    /// <summary>Carpeta donde quedan los .json de auditoría (uno por lote).</summary>
    string AuditDirectory { get; }
}
