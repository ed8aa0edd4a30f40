using Solvedex.Application.Banking;
using Solvedex.Domain.Entities;

namespace Solvedex.Application.Reconciliation;

/// <summary>
/// A row of the open-document search. Balance and the amount already linked are kept apart.
/// </summary>
public class OpenDocumentSearchResultDto
{
    public Guid DocumentId { get; init; }
    public ReconciliationTargetType TargetType { get; init; }
    public string PartyName { get; init; } = string.Empty;
    public string PartyCode { get; init; } = string.Empty;
    public string DocumentTypeCode { get; init; } = string.Empty;
    public string DocumentNumber { get; init; } = string.Empty;
    public DateTime? DueDate { get; init; }
    public decimal Balance { get; init; }

    // Datos del comprobante, para ordenar y filtrar contra la línea del
    // estado de cuenta.
    public string? Glosa { get; init; }
    public DateTime? IssueDate { get; init; }

    // Lejanía entre la fecha del movimiento y el rango del documento. 0 si cae
    // dentro de [emisión, vencimiento]; en otro caso, los días hasta el más
    // cercano de los dos.
    public int? DateDistanceDays { get; init; }

    // Días del movimiento respecto de la emisión: +12 = doce días DESPUÉS de
    // emitido el documento; a la inversa -3.
    public int? DaysFromIssue { get; init; }

    /// <summary>
    /// Signed display: 12 gives "+12 d", -3 gives "-3 d", 0 gives "mismo día", and null gives empty
    /// text.
    /// </summary>
    public string DaysFromIssueText => DaysFromIssue switch
    {
        null => string.Empty,
        0 => "mismo día",
        > 0 => $"+{DaysFromIssue} d",
        _ => $"{DaysFromIssue} d"
    };

    public string? ChartAccountCode { get; init; }

    public string? CurrencyCode { get; init; }

    /// <summary>
    /// Any code not recognized as dollars, null included, is labeled and treated as soles.
    /// </summary>
    public bool IsDollarDocument => DocumentCurrency.IsDollar(CurrencyCode);
    public string CurrencyLabel => IsDollarDocument ? "US$" : "S/";

    // Lo que ya se cruzó contra este documento.
    public decimal AlreadyLinkedAmount { get; init; }

    public SuggestionConfidence? Confidence { get; init; }
    public string? MatchReason { get; init; }

    /// <summary>Se recomendó solo por el monto («Monto similar (±10)»), sin RUC, DNI ni nombre.</summary>
    public bool IsSimilarAmount => MatchReason?.StartsWith("Monto similar", StringComparison.Ordinal) == true;

    // Comprobante Fenrino del documento, para mostrarlo en los paneles de
    // conciliación.
    public string? VouMesV { get; set; }
    public string? VouOrigenT { get; set; }
    public string? VouVoucherNumber { get; set; }
    public string? VouDocumentNumero { get; set; }
    // Las líneas del asiento relacionado.
    public IReadOnlyList<FenrinoVoucherRawRow>? VouRelatedLines { get; set; }

    public decimal? Dif { get; set; }
}
