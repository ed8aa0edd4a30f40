/*
 * Turns the month's SIRE comparison rows into positional rows for the FENRINO import layout. One
 * array of cells is built per operation, laid out by the purchase or sales header list. Build
 * numbers vouchers on from the last one recorded for the month. It picks accounts, cost centre,
 * budget and gloss from user edits, the counterpart's last entry, its default, or the book-wide
 * defaults. Anything it cannot fill is written as a text alert on the row; a few of these also
 * mark the row incomplete. The DocumentNumber, Amount and Blank helpers format the identifier,
 * amount and text cells.
 */
using System.Globalization;

namespace Solvedex.Application.Sunat;

/// <summary>
/// One output row plus its alerts: <see cref="Incomplete"/> rows must be
/// completed by hand in the destination before recording/transmitting.
/// </summary>
public sealed class FenrinoAppRow
{
    public string Documento { get; init; } = string.Empty;
    public string RazonSocial { get; init; } = string.Empty;
    /// <summary>
    /// Cells in the column order of ComprasHeaders or VentasHeaders; a null cell stays empty in the
    /// output.
    /// </summary>
    public object[] Values { get; init; } = Array.Empty<object>();
    public List<string> Issues { get; } = new();
    /// <summary>
    /// Only set for alerts that require filling a cell; purely informative alerts in Issues leave
    /// it false.
    /// </summary>
    public bool Incomplete { get; set; }
}

/// <summary>
/// Build is the entry point; the header arrays fix how many cells each row gets and what each index
/// means.
/// </summary>
public static class FenrinoAppExport
{
    /// <summary>
    /// Ready-to-transmit file layout: one row per operation, fixed column
    /// order, with the exact column types of the reference file
    /// (purchases / sales).
    /// </summary>
    public static readonly string[] ComprasHeaders =
    {
        "Vou.Origen ", "Vou.Numero ", "Vou.Fecha ", "Doc ", "Numero ", "Fec.Doc ", "Fec.Venc.",
        "Codigo  ", "B.I.O.G y E. (A) ", "B.I.O.G.y E. y NO GRA. (B) ", "B.I.O.G.sin D.C.FIS(C) ",
        "AD. NO GRAV. ", "I.S.C.   ", "IGV (A)  ", "IGV (B)  ", "IGV (C)  ", "OTROS TRIB.",
        "IMP. BOLSA", "Moneda ", "TC   ", "Glosa", "Cta Gastos    ", "Cta IGV       ",
        "Cta O. Trib.  ", "Cta x Pagar   ", "C.Costo     ", "Presupuesto ", "R.Doc ", "R.numero  ", "R.Fecha  ", "D.Numero   ", "D.Fecha    ",
        "RUC        ", "R.Social", "Tipo", "Tip.Doc.Iden", "Medio de Pago", "Apellido 1   ", "Apellido 2   ",
        "Nombre       ", "T.Bien       ", "P.origen ", "P.vou", "P.fecha", "P.fecha D.", "P.fecha V.",
        "P.cta cob", "P.m.pago", "P.doc", "P.num doc", "P.moneda", "P.tc", "P.monto", "P.glosa",
        "P.fe", "Retencion 0/1", "PDB ndes", "CodTasa", "Ind.Ret", "B.Imp", "IGV"
    };

    public static readonly string[] VentasHeaders =
    {
        "Vou.Origen ", "Vou.Numero ", "Vou.Fecha ", "Doc ", "Numero ", "Fec.Doc ", "Fec.Venc.",
        "Codigo  ", "Valor Exp.  ", "B.Imponible ", "Inafecto    ", "Exonerado   ", "I.S.C.      ",
        "IGV         ", "OTROS TRIB.", "IMP. BOLSA", "Moneda ", "TC   ", "Glosa", "Cta Ingreso   ", "Cta IGV       ",
        "Cta O. Trib.  ", "Cta x Cobrar  ", "C.Costo     ", "Presupuesto ", "R.Doc ", "R.numero  ", "R.Fecha  ", "RUC        ", "R.Social", "Tipo",
        "Tip.Doc.Iden", "Medio de Pago", "Apellido 1   ", "Apellido 2   ", "Nombre       ",
        "P.origen ", "P.vou", "P.fecha", "P.fecha D.", "P.fecha V.", "P.cta cob", "P.m.pago", "P.doc",
        "P.num doc", "P.moneda", "P.tc", "P.monto", "P.glosa", "P.fe", "Retención 0/1",
        "PDB ndes", "CodTasa", "Ind.Ret", "B.Imp", "IGV"
    };

    /// <summary>
    /// One type letter per column of ComprasHeaders, in the same order.
    /// </summary>
    public const string ComprasTypes =
        "TTDTTDDTNNNNNNNNNNTNTTTTTTTTTDTDTTTTTTTTTTTDDDTTTTTNNTTTTTTNN";

    /// <summary>
    /// One type letter per column of VentasHeaders, in the same order.
    /// </summary>
    public const string VentasTypes =
        "TTDTTDDTNNNNNNNNTNTTTTTTTTTDTTTTTTTTTTDDDTTTTTNNTTTTTTNN";

    /// <summary>
    /// Code written as the customer's RUC for annulled sales.
    /// </summary>
    public const string AnuladoCode = "00000000000";

    /// <summary>
    /// Builds the output rows from the month's comparison rows of the book.
    /// </summary>
    public static List<FenrinoAppRow> Build(
        SireBook book,
        string perTributario,
        IEnumerable<SireComparisonRow> rows,
        FenrinoAppDefaults defaults)
    {
        var isSales = book == SireBook.Ventas;
        // perTributario must start with yyyyMM, e.g. "202403" gives year 2024, month 3, mesCell
        // "03" and periodEnd 2024-03-31.
        var year = int.Parse(perTributario[..4], CultureInfo.InvariantCulture);
        var month = int.Parse(perTributario[4..6], CultureInfo.InvariantCulture);
        var mesCell = month.ToString("00", CultureInfo.InvariantCulture);
        var periodEnd = new DateTime(year, month, DateTime.DaysInMonth(year, month));
        // Numbering continues the month's sequence: if LastVoucherByMes["03"] is 41, the first
        // emitted row gets voucher "42"; a month with no entry starts at 1.
        var voucher = defaults.LastVoucherByMes.TryGetValue(mesCell, out var last) ? last : 0;
        var result = new List<FenrinoAppRow>();

        // Rows without a SUNAT side are dropped. The rest are ordered by emission date, with
        // undated rows placed at period end, then by series, then by number padded to 12 digits so
        // that "9" sorts before "10".
        foreach (var row in rows.Where(r => r.Sunat is not null).OrderBy(r => r.Sunat!.FechaEmision ?? periodEnd).ThenBy(r => r.Sunat!.Serie, StringComparer.Ordinal).ThenBy(r => SireProposalParser.NormalizeNumero(r.Sunat!.Numero).PadLeft(12, '0')))
        {
            var sunat = row.Sunat!;
            var values = new object[isSales ? VentasHeaders.Length : ComprasHeaders.Length];
            var documento = DocumentNumber(sunat.Serie, sunat.Numero);
            var output = new FenrinoAppRow { Documento = $"{sunat.TipoCp} {documento}", RazonSocial = sunat.RazonSocial, Values = values };
            result.Add(output);

            // Documents dated outside the tax period are booked on the period's last day, while
            // Fec.Doc still keeps the real emission date.
            var fecha = sunat.FechaEmision.HasValue && sunat.FechaEmision.Value.Year == year && sunat.FechaEmision.Value.Month == month
                ? sunat.FechaEmision.Value
                : periodEnd;
            voucher++;

            var moneda = SireComparer.NormalizeCurrency(sunat.Moneda) == "USD" ? "D" : "S";
            var tc = 1m;
            if (moneda == "D")
            {
                // The SIRE rate wins when positive. Otherwise the sell rate for the emission date
                // is used; with no emission date there is no rate.
                var rate = sunat.TipoCambio is > 0 ? sunat.TipoCambio : sunat.FechaEmision is { } feDolar ? defaults.SellRate(feDolar) : null;
                if (rate is > 0)
                    tc = rate.Value;
                else
                {
                    // TC is written as 1 so the cell is not empty, and the row is flagged to be
                    // corrected by hand.
                    tc = 1m;
                    output.Issues.Add("En dólares sin tipo de cambio: completa la columna TC.");
                    output.Incomplete = true;
                }
            }

            var ruc = sunat.NroDocIdentidad.Trim();
            var annulled = isSales && SireComparer.IsAnnulled(SireBook.Ventas, sunat.EstadoComprobante);
            // Annulled sales are keyed by AnuladoCode, so last-entry and default lookups use that
            // code instead of the customer's.
            if (annulled)
                ruc = AnuladoCode;
            defaults.LastByRut.TryGetValue(ruc, out var prior);
            var hasRucDefault = defaults.DefaultByRut.TryGetValue(ruc, out var rucDefault) && rucDefault.DefaultCuenta.Length > 0;
            // Precedence for the account: a non-empty user choice, then the last entry's account,
            // then a non-empty counterpart default, then the book default. A last entry with an
            // empty account is kept by ?? and only replaced at the book-default step below.
            var cuenta = prior?.Cuenta ?? (hasRucDefault ? rucDefault.DefaultCuenta : "");
            var costCenter = prior?.CentroCosto ?? (hasRucDefault ? rucDefault.DefaultCentroCosto : "");
            var edicion = row.CuentaElegida;
            if (edicion is { Length: > 0 })
                cuenta = row.CuentaElegida!;
            // An empty-string choice still overrides, which lets the user clear an inherited cost
            // centre.
            if (row.CentroCostoElegido != null)
                costCenter = row.CentroCostoElegido;
            var presupuesto = row.PresupuestoElegido ?? prior?.Presupuesto ?? "";
            if (cuenta.Length == 0)
                cuenta = isSales ? defaults.CuentaVentas : defaults.CuentaCompras;

            if (!annulled)
            {
                if (cuenta.Length == 0)
                {
                    output.Issues.Add(isSales
                        ? "Cliente sin ventas anteriores ni cuenta predeterminada: completa «Cta Ingreso»."
                        : "Proveedor sin compras anteriores ni cuenta predeterminada en FENRINO: completa «Cta Gastos».");
                    output.Incomplete = true;
                }
                else if (edicion is not { Length: > 0 })
                {
                    // Alerts about where the account came from are only shown when the user did
                    // not pick one. They do not mark the row incomplete.
                    if (prior is not null && hasRucDefault && !string.Equals(prior.Cuenta, rucDefault.DefaultCuenta, StringComparison.OrdinalIgnoreCase))
                        output.Issues.Add($"Cuenta tomada de su último comprobante ({prior.Cuenta}); la predeterminada del {(isSales ? "cliente" : "proveedor")} es {rucDefault.DefaultCuenta}.");
                    else if (prior is null && cuenta.Length > 0)
                        output.Issues.Add(hasRucDefault
                            ? $"Sin comprobantes anteriores: se usó la cuenta predeterminada del {(isSales ? "cliente" : "proveedor")} ({cuenta})."
                            : $"{(isSales ? "Cliente" : "Proveedor")} sin comprobantes anteriores: se usó la cuenta de {(isSales ? "ventas" : "compras")} por defecto ({cuenta}).");
                }
            }

            // The gloss comes from the row's own text, else the last entry's gloss, else a generic
            // word; annulled sales always get the fixed annulment text.
            var glosa = !string.IsNullOrWhiteSpace(row.Glosa)
                ? row.Glosa
                : prior?.Glosa is { Length: > 0 } glosaAnterior ? glosaAnterior : isSales ? "Venta" : "Compras";
            if (annulled)
                glosa = "VENTA ANULADA";

            values[0] = isSales ? defaults.OrigenVentas : defaults.OrigenCompras;
            values[1] = voucher.ToString(CultureInfo.InvariantCulture);
            values[2] = fecha;
            values[3] = sunat.TipoCp;
            values[4] = documento;
            // Fec.Venc. falls back to the emission date when SIRE gives no due date.
            values[5] = sunat.FechaEmision;
            values[6] = sunat.FechaVencimiento ?? sunat.FechaEmision;
            values[7] = ruc;

            // Reference columns apply only to credit (07) and debit (08) notes; for other types
            // they stay empty.
            var isNota = sunat.TipoCp is "07" or "08";
            var refTipo = isNota ? sunat.RefTipo : "";
            var refDocumento = isNota && (sunat.RefSerie.Length > 0 || sunat.RefNumero.Length > 0)
                ? DocumentNumber(sunat.RefSerie, sunat.RefNumero)
                : "";

            if (isNota && refDocumento.Length == 0)
                output.Issues.Add("Nota sin documento de referencia en SIRE: completa R.Doc, R.numero y R.Fecha.");

            if (isSales)
            {
                // Ventas no lleva detracción ni retención.
                var vbIcbper = Math.Abs(sunat.OtrosTributos) + Math.Abs(sunat.Icbper) + Math.Abs(sunat.Isc);
                // Annulled sales leave every amount cell empty except IGV, which is written as 0.
                if (!annulled)
                {
                    values[8] = Amount(sunat.Exportacion);
                    values[9] = Amount(sunat.BaseImponible);
                    values[10] = Amount(sunat.Inafecto);
                    values[11] = Amount(sunat.Exonerado);
                    values[12] = Amount(sunat.Isc);
                }
                values[13] = annulled ? 0 : Math.Abs(sunat.Igv);
                if (!annulled)
                {
                    values[14] = Amount(sunat.OtrosTributos);
                    values[15] = Amount(sunat.Icbper);
                }
                values[16] = moneda;
                values[17] = tc;
                values[18] = glosa;
                values[19] = annulled ? null : cuenta;
                values[20] = defaults.CuentaIgvVentas;
                // Cta O. Trib. is needed only when ISC, other taxes or the bag tax are non-zero;
                // if no default account exists, the cell stays null and the row is flagged.
                if (!annulled && vbIcbper != 0)
                {
                    values[21] = defaults.CuentaOtrosTributos.Length > 0 ? defaults.CuentaOtrosTributos : null;
                    if (defaults.CuentaOtrosTributos.Length == 0)
                    {
                        output.Issues.Add("Tiene ISC, otros tributos o bolsa: completa «Cta O. Trib.».");
                        output.Incomplete = true;
                    }
                }
                // The receivable account follows the currency: "D" uses the dollar account,
                // anything else the soles account.
                values[22] = annulled ? null : moneda == "D" ? defaults.CuentaPorCobrarDolares : defaults.CuentaPorCobrarSoles;
                values[23] = annulled || costCenter.Length == 0 ? null : costCenter;
                values[24] = annulled ? null : Blank(presupuesto);
                values[25] = Blank(refTipo);
                values[26] = Blank(refDocumento);
                values[27] = isNota ? sunat.RefFecha : null;
                values[28] = ruc;
                values[29] = annulled ? "ANULADO" : sunat.RazonSocial;
                values[30] = "2";
                // Annulled sales always use "0" as identity type; otherwise the SIRE type is used,
                // and "0" when it is blank.
                values[31] = annulled ? "0" : Blank(sunat.TipoDocIdentidad) ?? "0";
            }
            else
            {
                // When SIRE splits the purchase by destination, column A takes only BaseDg/IgvDg.
                // Without a split, the whole BaseImponible/Igv goes to A. Example: BaseDg 0 and
                // BaseDgng 100 give an empty A and 100 in B.
                var relevantBase = sunat.BaseDg != 0 || sunat.BaseDgng != 0 || sunat.BaseDng != 0 || sunat.IgvDgng != 0 || sunat.IgvDng != 0;
                var igvNg = relevantBase ? sunat.IgvDg : sunat.Igv;
                values[8] = Amount(relevantBase ? sunat.BaseDg : sunat.BaseImponible);
                values[9] = Amount(sunat.BaseDgng);
                values[10] = Amount(sunat.BaseDng);
                values[11] = Amount(sunat.NoGravadoTotal);
                values[12] = Amount(sunat.Isc);
                values[13] = Amount(igvNg);
                values[14] = Amount(sunat.IgvDgng);
                values[15] = Amount(sunat.IgvDng);
                values[16] = Amount(sunat.OtrosTributos);
                values[17] = Amount(sunat.Icbper);
                values[18] = moneda;
                values[19] = tc;
                values[20] = glosa;
                values[21] = Blank(cuenta);
                values[22] = defaults.CuentaIgvCompras;
                if (Math.Abs(sunat.OtrosTributos) + Math.Abs(sunat.Icbper) + Math.Abs(sunat.Isc) != 0)
                {
                    values[23] = Blank(defaults.CuentaOtrosTributos);
                    if (defaults.CuentaOtrosTributos.Length == 0)
                    {
                        output.Issues.Add("Tiene ISC, otros tributos o bolsa: completa «Cta O. Trib.».");
                        output.Incomplete = true;
                    }
                }
                // The payable account depends on the currency in the same way as the receivable
                // account for sales.
                values[24] = moneda == "D" ? defaults.CuentaPorPagarDolares : defaults.CuentaPorPagarSoles;
                values[25] = Blank(costCenter);
                values[26] = Blank(presupuesto);
                values[27] = Blank(refTipo);
                values[28] = Blank(refDocumento);
                values[29] = isNota ? sunat.RefFecha : null;
                // Indexes 30 and 31 (D.Numero, D.Fecha) are never filled here. This alert asks for
                // them but does not mark the row incomplete.
                if (row.SujetaDetraccion)
                    output.Issues.Add("Sujeta a detracción: completa D.Numero y D.Fecha con la constancia de depósito (y T.Bien).");

                values[32] = ruc;
                values[33] = sunat.RazonSocial;
                values[34] = "1";
                // Purchases default a blank identity type to "6", unlike sales.
                values[35] = Blank(sunat.TipoDocIdentidad) ?? "6";
                if (relevantBase && (sunat.BaseDgng != 0 || sunat.BaseDng != 0))
                    output.Issues.Add("Tiene base en destino B o C: revisa en FENRINO cómo queda el registro (columna sin datos en las bases revisadas).");
            }
        }

        return result;
    }

    public static string DocumentNumber(string serie, string numero)
    {
        // Only a purely numeric number is normalised; a number with letters is kept as trimmed
        // text.
        var n = numero.Trim();
        n = n.Length > 0 && n.All(char.IsDigit) ? SireProposalParser.NormalizeNumero(n) : n;
        var s = serie.Trim().ToUpperInvariant();
        // An empty series gives just the number; otherwise the result is the uppercased series, a
        // hyphen and the number, e.g. "f001" becomes "F001-…".
        return s.Length == 0 ? n : s + "-" + n;
    }

    /// <summary>
    /// Zero becomes an empty cell and negatives lose their sign, e.g. -150.50 is written as 150.50.
    /// </summary>
    private static decimal? Amount(decimal value) => value == 0 ? null : Math.Abs(value);

    /// <summary>
    /// Whitespace-only or null text becomes an empty cell; any other text is trimmed.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
