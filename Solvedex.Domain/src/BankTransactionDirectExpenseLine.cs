namespace Solvedex.Domain.Entities;

/// <summary>
/// Una línea del desglose de un gasto directo: parte del movimiento bancario cargada a AccountCode.
/// </summary>
public class BankTransactionDirectExpenseLine
{
    public Guid Id { get; set; }
    public Guid BankTransactionId { get; set; }
    public string AccountCode { get; set; } = string.Empty;
    public string? Description { get; set; }
    public decimal Amount { get; set; }
}
