/*
 * Classifies what a party's accounting account is used for; every name after Otra is an alias
 * sharing one of the first eight values.
 */
namespace Solvedex.Domain.Entities;

public enum PartyAccountUsage
{
    PorPagar = 0,
    PorCobrar = 1,
    GastoCompra = 2,
    IngresoVenta = 3,
    Anticipo = 4,
    Detraccion = 5,
    Taxes = 6,
    /// <summary>
    /// The value 9 leaves a gap, so a stored 7 or 8 casts to no named member.
    /// </summary>
    Otra = 9,

    /// <summary>
    /// Aliases compare equal to their target, so ToString may return either name.
    /// </summary>
    Payable = PorPagar,
    Receivable = PorCobrar,
    Expense = GastoCompra,
    Income = IngresoVenta,
    Advance = Anticipo,
    None = Otra,
    AccountsPayable = PorPagar,
    Vendor = PorPagar,
    CompraYCuentaPorPagar = GastoCompra,
    AccountsReceivable = PorCobrar,
    Customer = PorCobrar,
    VentaYCuentaPorCobrar = IngresoVenta,
    Purchases = GastoCompra,
    Compra = GastoCompra,
    Sales = IngresoVenta,
    Venta = IngresoVenta,
    Revenue = IngresoVenta
}
