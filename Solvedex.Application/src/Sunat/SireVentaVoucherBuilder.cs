using System.Globalization;
using Solvedex.Application.Utilities.SalesImport;
using Solvedex.Application.Utilities.FenrinoWrite;

namespace Solvedex.Application.Sunat;

/// <summary>
/// Arma la venta a partir de un registro SIRE. La cuenta de ingreso, el centro de costo
/// y la contrapartida vienen de la elección del usuario. El IGV, el total por cobrar,
/// el documento del cliente y la moneda los trae el registro SIRE.
/// </summary>
public static class SireVentaVoucherBuilder
{
    /// <summary>
    /// Convierte una fila del comparativo SIRE en una venta. Anota en
    /// <paramref name="problems"/> lo que falte o no cuadre, y devuelve null si hay alguno.
    /// </summary>
    public static ConvertedSale? ToSale(
        SireComparisonRow row,
        SireAsientoChoice choice,
        FenrinoAppDefaults defaults,
        string perTributario,
        int index,
        out List<string> problems)
    {
        problems = new List<string>();
        var sunat = row.Sunat;
        if (sunat is null) { problems.Add("no tiene los datos de SUNAT"); return null; }

        // perTributario must start with four year digits and two month digits, as in "202403". A
        // shorter or non-numeric value throws here instead of being listed as a problem.
        int y = int.Parse(perTributario.Substring(0, 4), CultureInfo.InvariantCulture);
        int m = int.Parse(perTributario.Substring(4, 2), CultureInfo.InvariantCulture);
        // With no issue date the last day of the period is used. For "202402" that is 29 February
        // 2024, because DaysInMonth accounts for leap years.
        var fallbackDate = new DateTime(y, m, DateTime.DaysInMonth(y, m));
        var fecha = sunat.FechaEmision ?? fallbackDate;

        // This is only recorded as a problem. The issue date is still kept as the voucher date.
        if (fecha.Year != y || fecha.Month != m)
            problems.Add($"su fecha de emisión es de otro mes");

        // Documento anulado: los importes van en cero.
        bool esAnulado = SireComparer.IsAnnulled(SireBook.Ventas, sunat.EstadoComprobante);

        // ---- la cuenta de ingreso ----------------------------------------------
        var cuenta = choice.Cuenta.Trim();
        if (!esAnulado)
        {
            // When defaults.Accounts is empty the chart of accounts is treated as not loaded, and
            // the existence check is skipped. Only an empty account is reported then.
            if (cuenta.Length == 0)
                problems.Add("falta la cuenta de ingreso");
            else if (defaults.Accounts.Count > 0 && !defaults.Accounts.ContainsKey(cuenta))
                problems.Add($"la cuenta {cuenta} no existe en FENRINO");
        }

        // ---- la contrapartida (por cobrar) -------------------------------------
        if (!esAnulado)
        {
            var contrapartida = choice.CuentaContraparte.Trim();
            if (contrapartida.Length > 0 && defaults.Accounts.Count > 0 &&
                !defaults.Accounts.ContainsKey(contrapartida))
                problems.Add($"la cuenta por cobrar {contrapartida} del cliente no existe en FENRINO");
        }

        // ---- otros tributos y bolsas plásticas: su cuenta propia ---------------
        if (!esAnulado)
        {
            // ISC is grouped with the other taxes below, so it needs CuentaOtrosTributos rather
            // than an account of its own.
            if (sunat.Icbper != 0m && defaults.CuentaIcbper.Trim().Length == 0)
                problems.Add("tiene ICBPER (impuesto a la bolsa) y no hay cuenta para él: " +
                             "defínela en Apariencia → Cuentas predeterminadas");
            if ((sunat.OtrosTributos != 0m || sunat.Isc != 0m)
                && defaults.CuentaOtrosTributos.Trim().Length == 0)
                problems.Add("tiene otros tributos y no hay cuenta para ellos: " +
                             "defínela en Apariencia → Cuentas predeterminadas");
        }

        // ---- la cuenta del ICBPER, si tiene -------------------------------------
        if (!esAnulado)
        {
            var ce = defaults.CuentaIcbper.Trim();
            if (ce.Length > 0 && defaults.Accounts.Count > 0 &&
                !defaults.Accounts.ContainsKey(ce))
                problems.Add($"la cuenta de ICBPER {ce} no existe en FENRINO");
        }

        // ---- documento del cliente ---------------------------------------------
        // Anulado: el registro SIRE puede venir sin cliente; se usa un documento genérico.
        string ruc;
        if (!esAnulado)
        {
            ruc = sunat.NroDocIdentidad.Trim();
        }
        else
        {
            // An annulled voucher always gets this generic document, so the empty-document check
            // below can only fail for non-annulled rows.
            ruc = "00000000000";
        }
        if (ruc.Length == 0 || ruc == "-") problems.Add("no tiene el documento del cliente (usa el Excel de importación)");

        // ---- documento que se modifica (07/08) ----------------------------------
        bool esNota = sunat.TipoCp is "07" or "08";
        // The reference number is built only when the series or the number is present. Otherwise
        // it stays empty, so the check below can detect it.
        string refNumero = esNota && (sunat.RefSerie.Length > 0 || sunat.RefNumero.Length > 0)
            ? FenrinoAppExport.DocumentNumber(sunat.RefSerie, sunat.RefNumero)
            : string.Empty;
        if (esNota && !esAnulado && (refNumero.Length == 0 || sunat.RefTipo.Length == 0))
            problems.Add("la nota no tiene documento de referencia en SIRE");

        // ---- moneda ------------------------------------------------------------
        string moneda = SireComparer.NormalizeCurrency(sunat.Moneda) == "USD" ? "D" : "S";
        // Soles always keep a rate of 1. A dollar sale with no usable rate also keeps 1, but the
        // sale is rejected through problems.
        decimal tipoCambio = 1m;
        if (moneda == "D")
        {
            // El tipo de cambio: el elegido, el del registro SIRE o el de venta del día.
            var rataParaConvertir = choice.TipoCambio is > 0 ? choice.TipoCambio
                                  : sunat.TipoCambio is > 0 ? sunat.TipoCambio
                                  : defaults.SellRate(fecha);
            // A rate of zero or a negative rate counts as missing, the same as null.
            if (rataParaConvertir is not > 0m)
                problems.Add("está en dólares y no tiene tipo de cambio");
            else
                tipoCambio = rataParaConvertir.Value;
        }

        // The object is built even when problems already exist, because the parts and the total
        // check below still need it. It is discarded at the return.
        var converted = new ConvertedSale
        {
            SourceRowNumber = index,
            Status = SaleRowStatus.Ok,

            // Los montos van en valor absoluto: en el SIRE una nota de crédito los trae
            // en negativo.
                IsAnulado = esAnulado,
                Origen = defaults.OrigenVentas,
                Fecha = fecha,
                FechaVencimiento = sunat.FechaVencimiento ?? fecha,
                TipoDoc = sunat.TipoCp,
                Numero = FenrinoAppExport.DocumentNumber(sunat.Serie, sunat.Numero),
                Ruc = ruc,
                RazonSocial = esAnulado ? "ANULADO" : sunat.RazonSocial.Trim(),
                TipoDocIdentidad = esAnulado ? "0" : (sunat.TipoDocIdentidad.Trim() is { Length: > 0 } tpi ? tpi : "0"),
                Moneda = moneda,
                TipoCambio = tipoCambio,
                Exportacion = esAnulado ? 0m : Math.Abs(sunat.Exportacion),
                Gravada = esAnulado ? 0m : Math.Abs(sunat.BaseImponible),
                Inafecta = esAnulado ? 0m : Math.Abs(sunat.Inafecto),
                Exonerada = esAnulado ? 0m : Math.Abs(sunat.Exonerado),
                Isc = esAnulado ? 0m : Math.Abs(sunat.Isc),
                Igv = esAnulado ? 0m : Math.Abs(sunat.Igv),
                OtrosTributos = esAnulado ? 0m : Math.Abs(sunat.OtrosTributos),
                ImpuestoBolsa = esAnulado ? 0m : Math.Abs(sunat.Icbper),
                Glosa = esAnulado ? "VENTA ANULADA" : (SireGlosaPrompt.Clean(choice.Glosa) is { Length: > 0 } g ? g : "Venta"),
                CuentaIngreso = cuenta,
                CuentaIgv = defaults.CuentaIgvVentas,
                CuentaOtrosTributos = defaults.CuentaOtrosTributos,
                CuentaIcbper = defaults.CuentaIcbper.Trim(),
                CuentaPorCobrar = !string.IsNullOrWhiteSpace(choice.CuentaContraparte)
                    ? choice.CuentaContraparte.Trim() : moneda == "D" ? defaults.CuentaPorCobrarDolares : defaults.CuentaPorCobrarSoles,
                CentroCosto = choice.CentroCosto.Trim(),

                // El documento que se modifica (07/08).
                RefTipoDoc = esNota ? sunat.RefTipo : string.Empty,
                RefNumero = refNumero,
                RefFecha = esNota ? sunat.RefFecha : default
            };

        // Item lines are added as given. Their amounts are not checked against Gravada here.
        if (!esAnulado)
            if (choice.Partes is { Count: > 0 } partes)
                foreach (var parte in partes)
                {
                    var pc = parte.Cuenta.Trim();
                    if (pc.Length == 0)
                        problems.Add("un ítem no tiene cuenta de ingreso");
                    else if (defaults.Accounts.Count > 0 && !defaults.Accounts.ContainsKey(pc))
                        problems.Add($"la cuenta {pc} (de un ítem) no existe en FENRINO");
                    converted.IngresoPartes.Add(new SaleIncomePart(pc, parte.CentroCosto, parte.Presupuesto, parte.Importe, parte.Glosa));
                }

        // Treating the sale as not taxable moves the IGV into the exempt base, so the total is
        // unchanged. For example, Gravada 100 and IGV 18 become Exonerada +118, with Gravada and
        // IGV set to 0.
        if (!esAnulado && choice.NoGravado)
        {
            converted.Exonerada += converted.Gravada + converted.Igv;
            converted.Gravada = 0m;
            converted.Igv = 0m;
        }

        // The comparison is against the absolute SIRE total, because the amounts above were made
        // positive. A difference of up to half a cent is allowed for rounding.
        if (!esAnulado && Math.Abs(converted.Total - Math.Abs(sunat.Total)) > 0.005m)
            problems.Add($"sus importes ({converted.Total.ToString("N2", CultureInfo.InvariantCulture)}) " +
                         $"no suman el total ({Math.Abs(sunat.Total).ToString("N2", CultureInfo.InvariantCulture)})");

        // A null return always comes with at least one problem. A non-null sale always comes with
        // none.
        return problems.Count == 0 ? converted : null;
    }

    /// <summary>
    /// Arma el voucher de UNA venta con el diseño indicado, sin grabar nada, y devuelve
    /// los problemas encontrados para mostrarlos.
    /// </summary>
    public static List<string> Check(ConvertedSale sale, SalesNetoLayout layout)
    {
        // An empty rate lookup is passed in, so no per-day rates are found. Dollar sales must rely
        // on their own TipoCambio.
        var built = SalesVoucherBuilder.Build(
            [sale],
            layout,
            RatesFor([sale], _ => null));

        // Each message has its row prefix removed, everything up to the first "): ". A message
        // without that marker is returned unchanged.
        return built.Problems
            .Select(p => p.Contains("): ") ? p[(p.IndexOf("): ", StringComparison.Ordinal) + 3)..] : p)
            .ToList();
    }

    /// <summary>
    /// La tasa de venta de cada fecha de una tanda, consultada UNA vez por fecha distinta.
    /// <para>Se consulta la <b>fecha del comprobante</b>; sólo se guardan las tasas mayores
    /// que cero.</para>
    /// </summary>
    public static Dictionary<DateTime, decimal> RatesFor(
        IEnumerable<ConvertedSale> sales,
        Func<DateTime, decimal?> sellRate)
    {
        var dict = new Dictionary<DateTime, decimal>();
        // Sales without a date are skipped. Times are dropped, so two sales on the same day cause
        // only one lookup.
        foreach (var day in sales.Where(s => s.Fecha is not null)
                                 .Select(s => s.Fecha!.Value.Date)
                                 .Distinct())
        {
            var rate = sellRate(day);
            // Dates with a null, zero or negative rate are left out of the dictionary, so callers
            // must handle missing keys.
            if (rate is > 0m)
                dict[day] = rate.Value;
        }

        return dict;
    }
}
