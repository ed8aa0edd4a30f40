/*
 * Turns one detraction deposit into a two-line FENRINO voucher. Build checks, in order, the
 * amount, date, exchange rate, fiscal year, origin, accounts and plan membership, and stops at the
 * first failure with a null voucher and a message. A valid deposit gets a party-account line and a
 * bank line with the same rounded amount on opposite sides, so the voucher balances. The sale or
 * purchase flag decides which line is debited and which line comes first.
 */
using System;
using System.Collections.Generic;
using Solvedex.Application.Utilities.FenrinoWrite;

namespace Solvedex.Application.Sunat;

/// <summary>Un depósito de detracción, como sale del resumen del Banco de la Nación.</summary>
public sealed record DetraccionAsientoInput(
    string Clave,
    string Documento,
    string Ruc,
    string Nombre,
    string FenrinoDoc,
    string FenrinoNumero,
    decimal Monto,
    DateTime? Fecha,
    string Constancia,
    bool Dolares,
    string CuentaElegida = "");

/// <summary>Arma el asiento (dos líneas) de un depósito de detracción.</summary>
public static class DetraccionAsientoBuilder
{
    /// <summary>
    /// On success the error element is null even though it is typed as string, so callers should
    /// test the voucher, not the message.
    /// </summary>
    public static (FenrinoVoucherToWrite? Voucher, string Error) Build(
        bool ventas,
        DetraccionAsientoInput d,
        int ejercicio,
        string origen,
        string cuentaParte,
        string cuentaBanco,
        IReadOnlyDictionary<string, string> plan,
        Func<DateTime, decimal?>? sellRate = null)
    {
        if (d.Monto <= 0) return (null, "Sin monto de detracción");
        if (d.Fecha is not { } fecha) return (null, "Falta la fecha del depósito");
        // sellRate is queried even for soles deposits, so a positive rate it returns is stored on
        // both lines; without one the rate is 1.
        var tc = sellRate?.Invoke(fecha.Date);
        // The positive-rate pattern rejects a null, zero or negative rate alike.
        if (d.Dolares && !(tc is > 0)) return (null, $"Factura en dólares: falta el T.C. del {fecha:dd/MM/yyyy} en FENRINO (cárgalo y vuelve a abrir esta ventana)");
        var cambio = tc is > 0 ? tc.Value : 1m;

        // An ejercicio of zero or less skips the year check.
        if (ejercicio > 0 && fecha.Year != ejercicio)
            return (null, $"El depósito es de {fecha.Year}: regístralo en la base de ese ejercicio");
        if (string.IsNullOrWhiteSpace(origen)) return (null, "Elige el origen");
        if (string.IsNullOrWhiteSpace(cuentaParte)) return (null, ventas ? "Falta la cuenta por cobrar" : "Falta la cuenta por pagar");
        if (string.IsNullOrWhiteSpace(cuentaBanco)) return (null, ventas ? "Elige la cuenta del Banco de la Nación" : "Elige la cuenta con la que pagaste");
        // An empty plan skips the account checks, and both accounts are looked up trimmed.
        if (plan.Count > 0)
        {
            if (!plan.ContainsKey(cuentaParte.Trim())) return (null, "La cuenta " + cuentaParte.Trim() + " no está en el plan de FENRINO");
            if (!plan.ContainsKey(cuentaBanco.Trim())) return (null, "La cuenta " + cuentaBanco.Trim() + " no está en el plan de FENRINO");
        }

        // For example, 123.455 becomes 123.46, and both lines share this value.
        var monto = Math.Round(d.Monto, 2, MidpointRounding.AwayFromZero);
        var fecha0 = fecha.Date;
        var glosa = ("Detraccion " + d.Documento + " const " + d.Constancia).Trim();
        // The gloss is capped at 60 characters.
        if (glosa.Length > 60) glosa = glosa.Substring(0, 60);
        // A blank document type falls back to "01".
        var docPart = d.FenrinoDoc.Trim().Length > 0 ? d.FenrinoDoc.Trim() : "01";

        // El Debe y el Haber de cada línea dependen de si es venta o compra.
        var partida = new FenrinoLineToWrite
        {
            Cuenta = cuentaParte.Trim(),
            Glosa = glosa,
            Doc = docPart,
            Numero = d.FenrinoNumero.Trim(),
            FechaDoc = fecha0,
            FechaVencimiento = fecha0,
            Rut = d.Ruc.Trim(),
            Moneda = "S",
            TipoCambio = cambio,
        };
        var banco = new FenrinoLineToWrite
        {
            Cuenta = cuentaBanco.Trim(),
            Glosa = glosa,
            Doc = "00",
            Numero = d.Constancia.Trim(),
            FechaDoc = fecha0,
            FechaVencimiento = fecha0,
            Rut = d.Ruc.Trim(),
            Moneda = "S",
            TipoCambio = cambio,
        };
        // Sales debit the bank and credit the receivable, and purchases do the reverse, so both
        // sides always carry the same amount.
        if (ventas)
        {
            banco.Debe = monto;
            partida.Haber = monto;
        }
        else
        {
            partida.Debe = monto;
            banco.Haber = monto;
        }

        // Mes is the zero-padded month, for example "03" for March.
        var v = new FenrinoVoucherToWrite
        {
            Key = "Detraccion " + d.Ruc.Trim() + " " + d.FenrinoNumero.Trim(),
            Origen = origen.Trim(),
            Mes = fecha0.Month.ToString("00"),
            Fecha = fecha0,
        };
        // Ventas: primero el banco (Debe) y luego la cuenta por cobrar (Haber); compras al revés.
        if (ventas)
        {
            v.Lines.Add(banco);
            v.Lines.Add(partida);
        }
        else
        {
            v.Lines.Add(partida);
            v.Lines.Add(banco);
        }

        return (v, null);
    }
}
