namespace Solvedex.Application.Banking;

public class ImportStatementResult
{
    public bool Succeeded { get; init; }
    /// <summary>
    /// Count of movements newly stored by this import.
    /// </summary>
    public int Imported { get; init; }
    /// <summary>Dedup general del motor (mismo movimiento ya importado).</summary>
    public int Duplicates { get; init; }
    public string Message { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public string Currency { get; init; } = "PEN";
    public Guid? BankAccountId { get; init; }
    public Guid? ImportBatchId { get; init; }
    /// <summary>
    /// Set when this same file was already imported before, separately from the per-movement
    /// duplicates.
    /// </summary>
    public bool SameFileImportedBefore { get; init; }
    /// <summary>Auditoría operativa: explica por movimiento qué pasó con cada línea del
    /// archivo que ya estaba en Solvedex.</summary>
    public IReadOnlyList<BankImportAuditItem> AlreadyInSolvedex { get; init; } = [];
}

public sealed class BankImportAuditItem
{
    /// <summary>
    /// Movement already in Solvedex that the file line matched.
    /// </summary>
    public Guid ExistingTransactionId { get; init; }
    public DateTime TransactionDate { get; init; }
    public string Description { get; init; } = string.Empty;
    public string? Reference { get; init; }
    /// <summary>
    /// Amount recorded in Solvedex for the existing movement; the file's own values are in the File*
    /// properties.
    /// </summary>
    public decimal Amount { get; init; }

    /// <summary>Resumen del estado en Solvedex.</summary>
    public string SolvedexStatusLabel { get; init; } = string.Empty;

    /// <summary>Estado de la línea para el operador.</summary>
    public BankImportAuditState State { get; init; }

    /// <summary>Etiqueta visible del estado.</summary>
    public string StateLabel { get; init; } = string.Empty;

    /// <summary>Número(s) de operación enlazados visibles. Puede haber varios.</summary>
    public string LinkSummary { get; init; } = string.Empty;

    /// <summary>Monto ya enlazado a los números de operación, o 0 si no hay enlace.</summary>
    public decimal LinkedAmount { get; init; }

    /// <summary>Estado del envío en la cola de salida, cuando lo hay.</summary>
    public string? OutboxStatusLabel { get; init; }

    /// <summary>Número Vou externo del movimiento, o null si no lo tiene.</summary>
    public int? ExternalVou { get; init; }

    /// <summary>Indica si el movimiento registrado puede reemplazarse con los datos del archivo.</summary>
    public bool CanReplace { get; init; }

    /// <summary>Indica que los datos del archivo difieren de los registrados en Solvedex.</summary>
    public bool FileDataDiffers { get; init; }

    /// <summary>Sugerencia para el operador sobre qué hacer con la línea.</summary>
    public string Advice { get; init; } = string.Empty;

    /// <summary>Descripción que trae el extracto del banco para la línea.</summary>
    public string FileDescription { get; init; } = string.Empty;

    /// <summary>Referencia que trae el extracto del banco o null si no la trae.</summary>
    public string? FileReference { get; init; }

    /// <summary>Nº Doc del extracto del banco o null si la línea no lo trae.</summary>
    public string? FileDocumentNumber { get; init; }

    /// <summary>Valuta del extracto o null si no está informada.</summary>
    public DateTime? FileValueDate { get; init; }

    /// <summary>Saldo corriente del extracto por línea o null si no está informado.</summary>
    public decimal? FileBalance { get; init; }

    /// <summary>Importe del impuesto a las transacciones financieras del extracto o null si
    /// el banco no lo separa.</summary>
    public decimal? FileItfAmount { get; init; }

    /// <summary>Fila/posición física del extracto por línea.</summary>
    public int FileSourceRow { get; init; }
}

/// <summary>
/// Detalle de una corrección (reemplazo) explícita sobre los movimientos ya registrados en
/// Solvedex, a partir del extracto.
/// </summary>
public sealed class ReplaceExistingMovementsResult
{
    /// <summary>Movimientos existentes sustituidos.</summary>
    public int Replaced { get; init; }

    /// <summary>
    /// Líneas del extracto NO tocadas, cada una con motivo legible.
    /// </summary>
    public IReadOnlyList<string> Skipped { get; init; } = [];
}
