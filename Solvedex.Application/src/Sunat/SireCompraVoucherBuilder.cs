using System.Globalization;
using Solvedex.Application.Utilities.FenrinoWrite;

namespace Solvedex.Application.Sunat;

/// <summary>
/// Arma el comprobante de FENRINO para un registro de compra de SIRE.
///   - El libro contable de la línea de IGV es 'C' (crédito fiscal).
///   - Las columnas de IGV salen de los datos de SUNAT (SireProposalRow).
///   - Moneda: dólares si la moneda es USD; FENRINO lleva Moneda D + T/C.
///   - La diferencia de centavos entre los importes y el total se carga al
///     gasto; si es mayor a 0.05 la compra no se arma.
/// </summary>
public static class SireCompraVoucherBuilder
{
    // Las compras van siempre al libro de compras de FENRINO.
    public const string Libro = "C";

    /// <summary>
    /// Qué sugerir para la cuenta y el C. costo del gasto, con motivo
    /// legible. Prioridad: el último registro del proveedor en FENRINO
    /// > su «Predeterminado» en FENRINO > nada (el usuario elige).
    /// </summary>
    public static SireAccountSuggestion Suggest(SireComparisonRow row, FenrinoAppDefaults defaults)
    {
        var rut = (row.Sunat?.NroDocIdentidad ?? row.DocumentoContraparte).Trim();
        if (defaults.LastByRut.TryGetValue(rut, out var last) && last.Cuenta.Length > 0)
        {
            int n = defaults.CountByRut.TryGetValue(rut, out var c) ? c : 1;
            return new SireAccountSuggestion(last.Cuenta, last.CentroCosto,
                n > 1 ? $"Sus {n} compras anteriores" : "Su compra anterior", last.Presupuesto);
        }
        if (defaults.DefaultByRut.TryGetValue(rut, out var def) && def.Item1.Length > 0)
            return new SireAccountSuggestion(def.Item1, def.Item2,
                "Predeterminada del proveedor", "");
        return new SireAccountSuggestion(string.Empty, string.Empty,
            "Sin compras anteriores", "");
    }

    /// <summary>
    /// Problemas de destino de las cuentas de gasto: una cuenta con destino
    /// fijo en el plan de FENRINO no debe llevar C. costo (doble destino), y
    /// una cuenta que toma su destino del C. costo lo exige. Cada cuenta se
    /// informa una sola vez.
    /// </summary>
    public static IEnumerable<string> DestinoProblems(
        IEnumerable<(string cuenta, string cc)> lineas, FenrinoAppDefaults defaults)
    {
        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (cuenta0, cc0) in lineas)
        {
            var cuenta = cuenta0.Trim();
            var cc = cc0.Trim();
            if (cuenta.Length == 0) continue;
            if (cc.Length > 0 &&
                defaults.DestinoFijoPorCuenta.TryGetValue(cuenta, out var destino)
                && vistos.Add("D" + cuenta))
                yield return $"la cuenta {cuenta} ya tiene destino en el plan de FENRINO ({destino}): quita el C. costo {cc}, o FENRINO marcará «doble destino»";
            else if (cc.Length == 0 && defaults.DestinoPorCentroCosto.Contains(cuenta)
                     && vistos.Add("C" + cuenta))
                yield return $"la cuenta {cuenta} toma su destino del C. costo en FENRINO: falta el C. costo";
        }
    }

    /// <summary>
    /// Arma el comprobante de la compra; si hay problemas devuelve null y
    /// los deja en <paramref name="problems"/>.
    /// </summary>
    /// <param name="choice">La elección del usuario: una cuenta de gasto con
    /// su C. costo y partida, o los ítems partidos (cada uno con su cuenta,
    /// C. costo y partida).</param>
    public static FenrinoVoucherToWrite? Build(
        SireComparisonRow row, SireAsientoChoice choice,
        FenrinoAppDefaults defaults, string perTributario, out List<string> problems)
    {
        problems = new List<string>();
        var s = row.Sunat;
        if (s == null)
        {
            problems.Add("no tiene los datos de SUNAT");
            return null;
        }

        int ano = int.Parse(perTributario[..4], CultureInfo.InvariantCulture);
        int mes = int.Parse(perTributario.Substring(4, 2), CultureInfo.InvariantCulture);
        var fechaPeriodo = new DateTime(ano, mes, DateTime.DaysInMonth(ano, mes));

        var emision = s.FechaEmision ?? fechaPeriodo;
        // El comprobante va fechado en el periodo; fuera de él, al cierre del mes.
        var fecha = emision.Year != ano || emision.Month != mes ? fechaPeriodo : emision;

        // ---- Cuentas ----
        var cuentaGasto = choice.Cuenta.Trim();
        var partesGasto = choice.Partes;
        var partido = partesGasto is { Count: > 0 };
        var cuentaXPagar = choice.CuentaContraparte.Trim();
        if (cuentaXPagar.Length > 0 && defaults.Accounts.Count > 0 && !defaults.Accounts.ContainsKey(cuentaXPagar))
            problems.Add($"la cuenta por pagar {cuentaXPagar} del proveedor no existe en FENRINO");

        if (partido)
        {
            foreach (var p in partesGasto!)
            {
                if (p.Cuenta.Trim().Length == 0) problems.Add("un ítem no tiene cuenta");
                else if (defaults.Accounts.Count > 0 && !defaults.Accounts.ContainsKey(p.Cuenta.Trim()))
                    problems.Add($"la cuenta {p.Cuenta.Trim()} no existe en FENRINO");
            }
        }
        else if (cuentaGasto.Length == 0) problems.Add("falta la cuenta de gasto");
        else if (defaults.Accounts.Count > 0 && !defaults.Accounts.ContainsKey(cuentaGasto)) problems.Add($"la cuenta {cuentaGasto} no existe en FENRINO");

        IEnumerable<string> centros = partido ? partesGasto!.Select(p => p.CentroCosto) : [choice.CentroCosto];
        foreach (var cc in centros.Select(c => c.Trim()).Where(c => c.Length > 0).Distinct())
            if (defaults.CentrosCosto.Count > 0 && !defaults.CentrosCosto.ContainsKey(cc))
                problems.Add($"el centro de costo {cc} no existe en FENRINO");
        IEnumerable<(string, string)> cuentasGasto = partido ? partesGasto!.Select(p => (p.Cuenta, p.CentroCosto)) : [(choice.Cuenta, choice.CentroCosto)];
        foreach (var problem in DestinoProblems(cuentasGasto, defaults))
            problems.Add(problem);
        IEnumerable<string> partidas = partido ? partesGasto!.Select(p => p.Presupuesto) : [choice.Presupuesto];
        foreach (var partida in partidas.Select(c => c.Trim()).Where(c => c.Length > 0).Distinct())
            if (defaults.Presupuestos.Count > 0 && !defaults.Presupuestos.ContainsKey(partida))
                problems.Add($"la partida de presupuesto {partida} no existe en FENRINO");

        // ---- Persona ----
        var rut = s.NroDocIdentidad.Trim();
        if (rut.Length == 0) problems.Add("no tiene RUC del proveedor");

        var cuentaIcbp = defaults.CuentaIcbper.Trim();
        if (s.Icbper != 0 && cuentaIcbp.Length == 0)
            problems.Add("tiene ICBPER (impuesto a la bolsa) y no hay cuenta para él: defínela en Apariencia → Cuentas predeterminadas");
        if (cuentaIcbp.Length > 0 && s.Icbper != 0 && defaults.Accounts.Count > 0
            && !defaults.Accounts.ContainsKey(cuentaIcbp))
            problems.Add($"la cuenta de ICBPER {cuentaIcbp} no existe en FENRINO");

        // ---- Nota de crédito ----
        var esNotaCredito = s.TipoCp == "07";
        var esNota = s.TipoCp is "07" or "08";
        var refNumero = esNota && (s.RefSerie.Length > 0 || s.RefNumero.Length > 0)
            ? FenrinoAppExport.DocumentNumber(s.RefSerie, s.RefNumero)
            : string.Empty;
        if (esNota && (refNumero.Length == 0 || s.RefTipo.Length == 0))
            problems.Add("la nota no tiene documento de referencia en SIRE");

        // ---- Moneda y tipo de cambio ----
        var moneda = SireComparer.NormalizeCurrency(s.Moneda) == "USD" ? "D" : "S";
        decimal tc;
        if (moneda == "D")
        {
            // La elección del usuario manda: una compra en dólares no siempre
            // se pagó al TC de SUNAT (y a veces viene sin TC).
            var tcWrite = choice.TipoCambio is > 0m ? choice.TipoCambio
                : s.TipoCambio is > 0m ? s.TipoCambio
                : defaults.SellRate(emision);
            if (tcWrite is not > 0m)
                problems.Add("está en dólares y no tiene tipo de cambio");
            tc = tcWrite is > 0m ? tcWrite.Value : 0m;
        }
        else
        {
            var tcSoles = choice.TipoCambio is > 0m ? choice.TipoCambio
                : defaults.SellRate(emision);
            tc = tcSoles is > 0m ? tcSoles.Value : 1m;
        }

        // ---- Columnas ----
        var convert = s.BaseDg != 0 || s.IgvDg != 0 || s.BaseDgng != 0 || s.IgvDgng != 0 || s.BaseDng != 0 || s.IgvDng != 0;
        var baseGravada = Math.Abs(convert ? s.BaseDg : s.BaseImponible);
        var igvGravado = Math.Abs(convert ? s.IgvDg : s.Igv);
        var baseGravadaNoGravado = convert ? Math.Abs(s.BaseDgng) : 0m;
        var igvGravadoNoGravado = convert ? Math.Abs(s.IgvDgng) : 0m;
        var baseNoGravada = convert ? Math.Abs(s.BaseDng) : 0m;
        var igvNoGravado = convert ? Math.Abs(s.IgvDng) : 0m;
        var otrosConceptos = Math.Abs(s.NoGravadoTotal);
        // La opción «No gravado» lleva todo el importe a la columna de no
        // gravadas y deja las bases y sus IGV en cero.
        if (choice.NoGravado)
        {
            otrosConceptos += baseGravada + igvGravado + baseGravadaNoGravado + igvGravadoNoGravado + baseNoGravada + igvNoGravado;
            baseGravada = igvGravado = baseGravadaNoGravado = igvGravadoNoGravado = baseNoGravada = igvNoGravado = 0m;
        }
        var isc = Math.Abs(s.Isc);
        var otrosTributos = Math.Abs(s.OtrosTributos);
        var icbp = Math.Abs(s.Icbper);
        var total = Math.Abs(s.Total);
        if (otrosTributos != 0 && defaults.CuentaOtrosTributos.Trim().Length == 0)
            problems.Add("tiene otros tributos y no hay cuenta para ellos: defínela en Apariencia → Cuentas predeterminadas");
        else if (otrosTributos != 0 && defaults.Accounts.Count > 0
                 && !defaults.Accounts.ContainsKey(defaults.CuentaOtrosTributos.Trim()))
            problems.Add($"la cuenta de otros tributos {defaults.CuentaOtrosTributos.Trim()} no existe en FENRINO");

        // ---- Balanza ----
        var sum = baseGravada + igvGravado + baseGravadaNoGravado + igvGravadoNoGravado + baseNoGravada + igvNoGravado
                  + otrosConceptos + isc + otrosTributos + icbp;
        if (Math.Abs(sum - total) > 0.05m)
            problems.Add($"sus importes ({sum.ToString("N2", CultureInfo.InvariantCulture)}) no suman el total ({total.ToString("N2", CultureInfo.InvariantCulture)})");
        if (problems.Count > 0) return null;

        // ---- Arma el comprobante ----
        var numero = FenrinoAppExport.DocumentNumber(s.Serie, s.Numero);
        var glosa = SireGlosaPrompt.Clean(choice.Glosa);
        if (glosa.Length == 0)
            glosa = defaults.LastByRut.TryGetValue(rut, out var ultimo) && ultimo.Glosa.Length > 0
                ? SireGlosaPrompt.Clean(ultimo.Glosa) : "Compras";

        var voucher = new FenrinoVoucherToWrite
        {
            Key = $"{s.TipoCp} {numero} ({s.RazonSocial.Trim()})",
            Origen = defaults.OrigenCompras,
            Mes = mes.ToString("00", CultureInfo.InvariantCulture),
            Fecha = fecha.Date
        };

        // La diferencia de centavos va al gasto, junto con las bases.
        var diff = total - sum;
        var bases = baseGravada + baseGravadaNoGravado + baseNoGravada + otrosConceptos + isc;
        var gasto = bases + diff;
        if (bases == 0 && diff != 0)
        {
            problems.Add("sus importes no suman el total y no tiene base donde ajustar el redondeo");
            return null;
        }

        FenrinoLineToWrite Line(string cuenta) => new FenrinoLineToWrite
        {
            Cuenta = cuenta,
            Glosa = glosa,
            Moneda = moneda,
            TipoCambio = tc,
            Doc = s.TipoCp,
            Numero = numero,
            FechaDoc = emision,
            FechaVencimiento = s.FechaVencimiento ?? emision,
            Rut = rut,
            RefDoc = esNota ? s.RefTipo : string.Empty,
            RefNumero = refNumero,
            RefFecha = esNota ? s.RefFecha : null
        };

        // Debe en su naturaleza normal; en la nota de crédito, al revés.
        void Post(FenrinoLineToWrite linea, decimal importe, bool normallyDebit)
        {
            var debe = normallyDebit != esNotaCredito;
            linea.Debe = debe ? importe : 0m;
            linea.Haber = debe ? 0m : importe;
        }

        if (gasto != 0 && partido)
        {
            // El gasto se reparte entre los ítems según su importe; el último
            // se lleva lo que queda del redondeo.
            var partes = partesGasto!.Where(p => p.Importe != 0).ToList();
            var montoPartes = partes.Sum(p => p.Importe);
            if (montoPartes == 0) { problems.Add("los ítems del XML no tienen importe"); return null; }

            var acumulado = 0m;
            for (int i = 0; i < partes.Count; i++)
            {
                var importe = i != partes.Count - 1
                    ? Math.Round(gasto * partes[i].Importe / montoPartes, 2, MidpointRounding.AwayFromZero)
                    : gasto - acumulado;
                acumulado += importe;
                if (importe == 0) continue;
                var line = Line(partes[i].Cuenta.Trim());
                line.CentroCosto = partes[i].CentroCosto.Trim();
                line.Presupuesto = partes[i].Presupuesto.Trim();
                if (partes[i].Glosa.Length > 0) line.Glosa = partes[i].Glosa;
                Post(line, Math.Abs(importe), importe > 0);
                voucher.Lines.Add(line);
            }
        }
        else if (gasto != 0)
        {
            var line = Line(cuentaGasto);
            line.CentroCosto = choice.CentroCosto.Trim();
            line.Presupuesto = choice.Presupuesto.Trim();
            Post(line, gasto, true);
            voucher.Lines.Add(line);
        }

        var contraIgv = Line(defaults.CuentaIgvCompras);
        Post(contraIgv, igvGravado + igvGravadoNoGravado + igvNoGravado, true);
        contraIgv.Libro = Libro; // crédito fiscal
        contraIgv.Igv = igvGravado; // columna del IGV gravado
        contraIgv.Netos[0] = baseGravada; // Gravadas
        contraIgv.Netos[1] = baseGravadaNoGravado; // Gravada - No Gravada
        contraIgv.Netos[2] = igvGravadoNoGravado; // IGV - No Gravada
        contraIgv.Netos[4] = baseNoGravada; // Base no gravada
        contraIgv.Netos[3] = igvNoGravado; // IGV no gravado
        contraIgv.Netos[5] = otrosConceptos; // Valor no gravado
        contraIgv.Netos[7] = isc; // ISC
        contraIgv.Netos[6] = otrosTributos; // Otros tributos y cargos
        contraIgv.Netos[8] = icbp; // ICBPER
        if (row.SujetaDetraccion) contraIgv.DetraccionNumero = "0000"; // sin constancia aún
        var tipoBienTrim = choice.TipoBien.Trim();
        if (tipoBienTrim.Length == 1 && tipoBienTrim[0] is >= '1' and <= '5')
            contraIgv.LibroSerie = tipoBienTrim; // tipo de bien
        voucher.Lines.Add(contraIgv);

        if (otrosTributos != 0)
        {
            var line = Line(defaults.CuentaOtrosTributos.Trim());
            Post(line, otrosTributos, true);
            voucher.Lines.Add(line);
        }

        if (icbp != 0)
        {
            var line = Line(cuentaIcbp);
            Post(line, icbp, true);
            voucher.Lines.Add(line);
        }

        var contraPagar = Line(cuentaXPagar.Length > 0 ? cuentaXPagar : moneda == "D" ? defaults.CuentaPorPagarDolares : defaults.CuentaPorPagarSoles);
        Post(contraPagar, total, false);
        // La nota de crédito cancela el documento de referencia y se anota
        // a sí misma como referencia.
        if (esNotaCredito)
        {
            contraPagar.Doc = s.RefTipo;
            contraPagar.Numero = refNumero;
            contraPagar.FechaDoc = s.RefFecha ?? emision;
            contraPagar.FechaVencimiento = s.RefFecha ?? emision;
            contraPagar.RefDoc = s.TipoCp;
            contraPagar.RefNumero = numero;
            contraPagar.RefFecha = emision;
        }
        voucher.Lines.Add(contraPagar);

        problems.AddRange(FenrinoWritePlanner.Validate(voucher));
        return problems.Count > 0 ? null : voucher;
    }

    /// <summary>La empresa de SUNAT como proveedor por crear: el tipo de
    /// documento viene del SIRE y, si falta, se usa 6 (RUC).</summary>
    public static FenrinoPartyToCreate Party(SireProposalRow s) =>
        new FenrinoPartyToCreate
        {
            Rut = s.NroDocIdentidad.Trim(),
            RazonSocial = s.RazonSocial.Trim(),
            TipoDocIdentidad = s.TipoDocIdentidad.Trim() is { Length: > 0 } d ? d : "6",
            Tipo = 1,
        };
}
