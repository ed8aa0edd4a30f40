/*
 * Journal preview data: a result carries a success flag, an optional error message and the
 * previewed lines, each with an account code, debit and credit amounts, currency and optional
 * party and document codes.
 */
namespace Solvedex.Application.Accounting;

public class JournalPreviewLineDto
{
    public string AccountCode { get; init; } = string.Empty;
    public decimal Debit { get; init; }
    public decimal Credit { get; init; }
    public string Glosa { get; init; } = string.Empty;
    public string? PartyCode { get; init; }
    public decimal ExchangeRate { get; init; } = 1M;
    public string Currency { get; init; } = "S";
    public string? DocumentNumber { get; init; }
    public string? DocumentTypeCode { get; init; }
    public string? FlujoEfectivoCode { get; init; }
    public string? MedioPagoCode { get; init; }
    public string Origen { get; init; } = string.Empty;
}

public class JournalPreviewResult
{
    public bool Succeeded { get; init; }
    public string? ErrorMessage { get; init; }
    /// <summary>
    /// Starts as an empty list, so a result built without lines, such as a failure, has no null
    /// Lines.
    /// </summary>
    public IReadOnlyList<JournalPreviewLineDto> Lines { get; init; } = [];
}
