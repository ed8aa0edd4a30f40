using System.Globalization;
using Solvedex.Application.Utilities.FenrinoWrite;

namespace Solvedex.Application.Sunat;

/// <summary>
/// Arma el voucher de un recibo por honorarios: DEBE el gasto por el bruto; HABER la retención
/// de 4ta categoría y la cuenta por pagar al prestador por el neto (la línea del registro «H»).
/// </summary>
public static class HonorarioVoucherBuilder
{
    /// <summary>Código SUNAT del recibo por honorarios (tabla 10).</summary>
    public const string DocRecibo = "02";

    /// <summary>«S/ 1,000.00 − 80.00 = 920.00»: bruto, retención y neto.</summary>
    public static string Resumen(decimal bruto, decimal retencion) =>
        $"S/ {bruto.ToString("N2", CultureInfo.InvariantCulture)} − {retencion.ToString("N2", CultureInfo.InvariantCulture)} = {(bruto - retencion).ToString("N2", CultureInfo.InvariantCulture)}";

    public static (FenrinoVoucherToWrite? Voucher, string? Problem) Build(
        string perTributario,
        string origen,
        string recibo,
        DateTime? fecha,
        string ruc,
        string prestador,
        string moneda,
        decimal bruto,
        decimal retencion,
        string cuentaGasto,
        string centroCosto,
        string cuentaRetencion,
        string cuentaPorPagar,
        string glosa,
        bool netoEnTodasLasLineas,
        IReadOnlyDictionary<string, string> plan,
        string presupuesto,
        string cuentaPorPagarDolares,
        Func<DateTime, decimal?> sellRate)
    {
        var dolares = SireComparer.NormalizeCurrency(moneda) == "USD";
        var porPagar = (dolares ? cuentaPorPagarDolares : cuentaPorPagar).Trim();
        if (bruto <= 0m) return (null, "Sin importe");
        if (string.IsNullOrWhiteSpace(origen)) return (null, "Elige el origen");
        if (cuentaGasto.Trim().Length == 0) return (null, "Falta la cuenta de gasto");
        if (retencion > 0m && cuentaRetencion.Trim().Length == 0) return (null, "Falta la cuenta de la retención");
        if (porPagar.Length == 0) return (null, "Falta la cuenta por pagar" + (dolares ? " en dólares" : string.Empty));
        // With a plan loaded, every account must be in it.
        var fuera = new[] { cuentaGasto.Trim(), retencion > 0m ? cuentaRetencion.Trim() : null, porPagar }
            .FirstOrDefault(c => c is not null && plan.Count > 0 && !plan.ContainsKey(c));
        if (fuera is not null) return (null, $"La cuenta {fuera} no está en el plan de FENRINO");

        var fechaDoc = fecha?.Date ?? DateTime.Today;
        // Sin T.C. del día la línea en dólares queda con 0 y pendiente en el voucher, sin inventarlo.
        var tc = dolares ? sellRate(fechaDoc) ?? 0m : 1m;
        var texto = glosa.Trim().Length > 0 ? glosa.Trim() : $"RH {recibo.Trim()} {prestador.Trim()}".Trim();
        if (texto.Length > 60) texto = texto[..60];
        var brutoR = Math.Round(bruto, 2, MidpointRounding.AwayFromZero);
        var retencionR = Math.Round(retencion, 2, MidpointRounding.AwayFromZero);

        FenrinoLineToWrite Line(string cuenta, decimal debe, decimal haber) => new()
        {
            Cuenta = cuenta, Debe = debe, Haber = haber, Glosa = texto,
            Moneda = dolares ? "D" : "S", TipoCambio = tc,
            Doc = DocRecibo, Numero = recibo.Trim(), Rut = ruc.Trim(),
            FechaDoc = fechaDoc, FechaVencimiento = fechaDoc,
        };

        var gasto = Line(cuentaGasto.Trim(), brutoR, 0m);
        gasto.CentroCosto = centroCosto.Trim();
        gasto.Presupuesto = presupuesto.Trim();
        var voucher = new FenrinoVoucherToWrite
        {
            Key = $"RH {ruc.Trim()} {recibo.Trim()}",
            Origen = origen.Trim(),
            Mes = perTributario.Length == 6 ? perTributario[4..] : perTributario,
            Fecha = fechaDoc,
        };
        voucher.Lines.Add(gasto);
        if (retencionR > 0m)
            voucher.Lines.Add(Line(cuentaRetencion.Trim(), 0m, retencionR));
        var pagar = Line(porPagar, 0m, brutoR - retencionR);
        pagar.Libro = "H";
        voucher.Lines.Add(pagar);

        // El bruto va como neto en la línea del registro o, si así los lleva FENRINO, en todas.
        foreach (var line in voucher.Lines.Where(l => netoEnTodasLasLineas || ReferenceEquals(l, pagar)))
            line.Netos[0] = brutoR;

        return (voucher, null);
    }
}
