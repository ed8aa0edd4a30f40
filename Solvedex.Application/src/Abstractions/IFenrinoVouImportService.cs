using Solvedex.Application.Utilities.VouImport;

namespace Solvedex.Application.Abstractions;

/// <summary>
/// Importa asientos (VOUs) desde un Excel ya normalizado para FenriNo.
/// La plantilla de entrada reúne, en una sola hoja, los datos del catálogo FenriNo,
/// la cabecera del asiento y sus detalles.
/// </summary>
public interface IFenrinoVouImportService
{
    /// <summary>Lee el Excel (plantilla simple o nativa de FenriNo) y agrupa los detalles en asientos.</summary>
    Task<PleDiarioSource> ReadSourceAsync(string filePath, CancellationToken cancellationToken = default);

    /// <summary>Catálogos vigentes del FenriNo.</summary>
    Task<FenrinoVouLookups> LoadLookupsAsync(CancellationToken cancellationToken = default);

    /// <summary>Genera el Excel en el formato original de FenriNo (3 hojas).</summary>
    Task ExportAsync(
        IReadOnlyList<ConvertedVoucher> vouchers,
        string filePath,
        CancellationToken cancellationToken = default);

    /// <summary>Plantillas guardadas de mapeo de columnas.</summary>
    Task<IReadOnlyList<VouImportTemplate>> ListTemplatesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Saves under the template's name; ListTemplatesAsync returns the stored set.
    /// </summary>
    Task SaveTemplateAsync(VouImportTemplate template, CancellationToken cancellationToken = default);
}
