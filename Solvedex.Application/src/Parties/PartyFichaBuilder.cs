/*
 * Builds a party's file as one self-contained HTML page, with inline CSS and no external
 * resources. Html is the entry point: it writes a header, then each section whose
 * PartyFichaOptions flag is set, always in the same fixed order, then a footer, all into one
 * StringBuilder. The section writers (Pendientes, ResumenHtml, DetalleHtml) share small helpers
 * for headings, tables and cells, and text taken from the data is HTML-encoded through E before it
 * is appended. Register amounts carry the sign from Signo, so credit notes (07) subtract, and
 * Resumen groups them by month and currency.
 */
namespace Solvedex.Application.Parties;

using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using Solvedex.Application.Sunat;

/// <summary>
/// Arma la ficha de un proveedor o cliente como un documento HTML autocontenido.
/// Función pura: no accede a base de datos ni al disco; recibe los datos y devuelve
/// el HTML, para poder probarla en memoria.
/// </summary>
public static class PartyFichaBuilder
{
    private static readonly CultureInfo Pe = CultureInfo.GetCultureInfo("es-PE");

    // Columnas de totales: se alinean a la derecha para que los decimales se lean.
    private static readonly HashSet<string> NumericHeads =
        new(StringComparer.Ordinal) { "Total", "Saldo", "Base", "IGV", "Comprobantes", "Días venc." };

    /// <summary>Signo del comprobante: las notas de crédito (07) restan.</summary>
    public static int Signo(FenrinoRegisterDoc d) =>
        SireProposalParser.NormalizeTipo(d.TipoDoc) == "07" ? -1 : 1;

    /// <summary>Mes del comprobante; prefiere el campo del período y cae en la fecha.</summary>
    public static int MesDe(FenrinoRegisterDoc d)
    {
        // The period is parsed with the invariant culture and accepted only in 1..12. For example
        // " 03" gives 3, while "00", "13" or text fall through to the document date.
        if (int.TryParse(d.Mesv.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var m) && m is >= 1 and <= 12)
        {
            return m;
        }

        // With neither a valid period nor a date the month is 0, which Resumen sorts as 13, after
        // December.
        return d.FechaDoc?.Month ?? 0;
    }

    /// <summary>Base del comprobante; si no viene, total menos IGV.</summary>
    public static decimal BaseDe(FenrinoRegisterDoc d) =>
        d.BaseGravada is { } b ? Math.Abs(b) : (Math.Abs(d.Total) - Math.Abs(d.Igv));

    /// <summary>Resumen vertical por mes y moneda, con las notas de crédito netas.</summary>
    public static IReadOnlyList<PartyFichaMonth> Resumen(IEnumerable<FenrinoRegisterDoc> docs) =>
        docs.GroupBy(d => (MesDe(d), d.MonedaIso))
            .OrderBy(g => g.Key.Item2)
            .ThenBy(g => g.Key.Item1 == 0 ? 13 : g.Key.Item1)
            .Select(g => new PartyFichaMonth
            {
                Mes = g.Key.Item1,
                Moneda = g.Key.Item2,
                Cantidad = g.Count(),
                Base = g.Sum(d => Signo(d) * BaseDe(d)),
                Igv = g.Sum(d => Signo(d) * Math.Abs(d.Igv)),
                Total = g.Sum(d => Signo(d) * Math.Abs(d.Total)),
            })
            .ToList();

    // ---------------------------------------------------------------- HTML ---
    public static string MonedaSimbolo(string iso) => iso == "USD" ? "US$" : "S/";

    /// <summary>
    /// Always uses comma thousands and a period for decimals, for example 1234.5 becomes "1,234.50"
    /// and -118 becomes "-118.00". LooksNumeric relies on exactly this shape to right-align cells.
    /// </summary>
    public static string Importe(decimal v) => v.ToString("N2", CultureInfo.InvariantCulture);

    /// <summary>
    /// A missing date gives an empty cell instead of a placeholder.
    /// </summary>
    public static string Fecha(DateTime? f) => f?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? string.Empty;

    public static string Si(bool v) => v ? "Sí" : "No";

    const string Css = @"@page { size: A4; margin: 14mm 12mm; }
:root { --teal:#0f6f7c; --ink:#1f2a33; --muted:#66727d; --line:#dbe3e8; --soft:#f2f7f8; --late:#b42318; }
* { box-sizing: border-box; }
body { font-family: ""Segoe UI"", Arial, sans-serif; color: var(--ink); font-size: 11.5px; margin: 0; padding: 18px 22px; background: #fff; }
header { display: flex; justify-content: space-between; align-items: flex-end; border-bottom: 3px solid var(--teal); padding-bottom: 10px; margin-bottom: 6px; }
.kicker { text-transform: uppercase; letter-spacing: .08em; font-size: 10px; color: var(--teal); font-weight: 600; }
h1 { font-size: 20px; margin: 2px 0 2px; }
.sub { color: var(--muted); }
.meta { text-align: right; color: var(--muted); font-size: 10.5px; }
h2 { font-size: 13px; color: var(--teal); margin: 18px 0 6px; padding-bottom: 3px; border-bottom: 1px solid var(--line); page-break-after: avoid; }
table { width: 100%; border-collapse: collapse; }
table.kv th { text-align: left; width: 210px; color: var(--muted); font-weight: 500; padding: 3px 8px 3px 0; vertical-align: top; }
table.kv td { padding: 3px 0; }
table.grid th { background: var(--soft); text-align: left; font-weight: 600; padding: 5px 6px; border-bottom: 1px solid var(--line); }
table.grid td { padding: 4px 6px; border-bottom: 1px solid var(--line); }
table.grid tr { page-break-inside: avoid; }
.n { text-align: right; font-variant-numeric: tabular-nums; white-space: nowrap; }
tr.late td { color: var(--late); }
tr.total td { font-weight: 600; background: var(--soft); }
.empty { color: var(--muted); font-style: italic; margin: 4px 0; }
.note { color: var(--muted); font-size: 10px; margin: 4px 0 0; }
footer { margin-top: 22px; color: var(--muted); font-size: 9.5px; border-top: 1px solid var(--line); padding-top: 6px; }";

    /// <summary>
    /// d.Generada is both the timestamp printed in the header and the reference "today" for overdue
    /// days in both pending sections.
    /// </summary>
    public static string Html(PartyFichaData d, PartyFichaOptions o)
    {
        var sb = new StringBuilder();
        sb.Append("<!doctype html><html lang=\"es\"><head><meta charset=\"utf-8\"><title>Ficha</title>")
            .Append("<style>").Append(Css).Append("</style></head><body>");

        // The title falls back to the RUC/DNI when the business name is empty. The line under it
        // uses DocLabel of the document type, or the generic "RUC/DNI" when no type came.
        sb.Append("<header><div>")
            .Append("<div class=\"kicker\">Ficha de ").Append(E(TipoPalabra(d.Tipo))).Append("</div>")
            .Append("<h1>").Append(E(d.RazonSocial.Length > 0 ? d.RazonSocial : d.Rut)).Append("</h1>")
            .Append("<div class=\"sub\">")
            .Append(E(d.TipoDocumento.Length > 0 ? DocLabel(d.TipoDocumento) + " " : "RUC/DNI ")).Append(E(d.Rut));
        // The SUNAT status is added after the number only when there is one.
        if (d.Sunat.Length > 0)
        {
            sb.Append(" · ").Append(E(d.Sunat));
        }

        sb.Append("</div></div>")
            .Append("<div class=\"meta\">Ejercicio ").Append(d.Ejercicio.ToString(CultureInfo.InvariantCulture)).Append("<br>")
            .Append("Generada el ").Append(E(d.Generada.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)))
            .Append("</div></header>");

        // With nothing selected the page still has its header and footer, plus this hint.
        if (!o.AnySelected)
        {
            sb.Append("<p class=\"empty\">Elige al menos una sección.</p>");
        }

        // Kv drops blank values, so fields that are missing produce no row at all.
        if (o.Generales)
        {
            Section(sb, "Datos generales");
            sb.Append("<table class=\"kv\">");
            Kv(sb, "Razón social", d.RazonSocial);
            Kv(sb, "RUC / DNI", d.Rut);
            Kv(sb, "Tipo", d.Tipo);
            Kv(sb, "Código", d.Codigo);
            Kv(sb, "Dirección", d.Direccion);
            Kv(sb, "Ciudad", d.Ciudad);
            Kv(sb, "Teléfono", d.Telefono);
            sb.Append("</table>");
        }

        if (o.Tributarios)
        {
            Section(sb, "Datos tributarios");
            var t = d.Tributario;
            // The empty message appears only when there is neither a tax profile nor a SUNAT text.
            // Otherwise the table is drawn, and d.Sunat serves as the status when the profile
            // lacks one.
            if (t is null && d.Sunat.Length == 0)
            {
                Empty(sb, "Sin datos tributarios registrados.");
            }
            else
            {
                sb.Append("<table class=\"kv\">");
                // The profile's combined state and condition text wins over d.Sunat when it is
                // non-empty.
                Kv(sb, "Estado / condición SUNAT", t?.SunatText is { Length: > 0 } ? t.SunatText! : d.Sunat);
                if (t?.SunatCheckedAt is { } checkedAt)
                {
                    Kv(sb, "Consultado el", checkedAt.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
                }

                Kv(sb, "Detracción", t?.DetraccionText ?? string.Empty);
                Kv(sb, "Cuenta de detracciones (BN)", t?.DetraccionAccountNumber ?? string.Empty);
                // Without a profile the value is empty, so Kv omits the row rather than printing
                // "No".
                Kv(sb, "Agente de retención", t is null ? string.Empty : Si(t.IsRetentionAgent));
                Kv(sb, "Agente de percepción", t is null ? string.Empty : Si(t.IsPerceptionAgent));
                Kv(sb, "Notas", t?.Notes ?? string.Empty);
                sb.Append("</table>");
            }
        }

        if (o.Bancos)
        {
            Section(sb, "Cuentas bancarias");
            if (d.Bancos.Count == 0)
            {
                Empty(sb, "Sin cuentas bancarias registradas.");
            }
            else
            {
                // Head leaves tbody open; the rows follow and the closing tags below end the
                // table.
                Head(sb, "Banco", "Moneda", "Tipo", "N.º de cuenta", "CCI", "Notas");
                foreach (var b in d.Bancos)
                {
                    Row(sb, b.BankName, b.CurrencyText, b.AccountType ?? string.Empty, b.AccountNumber, b.Cci ?? string.Empty, b.Notes ?? string.Empty);
                }

                sb.Append("</tbody></table>");
            }
        }

        if (o.Contables)
        {
            Section(sb, "Cuentas contables");
            if (d.Contables.Count == 0)
            {
                Empty(sb, "Sin cuentas contables registradas.");
            }
            else
            {
                Head(sb, "Cuenta", "Nombre", "Uso", "Moneda", "Notas");
                foreach (var c in d.Contables)
                {
                    Row(sb, c.AccountCode, c.AccountName, PartyProfileTexts.Usage(c.Usage), c.CurrencyText, c.Notes ?? string.Empty);
                }

                sb.Append("</tbody></table>");
            }
        }

        if (o.Cxc)
        {
            // Overdue days are counted against d.Generada, not the current clock.
            Pendientes(sb, "Cuentas por cobrar pendientes", d.Cxc, d.Generada);
        }

        if (o.Cxp)
        {
            Pendientes(sb, "Cuentas por pagar pendientes", d.Cxp, d.Generada);
        }

        // AvisoRegistro is shared by all four register sections. When it is non-empty, each of
        // them shows it instead of a table.
        if (o.ResumenVentas)
        {
            ResumenHtml(sb, $"Resumen de ventas {d.Ejercicio}", d.Ventas, d.AvisoRegistro);
        }

        if (o.ResumenCompras)
        {
            ResumenHtml(sb, $"Resumen de compras {d.Ejercicio}", d.Compras, d.AvisoRegistro);
        }

        if (o.DetalleVentas)
        {
            DetalleHtml(sb, $"Comprobantes de venta {d.Ejercicio}", d.Ventas, d.AvisoRegistro);
        }

        if (o.DetalleCompras)
        {
            DetalleHtml(sb, $"Comprobantes de compra {d.Ejercicio}", d.Compras, d.AvisoRegistro);
        }

        sb.Append("<footer>Solvedex · Ficha de ").Append(E(TipoPalabra(d.Tipo))).Append(' ').Append(E(d.Rut))
            .Append(". Las cuentas por cobrar y por pagar son las de la última importación desde FENRINO; el registro de compras y ventas se lee de FENRINO al generar la ficha.</footer>");
        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Writes one pending section: documents sorted by due date, falling back to issue date, with
    /// undated ones last (DateTime.MaxValue), then one total row per currency.
    /// </summary>
    static void Pendientes(StringBuilder sb, string title, IReadOnlyList<PartyFichaDoc> docs, DateTime hoy)
    {
        Section(sb, title);
        if (docs.Count == 0)
        {
            Empty(sb, "Sin documentos pendientes.");
            return;
        }

        Head(sb, "Tipo", "Número", "Emisión", "Vence", "Días venc.", "Moneda", "Total", "Saldo");
        foreach (var doc in docs.OrderBy(x => x.Vencimiento ?? x.Fecha ?? DateTime.MaxValue))
        {
            var dias = doc.DiasVencido(hoy);
            // Only documents with DiasVencido above zero are marked late. A document not yet due
            // shows a blank days cell.
            sb.Append("<tr").Append(dias > 0 ? " class=\"late\"" : string.Empty).Append('>');
            Td(sb, doc.Tipo, false);
            Td(sb, doc.Numero, false);
            Td(sb, Fecha(doc.Fecha), false);
            Td(sb, Fecha(doc.Vencimiento), false);
            Td(sb, dias > 0 ? dias.ToString(CultureInfo.InvariantCulture) : string.Empty, true);
            Td(sb, MonedaSimbolo(doc.Moneda), false);
            Td(sb, Importe(doc.Total), true);
            Td(sb, Importe(doc.Saldo), true);
            sb.Append("</tr>");
        }

        // Total por cada moneda: no se suman dólares con soles.
        foreach (var grp in docs.GroupBy(x => x.Moneda).OrderBy(g => g.Key))
        {
            // The label spans the first five columns (Tipo through Días venc.), then the currency
            // column, then Total and Saldo, matching the eight headers. For example, three PEN
            // documents and one USD document give "Total S/ (3 doc.)" and "Total US$ (1 doc.)".
            sb.Append("<tr class=\"total\"><td colspan=\"5\">Total ")
                .Append(E(MonedaSimbolo(grp.Key))).Append(" (").Append(grp.Count()).Append(" doc.)</td>")
                .Append("<td>").Append(E(MonedaSimbolo(grp.Key))).Append("</td>");
            Td(sb, Importe(grp.Sum(x => x.Total)), true);
            Td(sb, Importe(grp.Sum(x => x.Saldo)), true);
            sb.Append("</tr>");
        }

        sb.Append("</tbody></table>");
    }

    /// <summary>
    /// The notice is checked before the empty list, so a non-empty notice hides the table even when
    /// documents were passed.
    /// </summary>
    static void ResumenHtml(StringBuilder sb, string title, IReadOnlyList<FenrinoRegisterDoc> docs, string aviso)
    {
        Section(sb, title);
        if (aviso.Length > 0)
        {
            Empty(sb, aviso);
            return;
        }

        if (docs.Count == 0)
        {
            Empty(sb, "Sin comprobantes en el ejercicio.");
            return;
        }

        Head(sb, "Mes", "Moneda", "Comprobantes", "Base", "IGV", "Total");
        // Rows come out ordered by currency, then by month, with month 0 last within each
        // currency.
        var resumen = Resumen(docs);
        foreach (var m in resumen)
        {
            sb.Append("<tr>");
            Td(sb, m.MesTexto, false);
            Td(sb, MonedaSimbolo(m.Moneda), false);
            Td(sb, m.Cantidad.ToString(CultureInfo.InvariantCulture), true);
            Td(sb, Importe(m.Base), true);
            Td(sb, Importe(m.Igv), true);
            Td(sb, Importe(m.Total), true);
            sb.Append("</tr>");
        }

        // GroupBy keeps the order in which each currency first appears, which matches the currency
        // order of resumen. Cantidad counts credit notes as documents, so a month with two
        // invoices and one credit note reports 3, while the amounts net them.
        foreach (var grp in resumen.GroupBy(m => m.Moneda))
        {
            sb.Append("<tr class=\"total\"><td>Total año</td><td>").Append(E(MonedaSimbolo(grp.Key))).Append("</td>");
            Td(sb, grp.Sum(m => m.Cantidad).ToString(CultureInfo.InvariantCulture), true);
            Td(sb, Importe(grp.Sum(m => m.Base)), true);
            Td(sb, Importe(grp.Sum(m => m.Igv)), true);
            Td(sb, Importe(grp.Sum(m => m.Total)), true);
            sb.Append("</tr>");
        }

        sb.Append("</tbody></table><p class=\"note\">Las notas de crédito restan. Importes en la moneda del comprobante.</p>");
    }

    /// <summary>
    /// Lists each register document, ordered by date with undated ones last and then by full
    /// number. Amounts are signed the same way as in Resumen.
    /// </summary>
    static void DetalleHtml(StringBuilder sb, string title, IReadOnlyList<FenrinoRegisterDoc> docs, string aviso)
    {
        Section(sb, title);
        if (aviso.Length > 0)
        {
            Empty(sb, aviso);
            return;
        }

        if (docs.Count == 0)
        {
            Empty(sb, "Sin comprobantes en el ejercicio.");
            return;
        }

        Head(sb, "Mes", "Voucher", "Fecha", "Tipo", "Número", "Moneda", "Base", "IGV", "Total");
        foreach (var d in docs.OrderBy(x => x.FechaDoc ?? DateTime.MaxValue).ThenBy(x => x.NumeroCompleto))
        {
            var sign = Signo(d);
            // Row decides alignment per cell. The formatted amounts are right-aligned, while Mesv
            // such as "03" has no period and stays left.
            Row(
                sb,
                d.Mesv,
                d.Origen + "-" + d.Voucher,
                Fecha(d.FechaDoc),
                d.TipoDoc,
                d.NumeroCompleto,
                MonedaSimbolo(d.MonedaIso),
                Importe(sign * BaseDe(d)),
                Importe(sign * Math.Abs(d.Igv)),
                Importe(sign * Math.Abs(d.Total)));
        }

        sb.Append("</tbody></table>");
    }

    /// <summary>
    /// "Proveedor" is checked first, so a type containing both words reads "proveedor". Any other
    /// value gives the combined wording.
    /// </summary>
    public static string TipoPalabra(string tipo) =>
        tipo.Contains("Proveedor", StringComparison.OrdinalIgnoreCase) ? "proveedor"
        : tipo.Contains("Cliente", StringComparison.OrdinalIgnoreCase) ? "cliente"
        : "cliente / proveedor";

    // Primera parte de "6 · RUC" / "1 · DNI" como llega en TdocI.
    static string DocLabel(string tdoci) => tdoci.Split('·')[0].Trim() switch
    {
        "6" => "RUC",
        "1" => "DNI",
        "4" => "C.E.",
        "7" => "Pasaporte",
        "A" => "Céd. diplomática",
        _ => "Doc.",
    };

    /// <summary>
    /// A null becomes an empty string. HtmlEncode then escapes &lt;, &gt;, &amp;, and quotes, so
    /// data cannot add markup.
    /// </summary>
    static string E(string s) => WebUtility.HtmlEncode(s ?? string.Empty);

    static void Section(StringBuilder sb, string title) => sb.Append("<h2>").Append(E(title)).Append("</h2>");

    static void Empty(StringBuilder sb, string text) => sb.Append("<p class=\"empty\">").Append(E(text)).Append("</p>");

    /// <summary>
    /// Whitespace-only values are skipped as well, so a kv table can end up with no rows.
    /// </summary>
    static void Kv(StringBuilder sb, string k, string v)
    {
        if (string.IsNullOrWhiteSpace(v))
        {
            return;
        }

        sb.Append("<tr><th>").Append(E(k)).Append("</th><td>").Append(E(v)).Append("</td></tr>");
    }

    /// <summary>
    /// A header found in NumericHeads gets class n so it lines up with its right-aligned column.
    /// The method leaves tbody open, and the caller must append the rows and close
    /// "&lt;/tbody&gt;&lt;/table&gt;".
    /// </summary>
    static void Head(StringBuilder sb, params string[] cols)
    {
        sb.Append("<table class=\"grid\"><thead><tr>");
        foreach (var c in cols)
        {
            sb.Append(NumericHeads.Contains(c) ? "<th class=\"n\">" : "<th>").Append(E(c)).Append("</th>");
        }

        sb.Append("</tr></thead><tbody>");
    }

    /// <summary>
    /// Each cell is tested with LooksNumeric. For example "1,234.50" and "-50.00" reduce to digits
    /// and are right-aligned, while "2024" has no period and stays left.
    /// </summary>
    static void Row(StringBuilder sb, params string[] cells)
    {
        sb.Append("<tr>");
        foreach (var c in cells)
        {
            Td(sb, c, LooksNumeric(c));
        }

        sb.Append("</tr>");
    }

    // Importe con punto decimal (y separador de miles opcional): se alinea a la derecha.
    static bool LooksNumeric(string c) =>
        c.Length > 0 && char.IsDigit(c[^1]) && c.Contains('.')
            ? c.Replace(",", string.Empty).Replace(".", string.Empty).TrimStart('-').All(char.IsDigit)
            : false;

    /// <summary>
    /// The cell text is encoded here, so callers pass raw values.
    /// </summary>
    static void Td(StringBuilder sb, string text, bool numeric = false) =>
        sb.Append(numeric ? "<td class=\"n\">" : "<td>").Append(E(text)).Append("</td>");
}
