using System.Globalization;
using System.Text;

namespace Solvedex.Application.Utilities.FenrinoWrite;

/// <summary>
/// Pure validation and de-duplication rules for writing vouchers into a Fenrino database.
/// Everything here is agnostic about SQL: the decisions are unit-testable without a database
/// and shared by the preview and the actual write.
/// </summary>
public static class FenrinoWritePlanner
{
    /// <summary>
    /// Largest difference between the Debe and Haber totals of a voucher that is still
    /// accepted as balanced.
    /// </summary>
    public const decimal BalanceTolerance = 0.005m;

    public static readonly decimal[] IgvRates = [0.18m, 0.105m, 0.10m];

    public static List<string> Validate(FenrinoVoucherToWrite voucher)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(voucher.Origen))
            errors.Add("no tiene origen de FENRINO");
        if (!IsValidMonth(voucher.Mes))
            errors.Add($"el mes «{voucher.Mes}» no es válido");
        if (voucher.Lines.Count == 0)
            errors.Add("no tiene líneas");
        if (voucher.Lines.Any(l => string.IsNullOrWhiteSpace(l.Cuenta)))
            errors.Add("tiene líneas sin cuenta");
        if (voucher.Lines.Any(l => l.Debe < 0m || l.Haber < 0m))
            errors.Add("tiene importes negativos en el Debe o el Haber");
        // Cuenta, Rut, CentroCosto and Presupuesto are trimmed without a null guard, so the line
        // must always supply them; Numero and Doc may be null.
        if (voucher.Lines.Any(l => l.Cuenta.Trim().Length > 10))
            errors.Add("tiene una cuenta de más de 10 caracteres");
        if (voucher.Lines.Any(l => (l.Numero ?? string.Empty).Trim().Length > 40))
            errors.Add("tiene un número de documento de más de 40 caracteres");
        if (voucher.Lines.Any(l => l.Rut.Trim().Length > 15))
            errors.Add("tiene un RUC/código de más de 15 caracteres");
        if (voucher.Lines.Any(l => l.CentroCosto.Trim().Length > 10))
            errors.Add("tiene un centro de costo de más de 10 caracteres");
        if (voucher.Lines.Any(l => l.Presupuesto.Trim().Length > 10))
            errors.Add("tiene una partida de presupuesto de más de 10 caracteres");
        if (voucher.Lines.Any(l => (l.Doc ?? string.Empty).Trim().Length > 2))
            errors.Add("tiene un tipo de documento de más de 2 caracteres");

        var debe = voucher.Lines.Sum(l => Math.Round(l.Debe, 2));
        var haber = voucher.Lines.Sum(l => Math.Round(l.Haber, 2));
        // Lines are rounded to cents before summing, so the totals compare what is actually
        // written; the tolerance absorbs only a fraction of a cent.
        if (Math.Abs(debe - haber) > BalanceTolerance)
            errors.Add($"no cuadra (Debe {debe.ToString("N2", CultureInfo.InvariantCulture)} ≠ Haber {haber.ToString("N2", CultureInfo.InvariantCulture)})");

        return errors;
    }

    /// <summary>
    /// Accepts "00" through "13"; both digits are required, so "1" or " 1" fail.
    /// </summary>
    public static bool IsValidMonth(string? mes)
        => mes is { Length: 2 }
           && mes.All(char.IsAsciiDigit)
           && int.Parse(mes, CultureInfo.InvariantCulture) <= 13;

    /// <summary>
    /// Example: " 5" becomes "05"; values already two or more characters long are only trimmed.
    /// </summary>
    public static string NormalizeOrigin(string origin)
        => origin.Trim().PadLeft(2, '0');

    /// <summary>
    /// Fenrino SQL sometimes returns string columns with char padding or an invisible control
    /// character. That text must not participate in duplicate keys or be written back into a
    /// new maintenance voucher: it makes Fenrino treat identical lines as different ones.
    /// </summary>
    public static string CleanText(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        var result = new StringBuilder(text.Length);
        // Starting as if after a separator drops leading separators, so the result never begins
        // with a blank.
        var previousWasSeparator = true;
        foreach (var raw in text)
        {
            // Accented letters other than Ñ/ñ are reduced to their base letter by taking the first
            // character of their decomposed form; Ñ and ñ are kept as they are.
            var character = raw == 'Ñ' || raw == 'ñ'
                ? raw
                : raw > 127 && !char.IsSurrogate(raw)
                    ? raw.ToString().Normalize(NormalizationForm.FormD) is [var normalized, ..]
                        ? normalized
                        : raw
                    : raw;

            // Any other character, including non-ASCII letters that do not decompose to ASCII,
            // counts as a separator.
            if (character is 'Ñ' or 'ñ' || (character <= 127 && char.IsLetterOrDigit(character)) || character is ',' or '-' or '.' or '/')
            {
                result.Append(character);
                previousWasSeparator = false;
            }
            else if (!previousWasSeparator)
            {
                // Runs of any other characters collapse into one blank.
                result.Append(' ');
                previousWasSeparator = true;
            }
        }

        // A trailing run can still leave one blank at the end; Trim removes it.
        return result.ToString().Trim();
    }

    /// <summary>
    /// "0000" is the shared placeholder for a missing document number, so blank and missing numbers
    /// produce the same key.
    /// </summary>
    public static string NumeroOrDefault(string? numero)
        => string.IsNullOrWhiteSpace(numero) ? "0000" : numero.Trim();

    /// <summary>
    /// The key of one voucher line on the write side. It identifies "the same movement" for
    /// the duplicate detection: a missing document number becomes "0000" and the glosa is
    /// compared cleaned and cut to 60 characters.
    /// </summary>
    public static string LineKey(string origen, string mes, string cuenta, decimal debe, decimal haber, string? numero, string rut, string? glosa)
        => string.Join('|',
            NormalizeOrigin(origen),
            mes.Trim(),
            cuenta.Trim().ToUpperInvariant(),
            Math.Round(debe, 2).ToString("0.00", CultureInfo.InvariantCulture),
            Math.Round(haber, 2).ToString("0.00", CultureInfo.InvariantCulture),
            NumeroOrDefault(numero).ToUpperInvariant(),
            rut.Trim().ToUpperInvariant(),
            Glosa60(CleanText(glosa)).ToUpperInvariant());

    public static string LineKey(FenrinoVoucherToWrite voucher, FenrinoLineToWrite line)
        => LineKey(voucher.Origen, voucher.Mes, line.Cuenta, line.Debe, line.Haber, line.Numero, line.Rut, line.Glosa);

    private static string Glosa60(string glosa)
    {
        var value = (glosa ?? string.Empty).Trim();
        // The final TrimEnd keeps a cut that lands on a blank from differing from an uncut text.
        return (value.Length > 60 ? value[..60] : value).TrimEnd();
    }

    /// <summary>
    /// The marker of ONE source document, built from the book, party, document type and
    /// number of the first line that carries a <see cref="FenrinoLineToWrite.Libro"/>:
    /// null for vouchers that never said which book they came from.
    /// </summary>
    public static string? RegistroKey(FenrinoVoucherToWrite voucher)
    {
        var line = voucher.Lines.FirstOrDefault(l => !string.IsNullOrWhiteSpace(l.Libro));
        // Only the first line with a book is used; later lines with other books or documents do
        // not change the key.
        return line is null ? null : RegistroKey(line.Libro!, line.Rut, line.Doc, line.Numero);
    }

    public static string RegistroKey(string libro, string rut, string? doc, string? numero)
        => string.Join('|',
            libro.Trim().ToUpperInvariant(),
            rut.Trim().ToUpperInvariant(),
            NoLeadingZeros((doc ?? string.Empty).Trim()).ToUpperInvariant(),
            NormalizeDocumentNumber(NumeroOrDefault(numero)).ToUpperInvariant());

    private static string NoLeadingZeros(string value)
    {
        var trimmed = value.TrimStart('0');
        // An all-zero value keeps a single "0" so it does not become empty. Example: "000" gives
        // "0", "0012" gives "12", and "" stays "".
        return trimmed.Length == 0 && value.Length > 0 ? "0" : trimmed;
    }

    /// <summary>
    /// Canonical document number for comparisons: whitespace removed and leading zeros
    /// removed from the part after the first dash, or from the whole number when it has none.
    /// </summary>
    public static string NormalizeDocumentNumber(string numero)
    {
        // Example: "F001 - 000123" becomes "F001-123"; only the part after the first dash loses
        // its leading zeros, so the series "F001" is kept.
        var compact = new string(numero.Where(ch => !char.IsWhiteSpace(ch)).ToArray());
        var dash = compact.IndexOf('-');
        return dash < 0
            ? NoLeadingZeros(compact)
            : compact[..dash] + "-" + NoLeadingZeros(compact[(dash + 1)..]);
    }

    /// <summary>
    /// The key of the same movement without the glosa and with the document number in its
    /// canonical form (<see cref="NormalizeDocumentNumber"/>).
    /// </summary>
    public static string LineKeyNoGlosa(string origen, string mes, string cuenta, decimal debe, decimal haber, string? numero, string rut)
        => string.Join('|',
            "NG",
            NormalizeOrigin(origen),
            mes.Trim(),
            cuenta.Trim().ToUpperInvariant(),
            Math.Round(debe, 2).ToString("0.00", CultureInfo.InvariantCulture),
            Math.Round(haber, 2).ToString("0.00", CultureInfo.InvariantCulture),
            NormalizeDocumentNumber(NumeroOrDefault(numero)).ToUpperInvariant(),
            rut.Trim().ToUpperInvariant());

    /// <summary>
    /// Whether any line of <paramref name="voucher"/> carries a party and a real document
    /// number. The movement-without-glosa duplicate rule applies only to such vouchers; a
    /// movement without a document (an appropriation, a set-aside, an IGV application) can
    /// legitimately be posted several times in the same month.
    /// </summary>
    public static bool IsDocumentVoucher(FenrinoVoucherToWrite voucher)
        => voucher.Lines.Any(l => !string.IsNullOrWhiteSpace(l.Rut)
                                  && NormalizeDocumentNumber(NumeroOrDefault(l.Numero)) != "0");

    /// <summary>
    /// Splits the prepared vouchers into those to write and those already in the Fenrino
    /// database. Existing keys come with how many times each appears in the Fenrino database,
    /// and each skipped voucher uses up its share of them, so the same voucher sent several
    /// times is only skipped as often as it is stored. Document vouchers are compared without
    /// the glosa (<see cref="LineKeyNoGlosa"/>), the others with it (<see cref="LineKey(FenrinoVoucherToWrite, FenrinoLineToWrite)"/>).
    /// A voucher goes to the skipped list only when ALL its lines already exist; a voucher with
    /// at least one new line is sent whole.
    /// </summary>
    public static (List<FenrinoVoucherToWrite> ToWrite, List<FenrinoVoucherToWrite> Skipped) SplitDuplicatesBySameLines(
        IEnumerable<FenrinoVoucherToWrite> vouchers, Dictionary<string, int> existingLineCounts)
    {
        var write = new List<FenrinoVoucherToWrite>();
        var skipped = new List<FenrinoVoucherToWrite>();

        foreach (var voucher in vouchers)
        {
            // The choice of key kind is per voucher, so existingLineCounts must hold both LineKey
            // and "NG"-prefixed LineKeyNoGlosa entries for the comparison to find matches.
            var byDocument = IsDocumentVoucher(voucher);
            var counts = voucher.Lines
                .GroupBy(l => byDocument
                    ? LineKeyNoGlosa(voucher.Origen, voucher.Mes, l.Cuenta, l.Debe, l.Haber, l.Numero, l.Rut)
                    : LineKey(voucher, l))
                .ToDictionary(g => g.Key, g => g.Count());
            // A voucher is skipped only if every key it needs is stored at least as many times as
            // it occurs here; a voucher with no lines has no keys and is always written rather
            // than vacuously matching.
            var alreadyStored = counts.Count > 0 && counts.All(kv => existingLineCounts.TryGetValue(kv.Key, out var existing) && existing >= kv.Value);
            if (alreadyStored)
            {
                // Consuming the counts makes a second identical voucher in the same batch find
                // fewer stored copies. Example: key stored 1 time, two identical one-line vouchers
                // sent: the first is skipped and drops the count to 0, the second is written.
                foreach (var (key, used) in counts)
                    existingLineCounts[key] -= used;
                skipped.Add(voucher);
            }
            else
            {
                write.Add(voucher);
            }
        }

        return (write, skipped);
    }

    /// <summary>
    /// Document-registro duplicate split: discards a voucher whose registro document is
    /// already stored and a voucher repeated inside the same send.
    /// </summary>
    public static (List<FenrinoVoucherToWrite> ToWrite, List<FenrinoVoucherToWrite> Skipped) SplitDuplicatesByRegistro(
        IEnumerable<FenrinoVoucherToWrite> vouchers, ISet<string> existingRegistroKeys)
    {
        var write = new List<FenrinoVoucherToWrite>();
        var skipped = new List<FenrinoVoucherToWrite>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var voucher in vouchers)
        {
            var key = RegistroKey(voucher);
            // Vouchers without a registro key are always written. The seen set records keys only
            // after checking the stored ones, so the first of a repeated pair is written and later
            // copies are skipped.
            if (key is not null && (existingRegistroKeys.Contains(key) || !seen.Add(key)))
                skipped.Add(voucher);
            else
                write.Add(voucher);
        }

        return (write, skipped);
    }

    /// <summary>
    /// Detects the NETO column of the sales register that holds the taxable base, checked
    /// against the IGV of each sale, and adds the exempt and unaffected columns found by
    /// <see cref="DetectNoGravadas"/>.
    /// </summary>
    /// <param name="samples">Days paid + IGV + raw NETO columns of the sales.</param>
    /// <param name="zeroIgvSamples">NETO columns of the sales without IGV, for the exempt and unaffected columns.</param>
    /// <param name="columnLabels">Header label of each NETO column, when FENRINO could name it.</param>
    public static SalesLayoutDetection DetectSalesLayout(
        IReadOnlyList<(string DiasPagado, decimal Igv, decimal[] Netos)> samples,
        IReadOnlyList<decimal[]>? zeroIgvSamples = null,
        IReadOnlyDictionary<int, string>? columnLabels = null)
    {
        var gravada = DetectGravada(samples);
        var noGravadas = DetectNoGravadas(zeroIgvSamples, columnLabels, gravada.Layout.Gravada);
        // When neither column is found the gravada result is returned unchanged, message included.
        if (noGravadas.Exonerada < 0 && noGravadas.Inafecta < 0)
            return gravada;

        var layout = gravada.Layout;
        return new SalesLayoutDetection
        {
            Layout = new SalesNetoLayout
            {
                Gravada = layout.Gravada,
                NotesNegative = layout.NotesNegative,
                Exportacion = layout.Exportacion,
                Isc = layout.Isc,
                OtrosTributos = layout.OtrosTributos,
                ImpuestoBolsa = layout.ImpuestoBolsa,
                Exonerada = noGravadas.Exonerada >= 0 ? noGravadas.Exonerada : layout.Exonerada,
                Inafecta = noGravadas.Inafecta >= 0 ? noGravadas.Inafecta : layout.Inafecta,
            },
            SampleSize = gravada.SampleSize,
            Mismatch = gravada.Mismatch,
            Message = (gravada.Message + " " + noGravadas.Message).Trim(),
        };
    }

    /// <summary>
    /// Detects the sales NETO columns of sales without IGV: a column that is the only
    /// non-zero one in at least three such sales and whose label names it (exempt or
    /// unaffected, ending in "V"). The gravada column itself never qualifies.
    /// </summary>
    public static (int Exonerada, int Inafecta, string Message) DetectNoGravadas(
        IReadOnlyList<decimal[]>? zeroIgvSamples,
        IReadOnlyDictionary<int, string>? columnLabels,
        int gravadaColumn)
    {
        if (zeroIgvSamples is null || zeroIgvSamples.Count == 0 || columnLabels is null || columnLabels.Count == 0)
            return (SalesNetoLayout.Unknown, SalesNetoLayout.Unknown, string.Empty);

        // Counts, per column, the sales without IGV where that column is the only non-zero one; a
        // sale with zero or several non-zero columns says nothing about which is exempt or
        // unaffected.
        var present = zeroIgvSamples
            .Select(n => Enumerable.Range(0, n.Length).Where(i => n[i] != 0m).ToList())
            .Where(cols => cols.Count == 1)
            .Select(cols => cols[0])
            .GroupBy(col => col)
            .ToDictionary(g => g.Key, g => g.Count());

        int Find(string word)
        {
            foreach (var (column, name) in columnLabels)
            {
                var label = (name ?? string.Empty).Trim().ToUpperInvariant();
                if (label.Length > 0
                    && label.Contains(word, StringComparison.Ordinal)
                    && label.EndsWith("V", StringComparison.Ordinal)
                    && present.GetValueOrDefault(column) >= 3
                    && column != gravadaColumn)
                    return column;
            }

            return SalesNetoLayout.Unknown;
        }

        // Total number of single-column sales, reported in the message; it includes columns that
        // matched no label.
        var sample = present.Values.Sum();
        var exonerada = Find("EXON");
        var inafecta = Find("INAF");
        // Both words can match the same label-bearing column; then it is kept only as exonerada.
        if (inafecta == exonerada)
            inafecta = SalesNetoLayout.Unknown;

        var found = new List<string>();
        if (exonerada >= 0)
            found.Add($"exonerado en {ColumnName(exonerada)} ({present[exonerada]} ventas)");
        if (inafecta >= 0)
            found.Add($"inafecto en {ColumnName(inafecta)} ({present[inafecta]} ventas)");
        var message = found.Count == 0
            ? string.Empty
            : $"Ventas sin IGV comprobadas con {sample} ventas de FENRINO: {string.Join(", ", found)}.";

        return (exonerada, inafecta, message);
    }

    private static SalesLayoutDetection DetectGravada(IReadOnlyList<(string DiasPagado, decimal Igv, decimal[] Netos)> samples)
    {
        // Only sales with IGV and at least one NETO column can show which column is the base;
        // fewer than five leaves Layout at its default.
        var relevant = samples.Where(s => s.Igv != 0m && s.Netos.Length > 0).ToList();
        if (relevant.Count < 5)
        {
            return new SalesLayoutDetection
            {
                SampleSize = relevant.Count,
                Message = "FENRINO todavía no tiene suficientes ventas con IGV para comprobar las columnas del registro: la base imponible va en NETO, como en las bases de FENRINO revisadas. Revisa el registro de ventas en FENRINO después del primer envío.",
            };
        }

        // Rows can have different column counts; sizing by the widest keeps every index in range,
        // and shorter rows simply add nothing to their missing columns.
        var columns = relevant.Max(s => s.Netos.Length);
        var byDays = new int[columns];
        foreach (var sample in relevant)
        {
            for (var i = 0; i < sample.Netos.Length; i++)
            {
                if (IsIgvOf(sample.Igv, sample.Netos[i]))
                    byDays[i]++;
            }
        }

        // Array.IndexOf returns the first column with the highest count, so a tie goes to the
        // lower NETO index.
        var gravada = Array.IndexOf(byDays, byDays.Max());
        // Share of IGV sales whose IGV matches this column at one of the rates. Example: 7 of 10
        // sales match, giving 0.7, which passes the 0.6 threshold below.
        var agreement = (decimal)byDays[gravada] / relevant.Count;
        var contado = relevant.Where(s => s.DiasPagado.Trim() == "07").ToList();
        // Notes are taken as negative only when more than half of the "07" sales carry a negative
        // IGV; an exact half, or no such sales, leaves it false.
        var notesNegative = contado.Count > 0 && contado.Count(s => s.Igv < 0m) * 2 > contado.Count;
        if (agreement < 0.6m)
        {
            return new SalesLayoutDetection
            {
                Layout = new SalesNetoLayout { NotesNegative = notesNegative },
                SampleSize = relevant.Count,
                Mismatch = true,
                Message = $"En esta base de FENRINO la base imponible de las ventas no está en una columna fija (se revisaron {relevant.Count} ventas). " +
                          "Para no dejar mal el registro de ventas, no se graba directo: usa «Exportar a formato Fenrino» e impórtalo desde FENRINO.",
            };
        }

        return new SalesLayoutDetection
        {
            Layout = new SalesNetoLayout { Gravada = gravada, NotesNegative = notesNegative },
            SampleSize = relevant.Count,
            Message = $"Columnas del registro de ventas comprobadas con {relevant.Count} ventas de FENRINO (base imponible en {ColumnName(gravada)}).",
        };
    }

    private static bool IsIgvOf(decimal igv, decimal neto)
    {
        // A zero column would otherwise match any IGV small enough to fall within the tolerance.
        if (neto == 0m)
            return false;

        // The tolerance is 1% of the IGV but never below 0.05. Example: IGV 18.00 on NETO 100.00
        // at 0.18 matches exactly; IGV 2.00 allows up to 0.05 of rounding.
        var tolerance = Math.Max(0.05m, Math.Abs(igv) * 0.01m);
        return IgvRates.Any(rate => Math.Abs(Math.Abs(igv) - (Math.Abs(neto) * rate)) <= tolerance);
    }

    public static string ColumnName(int index)
        => index == 0 ? "NETO" : "NETO" + (index + 1).ToString(CultureInfo.InvariantCulture);
}
