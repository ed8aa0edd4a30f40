using System.Threading;
using System.Threading.Tasks;
using Solvedex.Application.Utilities.Queries;

namespace Solvedex.Application.Abstractions;

/// <summary>Lee la tabla de un fichero adjunto para el modulo Consultas.</summary>
public interface IAttachmentReader
{
    /// <summary>Tope de filas devueltas.</summary>
    public const int MaxRows = 50_000;

    /// <summary>Tope de bytes que se acepta leer del fichero.</summary>
    public const long MaxBytes = 25L * 1024 * 1024;

    /// <summary>
    /// Readers are bounded by MaxRows and MaxBytes. For example, 25 * 1024 * 1024 is 26,214,400
    /// bytes.
    /// </summary>
    Task<AttachedTable> ReadAsync(string filePath, CancellationToken cancellationToken = default);
}
