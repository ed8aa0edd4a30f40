namespace Solvedex.Application.Reconciliation;

/// <summary>Documento (por cobrar o por pagar) que se puede vincular a un movimiento bancario.</summary>
public interface ILinkableDocument
{
    Guid Id { get; }
    string PartyCode { get; }
    string PartyName { get; }
    string DocumentNumber { get; }
    DateTime? DueDate { get; }
    string? CurrencyCode { get; }
    decimal PendingBalance { get; }
    bool IsMarkedForLink { get; set; }
}
