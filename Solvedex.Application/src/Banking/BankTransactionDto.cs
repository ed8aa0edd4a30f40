using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Solvedex.Domain.Entities;

namespace Solvedex.Application.Banking;

/// <summary>
/// Row of a bank statement movement for the grid; only IsMarkedUnidentified, FenrinoDetail and
/// FenrinoDetailToolTip raise PropertyChanged, so the other settable members do not refresh bound
/// views by themselves.
/// </summary>
public class BankTransactionDto : INotifyPropertyChanged
{
    private bool _isMarkedUnidentified;

    public bool IsMarkedUnidentified
    {
        get => _isMarkedUnidentified;
        set
        {
            if (_isMarkedUnidentified == value) return;
            _isMarkedUnidentified = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsMarkedUnidentified)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public Guid Id { get; init; }
    public DateTime TransactionDate { get; init; }
    public string Description { get; init; } = string.Empty;
    public string? Reference { get; init; }

    /// <summary>Glosa propia capturada por el usuario al enviar a Fenrino; prevalece sobre <see cref="DefaultGlosa"/>.</summary>
    public string? ManualGlosa { get; init; }

    /// <summary>Código de Flujo de Efectivo editado en el diálogo de envío; prevalece sobre el catálogo al contabilizar.</summary>
    public string? FlujoEfectivoCode { get; set; }

    /// <summary>Código de Medio de Pago editado en el diálogo de envío; prevalece sobre el catálogo al contabilizar.</summary>
    public string? MedioPagoCode { get; set; }

    /// <summary>Tipo de cambio capturado por el usuario al enviar a Fenrino; prevalece sobre TC SUNAT → TC Fenrino.</summary>
    public decimal? ManualExchangeRate { get; set; }

    /// <summary>Glosa automática según la regla default de <see cref="GlosaTemplates"/>; nunca se persiste.</summary>
    public string DefaultGlosa =>
        GlosaTemplates.ForMovement(Debit > 0 && Credit == 0, Description, Reference, TransactionDate);

    /// <summary>Glosa automática editable; cuando <see cref="ManualGlosa"/> es null o en blanco toma el valor de <see cref="DefaultGlosa"/>.</summary>
    public string EffectiveGlosa => string.IsNullOrWhiteSpace(ManualGlosa) ? DefaultGlosa : ManualGlosa;
    public decimal Debit { get; init; }
    public decimal Credit { get; init; }
    public decimal? Balance { get; init; }
    public decimal? ItfAmount { get; init; }
    public string SourceFile { get; init; } = string.Empty;
    public BankTransactionStatus Status { get; init; }

    public bool CanPrepare =>
        Status != BankTransactionStatus.Processed && Status != BankTransactionStatus.Sent;

    /// <summary>
    /// The unidentified check runs before the status cases, so a LinkedPendingEmission or Linked
    /// row with the "No identificado" rule shows "No identificado" instead of "Vinculado" or
    /// "Conciliado".
    /// </summary>
    public string StatusLabel => IsUnidentified ? "No identificado" : LabelOf(Status);

    /// <summary>La etiqueta de cada estado, la misma en la grilla, su filtro y el tablero.</summary>
    public static string LabelOf(BankTransactionStatus status) => status switch
    {
        BankTransactionStatus.Unlinked => "No vinculado",
        BankTransactionStatus.DocumentSuggested => "Pendiente",
        BankTransactionStatus.Linked => "Vinculado",
        BankTransactionStatus.LinkedPartially => "Parcial",
        BankTransactionStatus.Reconciled => "Conciliado",
        BankTransactionStatus.Sent => "En cola",
        BankTransactionStatus.Error => "Error",
        BankTransactionStatus.Processed => "Procesado",
        _ => status.ToString(),
    };

    public bool ShowVincularAction => Status is BankTransactionStatus.Unlinked or BankTransactionStatus.DocumentSuggested or BankTransactionStatus.Error or BankTransactionStatus.LinkedPartially;

    /// <summary>Regla directa automática (ej. Provisión de itf) cargada al crear la fila.</summary>
    public string? DirectExpenseRuleName { get; init; }

    /// <summary>
    /// True only for LinkedPendingEmission or Linked; HasUnidentifiedRule also covers other
    /// statuses.
    /// </summary>
    public bool IsUnidentified =>
        Status is BankTransactionStatus.LinkedPendingEmission or BankTransactionStatus.Linked &&
        string.Equals(DirectExpenseRuleName, "No identificado", StringComparison.Ordinal);

    /// <summary>Cualquier movimiento con la regla "No identificado" marcada, aún ya vinculado.</summary>
    public bool HasUnidentifiedRule => string.Equals(DirectExpenseRuleName, "No identificado", StringComparison.Ordinal);

    /// <summary>
    /// Unidentified rows keep the link button even though their status already counts as linked.
    /// </summary>
    public bool ShowVincularButton => ShowVincularAction || IsUnidentified;
    public bool ShowEnviarAction => Status is BankTransactionStatus.LinkedPendingEmission or BankTransactionStatus.Linked;
    /// <summary>
    /// Unidentified rows can be sent but not edited.
    /// </summary>
    public bool ShowEditarAction => ShowEnviarAction && !IsUnidentified;
    public bool IsProcessed => Status == BankTransactionStatus.Processed;
    public bool IsSent => Status == BankTransactionStatus.Sent;
    public string VincularActionLabel => Status switch
    {
        BankTransactionStatus.Error => "Reintentar vínculo",
        BankTransactionStatus.LinkedPartially => "Completar vínculo",
        _ when IsUnidentified => "Vincular",
        _ => "Vincular",
    };

    public bool IsErrorStatus => Status == BankTransactionStatus.Error;
    /// <summary>
    /// Positive for income, negative for expense; for example Credit 0 and Debit 150.00 give
    /// -150.00.
    /// </summary>
    public decimal SignedAmount => Credit - Debit;
    public bool IsIncome => Credit > 0;
    public string? SuggestionText { get; set; }
    public bool HasSuggestionText => !string.IsNullOrEmpty(SuggestionText);

    public bool IsSafeSuggestion { get; set; }
    public Guid? SafeSuggestionDocumentId { get; set; }
    public ReconciliationTargetType? SafeSuggestionTargetType { get; set; }
    public decimal SafeSuggestionAmount { get; set; }
    /// <summary>
    /// A safe suggestion is offered for acceptance only while the row can still be linked.
    /// </summary>
    public bool ShowAcceptAction => IsSafeSuggestion && ShowVincularAction;

    public DateTime? AnalyzedAt { get; set; }
    public string? AnalysisSummary { get; set; }
    /// <summary>
    /// Analysis is shown only while the row can still be linked, so linked rows hide an old
    /// analysis.
    /// </summary>
    public bool IsAnalyzed => AnalyzedAt.HasValue && ShowVincularAction;

    /// <summary>
    /// Converts to local time, so AnalyzedAt is assumed to be UTC.
    /// </summary>
    public string AnalysisToolTip =>
        AnalyzedAt is { } when ? $"Analizado el {when.ToLocalTime():dd/MM/yyyy HH:mm}: {AnalysisSummary}" : string.Empty;

    public bool IsLikelyBankFee => BankFeeHeuristics.IsLikelyBankFee(Description);

    private string _fenrinoDetail = string.Empty;

    public string FenrinoDetail
    {
        get => _fenrinoDetail;
        set
        {
            if (_fenrinoDetail == value) return;
            _fenrinoDetail = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FenrinoDetail)));
            // IsFenrinoPartial and IsFenrinoMissing are derived from this field, so they are
            // notified here too.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsFenrinoPartial)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsFenrinoMissing)));
        }
    }

    private string _fenrinoDetailToolTip = string.Empty;

    public string FenrinoDetailToolTip
    {
        get => _fenrinoDetailToolTip;
        set
        {
            if (_fenrinoDetailToolTip == value) return;
            _fenrinoDetailToolTip = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FenrinoDetailToolTip)));
        }
    }

    /// <summary>
    /// Both flags compare exact, case-sensitive text, so FenrinoDetail must use these literals
    /// verbatim.
    /// </summary>
    public bool IsFenrinoPartial => _fenrinoDetail == "Conciliado parcial";
    public bool IsFenrinoMissing => _fenrinoDetail == "No está conciliado";
}
