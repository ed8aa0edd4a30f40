/*
 * Turns the text of a SUNAT proposal file into rows for a sales or purchases register. Parse
 * unifies line breaks and picks the separator from the first line. It then reads that line as the
 * header, or falls back to the built-in column order for the given book. ColumnMap.Build turns
 * normalized header names into column indices, with -1 for any column not found. Each data line is
 * split with quote handling, read through those indices and parsed leniently, and dollar rows are
 * divided by their exchange rate before being kept. Problems found while reading are reported as
 * Warnings.
 */
using System.Globalization;
using System.Text;

namespace Solvedex.Application.Sunat;

/// <summary>
/// Interpreta los archivos «Propuesta» que entrega la SUNAT (Registros de compras y ventas con separador |):
/// encabezado, separador, columnas de importe y la conversión a la moneda original cuando el comprobante
/// viene en dólares.
/// </summary>
public static class SireProposalParser
{
    public static SireProposalParseResult Parse(string content, SireBook book)
    {
        var result = new SireProposalParseResult();
        // CRLF and lone CR both become LF before splitting, so files from any platform split the
        // same way; lines that are only whitespace are dropped here, so blank lines never count as
        // rows or as the header.
        var lines = content.Replace("\r\n", "\n").Replace('\r', '\n')
            .Split('\n')
            .Where(l => l.Trim().Length > 0)
            .ToList();
        // An empty result with only a warning is returned, with HeaderDetected left at its
        // default.
        if (lines.Count == 0)
        {
            result.Warnings.Add("El archivo de la propuesta está vacío (SUNAT no tiene comprobantes para ese periodo).");
            return result;
        }

        // Both the separator and the header test come from the first line only, so a first line
        // that is odd decides how the whole file is read.
        var separator = DetectSeparator(lines[0]);
        var headerCells = SplitLine(lines[0], separator);
        // The first line counts as a header only if some cell contains "fecha" and some cell
        // contains "serie" after normalization, e.g. "Fecha de emisión" and "Serie del CDP".
        bool headerDetected = headerCells.Any(c => Normalize(c).Contains("fecha"))
            && headerCells.Any(c => Normalize(c).Contains("serie"));
        result.HeaderDetected = headerDetected;
        // Without a header, positions come from the fixed column order of the chosen book, so a
        // file whose columns are in another order is read into the wrong fields.
        var columns = headerDetected
            ? headerCells.ToArray()
            : (book == SireBook.Ventas ? DefaultVentasHeader : DefaultComprasHeader);
        if (!headerDetected)
            result.Warnings.Add("El archivo no trae encabezado: se leyó con el orden de columnas del manual de SUNAT. Revisa unos cuantos comprobantes a mano.");

        var map = ColumnMap.Build(columns);
        // Without type, series and number a row cannot be identified, so parsing stops with zero
        // rows and lists the columns that were read, to help with diagnosis.
        if (map.Serie < 0 || map.Numero < 0 || map.TipoCp < 0)
        {
            result.Warnings.Add("No se encontraron las columnas de tipo, serie y número del comprobante. Columnas leídas: "
                + string.Join(" | ", columns));
            return result;
        }
        // A missing total only warns: rows are still read, and Total becomes 0 because Cell
        // returns an empty string for index -1.
        if (map.Total < 0)
            result.Warnings.Add("No se encontró la columna «Total CP»: los importes no se podrán comparar.");

        // When the first line was taken as a header it is skipped; otherwise it is data and is
        // read as the first row.
        for (int i = headerDetected ? 1 : 0; i < lines.Count; i++)
        {
            var cells = SplitLine(lines[i], separator);
            // Lines with fewer than five cells, such as a stray note line, are skipped without a
            // warning.
            if (cells.Count < 5)
                continue;
            var row = new SireProposalRow
            {
                RawLine = lines[i],
                Periodo = Cell(cells, map.Periodo),
                Car = Cell(cells, map.Car),
                FechaEmision = ParseDate(Cell(cells, map.FechaEmision)),
                TipoCp = NormalizeTipo(Cell(cells, map.TipoCp)),
                Serie = Cell(cells, map.Serie).ToUpperInvariant(),
                Numero = Cell(cells, map.Numero),
                TipoDocIdentidad = Cell(cells, map.TipoDocIdentidad),
                NroDocIdentidad = Cell(cells, map.NroDocIdentidad),
                RazonSocial = Cell(cells, map.RazonSocial),
                Total = ParseAmount(Cell(cells, map.Total)),
                Moneda = Cell(cells, map.Moneda).ToUpperInvariant(),
                TipoCambio = map.TipoCambio >= 0 && Cell(cells, map.TipoCambio).Length > 0
                    ? ParseAmount(Cell(cells, map.TipoCambio)) : null,
            };
            // The document type is only inferred when the file leaves it blank; a value given in
            // the file is kept as is.
            if (string.IsNullOrWhiteSpace(row.TipoDocIdentidad))
                row.TipoDocIdentidad = InferTipoDocIdentidad(row.NroDocIdentidad);
            row.FechaVencimiento = ParseDate(Cell(cells, map.FechaVencimiento));
            row.Exportacion = Amount(cells, map.Exportacion);
            row.Exonerado = Amount(cells, map.Exonerado);
            row.Inafecto = Amount(cells, map.Inafecto);
            row.Isc = Amount(cells, map.Isc);
            row.Icbper = Amount(cells, map.Icbper);
            row.OtrosTributos = Amount(cells, map.OtrosTributos);
            row.NoGravado = Amount(cells, map.NoGravado);
            row.RefFecha = ParseDate(Cell(cells, map.RefFecha));
            row.RefTipo = NormalizeTipo(Cell(cells, map.RefTipo));
            row.RefSerie = Cell(cells, map.RefSerie).ToUpperInvariant();
            row.RefNumero = Cell(cells, map.RefNumero);
            row.EstadoComprobante = Cell(cells, map.EstadoComprobante);
            row.Detraccion = Cell(cells, map.Detraccion);
            row.BaseDg = Amount(cells, map.BaseDg);
            row.IgvDg = Amount(cells, map.IgvDg);
            row.BaseDgng = Amount(cells, map.BaseDgng);
            row.IgvDgng = Amount(cells, map.IgvDgng);
            row.BaseDng = Amount(cells, map.BaseDng);
            row.IgvDng = Amount(cells, map.IgvDng);
            row.NroFinal = Cell(cells, map.NroFinal);
            row.Anio = Cell(cells, map.Anio);
            row.BiGravada = Amount(cells, map.BiGravada);
            row.IgvIpm = Amount(cells, map.IgvIpm);
            row.DsctoBi = Amount(cells, map.DsctoBi);
            row.DsctoIgv = Amount(cells, map.DsctoIgv);
            row.BiIvap = Amount(cells, map.BiIvap);
            row.Ivap = Amount(cells, map.Ivap);
            // IGV is the sum of every IGV-like column minus the IGV discount columns; e.g. IGV /
            // IPM 18.00, IVAP 0 and Dscto IGV / IPM 2.00 give 16.00. This is separate from the
            // single-column IgvIpm value.
            row.Igv = map.IgvColumns.Sum(c => ParseAmount(Cell(cells, c))) - map.IgvDiscountColumns.Sum(c => ParseAmount(Cell(cells, c)));
            // Base is built the same way; in the default sales order "BI Gravada" and "BI Grav
            // IVAP" are both added, and "Dscto BI" is subtracted.
            row.BaseImponible = map.BaseColumns.Sum(c => ParseAmount(Cell(cells, c))) - map.BaseDiscountColumns.Sum(c => ParseAmount(Cell(cells, c)));
            // The row is fully built before this check, but rows with neither series nor number
            // are dropped as non-documents.
            if (row.Serie.Length == 0 && row.Numero.Length == 0)
                continue;
            // Amounts are converted before the row is stored, so every row in Rows holds amounts
            // in its own currency.
            ToOriginalCurrency(row);
            result.Rows.Add(row);
        }
        return result;
    }

    /// <summary>
    /// Si el comprobante está en dólares y trae tipo de cambio, cada importe se lleva a la moneda original
    /// dividiendo por el tipo de cambio (redondeo a dos decimales).
    /// </summary>
    public static void ToOriginalCurrency(SireProposalRow row)
    {
        // The pattern "is not > 0m" also catches a null exchange rate, so rows without a rate,
        // with a zero or negative rate, or in any currency other than USD are left untouched.
        if (SireComparer.NormalizeCurrency(row.Moneda) != "USD" || row.TipoCambio is not > 0m)
            return;
        decimal tc = row.TipoCambio!.Value;
        // Zero stays exactly zero; other values are divided and rounded to cents with halves going
        // away from zero, e.g. 375.00 / 3.75 = 100.00 and 100.00 / 3.70 = 27.027… → 27.03.
        decimal D(decimal soles) => soles == 0 ? 0 : Math.Round(soles / tc, 2, MidpointRounding.AwayFromZero);
        // Each field is divided in place, so calling this twice on one row would divide twice;
        // Parse calls it once per kept row.
        row.Total = D(row.Total);
        row.BaseImponible = D(row.BaseImponible);
        row.Igv = D(row.Igv);
        row.Exportacion = D(row.Exportacion);
        row.Exonerado = D(row.Exonerado);
        row.Inafecto = D(row.Inafecto);
        row.Isc = D(row.Isc);
        row.Icbper = D(row.Icbper);
        row.OtrosTributos = D(row.OtrosTributos);
        row.NoGravado = D(row.NoGravado);
        row.BaseDg = D(row.BaseDg);
        row.IgvDg = D(row.IgvDg);
        row.BaseDgng = D(row.BaseDgng);
        row.IgvDgng = D(row.IgvDgng);
        row.BaseDng = D(row.BaseDng);
        row.IgvDng = D(row.IgvDng);
        row.BiGravada = D(row.BiGravada);
        row.IgvIpm = D(row.IgvIpm);
        row.DsctoBi = D(row.DsctoBi);
        row.DsctoIgv = D(row.DsctoIgv);
        row.BiIvap = D(row.BiIvap);
        row.Ivap = D(row.Ivap);
    }

    /// <summary>Minúsculas, sin tildes, separadores → espacio.</summary>
    public static string Normalize(string value)
    {
        // FormD splits accented letters into a base letter plus a combining mark, which the loop
        // then drops, so "emisión" becomes "emision" and "Año" becomes "ano".
        string text = value.Trim().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(text.Length);
        // Starting as true stops leading punctuation from producing a leading space; runs of
        // non-alphanumerics collapse into one space, e.g. "IGV / IPM" → "igv ipm".
        bool lastSpace = true;
        foreach (char ch in text)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
                continue;
            if (char.IsLetterOrDigit(ch))
            {
                sb.Append(char.ToLowerInvariant(ch));
                lastSpace = false;
            }
            else if (!lastSpace)
            {
                sb.Append(' ');
                lastSpace = true;
            }
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// La Propuesta menciona algunas veces el tipo de documento de identidad (6 RUC, 1 DNI,
    /// 4 carnet extranjería, 7 pasaporte) y otras no. Cuando falta, se adivina por el número.
    /// </summary>
    public static string InferTipoDocIdentidad(string numero)
    {
        // The checks run in order and the first match wins. For example, "20123456789" gives "6",
        // an 11-digit number with any other prefix falls to the 9–12 digit rule and gives "4", and
        // "12345678" gives "1".
        string doc = numero.Trim();
        if (doc.Length == 0)
            return string.Empty;
        bool allDigits = doc.All(char.IsDigit);
        if (allDigits && doc.Length == 11 && (doc.StartsWith("10") || doc.StartsWith("15") || doc.StartsWith("16")
                                              || doc.StartsWith("17") || doc.StartsWith("20")))
            return "6";
        if (allDigits && doc.Length == 8)
            return "1";
        if (allDigits && doc.Length is >= 9 and <= 12)
            return "4";
        // Any letter, even mixed with digits, gives "7"; a 7-digit or 13-digit number, or one with
        // only digits and punctuation, gives an empty string.
        if (doc.Any(char.IsLetter))
            return "7"; // pasaporte
        return string.Empty;
    }

    /// <summary>Las series solo numéricas se comparan sin ceros a la izquierda («0001» → «1»).</summary>
    public static string NormalizeSerie(string serie)
    {
        string s = serie.Trim().ToUpperInvariant();
        if (s.Length == 0 || !s.All(char.IsDigit))
            return s;
        // Only all-digit series are trimmed, so "F001" stays "F001"; a series of only zeros keeps
        // a single "0".
        string trimmed = s.TrimStart('0');
        return trimmed.Length == 0 ? "0" : trimmed;
    }

    public static string NormalizeTipo(string tipo)
    {
        string t = tipo.Trim();
        // Only a single digit is padded, so "01", "1A" or "07" pass through unchanged after
        // trimming.
        return t.Length == 1 && char.IsDigit(t[0]) ? "0" + t : t; // «1» → «01»
    }

    /// <summary>El número se compara solo con letras y dígitos y sin ceros a la izquierda («00006815» → «6815»).</summary>
    public static string NormalizeNumero(string numero)
    {
        // Dashes, spaces and other symbols are removed before the leading zeros are trimmed, so
        // "0000-123" → "123". Zeros are only removed at the start, so "E00012" keeps its zeros.
        string alnum = new string(numero.Trim().Where(char.IsLetterOrDigit).ToArray());
        string digits = alnum.TrimStart('0');
        // All zeros gives "0", while an input with no letters or digits at all gives an empty
        // string.
        return digits.Length == 0 && alnum.Length > 0 ? "0" : digits;
    }

    /// <summary>
    /// Importe en forma decimal. Si trae los dos separadores, la coma es de miles (<c>1,263,288.50</c>);
    /// si trae solo coma, la coma es el separador decimal.
    /// </summary>
    public static decimal ParseAmount(string value)
    {
        string s = value.Trim().Replace(" ", string.Empty);
        if (s.Length == 0)
            return 0;
        // With both separators, commas are treated as thousands marks; with only a comma, it is
        // always treated as the decimal mark, so "1,263" is read as 1.263 and "12,50" as 12.50.
        if (s.Contains('.') && s.Contains(','))
            s = s.Replace(",", string.Empty);
        else if (s.Contains(',') && !s.Contains('.'))
            s = s.Replace(',', '.');
        // Text that still does not parse returns 0, so a bad amount cannot be told apart from a
        // real zero.
        return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) ? amount : 0;
    }

    public static DateTime? ParseDate(string value)
    {
        string s = value.Trim();
        if (s.Length == 0) return null;
        // The formats are tried against the whole value with the invariant culture; "d/M/yyyy"
        // also accepts single-digit day and month such as "5/3/2024", and a value matching none of
        // them returns null.
        string[] formats = { "dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd", "dd-MM-yyyy", "yyyyMMdd" };
        return DateTime.TryParseExact(s, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.Date : null;
    }

    // ------------------------------------------------------------------ csv util

    private static char DetectSeparator(string firstLine)
    {
        int pipes = firstLine.Count(c => c == '|');
        int commas = firstLine.Count(c => c == ',');
        int semis = firstLine.Count(c => c == ';');
        // Ties go to the pipe, then to the comma over the semicolon, so a first line with no
        // separators at all is split on '|'.
        if (pipes >= commas && pipes >= semis) return '|';
        return commas >= semis ? ',' : ';';
    }

    /// <summary>
    /// Quotes are removed from the output and only toggle quoted mode; inside quotes a doubled
    /// quote yields one literal quote and the separator is kept as text, e.g. a|"b|c"| → ["a",
    /// "b|c", ""].
    /// </summary>
    private static List<string> SplitLine(string line, char separator)
    {
        var result = new List<string>();
        var sb = new StringBuilder();
        bool inQuotes = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '"')
            {
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; continue; }
                inQuotes = !inQuotes;
                continue;
            }
            if (c == separator && !inQuotes)
            {
                result.Add(sb.ToString().Trim());
                sb.Clear();
                continue;
            }
            sb.Append(c);
        }
        // The last cell is always added, so a trailing separator gives a trailing empty cell and
        // an empty line gives one empty cell.
        result.Add(sb.ToString().Trim());
        return result;
    }

    private static decimal Amount(IReadOnlyList<string> cells, int index) =>
        index < 0 ? 0 : ParseAmount(Cell(cells, index));

    /// <summary>
    /// An out-of-range index gives an empty string, so short rows read missing trailing columns as
    /// blank or 0 instead of failing.
    /// </summary>
    private static string Cell(IReadOnlyList<string> cells, int index) =>
        index < 0 || index >= cells.Count ? string.Empty : cells[index].Trim();

    // Orden de columnas del manual de SUNAT, para los archivos que llegan sin encabezado.
    private static readonly string[] DefaultVentasHeader =
    {
        "RUC", "Apellidos y Nombres o Razón social", "Periodo", "CAR SUNAT", "Fecha de emisión", "Fecha Vcto/Pago",
        "Tipo CP/Doc.", "Serie del CDP", "Nro CP o Doc. Nro Inicial (Rango)", "Nro Final (Rango)",
        "Tipo Doc Identidad", "Nro Doc Identidad", "Apellidos Nombres/ Razón Social",
        "Valor Facturado Exportación", "BI Gravada", "Dscto BI", "IGV / IPM", "Dscto IGV / IPM",
        "Mto Exonerado", "Mto Inafecto", "ISC", "BI Grav IVAP", "IVAP", "ICBPER", "Otros Tributos", "Total CP",
        "Moneda", "Tipo Cambio",
    };

    /// <summary>
    /// The purchases order has "Año" before the document number and three BI/IGV pairs (DG, DGNG,
    /// DNG), and it has no discount or IVAP columns.
    /// </summary>
    private static readonly string[] DefaultComprasHeader =
    {
        "RUC", "Apellidos y Nombres o Razón social", "Periodo", "CAR SUNAT", "Fecha de emisión", "Fecha Vcto/Pago",
        "Tipo CP/Doc.", "Serie del CDP", "Año", "Nro CP o Doc. Nro Inicial (Rango)", "Nro Final (Rango)",
        "Tipo Doc Identidad", "Nro Doc Identidad", "Apellidos Nombres/ Razón Social",
        "BI Gravado DG", "IGV / IPM DG", "BI Gravado DGNG", "IGV / IPM DGNG", "BI Gravado DNG", "IGV / IPM DNG",
        "Valor Adq. NG", "ISC", "ICBPER", "Otros Trib/ Cargos", "Total CP", "Moneda", "Tipo de Cambio",
    };

    /// <summary>
    /// Each index is -1 until its header is found, and -1 is what Cell and Amount read as an empty
    /// value; the four lists collect every matching column for the IGV and base sums.
    /// </summary>
    private sealed class ColumnMap
    {
        public int Periodo = -1, Car = -1, FechaEmision = -1, TipoCp = -1, Serie = -1, Numero = -1;
        public int TipoDocIdentidad = -1, NroDocIdentidad = -1, RazonSocial = -1, Total = -1, Moneda = -1, TipoCambio = -1;
        public int FechaVencimiento = -1, Exportacion = -1, Exonerado = -1, Inafecto = -1, Isc = -1, Icbper = -1;
        public int OtrosTributos = -1, NoGravado = -1;
        public int RefFecha = -1, RefTipo = -1, RefSerie = -1, RefNumero = -1, EstadoComprobante = -1;
        public int Detraccion = -1, BaseDg = -1, IgvDg = -1, BaseDgng = -1, IgvDgng = -1, BaseDng = -1, IgvDng = -1;
        public int NroFinal = -1, Anio = -1;
        public int BiGravada = -1, IgvIpm = -1, DsctoBi = -1, DsctoIgv = -1;
        public int BiIvap = -1, Ivap = -1;
        public readonly List<int> IgvColumns = new();
        public readonly List<int> IgvDiscountColumns = new();
        public readonly List<int> BaseColumns = new();
        public readonly List<int> BaseDiscountColumns = new();

        public static ColumnMap Build(IReadOnlyList<string> header)
        {
            var map = new ColumnMap();
            var n = header.Select(Normalize).ToList();
            // Find returns the first normalized header at or after "from" that meets the test, so
            // duplicate headers always resolve to the leftmost one.
            int Find(Func<string, bool> predicate, int from = 0)
            {
                for (int i = from; i < n.Count; i++)
                    if (predicate(n[i])) return i;
                return -1;
            }
            map.Periodo = Find(c => c == "periodo");
            map.Car = Find(c => c.StartsWith("car sunat") || c == "car");
            map.FechaEmision = Find(c => c.StartsWith("fecha de emision") || c.StartsWith("fecha emision"));
            map.TipoCp = Find(c => c.StartsWith("tipo cp") || c.StartsWith("tipo de cp") || c.StartsWith("tipo comprobante"));
            map.Serie = Find(c => c.StartsWith("serie del cdp") || c.StartsWith("serie cdp") || c == "serie");
            map.Numero = Find(c => c.StartsWith("nro cp") || c.StartsWith("numero cp") || c.StartsWith("nro del cdp") || c.StartsWith("nro inicial"));
            map.TipoDocIdentidad = Find(c => c.StartsWith("tipo doc identidad") || c.StartsWith("tipo de documento de identidad"));
            map.NroDocIdentidad = Find(c => c.StartsWith("nro doc identidad") || c.StartsWith("numero de documento de identidad"));
            // The name column is taken right after the document number when it mentions "razon" or
            // "nombres". Otherwise the search starts at the document-number column. This means the
            // earlier "Apellidos y Nombres o Razón social" column of the default headers is never
            // chosen when a document-number column exists.
            map.RazonSocial = map.NroDocIdentidad >= 0 && map.NroDocIdentidad + 1 < n.Count
                && (n[map.NroDocIdentidad + 1].Contains("razon") || n[map.NroDocIdentidad + 1].Contains("nombres"))
                ? map.NroDocIdentidad + 1
                : Find(c => c.Contains("razon"), Math.Max(0, map.NroDocIdentidad));
            map.Total = Find(c => c == "total cp" || c.StartsWith("total cp") || c == "importe total" || c == "total");
            map.Moneda = Find(c => c == "moneda" || c.StartsWith("moneda"));
            map.TipoCambio = Find(c => c.StartsWith("tipo cambio") || c.StartsWith("tipo de cambio"));
            map.FechaVencimiento = Find(c => c.StartsWith("fecha vcto") || c.StartsWith("fecha de vencimiento") || c.StartsWith("fecha vencimiento"));
            // Export columns whose header mentions "fob" are left out, so a FOB export value is
            // not taken as the invoiced export amount.
            map.Exportacion = Find(c => c.Contains("exportacion") && !c.Contains("fob"));
            map.Exonerado = Find(c => c.Contains("exonerado"));
            map.Inafecto = Find(c => c.Contains("inafecto"));
            map.Isc = Find(c => c == "isc");
            map.Icbper = Find(c => c == "icbper");
            map.OtrosTributos = Find(c => c.StartsWith("otros trib"));
            map.NoGravado = Find(c => c.StartsWith("valor adq"));
            // The four reference fields only match headers containing "modificado"; the default
            // headers have none, so they stay empty for headerless files.
            map.RefFecha = Find(c => c.StartsWith("fecha") && c.Contains("modificado"));
            map.RefTipo = Find(c => c.StartsWith("tipo") && c.Contains("modificado"));
            map.RefSerie = Find(c => c.StartsWith("serie") && c.Contains("modificado"));
            map.RefNumero = Find(c => (c.StartsWith("nro") || c.StartsWith("numero")) && c.Contains("modificado"));
            map.EstadoComprobante = Find(c => c.StartsWith("est comp") || c == "estado" || c.StartsWith("estado del comprobante"));
            map.Detraccion = Find(c => c == "detraccion" || c.StartsWith("detraccion"));
            // The leading space in " dg", " dgng" and " dng" keeps the three groups apart, since
            // "bi gravado dgng" ends with " dgng" but not with " dg" or " dng".
            map.BaseDg = Find(c => c.StartsWith("bi grav") && c.EndsWith(" dg"));
            map.IgvDg = Find(c => c.StartsWith("igv") && c.EndsWith(" dg"));
            map.BaseDgng = Find(c => c.StartsWith("bi grav") && c.EndsWith(" dgng"));
            map.IgvDgng = Find(c => c.StartsWith("igv") && c.EndsWith(" dgng"));
            map.BaseDng = Find(c => c.StartsWith("bi grav") && c.EndsWith(" dng"));
            map.IgvDng = Find(c => c.StartsWith("igv") && c.EndsWith(" dng"));
            map.NroFinal = Find(c => c.StartsWith("nro final") || c.StartsWith("numero final"));
            // "ano" is the normalized form of "Año", because the tilde is removed in Normalize.
            map.Anio = Find(c => c == "ano" || c.StartsWith("ano de emision"));
            map.BiGravada = Find(c => c == "bi gravada" || c == "base imponible gravada");
            // Exact matches only, so "igv ipm dg" and the other purchase IGV columns do not fill
            // this field.
            map.IgvIpm = Find(c => c == "igv ipm" || c == "igv");
            map.DsctoBi = Find(c => c.StartsWith("dscto bi"));
            map.DsctoIgv = Find(c => c.StartsWith("dscto igv"));
            map.BiIvap = Find(c => c.StartsWith("bi grav ivap") || c.StartsWith("bi gravada ivap"));
            map.Ivap = Find(c => c == "ivap");
            // El IGV y la base imponible son la suma de todas sus columnas, menos las de descuento.
            for (int i = 0; i < n.Count; i++)
            {
                string h = n[i];
                // The else-if chain puts each column in at most one list. "igv ipm dg" and "ivap"
                // count as IGV, while a header starting "ivap bi" does not. "bi grav ivap" starts
                // with "bi grav" and so is added to the base.
                if (h.StartsWith("igv") || (h.StartsWith("ivap") && !h.StartsWith("ivap bi")))
                    map.IgvColumns.Add(i);
                else if (h.StartsWith("dscto igv"))
                    map.IgvDiscountColumns.Add(i);
                else if (h.StartsWith("bi grav"))
                    map.BaseColumns.Add(i);
                else if (h.StartsWith("dscto bi"))
                    map.BaseDiscountColumns.Add(i);
            }
            return map;
        }
    }
}
