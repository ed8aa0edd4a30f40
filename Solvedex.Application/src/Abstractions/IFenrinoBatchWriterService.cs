using Solvedex.Application.Parties;
using Solvedex.Application.Utilities.FenrinoWrite;

namespace Solvedex.Application.Abstractions;

/// <summary>
/// Writes batches to the local Access accounting file. Requires the
/// <c>Integraciones.Configurar</c> permission.
/// </summary>
public interface IFenrinoBatchWriterService
{
    /// <summary>
    /// Callers can use this constant to check the permission before calling write operations.
    /// </summary>
    public const string RequiredPermission = "Integraciones.Configurar";

    /// <summary>
    /// Synchronous capability read — true only when writing is possible.
    /// </summary>
    bool CanWrite { get; }

    /// <summary>
    /// Runs the checks that come before a write and reports the outcome without writing anything.
    /// </summary>
    Task<FenrinoWritePreflight> PreflightAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Detects the sales layout of the configured file.
    /// </summary>
    Task<SalesLayoutDetection> DetectSalesLayoutAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// userName is passed to the writer along with the request; this overload reports no progress.
    /// </summary>
    Task<FenrinoWriteResult> WriteAsync(
        FenrinoWriteRequest request,
        string userName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Same as <see cref="WriteAsync(FenrinoWriteRequest, string, CancellationToken)"/>,
    /// reporting progress to the caller. By default it delegates to that overload
    /// without reporting progress.
    /// </summary>
    Task<FenrinoWriteResult> WriteAsync(
        FenrinoWriteRequest request,
        string userName,
        IProgress<FenrinoWriteProgress> progress,
        CancellationToken cancellationToken = default)
        => WriteAsync(request, userName, cancellationToken);

    /// <summary>
    /// Applies the reviewed party updates. <paramref name="acknowledgedOpenElsewhere"/>=true
    /// is the explicit go-ahead past the "open elsewhere" warning.
    /// </summary>
    Task<FenrinoPartyUpdateResult> UpdatePartiesAsync(
        IReadOnlyList<FenrinoPartyUpdate> updates,
        bool acknowledgedOpenElsewhere,
        CancellationToken cancellationToken = default);
}
