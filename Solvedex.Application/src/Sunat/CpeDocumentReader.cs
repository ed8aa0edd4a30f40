/*
 * Turns SUNAT electronic-document XML (invoice, receipt, credit or debit note) and its CDR
 * response into the flat CpeDocument and CdrInfo models, and produces indented XML text for
 * display. The string, file and XDocument overloads all end in the XDocument parsers. Those
 * parsers read elements by local name through the Child, Children and Find helpers, so namespace
 * prefixes do not matter. Dec and Date turn missing or unparseable values into 0 or null instead
 * of throwing. Only an empty root, or a CDR ZIP with no XML entry, raises FormatException.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Solvedex.Application.Sunat;

public static class CpeDocumentReader
{
    public static CpeDocument ParseDocument(string xml) => ParseDocument(XDocument.Parse(StripStylesheet(xml)));

    public static CpeDocument ParseDocumentFile(string path)
    {
        using var stream = File.OpenRead(path);
        return ParseDocument(XDocument.Load(stream));
    }

    public static CpeDocument ParseDocument(XDocument document)
    {
        var root = document.Root ?? throw new FormatException("El XML está vacío.");
        var ublType = root.Name.LocalName;
        // A missing InvoiceTypeCode falls back to the root name: a CreditNote without one gets
        // "07", a DebitNote "08", and anything else an empty code.
        var code = Child(root, "InvoiceTypeCode")?.Value.Trim() ?? ublType switch
        {
            "CreditNote" => "07",
            "DebitNote" => "08",
            _ => string.Empty,
        };
        // The root name wins over the code, so a CreditNote carrying "01" is still labelled a
        // credit note; "03" and "01" are only checked for other roots.
        var typeText = (ublType, code) switch
        {
            ("CreditNote", _) => "Nota de crédito",
            ("DebitNote", _) => "Nota de débito",
            (_, "03") => "Boleta de venta",
            (_, "01") => "Factura",
            _ => "Comprobante",
        };

        var supplier = Find(root, "AccountingSupplierParty", "Party");
        var customer = Find(root, "AccountingCustomerParty", "Party");

        var formaPago = string.Empty;
        var detraccion = string.Empty;
        var detraccionCodigo = string.Empty;
        decimal? detraccionPorc = null;
        decimal? detraccionMonto = null;
        var detraccionMoneda = string.Empty;
        var detraccionCuenta = string.Empty;
        // Each PaymentTerms block is read in document order, and later blocks can overwrite
        // earlier results.
        foreach (var terms in Children(root, "PaymentTerms"))
        {
            var id = Child(terms, "ID")?.Value.Trim() ?? string.Empty;
            if (id.Equals("FormaPago", StringComparison.OrdinalIgnoreCase))
            {
                var means = Child(terms, "PaymentMeansID")?.Value.Trim() ?? string.Empty;
                // Credit and cash always overwrite. Any other value is kept only if nothing was
                // set yet and it is not an instalment ("Cuota…"), so terms "Credito" followed by
                // "Cuota001" leave "Crédito".
                if (means.Equals("Credito", StringComparison.OrdinalIgnoreCase) ||
                    means.Equals("Crédito", StringComparison.OrdinalIgnoreCase))
                {
                    formaPago = "Crédito";
                }
                else if (means.Equals("Contado", StringComparison.OrdinalIgnoreCase))
                {
                    formaPago = "Contado";
                }
                else if (formaPago.Length == 0 && !means.StartsWith("Cuota", StringComparison.OrdinalIgnoreCase))
                {
                    formaPago = means;
                }
            }
            else if (id.Equals("Detraccion", StringComparison.OrdinalIgnoreCase))
            {
                var porc = Child(terms, "PaymentPercent")?.Value.Trim();
                var monto = Dec(Child(terms, "Amount"));
                // The bank account comes from the root's PaymentMeans, not from this term. If
                // several Detraccion terms exist, the last one's values win.
                var cuenta = Find(root, "PaymentMeans", "PayeeFinancialAccount", "ID")?.Value.Trim();
                detraccionCodigo = Child(terms, "PaymentMeansID")?.Value.Trim() ?? string.Empty;
                if (decimal.TryParse(porc, NumberStyles.Number, CultureInfo.InvariantCulture, out var porcNum))
                {
                    detraccionPorc = porcNum;
                }
                // A zero amount, or one that is missing or unparseable (Dec gives 0 for both),
                // leaves the amount null rather than 0.
                if (monto != 0)
                {
                    detraccionMonto = monto;
                }
                detraccionMoneda = Child(terms, "Amount")?.Attribute("currencyID")?.Value.Trim().ToUpperInvariant() ?? string.Empty;
                detraccionCuenta = cuenta ?? string.Empty;
                // Empty parts are dropped before joining: percent "12" and amount 1500 with no
                // account give "12 % · 1,500.00".
                detraccion = string.Join(" · ", new[]
                {
                    porc is { Length: > 0 } ? $"{porc} %" : string.Empty,
                    monto != 0 ? monto.ToString("N2", CultureInfo.InvariantCulture) : string.Empty,
                    cuenta is { Length: > 0 } ? $"Cta. Banco de la Nación {cuenta}" : string.Empty,
                }.Where(s => s.Length > 0));
            }
        }

        var billRef = Find(root, "BillingReference", "InvoiceDocumentReference");
        var payable = Dec(Find(root, "LegalMonetaryTotal", "PayableAmount"));
        // When LegalMonetaryTotal is absent or zero, the total is taken from
        // RequestedMonetaryTotal instead.
        if (payable == 0)
        {
            payable = Dec(Find(root, "RequestedMonetaryTotal", "PayableAmount"));
        }

        var doc = new CpeDocument
        {
            TipoTexto = typeText,
            TipoCodigo = code,
            Numero = Child(root, "ID")?.Value.Trim() ?? string.Empty,
            FechaEmision = Date(Child(root, "IssueDate")),
            HoraEmision = Child(root, "IssueTime")?.Value.Trim() ?? string.Empty,
            FechaVencimiento = Date(Child(root, "DueDate")) ??
                Children(root, "PaymentTerms").Select(t => Date(Child(t, "PaymentDueDate"))).FirstOrDefault(d => d.HasValue),
            Moneda = Child(root, "DocumentCurrencyCode")?.Value.Trim() ?? string.Empty,
            EmisorRuc = Find(supplier, "PartyIdentification", "ID")?.Value.Trim()
                ?? Find(root, "AccountingSupplierParty", "CustomerAssignedAccountID")?.Value.Trim()
                ?? string.Empty,
            EmisorNombre = Find(supplier, "PartyLegalEntity", "RegistrationName")?.Value.Trim()
                ?? Find(supplier, "PartyName", "Name")?.Value.Trim()
                ?? string.Empty,
            EmisorDireccion = Find(supplier, "PartyLegalEntity", "RegistrationAddress", "AddressLine", "Line")?.Value.Trim() ?? string.Empty,
            ReceptorDocumento = Find(customer, "PartyIdentification", "ID")?.Value.Trim() ?? string.Empty,
            ReceptorNombre = Find(customer, "PartyLegalEntity", "RegistrationName")?.Value.Trim() ?? string.Empty,
            FormaPago = formaPago,
            OrdenCompra = Find(root, "OrderReference", "ID")?.Value.Trim() ?? string.Empty,
            DocumentoReferencia = billRef is null
                ? string.Empty
                : $"{Child(billRef, "DocumentTypeCode")?.Value.Trim()} {Child(billRef, "ID")?.Value.Trim()}".Trim(),
            Motivo = Find(root, "DiscrepancyResponse", "Description")?.Value.Trim() ?? string.Empty,
            Detraccion = detraccion,
            DetraccionCodigo = detraccionCodigo,
            DetraccionPorcentaje = detraccionPorc,
            DetraccionMonto = detraccionMonto,
            DetraccionMoneda = detraccionMoneda,
            DetraccionCuenta = detraccionCuenta,
            Total = payable,
        };

        foreach (var line in root.Elements().Where(e => e.Name.LocalName is "InvoiceLine" or "CreditNoteLine" or "DebitNoteLine"))
        {
            // The quantity element's name depends on the line kind. If it is missing, quantity is
            // 0 and the unit code is empty.
            var qty = line.Elements().FirstOrDefault(e => e.Name.LocalName is "InvoicedQuantity" or "CreditedQuantity" or "DebitedQuantity");
            var item = Child(line, "Item");
            var description = item == null ? string.Empty : string.Join(" ", Children(item, "Description").Select(d => d.Value.Trim()).Where(d => d.Length > 0));
            doc.Items.Add(new CpeItem(
                description,
                Dec(qty),
                qty?.Attribute("unitCode")?.Value ?? string.Empty,
                Find(line, "Price", "PriceAmount") is { } unit ? Dec(unit) : null,
                Dec(Child(line, "LineExtensionAmount"))));
        }

        // Subtotals from every TaxTotal are flattened, so repeated categories add repeated rows to
        // Totales.
        foreach (var tax in Children(root, "TaxTotal").SelectMany(t => Children(t, "TaxSubtotal")))
        {
            var category = Find(tax, "TaxCategory", "TaxScheme", "ID")?.Value.Trim() ?? string.Empty;
            var taxable = Dec(Child(tax, "TaxableAmount"));
            var amount = Dec(Child(tax, "TaxAmount"));
            switch (category)
            {
                case "1000":
                    // The taxable base is added only when non-zero, but the IGV row is always
                    // added so the tax line appears even when it is 0.
                    if (taxable != 0) doc.Totales.Add(new CpeAmount("Op. gravada", taxable));
                    doc.Totales.Add(new CpeAmount("IGV", amount));
                    break;
                case "1016":
                    if (taxable != 0) doc.Totales.Add(new CpeAmount("Op. gravada IVAP", taxable));
                    doc.Totales.Add(new CpeAmount("IVAP", amount));
                    break;
                case "9997": doc.Totales.Add(new CpeAmount("Op. exonerada", taxable)); break;
                case "9998": doc.Totales.Add(new CpeAmount("Op. inafecta", taxable)); break;
                case "9995": doc.Totales.Add(new CpeAmount("Exportación", taxable)); break;
                case "9996": doc.Totales.Add(new CpeAmount("Op. gratuita", taxable)); break;
                case "2000": doc.Totales.Add(new CpeAmount("ISC", amount)); break;
                case "7152": doc.Totales.Add(new CpeAmount("ICBPER", amount)); break;
                default:
                    // Unmapped categories add a row only when their tax amount is non-zero.
                    if (amount != 0) doc.Totales.Add(new CpeAmount("Otros tributos", amount));
                    break;
            }
        }

        // Drops every zero row except IGV, so a zero exonerated or free base added above does not
        // show.
        doc.Totales.RemoveAll(t => t.Importe == 0 && t.Concepto != "IGV");
        doc.Notas.AddRange(Children(root, "Note").Select(n => n.Value.Trim()).Where(n => n.Length > 0));
        return doc;
    }

    public static CdrInfo ParseCdrFile(string path)
    {
        // A ZIP path reads the first entry whose name ends in ".xml"; any other path is loaded
        // directly as XML.
        if (path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            using var archive = ZipFile.OpenRead(path);
            var entry = archive.Entries.FirstOrDefault(e => e.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                ?? throw new FormatException("El ZIP del CDR no trae un XML.");
            using var cdrStream = entry.Open();
            return ParseCdr(XDocument.Load(cdrStream));
        }

        using var stream = File.OpenRead(path);
        return ParseCdr(XDocument.Load(stream));
    }

    public static CdrInfo ParseCdr(string xml) => ParseCdr(XDocument.Parse(xml));

    public static CdrInfo ParseCdr(XDocument document)
    {
        var root = document.Root ?? throw new FormatException("El CDR está vacío.");
        // If DocumentResponse/Response is missing, response is null and Child returns null, so
        // code, description and reference become empty instead of throwing.
        var response = Find(root, "DocumentResponse", "Response");
        var cdr = new CdrInfo
        {
            Codigo = Child(response, "ResponseCode")?.Value.Trim() ?? string.Empty,
            Descripcion = Child(response, "Description")?.Value.Trim() ?? string.Empty,
            Referencia = Child(response, "ReferenceID")?.Value.Trim() ?? string.Empty,
            Fecha = Date(Child(root, "ResponseDate")),
            Hora = Child(root, "ResponseTime")?.Value.Trim() ?? string.Empty,
        };
        cdr.Observaciones.AddRange(Children(root, "Note").Select(n => n.Value.Trim()).Where(n => n.Length > 0));
        return cdr;
    }

    /// <summary>
    /// Any parse failure returns the input unchanged. On success XDocument.ToString gives indented
    /// XML without the XML declaration.
    /// </summary>
    public static string Pretty(string xml)
    {
        try
        {
            return XDocument.Parse(StripStylesheet(xml)).ToString();
        }
        catch
        {
            return xml;
        }
    }

    public static string PrettyFile(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var doc = XDocument.Load(stream);
            // Top-level stylesheet instructions are copied to a list before removal so the node
            // sequence is not changed while being enumerated.
            doc.Nodes().OfType<XProcessingInstruction>()
                .Where(p => p.Target == "xml-stylesheet").ToList().ForEach(p => p.Remove());
            return doc.ToString();
        }
        catch
        {
            // On failure the file's raw text is returned instead.
            return File.ReadAllText(path);
        }
    }

    /// <summary>
    /// Removes stylesheet processing instructions from the raw text; the pattern stops at the first
    /// "?", so an instruction whose content holds a "?" is left in place.
    /// </summary>
    private static string StripStylesheet(string xml) =>
        Regex.Replace(xml, @"<\?xml-stylesheet[^?]*\?>", string.Empty);

    /// <summary>
    /// Matches on local name only, so "cbc:ID" and an unprefixed "ID" are treated alike; a null
    /// parent gives null.
    /// </summary>
    private static XElement? Child(XElement? parent, string localName) =>
        parent?.Elements().FirstOrDefault(e => e.Name.LocalName == localName);

    private static IEnumerable<XElement> Children(XElement? parent, string localName) =>
        parent?.Elements().Where(e => e.Name.LocalName == localName) ?? Enumerable.Empty<XElement>();

    /// <summary>
    /// Walks one child level per name and stops with null at the first missing step, e.g.
    /// Find(root, "OrderReference", "ID") is null when OrderReference is absent; with no names it
    /// returns the start element.
    /// </summary>
    private static XElement? Find(XElement? from, params string[] names)
    {
        XElement? current = from;
        foreach (var name in names)
        {
            current = Child(current, name);
            if (current is null)
            {
                return null;
            }
        }
        return current;
    }

    /// <summary>
    /// Invariant culture with NumberStyles.Number accepts a sign, a decimal point and thousands
    /// separators ("1,234.50" gives 1234.50) but no exponent; missing or invalid text gives 0.
    /// </summary>
    private static decimal Dec(XElement? element) =>
        element != null && decimal.TryParse(element.Value.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            ? value
            : 0m;

    /// <summary>
    /// Only the exact yyyy-MM-dd form parses; single-digit months or days, or trailing time text,
    /// give null.
    /// </summary>
    private static DateTime? Date(XElement? element) =>
        element != null && DateTime.TryParseExact(element.Value.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var value)
            ? value
            : null;
}
