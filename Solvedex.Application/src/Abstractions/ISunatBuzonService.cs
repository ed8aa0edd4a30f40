using Solvedex.Application.Sunat;

namespace Solvedex.Application.Abstractions;

/// <summary>
/// Comunicados del Buzón Electrónico de SUNAT (PRESD Libres). El usuario los baja a mano con el
/// navegador por cada rango de fechas; acá se guarda lo pegado y se arma la tabla de trabajo.
/// Solo lectura: no se registra nada en SUNAT.
/// </summary>
public interface ISunatBuzonService
{
    /// <summary>Agrega las respuestas del lote y devuelve la tabla completa.</summary>
    Task<BuzonResult> SaveAsync(
        IReadOnlyDictionary<string, (int Status, string Body)> responses,
        CancellationToken cancellationToken = default);

    /// <summary>La tabla de comunicados ya guardada.</summary>
    Task<BuzonResult> LoadAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Exports the rows the caller passes, so any filter on screen applies to the file.
    /// </summary>
    Task ExportAsync(
        IReadOnlyList<BuzonMessage> rows,
        string filePath,
        CancellationToken cancellationToken = default);
}
