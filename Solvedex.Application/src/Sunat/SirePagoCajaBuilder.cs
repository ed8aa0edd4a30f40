using System;
using System.Collections.Generic;
using System.Linq;
using Solvedex.Application.Utilities.FenrinoWrite;

namespace Solvedex.Application.Sunat;

/// <summary>
/// Arma el asiento de caja que paga (o cobra) uno o más asientos de compras (o ventas).
/// Espeja la cuenta por pagar (42) o por cobrar (12) de cada asiento y pone el desglose de la caja al lado contrario; la última línea de caja absorbe la diferencia de redondeo.
/// </summary>
public static class SirePagoCajaBuilder
{
    public const decimal Tolerance = 0.005m;

    public static FenrinoVoucherToWrite Build(SirePagoCaja pago, IReadOnlyList<FenrinoVoucherToWrite> compras, out List<string> problems)
    {
        problems = new List<string>();
        if (pago.Origen.Trim().Length == 0) problems.Add("el pago con caja no tiene origen");
        // Lines with no amount and no account are dropped as blank. A line with an account but a
        // zero amount is kept, so it is reported below.
        var lineas = pago.Lineas.Where(l => l.Importe != 0 || l.Cuenta.Trim().Length > 0).ToList();
        if (lineas.Count == 0) problems.Add("el pago con caja no tiene cuenta de caja");
        if (lineas.Any(l => l.Cuenta.Trim().Length == 0)) problems.Add("una línea del pago con caja no tiene cuenta");
        if (lineas.Any(l => l.Importe <= 0)) problems.Add("una línea del pago con caja no tiene importe");
        if (compras.Count == 0) problems.Add("no hay compras para pagar");

        // Any currency other than USD is written as soles.
        var moneda = string.Equals(pago.Moneda, "USD", StringComparison.OrdinalIgnoreCase) ? "D" : "S";

        // Una compra lleva el 42 al Haber y una venta lleva la cuenta por cobrar (12) al Debe.
        // De eso se conoce en qué sentido espejar el asiento: la caja siempre va al lado contrario.
        var cobro = compras.Count > 0 && compras.All(c => !c.Lines.Any(l => l.Cuenta.Trim().StartsWith("42", StringComparison.Ordinal) && l.Haber > 0)
                                                          && c.Lines.Any(l => l.Cuenta.Trim().StartsWith("12", StringComparison.Ordinal) && l.Debe > 0));

        var espejo = new List<FenrinoLineToWrite>();
        foreach (var compra in compras)
        {
            var abre = cobro
                ? compra.Lines.FirstOrDefault(l => l.Cuenta.Trim().StartsWith("12", StringComparison.Ordinal) && l.Debe > 0)
                : compra.Lines.FirstOrDefault(l => l.Cuenta.Trim().StartsWith("42", StringComparison.Ordinal) && l.Haber > 0);
            // The voucher is skipped but checking continues, so every problem in the batch is
            // reported together.
            if (abre is null) { problems.Add(cobro ? compra.Key + ": no tiene cuenta por cobrar (12) al Debe (¿nota de crédito?)" : compra.Key + ": no tiene cuenta por pagar (42) al Haber (¿nota de crédito?)"); continue; }
            var importe = cobro ? abre.Debe : abre.Haber;
            if (!string.Equals(abre.Moneda.Trim(), moneda, StringComparison.OrdinalIgnoreCase))
                problems.Add($"{compra.Key}: está en {(abre.Moneda == "D" ? "dólares" : "soles")} y el pago en {(moneda == "D" ? "dólares" : "soles")}");
            else espejo.Add(new FenrinoLineToWrite
            {
                Cuenta = abre.Cuenta, Debe = cobro ? 0 : importe, Haber = cobro ? importe : 0,
                Glosa = Fit((cobro ? "COBRO " : "PAGO ") + abre.Glosa.Trim()),
                Moneda = abre.Moneda, TipoCambio = abre.TipoCambio,
                Doc = abre.Doc, Numero = abre.Numero, FechaDoc = abre.FechaDoc, FechaVencimiento = abre.FechaVencimiento, Rut = abre.Rut
            });
        }

        var debe = espejo.Sum(l => l.Debe + l.Haber);
        var caja = lineas.Sum(l => l.Importe);
        // The total is only compared when something was mirrored. Otherwise the earlier problems
        // already explain the failure.
        if (espejo.Count > 0 && Math.Abs(debe - caja) > Tolerance)
            problems.Add($"el desglose del pago ({caja:N2}) no es igual al total de las compras ({debe:N2})");
        // Returns null whenever any problem was found, so callers must check the problem list
        // before using the result.
        if (problems.Count > 0) return null!;

        var referencia = compras[0];
        // The cash lines take the exchange rate of the first mirrored line.
        var cambio = espejo[0].TipoCambio;
        var diario = new FenrinoVoucherToWrite
        {
            Key = (cobro ? "Cobro " : "Pago ") + string.Join(", ", compras.Select(c => c.Key)),
            Origen = pago.Origen.Trim().PadLeft(2, '0'),
            Mes = referencia.Mes,
            Fecha = compras.Max(c => c.Fecha)
        };
        diario.Lines.AddRange(espejo);
        var glosa = Fit(compras.Count == 1 ? espejo[0].Glosa : cobro ? $"COBRO EN CAJA {compras.Count} VENTAS" : $"PAGO CON CAJA {compras.Count} COMPRAS");
        // La caja toma el total de las compras, no la suma de sus redondeos: es la partida la que manda.
        var resto = debe - caja;
        for (int i = 0; i < lineas.Count; i++)
            diario.Lines.Add(new FenrinoLineToWrite
            {
                Cuenta = lineas[i].Cuenta.Trim(),
                Debe = cobro ? Math.Round(lineas[i].Importe + (i == lineas.Count - 1 ? resto : 0), 2) : 0,
                Haber = cobro ? 0 : Math.Round(lineas[i].Importe + (i == lineas.Count - 1 ? resto : 0), 2),
                Glosa = glosa, Moneda = moneda, TipoCambio = cambio,
                Doc = "00", FechaDoc = diario.Fecha
            });

        return diario;
    }

    /// <summary>
    /// Descriptions are cut to 60 characters, and any trailing spaces left by the cut are removed.
    /// </summary>
    private static string Fit(string glosa) => glosa.Length > 60 ? glosa[..60].TrimEnd() : glosa;
}
