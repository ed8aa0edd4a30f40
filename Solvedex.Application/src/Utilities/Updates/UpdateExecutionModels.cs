namespace Solvedex.Application.Utilities.Updates;

/// <summary>
/// Petición de aplicación: la definición y el recuento que el usuario leyó en la
/// vista previa.
/// </summary>
public sealed class UpdateExecutionRequest
{
    public required UpdateDefinition Definition { get; init; }

    /// <summary>El recuento que mostró la vista previa.</summary>
    public required int ExpectedRows { get; init; }

    /// <summary>
    /// El usuario ya vio el aviso del cliente cuando la definición toca columnas
    /// sensibles.
    /// </summary>
    public bool AcknowledgedSensitive { get; init; }

    /// <summary>
    /// El usuario ya vio el aviso de empresa abierta y decidió seguir a pesar de ello.
    /// </summary>
    public bool AcknowledgedOpenElsewhere { get; init; }
}

/// <summary>El resultado de aplicar una actualización.</summary>
public sealed class UpdateExecutionResult
{
    /// <summary>Identificador del lote: es lo que el deshacer localiza.</summary>
    public required string BatchId { get; init; }

    public required int Rows { get; init; }

    /// <summary>
    /// Copia de seguridad tomada antes de escribir, si la hubo.
    /// </summary>
    public string? BackupPath { get; init; }
}

/// <summary>El resultado de restaurar un lote desde su instantánea.</summary>
public sealed class UpdateUndoResult
{
    /// <summary>
    /// Reverted plus Skipped gives the rows the undo looked at.
    /// </summary>
    public required int Reverted { get; init; }

    /// <summary>Filas que el deshacer omitió.</summary>
    public required int Skipped { get; init; }

    public string? BackupPath { get; init; }
}

/// <summary>Una fila del historial de aplicaciones.</summary>
public sealed class UpdateBatchSummary
{
    public string Id { get; set; } = string.Empty;
    public DateTime ExecutedAt { get; set; }
    public string User { get; set; } = string.Empty;
    public string Table { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public int RowCount { get; set; }
    public DateTime? UndoneAt { get; set; }
    public string? UndoneBy { get; set; }
    public int? UndoReverted { get; set; }
    public int? UndoSkipped { get; set; }

    /// <summary>
    /// A batch can be undone only once; after UndoneAt is set, it is no longer offered.
    /// </summary>
    public bool CanUndo => UndoneAt is null;

    /// <summary>
    /// Example: "Deshecha el 05/03/2024 14:10 (12 revertidas, 2 omitidas)"; the omitted part
    /// appears only when more than zero rows were skipped.
    /// </summary>
    public string StatusText => UndoneAt is null
        ? "Aplicada"
        : $"Deshecha el {UndoneAt:dd/MM/yyyy HH:mm} ({UndoReverted} revertidas"
            + (UndoSkipped is > 0 ? $", {UndoSkipped} omitidas)" : ")");
}
