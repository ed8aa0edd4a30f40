/*
 * Request and read shapes for a link between a bank transaction and a document.
 * CreateReconciliationLinkRequest carries the amount, an optional exchange rate and its deductions
 * as DeductionRequestDto items. ReconciliationLinkDto returns the stored link with its party,
 * document and balance data and a DeductionDto list.
 */
using Solvedex.Domain.Entities;

namespace Solvedex.Application.Reconciliation;

public class CreateReconciliationLinkRequest
{
    public Guid BankTransactionId { get; init; }
    public ReconciliationTargetType TargetType { get; init; }
    public Guid DocumentId { get; init; }
    public decimal Amount { get; init; }
    public string? Notes { get; init; }
    // Tipo de cambio del vínculo cuando la moneda del banco difiere de la del
    // documento.
    public decimal? ExchangeRate { get; init; }

    // Deducciones aplicadas a este cruce. Por defecto ninguna.
    public IReadOnlyList<DeductionRequestDto> Deductions { get; init; } = [];
}

public class DeductionRequestDto
{
    public string AccountCode { get; init; } = string.Empty;
    public string? Description { get; init; }
    public decimal Amount { get; init; }
    // El importe es con IGV incluido.
    public bool IncludesIgv { get; init; }
    public decimal? IgvRate { get; init; }
    public bool IsCredit { get; init; }
}

/// <summary>
/// Mirrors DeductionRequestDto and adds the stored Id and the account name.
/// </summary>
public class DeductionDto
{
    public Guid Id { get; init; }

    public string AccountCode { get; init; } = string.Empty;
    public string? AccountName { get; init; }
    public string? Description { get; init; }
    public decimal Amount { get; init; }
    public bool IncludesIgv { get; init; }
    public decimal? IgvRate { get; init; }
    public bool IsCredit { get; init; }
}

public class ReconciliationLinkDto
{
    public Guid Id { get; init; }
    public Guid BankTransactionId { get; init; }
    public ReconciliationTargetType TargetType { get; init; }
    public Guid DocumentId { get; init; }
    public string PartyName { get; init; } = string.Empty;
    public string PartyCode { get; init; } = string.Empty;
    public string DocumentTypeCode { get; init; } = string.Empty;
    public string DocumentNumber { get; init; } = string.Empty;
    public decimal Amount { get; init; }
    public string? Notes { get; init; }
    public DateTime CreatedAt { get; init; }
    public DateTime? DueDate { get; init; }
    public decimal Balance { get; init; }
    public string? CurrencyCode { get; init; }
    /// <summary>
    /// "D", "USD", "US$" or "$", trimmed and in any case, read as US$. Anything else, including
    /// null, reads as S/.
    /// </summary>
    public string CurrencyLabel => DocumentCurrency.IsDollar(CurrencyCode) ? "US$" : "S/";
    /// <summary>
    /// Only AccountPayable reads as "Proveedor"; every other target type reads as "Cliente".
    /// </summary>
    public string TypeLabel => TargetType != ReconciliationTargetType.AccountPayable ? "Cliente" : "Proveedor";
    public IReadOnlyList<DeductionDto> Deductions { get; init; } = [];
}
