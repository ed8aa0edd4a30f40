using Solvedex.Domain.Common;

namespace Solvedex.Domain.Entities;

/// <summary>
/// Cuenta por Cobrar proveniente de ERP (read-only).
/// </summary>
public class AccountReceivable : AuditableEntity
{
    /// <summary>
    /// Mirrors AccountPayable field for field; changes to one usually belong in the other.
    /// </summary>
    public Guid Id { get; set; }
    /// <summary>
    /// Null when the customer is known only by the denormalized code and name below.
    /// </summary>
    public Guid? CustomerId { get; set; }

    /// <summary>Código del cliente (denormalizado desde ERP).</summary>
    public string CustomerCode { get; set; } = string.Empty;

    /// <summary>Nombre del cliente (denormalizado desde ERP).</summary>
    public string CustomerName { get; set; } = string.Empty;

    /// <summary>Código del tipo de documento (TPDO).</summary>
    public string DocumentTypeCode { get; set; } = string.Empty;

    /// <summary>Número de documento.</summary>
    public string DocumentNumber { get; set; } = string.Empty;

    /// <summary>
    /// Dates are nullable because the ERP may omit them.
    /// </summary>
    public DateTime? IssueDate { get; set; }
    public DateTime? DueDate { get; set; }

    /// <summary>Monto original del documento.</summary>
    public decimal? Amount { get; set; }

    /// <summary>
    /// Monto pendiente de aplicar. Propiedad CLAVE para conciliación Bancaria.
    /// </summary>
    public decimal Balance { get; set; }

    /// <summary>Código de moneda (MONE).</summary>
    public string? CurrencyCode { get; set; }

    /// <summary>Cuenta contable asociada.</summary>
    public string? ChartAccountCode { get; set; }

    /// <summary>
    /// Identifier of the row in the source system, used to match it again on the next sync.
    /// </summary>
    public string? ExternalId { get; set; }

    /// <summary>Origen de los datos del documento.</summary>
    public DataSource Source { get; set; } = DataSource.External;

    /// <summary>Última sincronización exitosa con adapter.</summary>
    public DateTime? LastSyncedAt { get; set; }

    /// <summary>
    /// Número de vóucher contable asociado (pendiente gestión en vouchers nativos).
    /// </summary>
    public string? VoucherNumber { get; set; }

    /// <summary>
    /// Fecha del vóucher contable (pendiente gestión en vouchers nativos).
    /// </summary>
    public DateTime? VoucherDate { get; set; }

    /// <summary>
    /// Concepto o glosa del documento (ERP: CPCCONC). Editable por el usuario.
    /// </summary>
    public string? Glosa { get; set; }

    /// <summary>True if the user has manually edited the Glosa field (prevents auto-fill from overwriting it).</summary>
    public bool GlosaEditedManually { get; set; }
}
