using Solvedex.Application.Utilities.SalesImport;

namespace Solvedex.Application.Abstractions;

/// <summary>
/// Importa ventas desde un Excel de otra empresa (otro formato) y/o genera el Excel de ventas
/// en el formato de <see cref="IFenrinoExcelWriterService"/> para que lo procese FenriNo.
/// </summary>
public interface IFenrinoSalesImportService
{
    /// <summary>
    /// Reads the foreign Excel as a raw table; mapping to sales happens later with a template.
    /// </summary>
    Task<SalesSourceTable> ReadSourceAsync(string filePath, CancellationToken cancellationToken = default);

    /// <summary>Catálogos activos del FenriNo (series, productos) para el origen indicado.</summary>
    Task<FenrinoSalesLookups> LoadLookupsAsync(string origen, CancellationToken cancellationToken = default);

    /// <summary>Genera el Excel de ventas (todas las series de venta: 01/01 MN y ME).</summary>
    Task ExportAsync(IReadOnlyList<ConvertedSale> sales, string filePath, CancellationToken cancellationToken = default);

    /// <summary>Plantillas de mapeo guardadas (en SIS_MAPEO).</summary>
    Task<IReadOnlyList<SalesImportTemplate>> ListTemplatesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Templates are keyed by name, the same key DeleteTemplateAsync uses.
    /// </summary>
    Task SaveTemplateAsync(SalesImportTemplate template, CancellationToken cancellationToken = default);

    /// <summary>Elimina una plantilla de mapeo por su nombre.</summary>
    Task DeleteTemplateAsync(string templateName, CancellationToken cancellationToken = default);
}
