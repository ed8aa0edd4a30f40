/*
 * Builds the list of detraction-subject sales for a period and works out each one's detraction
 * amount and deposit state. Each sales row is screened, converted to soles, and given a goods or
 * service code, either from its XML or from the user's earlier choice. It is then matched to its
 * FENRINO document, with any SUNAT deposit folded in, to find a deposit certificate. A fixed chain
 * of checks picks the state and the advice text, and the result is sorted so the most urgent rows
 * come first.
 */
using System.Globalization;

namespace Solvedex.Application.Sunat;

/// <summary>
/// Las ventas sujetas a detracción del periodo y si el cliente ya depositó la detracción en la
/// cuenta del Banco de la Nación de la empresa (constancia de FENRINO o depósito de SUNAT).
/// Mismo cálculo del monto que en compras (<see cref="DetraccionCompraBuilder"/>).
/// </summary>
public static class DetraccionVentaBuilder
{
    public static List<DetraccionVentaItem> Build(
        string perTributario,
        IEnumerable<SireProposalRow> ventas,
        Func<SireProposalRow, CpeDocument?> xml,
        IReadOnlyDictionary<string, DetraccionCompraBuilder.FenrinoDoc> fenrinoByKey,
        DateTime today,
        IReadOnlyDictionary<string, string>? codigosElegidos,
        bool sunatLoaded)
    {
        var plazo = DetraccionCompraBuilder.Plazo(perTributario);
        var items = new List<DetraccionVentaItem>();

        foreach (var r in ventas)
        {
            // Las notas de crédito no llevan detracción.
            if (r.TipoCp == "07") continue;
            // The XML may be null; every later read of it goes through ?. so a sale without XML
            // still works from its SIRE data alone.
            var doc = xml(r);
            // A row stays if SIRE marks it as subject, or if its XML carries a positive detraction
            // amount or any code.
            if (!SireCierreChecks.SujetaDetraccion(r) &&
                (doc?.DetraccionMonto is not > 0) &&
                string.IsNullOrEmpty(doc?.DetraccionCodigo)) continue;

            var ruc = r.NroDocIdentidad.Trim();
            var clave = DetraccionCompraBuilder.Clave(r);
            var usd = SireComparer.NormalizeCurrency(r.Moneda) == "USD";
            var total = Math.Abs(r.Total);
            // Dollar sales are converted with the row's exchange rate, rounded to 2 places (US$
            // 500 at 3.75 gives 1875.00). With no rate, soles is 0, which later makes the row need
            // data instead of counting as below the minimum.
            var soles = !usd
                ? total
                : r.TipoCambio is > 0 ? Math.Round(total * r.TipoCambio.Value, 2) : 0m;

            // The code from the XML wins over the user's saved choice for this clave. With
            // neither, the code is empty.
            var codigo = (doc?.DetraccionCodigo is { Length: > 0 } delXml ? delXml
                         : codigosElegidos is not null && codigosElegidos.TryGetValue(clave, out var elegido)
                           ? elegido : string.Empty).Trim();
            var tasa = DetraccionTasas.Find(codigo);
            var pct = doc?.DetraccionPorcentaje ?? tasa?.Porcentaje;
            var moneda = doc?.DetraccionMoneda;
            // The XML amount is only used as-is when it is in soles: by its own currency if it has
            // one, otherwise by the row's currency.
            var enSoles = moneda is { Length: > 0 } ? moneda == "PEN" : !usd;
            // Otherwise the amount comes from the rate (soles 1,000 at 12% gives 120 before
            // Redondear). It stays null when there is no rate or no soles total.
            decimal? monto = doc?.DetraccionMonto is > 0 && enSoles
                ? DetraccionCompraBuilder.Redondear(doc.DetraccionMonto.Value)
                : pct is > 0 && soles > 0 ? DetraccionCompraBuilder.Redondear(soles * pct.Value / 100m) : null;

            // Falls back to a key with an empty RUC when no FENRINO document carries this client's
            // RUC.
            if (!fenrinoByKey.TryGetValue(DetraccionCompraBuilder.DocKey(ruc, r.Serie, r.Numero), out var sis))
                fenrinoByKey.TryGetValue(DetraccionCompraBuilder.DocKey(string.Empty, r.Serie, r.Numero), out sis);
            sis = DetraccionCompraBuilder.WithSunatDeposit(sis, fenrinoByKey, r.Serie, r.Numero, r.RazonSocial);
            // A FENRINO certificate made only of zeros or spaces counts as none, so the SUNAT
            // certificate is used instead.
            var constanciaSis = sis is not null && sis.Constancia.Trim('0', ' ').Length > 0 ? sis.Constancia.Trim() : string.Empty;
            var constanciaSunat = sis?.SunatConstancia.Trim() ?? string.Empty;
            var constancia = constanciaSis.Length > 0 ? constanciaSis : constanciaSunat;
            var fechaDeposito = constanciaSis.Length > 0 ? sis!.FechaConstancia : sis?.SunatFecha;
            // The FENRINO document lacks the certificate that SUNAT reports, but it has a voucher
            // and number it can be written into.
            var porGrabar = constanciaSis.Length == 0 && constanciaSunat.Length > 0
                            && sis is { Voucher.Length: > 0 } && sis.Numero.Length > 0;

            DetraccionVentaEstado estado;
            string estadoTexto, queHacer;
            // The order of these checks matters: a deposited sale is Depositada even below the
            // minimum or without a code.
            if (constancia.Length > 0)
            {
                estado = DetraccionVentaEstado.Depositada;
                estadoTexto = fechaDeposito is { } fd ? $"Depositada {fd:dd/MM}" : "Depositada";
                queHacer = porGrabar ? "Grabar constancia en FENRINO"
                    : sis is null || sis.Voucher.Length == 0 ? "Registrar la venta en FENRINO"
                    : "Listo";
            }
            else if (soles > 0 && soles <= DetraccionCompraBuilder.MontoMinimo)
            {
                estado = DetraccionVentaEstado.NoCorresponde;
                estadoTexto = "Hasta S/ 700";
                queHacer = "No corresponde";
            }
            else if (monto is null || codigo.Length == 0)
            {
                estado = DetraccionVentaEstado.SinCodigoBd;
                estadoTexto = "Falta un dato";
                queHacer = monto is null && usd && r.TipoCambio is not > 0
                    ? "Falta el tipo de cambio"
                    : "Elegir el código del bien o servicio";
            }
            else if (sunatLoaded && today.Date > plazo)
            {
                // SUNAT ya respondió y el plazo pasó sin depósito del cliente.
                estado = DetraccionVentaEstado.SinDeposito;
                estadoTexto = $"Sin depósito (venció {plazo:dd/MM})";
                queHacer = "Cobrar la detracción al cliente";
            }
            else
            {
                estado = DetraccionVentaEstado.Pendiente;
                estadoTexto = $"Hasta {plazo:dd/MM}";
                queHacer = sunatLoaded ? "Esperar el depósito del cliente" : "Bajar los depósitos de SUNAT";
            }

            // Codigo is padded to 3 digits. MontoDepositado is SUNAT's amount and is set only when
            // a certificate exists.
            items.Add(new DetraccionVentaItem
            {
                Row = r,
                Clave = clave,
                Documento = r.TipoCp + " " + FenrinoAppExport.DocumentNumber(r.Serie, r.Numero),
                Cliente = r.RazonSocial.Trim(),
                Ruc = ruc,
                Fecha = r.FechaEmision,
                TotalTexto = (usd ? "US$" : "S/") + " " + total.ToString("N2", CultureInfo.InvariantCulture),
                Codigo = codigo.Length > 0 ? codigo.PadLeft(3, '0') : string.Empty,
                CodigoTexto = tasa is not null ? tasa.Codigo + " · " + tasa.Descripcion
                              : codigo.Length > 0 ? codigo : "Sin código",
                Monto = monto,
                CuentaBn = (doc?.DetraccionCuenta ?? string.Empty).Trim(),
                Constancia = constancia,
                FechaDeposito = fechaDeposito,
                MontoDepositado = constancia.Length > 0 ? sis?.SunatMonto : null,
                ConstanciaPorGrabar = porGrabar,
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

        // Lo urgente arriba: sin depósito, falta un dato, en plazo; después lo hecho.
        return items
            .OrderBy(i => i.Estado switch
            {
                DetraccionVentaEstado.SinDeposito => 0,
                DetraccionVentaEstado.SinCodigoBd => 1,
                DetraccionVentaEstado.Pendiente => 2,
                DetraccionVentaEstado.Depositada => 3,
                _ => 4,
            })
            .ThenBy(i => i.Fecha ?? DateTime.MaxValue)
            .ToList();
    }
}
