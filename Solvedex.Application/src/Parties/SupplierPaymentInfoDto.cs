namespace Solvedex.Application.Parties;

/// <summary>
/// Información combinada de pagos a proveedor: cuenta por pagar + movimientos bancarios.
/// </summary>
public sealed class SupplierPaymentInfoDto
{
    /// <summary>
    /// True si el proveedor tiene cuenta por pagar en Solvedex.
    /// </summary>
    public bool FoundInPayables { get; init; }

    /// <summary>
    /// Número del documento de cuenta por pagar.
    /// </summary>
    public string? DocumentNumber { get; init; }

    /// <summary>
    /// Monto original del documento.
    /// </summary>
    public decimal? Amount { get; init; }

    /// <summary>
    /// Saldo pendiente (importe − pagos FENRINO).
    /// </summary>
    public decimal Balance { get; init; }

    /// <summary>
    /// Moneda del documento.
    /// </summary>
    public string? CurrencyCode { get; init; }

    /// <summary>
    /// Monto ya vinculado contra este documento desde movimientos bancarios.
    /// </summary>
    public decimal LinkedAmount { get; init; }

    /// <summary>
    /// Movimientos bancarios registrados para este proveedor, más cercanos a la fecha de emisión.
    /// </summary>
    public IReadOnlyList<SupplierPaymentMovementDto> Movements { get; init; } =
        Array.Empty<SupplierPaymentMovementDto>();
}
