using Solvedex.Application.Integrations;

namespace Solvedex.Application.Utilities.Updates;

/// <summary>
/// Bitácora de un lote aplicado en FENRINO: datos del lote y la foto previa y posterior de cada fila,
/// con las columnas por posición. Se guarda como JSON y es lo que lee el deshacer.
/// </summary>
public sealed class UpdateAuditRecord
{
    public string Id { get; set; } = string.Empty;
    public DateTime ExecutedAt { get; set; }
    public string User { get; set; } = string.Empty;
    public string Machine { get; set; } = string.Empty;
    public Guid CompanyId { get; set; }
    public FenrinoSqlDialect Dialect { get; set; }
    public string DatabaseIdentity { get; set; } = string.Empty;
    public string Table { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Sql { get; set; } = string.Empty;
    public int RowCount { get; set; }
    public string? BackupPath { get; set; }

    public List<string> Columns { get; set; } = [];
    public List<string> ColumnTypes { get; set; } = [];
    public List<int?> ColumnLengths { get; set; } = [];

    /// <summary>Posiciones (en <see cref="Columns"/>) de las columnas cambiadas.</summary>
    public List<int> ChangedColumns { get; set; } = [];

    public List<SnapshotRow> Rows { get; set; } = [];

    public DateTime? UndoneAt { get; set; }
    public string? UndoneBy { get; set; }
    public int? UndoReverted { get; set; }
    public int? UndoSkipped { get; set; }
    public string? UndoBackupPath { get; set; }
}

/// <summary>Una fila de la bitácora: sus valores codificados (<see cref="SnapshotValueCodec"/>) antes y después.</summary>
public sealed class SnapshotRow
{
    public List<string?> Before { get; set; } = [];
    public List<string?> After { get; set; } = [];
}
