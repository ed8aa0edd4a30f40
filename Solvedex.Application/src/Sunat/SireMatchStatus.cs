namespace Solvedex.Application.Sunat;

/// <summary>Resultado del cruce de un comprobante SUNAT ↔ FENRINO.</summary>
public enum SireMatchStatus
{
    Coincide,
    Diferencia,
    SoloSunat,
    SoloFenrino,
    OtroMes,

    OkAmbos = Coincide,
    ConDiferencia = Diferencia,
    MissingInFenrino = SoloSunat,
    OnlyInSunat = SoloSunat,
    OnlyInFenrino = SoloFenrino,
}

/// <summary>
/// Elección de un ítem del comprobante (línea 1-based del XML): cuenta, centro de costo,
/// presupuesto y glosa con que se lleva esa parte del gasto.
/// </summary>
public sealed record SireItemChoice(
    int Linea,
    string Cuenta,
    string CentroCosto,
    string Presupuesto,
    string Glosa);

/// <summary>Una línea de caja del pago: cuenta e importe.</summary>
public sealed record SirePagoCajaLinea(string Cuenta, decimal Importe);

/// <summary>
/// Pago (o cobro) con caja de uno o más comprobantes. <paramref name="Grupo"/> junta los
/// comprobantes que se pagan en una sola operación; vacío significa "sin pago".
/// </summary>
public sealed record SirePagoCaja(
    string Grupo,
    string Origen,
    string Moneda,
    IReadOnlyList<SirePagoCajaLinea> Lineas)
{
    /// <summary>Suma de las líneas de caja.</summary>
    public decimal Total => Lineas.Sum(l => l.Importe);
}
