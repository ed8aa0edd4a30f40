using Solvedex.Application.Utilities.Queries;
using System.Data;

namespace Solvedex.Application.Abstractions;

/// <summary>
/// Consultas dinámicas sobre la base de FenriNo (IConta). El esquema (catálogo de tablas,
/// columnas PK/FK y relaciones) se lee de la propia base y va adjunto aquí, como indica la
/// política de Solvedex sobre FenriNo, para que tanto la consola como una IA lo conozcan.
/// Exige el permiso "Integraciones" del usuario autenticado.
/// </summary>
public interface IFenrinoQueryService
{
    /// <summary>
    /// Compared against the authenticated user's permission codes; renaming it here breaks existing
    /// role assignments.
    /// </summary>
    public const string RequiredPermission = "Integraciones";

    /// <summary>Catálogo de tablas/columnas/relaciones de la base del FenriNo conectado.</summary>
    Task<FenrinoSchema> LoadSchemaAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Construye y ejecuta la consulta definida a partir del modelo del FenriNo.
    /// Lanza ERR_QUERY_EMPTY / ERR_QUERY_INVALID / ERR_QUERY_STATEMENT.
    /// </summary>
    Task<QueryResult> ExecuteAsync(
        QueryDefinition query,
        FenrinoSchema schema,
        int maxRows,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Ejecuta la consulta y vuelca el resultado completo (sin límite) a un Excel en
    /// <paramref name="filePath"/>. Devuelve el número de filas exportadas. El formato del
    /// archivo lo decide la extensión (.xlsx, .ods, .csv, .xml, .pdf).
    /// </summary>
    Task<int> ExportAsync(
        QueryDefinition query,
        FenrinoSchema schema,
        string filePath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Exporta una <see cref="DataTable"/> ya materializada a Excel, sin volver a consultar.
    /// La usa "Ver registros" en Gestión de vouchers, para que la grilla y el archivo muestren
    /// exactamente los mismos datos.
    /// </summary>
    Task<int> ExportTableAsync(
        DataTable table,
        string sheetName,
        string filePath,
        CancellationToken cancellationToken = default);

    /// <summary>Consultas guardadas en el FenriNo conectado.</summary>
    Task<IReadOnlyList<QueryDefinition>> ListSavedAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Saved queries live in the connected FenriNo, so switching connection switches the list.
    /// </summary>
    Task SaveAsync(QueryDefinition query, CancellationToken cancellationToken = default);

    /// <summary>
    /// Saved queries are addressed by name, so names must be unique within the connected FenriNo.
    /// </summary>
    Task DeleteAsync(string name, CancellationToken cancellationToken = default);
}
