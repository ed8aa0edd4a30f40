using Solvedex.Domain.Common;

namespace Solvedex.Domain.Entities;

/// <summary>
/// One row per bank transaction queued for transfer to Fenrino.
/// The transaction done in SOLVEDEX becomes the source of truth:
/// this table holds the data snapshot to move to Fenrino when the user
/// says "Pasar a Fenrino", Fenrino's InsertMovString is called once per row.
/// </summary>
public class IntegrationOutbox : AuditableEntity
{
    /// <summary>
    /// BankTransactionId together with IdempotencyKey keeps the same movement from being sent
    /// twice.
    /// </summary>
    public Guid Id { get; set; }
    public Guid BankTransactionId { get; set; }
    /// <summary>
    /// New rows start as Pending; NotSynced is for rows recorded only locally.
    /// </summary>
    public IntegrationOutboxStatus Status { get; set; } = IntegrationOutboxStatus.Pending;

    /// <summary>FENRINO Vou value echoed back on InsertMovString BC.</summary>
    public int? ExternalVou { get; set; }

    /// <summary>JSON array of IntegrationOutboxLine.</summary>
    public string LinesJson { get; set; } = string.Empty;

    /// <summary>
    /// Summary text for the entry as a whole; each line also carries its own glosa.
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Dedup key: BankTransactionId. Refuses to transfer rows already marked sent.
    /// </summary>
    public string IdempotencyKey { get; set; } = string.Empty;

    /// <summary>Shared GUID for all entries queued together; same value used as GROUP_KF in FENRINO.</summary>
    public Guid? GroupKey { get; set; }

    /// <summary>
    /// Filled when Status is Error or Rejected.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// SentAt marks the hand-off and ProcessedAt the confirmation; either may be null.
    /// </summary>
    public DateTime? SentAt { get; set; }
    public DateTime? ProcessedAt { get; set; }
}

/// <summary>
/// Single line within the bank transaction that moved to FENRINO.
/// Attributes mirror the Fenrino step1/2/3 contract.
/// </summary>
public class IntegrationOutboxLine
{
    /// <summary>
    /// Comments on the right give the matching target field name.
    /// </summary>
    public string AccountCode { get; set; } = string.Empty;          // CCTA (7 chars typical, up to 10)
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public string? PartyCode { get; set; }                         // CODES
    public string? DocumentNumber { get; set; }                      // DOCU (serie-correlativo)
    public string? DocumentTypeCode { get; set; }                    // TDOC
    public string? CostCenter { get; set; }                          // C_COS
    public string? Presupuesto { get; set; }                         // P_GTOS (empty to leave blank in Fenrino)
    public string Glosa { get; set; } = string.Empty;                // GLOSA (max 10 chars)
    /// <summary>
    /// Defaults to 1, so a missing rate on a soles line leaves amounts unchanged.
    /// </summary>
    public decimal ExchangeRate { get; set; } = 1m;                  // TCAM
    public string Currency { get; set; } = "S";                      // MONE (S or D)
    /// <summary>
    /// Must be filled in; an empty default gives no movement type.
    /// </summary>
    public string MovementTypeCode { get; set; } = string.Empty;     // TRAN (C/V/INI/BI)
    public string? FlujoEfectivoCode { get; set; }                   // FLUJO
    public string? MedioPagoCode { get; set; }                       // MEDI_PG
    public DateTime? DocumentDate { get; set; }                      // DIA
    public DateTime? DocumentDueDate { get; set; }                   // DIA_VECE
    public string? Mtv { get; set; }                                 // MTV (payment module)
}
