using System.Globalization;

namespace Solvedex.Application.Sunat;

/// <summary>
/// Deja lista la declaración de las compras con detracción, para no tenerla que elaborar
/// a mano sacando datos de un XML, otro Excel y la página del Banco de la Nación.
///
/// Cada compra queda con su constancia de depósito, venga de FENRINO o de SUNAT.
/// </summary>
public static class DetraccionCompraBuilder
{
    // Hasta este total en soles la operación no se detrae.
    public const decimal MontoMinimo = 700m;

    // Cuánta anticipación damos por "para depositar hoy". La constancia hay que pedirla en la
    // página del Banco de la Nación y eso toma un rato; esperar al día del plazo es llegar tarde.
    public const int DiasAviso = 5;

    /// <summary>
    /// El plazo es el quinto día hábil del mes siguiente (SUNAT). Ese mismo día se presenta la
    /// declaración, así que deposito tardío también es declaración tardía.
    /// </summary>
    public static DateTime Plazo(string perTributario)
    {
        // perTributario must start with four digits for the year and two for the month, or parsing
        // throws. A December period rolls over to January of the following year through AddMonths.
        var anio = int.Parse(perTributario[..4], CultureInfo.InvariantCulture);
        var mes = int.Parse(perTributario[4..6], CultureInfo.InvariantCulture);
        var sig = new DateTime(anio, mes, 1).AddMonths(1);
        return PeruDiasHabiles.NthBusinessDay(sig.Year, sig.Month, 5);
    }

    public static string DocKey(string ruc, string serie, string numero) =>
        SireCierreChecks.DocKey(ruc, serie, numero);

    /// <summary>
    /// Con Excel dos filas del mismo comprobante colisionaban y la del voucher podía perder contra
    /// una sin él: el proveedor aparecía como no ingresado y se lo juntaba a mano. El desempate
    /// simétrico evita que la elección dependa del orden del archivo.
    /// </summary>
    public static void AddToMap(
        IDictionary<string, FenrinoDoc> map, string key, FenrinoDoc doc)
    {
        if (!map.TryGetValue(key, out var actual))
        {
            map[key] = doc;
            return;
        }

        // One row has a voucher and the other does not. The row with the voucher is kept and only
        // takes the SUNAT constancia from the other row. The result is the same whichever row was
        // read first.
        if (actual.Voucher.Length > 0 && doc.Voucher.Length == 0)
        {
            map[key] = OnSunatDeposit(actual, doc);
            return;
        }

        if (actual.Voucher.Length == 0 && doc.Voucher.Length > 0)
        {
            map[key] = OnSunatDeposit(doc, actual);
            return;
        }

        // Dos filas gemelas: gana la que ya tiene la constancia de depósito, sin importar el
        // orden en que se leyeron.
        if (!HasSunat(actual) && HasSunat(doc)) map[key] = doc;
    }

    /// <summary>
    /// La constancia de depósito la exige SUNAT al grabar la declaración, y hoy se carga a mano comprobante
    /// por comprobante. Donde el reporte de SUNAT coincide la cargamos sola. No reemplazamos lo que ya
    /// está cargado — esos datos son de quien ingresa la compra — y si no hay constancia la dejamos en
    /// blanco para pedirla al Banco: inventar una la haría pasar hasta el grabado.
    /// </summary>
    public static FenrinoDoc? WithSunatDeposit(
        FenrinoDoc? sis,
        IReadOnlyDictionary<string, FenrinoDoc> map, string serie, string numero,
        string razonSocial)
    {
        // A constancia made only of zeros or spaces counts as empty, so a zero-filled field from
        // the accounting records does not block filling in the one from SUNAT.
        if (sis != null && (sis.Constancia.Trim('0', ' ').Length > 0 || sis.SunatConstancia.Trim().Length > 0))
        {
            return sis;
        }

        // No se compara el RUC: a veces falta, y cruzar por (serie, número) y el nombre alcanza.
        if (!map.TryGetValue(DocKey(string.Empty, serie, numero), out var sunat) ||
            sunat.SunatConstancia.Trim().Length == 0)
        {
            return sis;
        }

        if (!SameName(sunat.SunatNombre, razonSocial)) return sis;

        // When there is no accounting row, the SUNAT row itself is returned. Otherwise only the
        // deposit fields are copied, and an existing SunatMonto is kept if SUNAT has none.
        return sis is null
            ? sunat
            : sis with { SunatConstancia = sunat.SunatConstancia, SunatFecha = sunat.SunatFecha, SunatMonto = sunat.SunatMonto ?? sis.SunatMonto };
    }

    private static bool SameName(string sunatName, string razonSocial)
    {
        var a = DetraccionComparer.NormalizeName(sunatName);
        var b = DetraccionComparer.NormalizeName(razonSocial);
        // If either normalized name has fewer than 5 characters, it is treated as a match. Too
        // little text remains to compare, so the serie and number alone decide.
        if (a.Length < 5 || b.Length < 5) return true;
        // Compares at most the first 12 characters in either direction. This lets a shortened name
        // still match the full name when one contains the other.
        var n = Math.Min(12, Math.Min(a.Length, b.Length));
        return a[..n] == b[..n] ||
               b.Contains(a[..n], StringComparison.Ordinal) ||
               a.Contains(b[..n], StringComparison.Ordinal);
    }

    public static string Clave(SireProposalRow r) => r.TipoCp.Trim() + "|" + DocKey(r.NroDocIdentidad.Trim(), r.Serie, r.Numero);

    public sealed record FenrinoDoc(
        string Mes, string Origen, string Voucher, string Constancia,
        DateTime? FechaConstancia, string SunatConstancia, DateTime? SunatFecha,
        string Rut = "", string Doc = "", string Numero = "",
        decimal? SunatMonto = null, string SunatNombre = "");

    internal static bool HasSunat(FenrinoDoc d) =>
        d.SunatConstancia.Trim().Length > 0 || d.Constancia.Trim('0', ' ').Length > 0;

    // Copia la constancia de SUNAT de otra fila cuando la fila destino todavía no tiene ninguna.
    internal static FenrinoDoc OnSunatDeposit(FenrinoDoc target, FenrinoDoc from)
    {
        // A constancia already on the target is never overwritten. A source with no SUNAT
        // constancia leaves the target unchanged.
        if (HasSunat(target) || from.SunatConstancia.Trim().Length == 0) return target;
        return target with
        {
            SunatConstancia = from.SunatConstancia,
            SunatFecha = from.SunatFecha,
            SunatMonto = from.SunatMonto ?? target.SunatMonto,
            SunatNombre = target.SunatNombre.Length > 0 ? target.SunatNombre : from.SunatNombre,
        };
    }

    public static List<DetraccionCompraItem> Build(
        string perTributario,
        IEnumerable<SireProposalRow> compras,
        Func<SireProposalRow, CpeDocument?> xml,
        IReadOnlyDictionary<string, FenrinoDoc> fenrinoByKey,
        Func<string, string> cuentaBnPorRuc,
        DateTime today,
        IReadOnlyDictionary<string, string>? codigosElegidos = null,
        Func<string, (string Codigo, decimal? Porcentaje)?>? codigoPorRuc = null)
    {
        var plazo = Plazo(perTributario);
        var items = new List<DetraccionCompraItem>();

        foreach (var r in compras)
        {
            // Document type 07 is skipped entirely and never appears in the list.
            if (r.TipoCp == "07") continue;
            var doc = xml(r);
            // Sujeta por tabla, o porque el XML ya trae monto o código de detracción.
            if (!SireCierreChecks.SujetaDetraccion(r) &&
                (doc?.DetraccionMonto is not > 0) &&
                string.IsNullOrEmpty(doc?.DetraccionCodigo)) continue;

            var ruc = r.NroDocIdentidad.Trim();
            var key = DocKey(ruc, r.Serie, r.Numero);
            var clave = Clave(r);

            var usd = SireComparer.NormalizeCurrency(r.Moneda) == "USD";
            // The total is taken as an absolute value, so a negative total is treated like a
            // positive one when checking the minimum and computing the amount.
            var total = Math.Abs(r.Total);
            // A USD invoice with no positive exchange rate gets 0 soles. It then skips the minimum
            // check and the rate calculation, and ends as FaltaDato with "Falta el tipo de
            // cambio". For example, 1000 × 3.75 gives 3750.00.
            var soles = !usd
                ? total
                : r.TipoCambio is > 0 ? Math.Round(total * r.TipoCambio.Value, 2) : 0m;

            // El código puede venir en el XML, elegido a mano en la tabla o salir del proveedor;
            // el orden importa.
            var codigo = (doc?.DetraccionCodigo is { Length: > 0 } delXml ? delXml
                         : codigosElegidos is not null && codigosElegidos.TryGetValue(clave, out var elegido)
                           ? elegido : string.Empty).Trim();
            decimal? pctProveedor = null;
            var delProveedor = false;
            // The supplier's code is used only when neither the XML nor a manual choice gave one.
            // delProveedor records this so it can show as the origin.
            if (codigo.Length == 0 && codigoPorRuc is not null && codigoPorRuc(ruc) is { } porRuc && porRuc.Codigo.Trim().Length > 0)
            {
                codigo = porRuc.Codigo.Trim();
                pctProveedor = porRuc.Porcentaje is > 0 ? porRuc.Porcentaje : null;
                delProveedor = true;
            }
            var tasa = DetraccionTasas.Find(codigo);
            // Order of precedence for the rate: the XML percentage, then the supplier's percentage
            // (only when positive), then the table rate for the code.
            var pct = doc?.DetraccionPorcentaje ?? pctProveedor ?? tasa?.Porcentaje;

            var moneda = doc?.DetraccionMoneda;
            // The XML amount is used only when it is in soles. That means the XML currency is PEN,
            // or, with no currency in the XML, the invoice itself is not in USD. Otherwise the
            // amount is recalculated from the soles total.
            var sinMonto = moneda is { Length: > 0 } ? moneda == "PEN" : !usd;
            decimal? monto;
            string origen;
            if (doc?.DetraccionMonto is > 0 && sinMonto)
            {
                monto = Redondear(doc.DetraccionMonto.Value);
                origen = "del XML";
            }
            else if (pct is > 0 && soles > 0)
            {
                // For example, 1500 soles at 12% gives 180. Because of Redondear, 1234.5 would
                // become 1235.
                monto = Redondear(soles * pct.Value / 100m);
                origen = doc?.DetraccionPorcentaje is not null ? "del XML" : delProveedor ? "del proveedor" : "de la tabla";
            }
            else
            {
                monto = null;
                origen = string.Empty;
            }

            // La cuenta puede venir en el XML o, vacía allí, guardada la vez anterior. El XML manda.
            var cuentaXml = doc?.DetraccionCuenta is { Length: > 0 } cx ? cx : cuentaBnPorRuc(ruc);
            var cuentaBn = cuentaXml ?? string.Empty;

            if (!fenrinoByKey.TryGetValue(key, out var sis))
                fenrinoByKey.TryGetValue(DocKey(string.Empty, r.Serie, r.Numero), out sis);
            sis = WithSunatDeposit(sis, fenrinoByKey, r.Serie, r.Numero, r.RazonSocial);
            var constanciaSis = sis is not null && sis.Constancia.Trim('0', ' ').Length > 0 ? sis.Constancia.Trim() : string.Empty;
            var constanciaSunat = sis?.SunatConstancia.Trim() ?? string.Empty;
            var constancia = constanciaSis.Length > 0 ? constanciaSis : constanciaSunat;
            // constanciaSis is non-empty only when sis is not null, so the null-forgiving operator
            // holds here.
            var fechaConstancia = constanciaSis.Length > 0 ? sis!.FechaConstancia : sis?.SunatFecha;
            DetraccionCompraEstado estado;
            string estadoTexto, queHacer;
            // A deposit found from either source wins over every other state, even an amount under
            // the minimum or missing data.
            if (constancia.Length > 0)
            {
                estado = DetraccionCompraEstado.Depositada;
                estadoTexto = fechaConstancia is { } fd ? $"Depositada {fd:dd/MM}" : "Depositada";
                // If the constancia came only from SUNAT and the purchase already has a voucher,
                // the remaining step is to record it in FENRINO. With no voucher, the purchase
                // itself still has to be entered.
                queHacer = constanciaSis.Length == 0 && sis is { Voucher.Length: > 0 }
                    ? "Grabar constancia en FENRINO"
                    : sis is null || sis.Voucher.Length == 0
                        ? "Registrar la compra en FENRINO"
                        : "Listo";
            }
            else if (soles > 0 && soles <= MontoMinimo)
            {
                estado = DetraccionCompraEstado.NoCorresponde;
                estadoTexto = "Hasta S/ 700";
                queHacer = "No corresponde";
            }
            else if (monto is null || codigo.Length == 0)
            {
                estado = DetraccionCompraEstado.FaltaDato;
                estadoTexto = $"Hasta {plazo:dd/MM}";
                queHacer = monto is null && usd && r.TipoCambio is not > 0
                    ? "Falta el tipo de cambio"
                    : "Elegir el código del bien o servicio";
            }
            else
            {
                // The date comparison comes first, so any day after the deadline is overdue. For
                // example, with a deadline on the 9th and today the 4th, there are 5 days left, so
                // the state is VencePronto. On the 3rd it would be PorDepositar.
                estado = today.Date > plazo
                    ? DetraccionCompraEstado.Vencida
                    : (plazo - today.Date).TotalDays <= DiasAviso
                        ? DetraccionCompraEstado.VencePronto
                        : DetraccionCompraEstado.PorDepositar;
                estadoTexto = estado == DetraccionCompraEstado.Vencida ? $"Venció {plazo:dd/MM}" : $"Hasta {plazo:dd/MM}";
                queHacer = cuentaBn.Length == 0
                    ? "Pedir la cuenta del Banco de la Nación"
                    : estado == DetraccionCompraEstado.Vencida ? "Depositar hoy" : "Depositar";
            }

            items.Add(new DetraccionCompraItem
            {
                Row = r,
                Clave = clave,
                Documento = r.TipoCp + " " + FenrinoAppExport.DocumentNumber(r.Serie, r.Numero),
                Proveedor = r.RazonSocial.Trim(),
                Ruc = ruc,
                Fecha = r.FechaEmision,
                TotalSoles = soles,
                TotalTexto = (usd ? "US$" : "S/") + " " + total.ToString("N2", CultureInfo.InvariantCulture),
                Codigo = codigo.Length > 0 ? codigo.PadLeft(3, '0') : string.Empty,
                CodigoDelXml = doc?.DetraccionCodigo is { Length: > 0 },
                CodigoDelProveedor = delProveedor,
                CuentaDelXml = doc?.DetraccionCuenta is { Length: > 0 },
                CodigoTexto = tasa is not null ? tasa.Codigo + " · " + tasa.Descripcion
                              : codigo.Length > 0 ? codigo : "Sin código",
                Porcentaje = pct,
                Origen = origen,
                Monto = monto,
                CuentaBn = cuentaBn.Trim(),
                Plazo = plazo,
                Constancia = constancia,
                FechaConstancia = fechaConstancia,
                ConstanciaOrigen = constanciaSis.Length > 0 ? "FENRINO" : constanciaSunat.Length > 0 ? "SUNAT" : string.Empty,
                ConstanciaPorGrabar = constanciaSis.Length == 0 && constanciaSunat.Length > 0
                                       && sis is { Voucher.Length: > 0 } && sis.Numero.Length > 0,
                FenrinoMes = sis?.Mes ?? string.Empty,
                FenrinoOrigen = sis?.Origen ?? string.Empty,
                FenrinoVoucher = sis?.Voucher ?? string.Empty,
                FenrinoRut = sis?.Rut ?? string.Empty,
                FenrinoDoc = sis?.Doc ?? string.Empty,
                FenrinoNumero = sis?.Numero ?? string.Empty,
                Estado = estado,
                EstadoTexto = estadoTexto,
                QueHacer = queHacer,
            });
        }

        // Lo urgente arriba: vencido, por vencer, falta dato; después por depositar; después lo hecho.
        return items
            .OrderBy(i => i.Estado switch
            {
                DetraccionCompraEstado.Vencida => 0,
                DetraccionCompraEstado.VencePronto => 1,
                DetraccionCompraEstado.FaltaDato => 2,
                DetraccionCompraEstado.PorDepositar => 3,
                DetraccionCompraEstado.Depositada => 4,
                _ => 5,
            })
            .ThenBy(i => i.Fecha ?? DateTime.MaxValue)
            .ToList();
    }

    // El depósito no admite centavos: se redondea a sol entero.
    public static decimal Redondear(decimal monto) => Math.Round(monto, 0, MidpointRounding.AwayFromZero);

}
