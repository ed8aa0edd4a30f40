namespace Solvedex.Application.Utilities.FenrinoWrite;

/// <summary>Un comprobante asentado, con su clave.</summary>
public sealed record FenrinoWrittenVoucher(string Key, string Origen, string Mes, int Vou, int Lines);

/// <summary>Resultado de una operacion de escritura: lo confirmado y, aparte, lo ignorado.</summary>
public sealed class FenrinoWriteResult
{
    public List<FenrinoWrittenVoucher> Written { get; } = [];
    /// <summary>
    /// Kept apart from Written, so these add nothing to LinesWritten.
    /// </summary>
    public List<string> SkippedDuplicates { get; } = [];
    public int PartiesCreated { get; set; }
    /// <summary>
    /// Recomputed from Written on every read. For example, vouchers with 3 and 5 lines give 8.
    /// </summary>
    public int LinesWritten => Written.Sum(w => w.Lines);
    public string BatchId { get; init; } = string.Empty;
    public string? BackupPath { get; set; }
    public string? AuditPath { get; set; }
}
