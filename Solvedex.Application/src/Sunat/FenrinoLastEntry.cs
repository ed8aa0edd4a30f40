namespace Solvedex.Application.Sunat;

/// <summary>
/// Defaults of the most recent comprobante a supplier or customer recorded.
/// <see cref="Cuenta"/> corresponds to the expense/income column
/// (<c>Cta Gastos</c>/<c>Cta Ingreso</c>) of the last entry that used one.
/// </summary>
public sealed record FenrinoLastEntry(
    string Cuenta,
    string CentroCosto,
    string Glosa,
    string Presupuesto = "");
