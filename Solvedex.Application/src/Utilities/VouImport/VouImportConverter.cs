/*
 * Converts journal lines from a PLE diary file into vouchers for FENRINO and then into the write
 * model. Convert groups the lines by CUO and hands each group to ConvertVoucher, which drops
 * destination lines, picks the origin, month, date and exchange rate, and fills in parties.
 * ConvertVoucher also validates the voucher against the lookups and, when the subdiario maps to a
 * book, calls ApplyRegistro to fill the purchase or sales register. Convert then sorts the
 * vouchers and numbers them with AssignVoucherNumbers, which depends on that order. ToWrite takes
 * a finished result and keeps only usable vouchers, along with the parties that have to be created
 * first.
 */
using System.Globalization;
using Solvedex.Application.Utilities.FenrinoWrite;

namespace Solvedex.Application.Utilities.VouImport;

/// <summary>
/// Turns an official SUNAT PLE table 5.1 into the conversion model for
/// FENRINO: one header per voucher (grouped by the CUO) and one detail line
/// per line of the entry.
///
/// Voucher numbers continue the sequence already used in FENRINO per
/// origin/month.
/// </summary>
public static class VouImportConverter
{
    /// <summary>Description width in FENRINO.</summary>
    public const int MaxGlosaLength = 60;

    /// <summary>Width of a party's name in FENRINO.</summary>
    public const int MaxRazonSocialLength = 60;

    /// <summary>
    /// The entry's subdiarios (PLE field 4), with what the mapper needs: how
    /// many vouchers and lines, one sample glosa, the most used account
    /// groups (2 digits) and the lines carrying the account the imports
    /// configure as the IGV one.
    /// </summary>
    public static IReadOnlyList<VouSubdiarioInfo> ListSubdiarios(PleDiarioSource source, string igvPrefix = "4011")
    {
        // Grouping ignores case and keeps the first spelling seen as the key. For example,
        // accounts 4011, 4212, 6011 and 4213 give the groups 42 (two lines), 40 and 60, so the
        // list reads "42, 40, 60"; ties keep their first-seen order. A blank igvPrefix gives an
        // IGV count of 0 instead of matching every line.
        return source.Lines.GroupBy(l => l.Subdiario, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => new VouSubdiarioInfo(
                g.Key,
                g.Select(l => l.Cuo).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                g.Count(),
                g.Select(l => GlosaOf(l)).FirstOrDefault(s => s.Length > 0) ?? string.Empty,
                string.Join(", ", g.GroupBy(l => l.Cuenta.Length >= 2 ? l.Cuenta[..2] : l.Cuenta)
                    .OrderByDescending(a => a.Count()).Take(4).Select(a => a.Key)),
                igvPrefix.Trim().Length == 0 ? 0 : g.Count(l => l.Cuenta.StartsWith(igvPrefix.Trim(), StringComparison.Ordinal))))
            .ToList();
    }

    /// <summary>
    /// Is this sequence a destination (automatic) line: its first run of
    /// digits is at or above destinoDesde.
    /// </summary>
    public static bool IsDestino(string secuencia, int destinoDesde)
    {
        // Leading non-digits are skipped and only the first run of digits is read. For example,
        // "M0061" gives 61, which counts as a destination when destinoDesde is 60. A sequence with
        // no digits, or with a run too long for an int, fails TryParse and so counts as not being
        // a destination.
        var digits = new string(secuencia.SkipWhile(c => !char.IsDigit(c)).TakeWhile(char.IsDigit).ToArray());
        return int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
            && number >= destinoDesde;
    }

    /// <summary>
    /// Each CUO in alreadySent is checked before excludedCuos, so a voucher that was already sent
    /// shows that reason even if it is also excluded by hand. Membership in excludedCuos uses the
    /// set's own comparer.
    /// </summary>
    public static VouConversionResult Convert(PleDiarioSource source, VouImportTemplate template,
        FenrinoVouLookups lookups, ISet<string>? excludedCuos = null,
        IReadOnlyDictionary<string, string>? alreadySent = null)
    {
        var result = new VouConversionResult();

        // An empty file gives a result with only this blocking error and no vouchers.
        if (source.Lines.Count == 0)
        {
            result.BlockingErrors.Add("El archivo no tiene líneas de asiento.");
            return result;
        }

        // Being offline does not stop the conversion. It only skips the lookup-based checks and
        // changes where numbering starts, so this warning explains both effects.
        if (!lookups.IsConnected)
        {
            var report = string.IsNullOrWhiteSpace(lookups.ConnectionMessage)
                ? "No hay conexión con FENRINO."
                : lookups.ConnectionMessage;
            result.GeneralWarnings.Add(report +
                $" No se validan cuentas ni tipos de documento, y los vouchers se numeran desde {template.NumeroVoucherInicial} en cada origen y mes.");
        }

        // An ordinal SortedSet lists each unmapped subdiario once, in a stable order, in the
        // warning below.
        var unmapped = new SortedSet<string>(StringComparer.Ordinal);

        // CUOs are grouped ignoring case, so every group has at least one line, which
        // ConvertVoucher relies on.
        foreach (var group in source.Lines.GroupBy(l => l.Cuo, StringComparer.OrdinalIgnoreCase))
        {
            var voucher = ConvertVoucher(group.Key, group.ToList(), template, lookups, unmapped);
            // Skipped destination lines are counted even for vouchers that are dropped on the next
            // line.
            result.SkippedDestinoLines += voucher.SkippedDestinoLines;
            // A voucher made only of destination lines has nothing left to post, so it is left out
            // of the result entirely.
            if (voucher.Lines.Count == 0) continue;

            // Already in FENRINO from a previous import: not re-exported here.
            if (alreadySent != null && alreadySent.TryGetValue(voucher.Cuo, out var sentWhere))
            {
                voucher.IsExcluded = true;
                // The voucher stays in the result so the user can see the reason. Setting
                // IsExcluded is what makes ToWrite skip it.
                voucher.Fail($"Ya se envió a FENRINO ({sentWhere}).");
            }
            else if (excludedCuos is not null && excludedCuos.Contains(voucher.Cuo))
            {
                // Shown with reason, but never written or counted.
                voucher.IsExcluded = true;
                voucher.Fail("Excluido manualmente: no se exporta ni se envía.");
            }

            result.Vouchers.Add(voucher);
        }

        if (unmapped.Count > 0)
        {
            result.GeneralWarnings.Add(
                "Subdiarios sin origen de FENRINO: " + string.Join(", ", unmapped) +
                ". Asígnalos en el paso «Orígenes»; mientras tanto esos asientos quedan con error.");
        }

        if (result.SkippedDestinoLines > 0)
        {
            result.GeneralWarnings.Add(
                $"Se omitieron {result.SkippedDestinoLines} líneas de asientos de destino (FENRINO genera los suyos).");
        }

        // Only the first five unreadable rows are quoted, to keep the message short.
        if (source.SkippedRows.Count > 0)
        {
            result.GeneralWarnings.Add(
                $"{source.SkippedRows.Count} filas del archivo no se pudieron leer: {string.Join(" ", source.SkippedRows.Take(5))}");
        }

        var usdVouchers = result.Vouchers.Count(v => v.HadUsdLines);
        if (usdVouchers > 0)
        {
            result.GeneralWarnings.Add(
                $"{usdVouchers} asientos eran en dólares en el sistema de origen: el PLE trae los importes en soles, así que se graban en soles.");
        }

        // Chronological order per origin and month, so the numbering below
        // follows the ledger.
        var orderedVouchers = result.Vouchers
            .OrderBy(v => v.Origen, StringComparer.Ordinal)
            .ThenBy(v => v.Mes, StringComparer.Ordinal)
            .ThenBy(v => v.Fecha ?? DateTime.MaxValue)
            .ThenBy(v => v.Cuo, StringComparer.Ordinal)
            .ToList();
        // The list is rebuilt in place so callers holding result.Vouchers see the sorted order.
        // Vouchers with no date sort last within their origin and month because of
        // DateTime.MaxValue.
        result.Vouchers.Clear();
        result.Vouchers.AddRange(orderedVouchers);

        // Must run after the sort above, because numbers are handed out in list order.
        AssignVoucherNumbers(result, template, lookups);

        // Only dated vouchers count. The warning fires as soon as two calendar years appear.
        var years = result.Vouchers
            .Where(v => v.Fecha.HasValue).Select(v => v.Fecha!.Value.Year).Distinct().ToList();
        if (years.Count > 1)
        {
            result.GeneralWarnings.Add(
                "El archivo tiene asientos de más de un año (" + string.Join(", ", years.OrderBy(y => y)) +
                "). En FENRINO cada año es una base distinta.");
        }

        return result;
    }

    /// <summary>
    /// The lines list must not be empty. The subdiario and the period come from its first line,
    /// even when that line is later dropped as a destination line.
    /// </summary>
    private static ConvertedVoucher ConvertVoucher(string cuo, List<PleDiarioLine> lines,
        VouImportTemplate template, FenrinoVouLookups lookups, ISet<string> unmapped)
    {
        var first = lines[0];
        var voucher = new ConvertedVoucher { Cuo = cuo, Subdiario = first.Subdiario };

        // The lookup uses the Origins dictionary's own comparer. A missing Libro becomes an empty
        // string, which later means no register is filled.
        if (template.Origins.TryGetValue(voucher.Subdiario, out var mapping)
            && !string.IsNullOrWhiteSpace(mapping.Origen))
        {
            voucher.Origen = FenrinoWritePlanner.NormalizeOrigin(mapping.Origen);
            voucher.Libro = (mapping.Libro ?? string.Empty).Trim().ToUpperInvariant();
        }

        // Destination lines are left out: FENRINO generates its own.
        var kept = new List<PleDiarioLine>();
        foreach (var line in lines)
        {
            // Destination lines are only removed when the template asks for it.
            if (template.OmitirDestinos && IsDestino(line.Secuencia, template.DestinoDesde))
            {
                voucher.SkippedDestinoLines++;
                continue;
            }

            kept.Add(line);
        }

        // Returning here, before the origin check, means an unmapped subdiario is only reported
        // for vouchers that still have lines.
        if (kept.Count == 0) return voucher;

        if (voucher.Origen.Length == 0)
        {
            unmapped.Add(voucher.Subdiario);
            voucher.Fail($"El subdiario {voucher.Subdiario} no tiene origen de FENRINO asignado.");
        }

        // The voucher date is the first non-null accounting date among the kept lines.
        voucher.Fecha = kept.Select(l => l.FechaContable).FirstOrDefault(f => f.HasValue);

        // Mes: opening (A…) sequences go to month 00, closing (C…) ones to
        // 13, the rest to the date's month or, without a date, the period's.
        var seq = kept[0].Secuencia.Trim().ToUpperInvariant();
        // The month comes from the first kept line's sequence. For example, "A0001" gives "00" and
        // "C0001" gives "13". A dated "M" line takes the date's month as two digits, and an
        // undated one takes characters 5–6 of a Periodo of length six or more. If none of these
        // apply, Mes is not set here and the IsValidMonth check below reports it.
        if (seq.StartsWith('A'))
            voucher.Mes = "00";
        else if (seq.StartsWith('C'))
            voucher.Mes = "13";
        else if (voucher.Fecha is { } fecha)
            voucher.Mes = fecha.Month.ToString("00", CultureInfo.InvariantCulture);
        else if (first.Periodo.Length >= 6)
            voucher.Mes = first.Periodo.Substring(4, 2);

        if (voucher.Fecha is null)
            voucher.Fail("No tiene fecha contable.");

        if (!FenrinoWritePlanner.IsValidMonth(voucher.Mes))
            voucher.Fail($"No se pudo determinar el mes contable («{voucher.Mes}»).");

        // Only distinct non-null dates are compared, so lines with no date never cause this
        // warning.
        if (kept.Select(l => l.FechaContable).Where(f => f.HasValue).Distinct().Count() > 1)
            voucher.Warn("Las líneas tienen fechas contables distintas: se usa la primera.");

        // Exchange rate of the voucher's date, 1 when unknown.
        var exchangeRate = voucher.Fecha is { } d && lookups.ExchangeRates.TryGetValue(d, out var rate) && rate > 0
            ? rate
            : 1m;

        // When all lines share a single RUC, a line without its own takes
        // the voucher's one.
        var rucs = kept.Select(Ruc).Where(r => r.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // When lines carry two or more different RUCs, there is no voucher-wide RUC, and lines
        // without one stay without a party.
        var voucherRuc = rucs.Count == 1 ? rucs[0] : string.Empty;
        // The identity document type comes from the first line that carries the shared RUC. It is
        // "0" when there is no shared RUC.
        var voucherDocType = voucherRuc.Length == 0 ? "0"
            : kept.Where(l => Ruc(l) == voucherRuc).Select(l => l.TipoDocIdentidad.Trim()).FirstOrDefault() ?? "0";
        // This first non-empty glosa fills in any line whose own glosa is blank.
        var firstGlosa = kept.Select(l => GlosaOf(l)).FirstOrDefault(g => g.Length > 0) ?? string.Empty;

        foreach (var line in kept)
        {
            // The PLE amounts are in soles; dollar-native lines are only
            // reported.
            if (line.MonedaOrigen is "USD" or "US$" or "D")
                voucher.HadUsdLines = true;

            // The RUC and the document type are inherited together, so a borrowed RUC never pairs
            // with the line's own blank type.
            var lineRuc = Ruc(line);
            var lineDocType = line.TipoDocIdentidad.Trim();
            if (lineRuc.Length == 0 && voucherRuc.Length > 0)
            {
                lineRuc = voucherRuc;
                lineDocType = voucherDocType;
            }

            // Amounts are rounded half away from zero, so 10.005 becomes 10.01. Every line is
            // written in soles ("S") with the voucher's rate. Document and due dates fall back
            // through issue date to accounting date, and the glosa is truncated to MaxGlosaLength.
            var converted = new ConvertedVouLine
            {
                SourceRow = line.SourceRow,
                Secuencia = line.Secuencia,
                Cuenta = line.Cuenta.Trim(),
                Debe = Math.Round(line.Debe, 2, MidpointRounding.AwayFromZero),
                Haber = Math.Round(line.Haber, 2, MidpointRounding.AwayFromZero),
                Moneda = "S",
                TipoCambio = exchangeRate,
                Doc = DocumentType(line.TipoComprobante),
                Numero = DocumentNumber(line.Serie, line.Numero),
                FechaDoc = line.FechaEmision ?? line.FechaContable,
                FechaVencimiento = line.FechaVencimiento ?? line.FechaEmision ?? line.FechaContable,
                Ruc = lineRuc,
                TipoDocIdentidad = lineDocType.Length == 0 ? "0" : lineDocType,
                CentroCosto = line.CentroCosto.Trim(),
                Glosa = Truncate(
                    GlosaOf(line) is { Length: > 0 } lineGlosa ? lineGlosa : firstGlosa,
                    MaxGlosaLength),
            };

            // Party name: FENRINO's, else the resolved one, else taken from
            // the glosa.
            if (converted.Ruc.Length > 0)
            {
                // A name from PartyNames is used as stored, while resolved and glosa-derived names
                // are truncated to MaxRazonSocialLength.
                if (lookups.PartyNames.TryGetValue(converted.Ruc, out var known) && !string.IsNullOrWhiteSpace(known))
                {
                    converted.RazonSocial = known.Trim();
                }
                else if (lookups.ResolvedNames.TryGetValue(converted.Ruc, out var resolved) && !string.IsNullOrWhiteSpace(resolved))
                {
                    converted.RazonSocial = Truncate(resolved.Trim(), MaxRazonSocialLength);
                }
                else
                {
                    // NameFromGlosa is only flagged when the glosa actually gave a non-empty name.
                    // This flag is what produces the warning further down.
                    converted.RazonSocial = Truncate(NameFromGlosa(line), MaxRazonSocialLength);
                    converted.NameFromGlosa = converted.RazonSocial.Length > 0;
                }
            }

            // Negative amounts in the source are moved into the other column.
            if (converted.Debe < 0 || converted.Haber < 0)
            {
                (converted.Debe, converted.Haber) =
                    (Math.Max(converted.Debe, 0) + Math.Max(-converted.Haber, 0),
                     Math.Max(converted.Haber, 0) + Math.Max(-converted.Debe, 0));
            }

            voucher.Lines.Add(converted);
        }

        // The balance check runs on the rounded, swapped amounts with a half-cent tolerance.
        if (Math.Abs(voucher.TotalDebe - voucher.TotalHaber) > 0.005m)
        {
            voucher.Fail($"No cuadra: Debe {voucher.TotalDebe:N2} ≠ Haber {voucher.TotalHaber:N2}.");
        }

        // The account check runs only online and with a loaded chart. Accounts are de-duplicated
        // ignoring case, but Contains uses the Accounts set's own comparer.
        if (lookups.IsConnected && lookups.Accounts.Count > 0)
        {
            var missing = voucher.Lines.Select(l => l.Cuenta)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(c => !lookups.Accounts.Contains(c))
                .ToList();
            if (missing.Count > 0)
                voucher.Fail("Cuenta(s) que no existen en el plan de FENRINO: " + string.Join(", ", missing) + ".");
        }

        if (lookups.IsConnected && lookups.DocumentTypes.Count > 0)
        {
            // "00", the code for "no document", is always accepted.
            var missing = voucher.Lines.Select(l => l.Doc)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(d => d != "00" && !lookups.DocumentTypes.Contains(d))
                .ToList();
            if (missing.Count > 0)
                voucher.Fail("Tipo(s) de documento que no existen en FENRINO: " + string.Join(", ", missing) + ".");
        }

        // RUC unknown to FENRINO and whose name is also unknown: the movement
        // can't be posted as is.
        var missingParty = voucher.Lines.FirstOrDefault(l => l.Ruc.Length > 0 && lookups.IsConnected && !lookups.PartyNames.ContainsKey(l.Ruc));
        if (missingParty is not null && missingParty.RazonSocial.Length == 0)
        {
            voucher.Fail($"El RUC {missingParty.Ruc} no existe en FENRINO y no se sabe su razón social: usa «Completar razones sociales».");
        }
        else if (missingParty is { NameFromGlosa: true })
        {
            // The name falls back to the glosa, which isn't necessarily the
            // party's name.
            voucher.Warn($"RUC {missingParty.Ruc} nuevo en FENRINO: se crearía con el nombre de la glosa («{missingParty.RazonSocial}»), que puede no ser su razón social. Usa «Completar razones sociales» para traerla de SUNAT.");
        }

        // The register is filled even if the voucher has already failed, so its register warnings
        // still appear.
        if (voucher.Libro.Length > 0)
        {
            ApplyRegistro(voucher, template);
        }

        return voucher;
    }

    /// <summary>
    /// Fills the register of purchases or sales on the voucher's IGV line:
    /// the book, the IGV and the taxed and untaxed base.
    /// </summary>
    private static void ApplyRegistro(ConvertedVoucher voucher, VouImportTemplate template)
    {
        // A blank prefix matches no line and leads to the "no IGV line" warning.
        var prefix = template.CuentaIgvPrefijo.Trim();
        var igvLines = voucher.Lines
            .Where(l => prefix.Length > 0 && l.Cuenta.StartsWith(prefix, StringComparison.Ordinal))
            .ToList();
        if (igvLines.Count == 0)
        {
            voucher.Warn($"El subdiario va al registro de {(voucher.Libro == "C" ? "compras" : "ventas")}, pero el asiento no tiene línea de IGV ({prefix}…): no se registra en el libro.");
            return;
        }

        if (igvLines.Count > 1)
            voucher.Warn("Tiene más de una línea de IGV: el registro va en la de mayor importe.");

        // When amounts tie, the first such line in voucher order wins, because OrderByDescending
        // is stable.
        var igvLine = igvLines.OrderByDescending(l => l.Debe + l.Haber).First();
        // An IGV line with both amounts at zero counts as a debit for purchases ("C") and as a
        // credit otherwise.
        var igvIsDebit = igvLine.Debe > 0 || (igvLine.Debe == 0 && igvLine.Haber == 0 && voucher.Libro == "C");
        var igv = igvLine.Debe + igvLine.Haber;

        // The base comes from the other side of the entry, preferring the
        // counterpart accounts (payables for purchases, receivables for sales).
        string[] counterpartPrefixes = voucher.Libro == "C" ? ["42", "43", "46", "47"] : ["12", "13", "16"];
        // For example, in a purchase with IGV debit 18, account 60 debit 100 and account 42 credit
        // 118, the other side is the 42 line. The total is 118, so the base is 100. The base never
        // goes below zero.
        var otherSide = voucher.Lines
            .Where(l => !ReferenceEquals(l, igvLine) && (igvIsDebit ? l.Haber > 0 : l.Debe > 0))
            .ToList();
        var counterparts = otherSide
            .Where(l => counterpartPrefixes.Any(p => l.Cuenta.StartsWith(p, StringComparison.Ordinal)))
            .ToList();
        var total = (counterparts.Count > 0 ? counterparts : otherSide).Sum(l => l.Debe + l.Haber);
        var baseAmount = Math.Max(0, total - igv);

        igvLine.Libro = voucher.Libro;
        igvLine.Igv = igv;
        // Document type "07" only triggers a warning. The amounts are kept as they are.
        if (igvLine.Doc == "07")
            voucher.Warn("Nota de crédito: el registro se graba con la base y el IGV en positivo y sin documento de referencia (el PLE no lo trae). Revísala en FENRINO.");

        // Taxed part: the whole base when the IGV fits one of the rates,
        // otherwise what the IGV stands for at 18 %.
        var gravado = 0m;
        if (igv != 0)
        {
            // The tolerance is the larger of 0.05 and 1 % of the IGV. For example, with base 150
            // and IGV 18, if no rate in IgvRates fits, the taxed part is min(150, 18 / 0.18 = 100)
            // = 100, leaving 50 untaxed. When the IGV is 0, nothing is taxed.
            gravado = FenrinoWritePlanner.IgvRates.Any(r => Math.Abs(baseAmount * r - igv) <= Math.Max(0.05m, igv * 0.01m))
                ? baseAmount
                : Math.Min(baseAmount, Math.Round(igv / 0.18m, 2, MidpointRounding.AwayFromZero));
        }

        var noGravado = baseAmount - gravado;
        // Netos[0] holds the taxed base. For purchases the untaxed remainder goes to Netos[5],
        // which the messages call NETO6.
        igvLine.Netos[0] = gravado;
        if (noGravado > 0.005m)
        {
            if (voucher.Libro == "C")
                igvLine.Netos[5] = noGravado;
            else
                voucher.Fail($"Venta con {noGravado:N2} no gravado (inafecto/exonerado): la columna del registro de ventas de FENRINO para ese importe no está confirmada. Regístrala en FENRINO o con «Excel de Ventas → Fenrino» → «Exportar a formato Fenrino».");
        }

        // This warning covers both purchase cases with an untaxed remainder: the IGV is zero, or
        // it is only part of the base.
        if (noGravado > 0.005m && voucher.Libro == "C")
        {
            voucher.Warn(igv == 0
                ? $"IGV 0: la base {noGravado:N2} se registra como no gravada (NETO6). Revísalo en FENRINO si correspondía otra columna."
                : $"El IGV no es el 18 % de toda la base: {gravado:N2} gravado y {noGravado:N2} no gravado (NETO6). Revísalo en FENRINO.");
        }
    }

    /// <summary>
    /// Numbers the vouchers per origin and month, continuing FENRINO's last
    /// number or, offline, from the template's starting number.
    /// </summary>
    private static void AssignVoucherNumbers(VouConversionResult result, VouImportTemplate template, FenrinoVouLookups lookups)
    {
        // The counters are keyed by (origin, month) and live only for this call.
        var nextNumbers = new Dictionary<(string, string), int>();
        foreach (var voucher in result.Vouchers)
        {
            // Vouchers with an error or no origin get no number and do not use one up, so the
            // numbers of the remaining vouchers stay consecutive.
            if (voucher.Status == VouRowStatus.Error || voucher.Origen.Length == 0) continue;

            var key = (voucher.Origen, voucher.Mes);
            // For example, online with a last voucher of 41 for an origin and month, that key's
            // vouchers get 42, 43 and so on in list order. Offline with a starting number of 0,
            // they get 1, 2, and so on.
            if (!nextNumbers.TryGetValue(key, out var number))
            {
                // The first voucher of each origin and month continues FENRINO's last number, or
                // starts at 1 when that key has none. Offline it starts at the template's number,
                // never below 1.
                number = lookups.IsConnected
                    ? (lookups.LastVoucher.TryGetValue(key, out var last) ? last : 0) + 1
                    : Math.Max(1, template.NumeroVoucherInicial);
            }

            voucher.VoucherNumber = number;
            nextNumbers[key] = number + 1;
        }
    }

    /// <summary>
    /// The vouchers ready to write to FENRINO, and the parties that have to
    /// be created first.
    /// </summary>
    public static (List<FenrinoVoucherToWrite>, List<FenrinoPartyToCreate>) ToWrite(VouConversionResult result, FenrinoVouLookups lookups)
    {
        // Parties are de-duplicated across all vouchers, ignoring case, so each RUC is created at
        // most once.
        var vouchers = new List<FenrinoVoucherToWrite>();
        var parties = new Dictionary<string, FenrinoPartyToCreate>(StringComparer.OrdinalIgnoreCase);

        // Only vouchers with no error, not excluded and with a date are written, which makes the
        // Fecha! below valid.
        foreach (var voucher in result.Vouchers.Where(v => v.Status != VouRowStatus.Error && !v.IsExcluded && v.Fecha.HasValue))
        {
            var toWrite = new FenrinoVoucherToWrite
            {
                Key = voucher.Cuo,
                Origen = voucher.Origen,
                Mes = voucher.Mes,
                Fecha = voucher.Fecha!.Value,
            };

            foreach (var line in voucher.Lines)
            {
                var lineToWrite = new FenrinoLineToWrite
                {
                    Cuenta = line.Cuenta,
                    Debe = line.Debe,
                    Haber = line.Haber,
                    Glosa = line.Glosa,
                    Moneda = line.Moneda,
                    TipoCambio = line.TipoCambio,
                    Doc = line.Doc,
                    Numero = line.Numero,
                    FechaDoc = line.FechaDoc,
                    FechaVencimiento = line.FechaVencimiento,
                    Rut = line.Ruc,
                    CentroCosto = line.CentroCosto,
                    Libro = line.Libro,
                    Igv = line.Igv,
                };
                // The copy length comes from the target array, so line.Netos must have at least
                // that many entries.
                Array.Copy(line.Netos, lineToWrite.Netos, lineToWrite.Netos.Length);
                toWrite.Lines.Add(lineToWrite);

                // A party is created only if FENRINO does not know the RUC, it is not already
                // queued, and a name is available. The first voucher that meets a RUC decides
                // whether it is a customer or a supplier.
                if (line.Ruc.Length > 0 && !lookups.PartyNames.ContainsKey(line.Ruc)
                    && !parties.ContainsKey(line.Ruc) && line.RazonSocial.Length > 0)
                {
                    // A customer when it carries a receivable or the voucher
                    // goes to the sales register; a supplier otherwise.
                    var isCustomer = voucher.Lines.Any(l => l.Ruc == line.Ruc
                            && (l.Cuenta.StartsWith("12", StringComparison.Ordinal) || l.Cuenta.StartsWith("13", StringComparison.Ordinal)))
                        || voucher.Libro == "V";
                    // Tipo 2 marks a customer and 1 a supplier.
                    parties[line.Ruc] = new FenrinoPartyToCreate
                    {
                        Rut = line.Ruc,
                        RazonSocial = line.RazonSocial,
                        TipoDocIdentidad = line.TipoDocIdentidad,
                        Tipo = isCustomer ? 2 : 1,
                    };
                }
            }

            vouchers.Add(toWrite);
        }

        return (vouchers, parties.Values.ToList());
    }

    private static string Ruc(PleDiarioLine line)
    {
        var value = line.NumeroDocIdentidad.Trim();
        // A number made only of zeros is treated as no RUC at all.
        return value.Length == 0 || value.All(c => c == '0') ? string.Empty : value;
    }

    private static string GlosaOf(PleDiarioLine line)
    {
        // A lone "-" counts as empty. The main glosa is preferred over the referential one.
        var glosa = line.Glosa.Trim();
        if (glosa.Length > 0 && glosa != "-")
            return glosa;

        var referencial = line.GlosaReferencial.Trim();
        return referencial.Length > 0 && referencial != "-" ? referencial : string.Empty;
    }

    private static string NameFromGlosa(PleDiarioLine line)
    {
        // This uses the opposite preference from GlosaOf: the referential glosa comes first, since
        // it is read as a name. The result can still be empty.
        var referencial = line.GlosaReferencial.Trim();
        if (referencial.Length > 0 && referencial != "-")
            return referencial;

        var glosa = line.Glosa.Trim();
        return glosa == "-" ? string.Empty : glosa;
    }

    public static string DocumentType(string raw)
    {
        // For example, blank or all-zero input gives "00", "1" gives "01", "fa" gives "FA", and
        // "12" is returned unchanged.
        var value = raw.Trim();
        if (value.Length == 0 || value.All(c => c == '0'))
            return "00";

        return value.Length == 1 && char.IsDigit(value[0]) ? "0" + value : value.ToUpperInvariant();
    }

    public static string DocumentNumber(string serie, string numero)
    {
        // For example, ("F001", "123") gives "F001-123", ("000", "123") gives "123", ("F001",
        // "000") gives "F001", and two blanks give an empty string.
        var s = serie.Trim();
        var n = numero.Trim();
        if (n.Length == 0 || n.All(c => c == '0'))
            n = string.Empty;

        if (s.Length == 0 || s.All(c => c == '0'))
            return n;

        return n.Length != 0 ? s + "-" + n : s;
    }

    /// <summary>
    /// Trailing spaces left by the cut are trimmed, so the result can be shorter than maxLength.
    /// </summary>
    private static string Truncate(string value, int maxLength) =>
        value.Length > maxLength ? value[..maxLength].TrimEnd() : value;
}
