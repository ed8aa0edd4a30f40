using System.ComponentModel;
using Solvedex.Application.Reconciliation;

namespace Solvedex.Application.Receivables;

/// <summary>
/// Cuenta por pagar centralizada desde FENRINO, lista para vincular con movimientos bancarios.
/// </summary>
public class AccountPayableDto : ILinkableDocument, INotifyPropertyChanged
{
    /// <summary>
    /// Backing field so the setter can skip redundant change notifications; only IsMarkedForLink
    /// raises PropertyChanged.
    /// </summary>
    private bool _isMarkedForLink;

    /// <summary>
    /// Identificador interno del documento.
    /// </summary>
    public Guid Id { get; init; }

    /// <summary>
    /// Codigo del proveedor (RUC o DNI).
    /// </summary>
    public string SupplierCode { get; init; } = string.Empty;

    /// <summary>
    /// Nombre del proveedor.
    /// </summary>
    public string SupplierName { get; init; } = string.Empty;

    /// <inheritdoc />
    public string PartyCode => SupplierCode;

    /// <inheritdoc />
    public string PartyName => SupplierName;

    /// <summary>
    /// Codigo del tipo de documento SUNAT (FT, BV, NC, etc.).
    /// </summary>
    public string DocumentTypeCode { get; init; } = string.Empty;

    /// <summary>
    /// Numero del documento (serie-correlativo).
    /// </summary>
    public string DocumentNumber { get; init; } = string.Empty;

    /// <summary>
    /// Fecha de emision del documento.
    /// </summary>
    public DateTime? IssueDate { get; init; }

    /// <summary>
    /// Fecha de vencimiento.
    /// </summary>
    public DateTime? DueDate { get; init; }

    /// <summary>
    /// Fecha del comprobante contable.
    /// </summary>
    public DateTime? VoucherDate { get; init; }

    /// <summary>
    /// Numero del comprobante contable.
    /// </summary>
    public string? VoucherNumber { get; init; }

    /// <summary>
    /// Glosa contable del comprobante, cuando FENRINO la trae informada.
    /// </summary>
    public string? Glosa { get; set; }

    /// <summary>
    /// Monto total original del documento.
    /// </summary>
    public decimal? Amount { get; init; }

    /// <summary>
    /// Saldo pendiente de pago (importe menos pagos contables aplicados).
    /// </summary>
    public decimal Balance { get; init; }

    /// <summary>
    /// Codigo de moneda del documento (FENRINO MONENOM). PEN = 1 (soles), USD = 2.
    /// </summary>
    public string CurrencyCode { get; init; } = string.Empty;

    /// <summary>
    /// True cuando el documento esta expresado en dolares.
    /// </summary>
    public bool IsDollar => DocumentCurrency.IsDollar(CurrencyCode);

    /// <summary>
    /// Etiqueta visual de moneda.
    /// </summary>
    public string CurrencyLabel => IsDollar ? "US$" : "S/";

    /// <summary>
    /// Codigo contable (COMPCCOD) que genero la cuenta por pagar.
    /// </summary>
    public string? ChartAccountCode { get; init; }

    /// <summary>
    /// Indica si el documento esta vencido respecto a hoy.
    /// </summary>
    public bool IsOverdue => DueDate.HasValue && DueDate.Value.Date < DateTime.Today && Balance != 0;

    /// <summary>
    /// Monto que el usuario decidio aplicar a la conciliacion actual.
    /// Permite pagos parciales sin cambiar el saldo real del documento.
    /// </summary>
    public decimal LinkedAmount { get; set; }

    /// <summary>
    /// Saldo pendiente una vez descontado lo que el usuario va a vincular ahora.
    /// Conserva el signo del documento: una nota de credito queda negativa.
    /// </summary>
    public decimal PendingBalance
    {
        get
        {
            // Zero or positive balance is an invoice; subtract the linked amount and clamp at
            // zero. Example: Balance 500, LinkedAmount 200 gives 300; LinkedAmount 700 gives 0,
            // never negative.
            if (Balance >= 0)
            {
                return Math.Max(0, Balance - LinkedAmount);
            }

            // Negative balance is a credit note; adding LinkedAmount moves it toward zero and Min
            // clamps it there. Example: Balance -300, LinkedAmount 100 gives -200; LinkedAmount
            // 400 gives 0.
            return Math.Min(0, Balance + LinkedAmount);
        }
    }

    /// <inheritdoc />
    public DocumentOverrideState Override { get; } = new();

    /// <summary>
    /// Indica si la fila esta marcada para vinculacion en la vista actual.
    /// </summary>
    public bool IsMarkedForLink
    {
        get => _isMarkedForLink;
        set
        {
            // Setting the same value raises no event, so bound views do not refresh or re-run
            // handlers needlessly.
            if (_isMarkedForLink == value)
            {
                return;
            }

            // The field is assigned before the event fires so handlers reading IsMarkedForLink see
            // the new value.
            _isMarkedForLink = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsMarkedForLink)));
        }
    }

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;
}
