namespace Solvedex.Application.Sunat;

/// <summary>
/// Libro del SIRE. El valor es el código de libro de SUNAT: 080000 (RCE, compras) y 140000
/// (RVIE, ventas). Los demás nombres son sinónimos con que distintas pantallas nombran uno de los
/// dos libros.
/// </summary>
public enum SireBook
{
    Compras = 80000,
    Ventas = 140000,

    PurchaseRegistry = Compras,
    Purchases = Compras,
    RegistroCompras = Compras,
    Sire80 = Compras,
    Libro080 = Compras,
    /// <summary>Los recibos por honorarios se registran en el libro de compras.</summary>
    RecibosHonorarios = Compras,

    Rvie = Ventas,
    SalesRegistry = Ventas,
    Sales = Ventas,
    RegistroVentas = Ventas,
    VentasPropias = Ventas,
    Sire14 = Ventas,
    /// <summary>Comprobantes de los agentes de retención/percepción: cuentas por cobrar.</summary>
    Identificados = Ventas,
}
