using Solvedex.Domain.Common;

namespace Solvedex.Domain.Entities;

/// <summary>
/// Registro de cada importación de archivo Excel para trazabilidad.
/// </summary>
public class ImportBatch : AuditableEntity
{
    /// <summary>
    /// One row per imported file; every transaction created from the file carries this Id as
    /// ImportBatchId.
    /// </summary>
    public Guid Id { get; set; }
    public Guid BankAccountId { get; set; }

    public string FileName { get; set; } = string.Empty;
    /// <summary>
    /// Hash of the file contents, letting the same file be recognised when it is imported again.
    /// </summary>
    public string FileHash { get; set; } = string.Empty;

    /// <summary>Filas totales encontradas en el Excel.</summary>
    public int RowCount { get; set; }

    /// <summary>Filas insertadas (nuevas).</summary>
    public int ImportedCount { get; set; }

    /// <summary>Filas saltadas por ya existir (duplicado).</summary>
    public int SkippedCount { get; set; }

    /// <summary>
    /// Defaults to Completed, so callers must set the status explicitly when rows fail.
    /// </summary>
    public ImportBatchStatus Status { get; set; } = ImportBatchStatus.Completed;

    /// <summary>
    /// Filled only when Status is not Completed.
    /// </summary>
    public string? ErrorMessage { get; set; }
}
