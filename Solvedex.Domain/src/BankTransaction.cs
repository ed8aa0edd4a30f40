using Solvedex.Domain.Common;

namespace Solvedex.Domain.Entities;

/// <summary>
/// Transacción bancaria normalizada e inmutable (NetTransaction).
/// </summary>
public class BankTransaction : AuditableEntity
{
    /// <summary>
    /// Rows are treated as immutable once imported; user choices live in the Direct*, Manual* and
    /// Analysis* fields.
    /// </summary>
    public Guid Id { get; set; }
    public Guid BankAccountId { get; set; }
    public Guid ImportBatchId { get; set; }

    /// <summary>Normalizado a UTC.</summary>
    public DateTime TransactionDate { get; set; }

    /// <summary>Normalizado a UTC. Fecha efectiva del movimiento según el banco.</summary>
    public DateTime? ValueDate { get; set; }

    /// <summary>
    /// Raw bank text, kept even when ManualGlosa overrides what is shown.
    /// </summary>
    public string Description { get; set; } = string.Empty;
    public string? Reference { get; set; }
    public string? DocumentNumber { get; set; }

    /// <summary>Importe que sale de la cuenta (egreso). Normalizado a decimal.</summary>
    public decimal Debit { get; set; }

    /// <summary>Importe que entra a la cuenta (ingreso). Normalizado a decimal.</summary>
    public decimal Credit { get; set; }

    /// <summary>Credit - Debit. Neto del movimiento.</summary>
    public decimal Amount { get; set; }

    /// <summary>Saldo disponible tras el movimiento. Normalizado a decimal.</summary>
    public decimal? Balance { get; set; }

    /// <summary>Código de moneda de la transacción.</summary>
    public string Currency { get; set; } = "PEN";

    /// <summary>Archivo de origen del movimiento.</summary>
    public string SourceFile { get; set; } = string.Empty;

    /// <summary>Número de fila en el Excel original (preserva el orden y es referencia a nivel de archivo).</summary>
    public int? SourceRow { get; set; }

    /// <summary>
    /// ITF (Impuesto a las Transacciones Financieras) asociado a este movimiento.
    /// El BCP emite las últimas 2 filas del extracto como dos movimientos separados:
    ///   1. El movimiento principal (cargo/transferencia) con la clave BCPL + tipo 337.
    ///   2. Un movimiento "ITF X%" con el cargo de impuesto separado.
    /// Este campo guarda el monto de ese cargo de ITF. En la base:
    ///   • NULL  → este movimiento es un ITF (fila especial que no se muestra en pendientes)
    ///   • valor → movimiento normal; ese número es el ITF que le pertenece (puede ser 0)
    /// </summary>
    public decimal? ItfAmount { get; set; }

    /// <summary>
    /// Moves through the BankTransactionStatus stages as links are created and the entry is sent.
    /// </summary>
    public BankTransactionStatus Status { get; set; } = BankTransactionStatus.Imported;

    /// <summary>
    /// Direct-expense posting used when the movement is booked straight to an account instead of
    /// being linked to a document.
    /// </summary>
    public string? DirectExpenseAccountCode { get; set; }
    public string? DirectExpensePartyCode { get; set; }
    public string? DirectExpensePartyName { get; set; }
    public string? DirectExpenseDocumentTypeCode { get; set; }
    public string? DirectExpenseDocumentNumber { get; set; }
    /// <summary>
    /// Rule that filled these fields, if any; the name is copied so it survives renaming or
    /// deletion of the rule.
    /// </summary>
    public Guid? DirectExpenseRuleId { get; set; }
    public string? DirectExpenseRuleName { get; set; }

    /// <summary>
    /// Multi-line breakdown of the direct expense when one account is not enough.
    /// </summary>
    public List<BankTransactionDirectExpenseLine> DirectExpenseLines { get; set; } = new();

    public string? FlujoEfectivoCode { get; set; }
    public string? MedioPagoCode { get; set; }

    /// <summary>
    /// US cash sales support: when the daily exchange rate was not yet loaded into FENRINO.
    /// User enters the rate manually here; GetExchangeRate IDF 3 reads this value.
    /// </summary>
    public decimal? ManualExchangeRate { get; set; }

    /// <summary>
    /// User-editable glosa/concepto shown in the Banco module's Descripción column.
    /// When set, replaces the raw bank description and is used as the accounting glosa
    /// (queued entries, shared rules auto-fill, and settlement). Null = use raw bank description.
    /// </summary>
    public string? ManualGlosa { get; set; }

    // Analysis result — stored so opening the form shows the previous result immediately
    public DateTime? AnalyzedAt { get; set; }
    /// <summary>
    /// Cached result of the last analysis; ClearAnalysis must run whenever links or amounts change,
    /// or stale suggestions reappear.
    /// </summary>
    public Guid? AnalysisDocumentId { get; set; }
    public ReconciliationTargetType? AnalysisTargetType { get; set; }
    public decimal? AnalysisAmount { get; set; }
    public string? AnalysisSummary { get; set; }

    /// <summary>
    /// Resets all five cached analysis fields together so none of them is left half-set.
    /// </summary>
    public void ClearAnalysis()
    {
        AnalyzedAt = null;
        AnalysisDocumentId = null;
        AnalysisTargetType = null;
        AnalysisAmount = null;
        AnalysisSummary = null;
    }
}
