using Solvedex.Application.Sunat;

namespace Solvedex.Application.Abstractions;

/// <summary>
/// Generates and archives electronic books per period. Periods are passed as separate year and
/// month integers.
/// </summary>
public interface ISunatPleService
{
    /// <summary>
    /// Period and options travel in the request; the listed files come back in the result.
    /// </summary>
    Task<PleGenerationResult> GenerateAsync(PleGenerationRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the folder path where the period's files and the constancia are kept.
    /// </summary>
    Task<string> GetPeriodFolderAsync(int year, int month, CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists files of one period; an empty list means none were generated.
    /// </summary>
    Task<IReadOnlyList<PleGeneratedFile>> ListFilesAsync(int year, int month, CancellationToken cancellationToken = default);

    /// <summary>Estado del periodo (si la declaración ya fue presentada y dónde quedó la constancia).</summary>
    Task<PlePeriodStatus> GetStatusAsync(int year, int month, CancellationToken cancellationToken = default);

    /// <summary>
    /// Marca el periodo como presentado y guarda el PDF de la constancia,
    /// dejándolo archivado dentro de la carpeta del propio periodo.
    /// </summary>
    Task<PlePeriodStatus> MarkPresentedAsync(
        int year,
        int month,
        string constanciaPath,
        string userName,
        CancellationToken cancellationToken = default);

    /// <summary>Quita la marca de presentado (la constancia archivada se conserva).</summary>
    Task<PlePeriodStatus> ClearPresentedAsync(int year, int month, CancellationToken cancellationToken = default);
}
