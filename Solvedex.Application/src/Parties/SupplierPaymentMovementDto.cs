namespace Solvedex.Application.Parties;

/// <summary>
/// Movimiento bancario atribuido a un proveedor (pago desde cuenta propia o hacia otra cuenta registrada).
/// </summary>
public sealed class SupplierPaymentMovementDto
{
    /// <summary>
    /// Fecha del movimiento.
    /// </summary>
    public DateTime Date { get; init; }

    /// <summary>
    /// Monto del movimiento.
    /// </summary>
    public decimal Amount { get; init; }

    /// <summary>
    /// Descripción del movimiento.
    /// </summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// Texto de la cuenta relacionada (destino o cuenta propia, según dirección del flujo).
    /// </summary>
    public string BankAccountLabel { get; init; } = string.Empty;

    /// <summary>
    /// True cuando el pago fue hacia una cuenta del proveedor (ruta inversa); false cuando fue desde nuestra cuenta.
    /// </summary>
    public bool ToRegisteredAccount { get; init; }
}
