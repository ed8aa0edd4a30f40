namespace Solvedex.Application.Sunat;

/// <summary>
/// Valores ya normalizados de una decision de cuenta, listos para grabarse en un asiento.
/// </summary>
/// <param name="Partes">
/// Distribucion del gasto por cuentas y montos (reparticion por item). Null o vacio usa
/// <c>Cuenta</c> tal cual viene.
/// </param>
/// <param name="CuentaContraparte">
/// Cuenta de contrapartida del asiento; vacia cuando no se indica.
/// </param>
/// <param name="TipoCambio">
/// T/C de una compra en moneda extranjera. Null para compras en PEN.
/// </param>
/// <param name="TipoBien">
/// Tipo de bien de la operacion; vacio cuando no se indica.
/// </param>
/// <param name="NoGravado">
/// Indica que la operacion no esta gravada con IGV.
/// </param>
public sealed record SireAsientoChoice(
    string Cuenta,
    string CentroCosto,
    string Glosa,
    string Presupuesto = "",
    IReadOnlyList<SireGastoParte>? Partes = null,
    string CuentaContraparte = "",
    decimal? TipoCambio = null,
    string TipoBien = "",
    bool NoGravado = false);
