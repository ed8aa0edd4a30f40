using System.ComponentModel;

namespace Solvedex.Application.Receivables;

public class AccountReceivableDto : Reconciliation.ILinkableDocument, INotifyPropertyChanged
{
    public Guid Id { get; init; }
    public string CustomerCode { get; init; } = string.Empty;
    /// <summary>
    /// PartyCode and PartyName expose the customer fields under the names the linkable interface
    /// uses.
    /// </summary>
    public string PartyCode => CustomerCode;
    public string CustomerName { get; init; } = string.Empty;
    public string PartyName => CustomerName;
    // Documento real del comprobante, no el número de línea del estado de cuenta.
    public string DocumentTypeCode { get; init; } = string.Empty;
    public string DocumentNumber { get; init; } = string.Empty;
    // Emisión del comprobante: el rango frente al que se mide la lejanía de la
    // fecha del movimiento bancario (ver SuggestionDateMatch).
    public DateTime? IssueDate { get; init; }
    public DateTime? DueDate { get; init; }
    public DateTime? VoucherDate { get; init; }
    public string? VoucherNumber { get; init; }
    // El concepto del documento. Es editable.
    public string? Glosa { get; set; }
    // Monto del comprobante, previo al cruce con el banco.
    public decimal? Amount { get; init; }
    public decimal Balance { get; init; }
    // Moneda del comprobante. Null = no se sabe.
    public string? CurrencyCode { get; init; }
    // Cuenta contable del comprobante.
    public string? ChartAccountCode { get; init; }
    // Suma de los vínculos ya guardados contra este documento. El saldo pendiente
    // se calcula restándolo.
    public decimal LinkedAmount { get; set; }
    /// <summary>
    /// Negative balances move toward zero and never cross it. Balance 100 with 30 linked leaves 70,
    /// and with 120 linked leaves 0. Balance -50 with 20 linked leaves -30.
    /// </summary>
    public decimal PendingBalance => Balance >= 0
        ? Math.Max(0m, Balance - LinkedAmount)
        : Math.Min(0m, Balance + LinkedAmount);
    public bool IsDollar => Reconciliation.DocumentCurrency.IsDollar(CurrencyCode);
    public string CurrencyLabel => IsDollar ? "US$" : "S/";
    /// <summary>
    /// Compared against the local current date. A zero Balance is never overdue, and the check uses
    /// Balance, not PendingBalance.
    /// </summary>
    public bool IsOverdue => DueDate.HasValue && DueDate.Value.Date < DateTime.Today && Balance != 0m;

    /// <summary>
    /// Created once per instance and never replaced, so bindings to it stay valid.
    /// </summary>
    public Reconciliation.DocumentOverrideState Override { get; } = new();

    private bool _isMarkedForLink;
    public bool IsMarkedForLink
    {
        get => _isMarkedForLink;
        // The event fires only on a real change of the flag.
        set { if (_isMarkedForLink == value) return; _isMarkedForLink = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsMarkedForLink))); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
