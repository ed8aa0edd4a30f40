using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Solvedex.Application.Sunat;

/// <summary>
/// Compara la propuesta de SUNAT contra el historial de compras/ventas de FENRINO y
/// produce un informe diferenciado en grupos: coinciden, con diferencias, están solo
/// en SUNAT, registrados en otro mes y están solo en FENRINO.
///
/// Llave de cruce: tipo + serie + número normalizados. En COMPRAS además debe coincidir
/// el RUC del proveedor porque la serie la pone cada emisor; en VENTAS la serie es de
/// nuestra numeración y basta con ella.
/// </summary>
public static class SireComparer
{
    /// Tolerancia para considerar igual un importe (evita falsos por redondeo).
    public const decimal Tolerance = 0.05m;

    /// Tolerancia del tipo de cambio.
    public const decimal ExchangeRateTolerance = 0.0005m;

    /// Desde este importe la SUNAT exige RUC/DNI del cliente en una boleta.
    public const decimal BoletaIdentificationLimit = 700m;

    public static string BuildKey(SireBook book, string tipo, string serie, string numero, string rucEmisor)
    {
        var documento = $"{SireProposalParser.NormalizeTipo(tipo)}-{SireProposalParser.NormalizeSerie(serie)}-{SireProposalParser.NormalizeNumero(numero)}";
        // Purchase keys carry the supplier's RUC in front, e.g. "20100070970|01-F001-123", because
        // two suppliers can use the same series; sales keys are only type-series-number.
        return book == SireBook.Compras ? NormalizeEmisor(rucEmisor) + "|" + documento : documento;
    }

    /// Pasa al formato normalizado una llave guardada cuando se escribió el
    /// código con ceros a la izquierda, o el prefijo "EMISOR|" antes de existir.
    public static string NormalizeStoredKey(string key)
    {
        if (string.IsNullOrEmpty(key)) return key;
        var bar = key.IndexOf('|');
        // A stored key without '|' is treated as having no issuer, and it stays without one.
        var emisor = bar >= 0 ? key[..bar] : null;
        var rest = bar >= 0 ? key[(bar + 1)..] : key;
        var first = rest.IndexOf('-');
        var last = rest.LastIndexOf('-');
        // Keys without a type part (leading '-') or with fewer than two dashes are returned
        // unchanged, since they cannot be split into three parts.
        if (first <= 0 || last <= first) return key;
        var normalized = $"{SireProposalParser.NormalizeTipo(rest[..first])}-{SireProposalParser.NormalizeSerie(rest[(first + 1)..last])}-{SireProposalParser.NormalizeNumero(rest[(last + 1)..])}";
        return emisor != null ? NormalizeEmisor(emisor) + "|" + normalized : normalized;
    }

    /// El RUC del emisor se compara sin los ceros a la izquierda, para que la llave de
    /// la propuesta y la del registro coincidan aunque cada sistema lo guarde con otro
    /// largo.
    private static string NormalizeEmisor(string doc)
    {
        var value = doc.Trim().ToUpperInvariant();
        // Values that are empty or contain non-digits keep their trimmed upper-case form, so only
        // purely numeric documents lose their leading zeros.
        if (value.Length == 0 || !value.All(char.IsDigit)) return value;
        var digits = value.TrimStart('0');
        // A document made only of zeros keeps its original form instead of becoming empty.
        return digits.Length == 0 ? value : digits;
    }

    /// Separa el número de un asiento al estilo FENRINO ("BC01-345") en serie y número.
    public static (string Serie, string Numero) SplitFenrinoNumero(string numero)
    {
        var value = numero.Trim();
        var dash = value.IndexOf('-');
        // A dash splits series from number: "BC01-345" gives ("BC01", "345").
        if (dash > 0) return (value[..dash].Trim().ToUpperInvariant(), value[(dash + 1)..].Trim());
        // Without a dash, a value that starts with a letter and is longer than 4 characters takes
        // its first 4 as the series: "BC01345" gives ("BC01", "345").
        if (value.Length > 4 && char.IsLetter(value[0])) return (value[..4].ToUpperInvariant(), value[4..]);
        // Otherwise there is no series and the whole value is the number.
        return (string.Empty, value);
    }

    /// Compara la propuesta solo con lo registrado en FENRINO en el mes, sin
    /// historial de otros meses ni periodo tributario.
    public static SireComparisonResult Compare(SireBook book, string ownRuc, IReadOnlyList<SireProposalRow> sunatRows, IReadOnlyList<FenrinoRegisterDoc>? fenrinoDocs)
        => Compare(book, ownRuc, sunatRows, fenrinoDocs, null, null);

    /// Compara la propuesta con lo registrado en FENRINO: el mes del periodo marca
    /// las diferencias y lo faltante, el resto del historial sirve para decir
    /// "registrado en otro mes". perTributario es "201406".
    public static SireComparisonResult Compare(
        SireBook book,
        string ownRuc,
        IReadOnlyList<SireProposalRow> sunatRows,
        IReadOnlyList<FenrinoRegisterDoc>? fenrinoDocs,
        IReadOnlyList<FenrinoRegisterDoc>? otherMonthDocs,
        string? perTributario)
    {
        var rows = new List<SireComparisonRow>();
        var fenrinoAvailable = fenrinoDocs != null;
        var fenrinoByKey = IndexByKey(book, ownRuc, fenrinoDocs);
        var otherMonthByKey = IndexByKey(book, ownRuc, otherMonthDocs);
        // Holds only keys found in this month's FENRINO docs; anything left out of it becomes
        // SoloFenrino below.
        var usedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var sunat in sunatRows)
        {
            // In sales every voucher is issued by the company itself, so ownRuc is used as the
            // issuer; in purchases it is the supplier's document.
            var emisor = book == SireBook.Ventas ? ownRuc : sunat.NroDocIdentidad; // en ventas el emisor es la empresa
            var key = BuildKey(book, sunat.TipoCp, sunat.Serie, sunat.Numero, emisor);
            var row = NewSunatRow(sunat, key, emisor);

            // With fenrinoDocs null every proposal row is reported as SoloSunat, and the
            // SoloFenrino loop and the pairing find nothing.
            if (!fenrinoAvailable)
            {
                // Sin FENRINO la propuesta se muestra igual, marcada para que nadie la
                // tome por una comprobación contra FENRINO.
                row.Status = SireMatchStatus.SoloSunat;
                row.Detalle = "FENRINO no está conectado.";
                rows.Add(row);
                continue;
            }

            // The current month takes precedence: a key found here is never reported as OtroMes
            // even if it also appears in the history.
            if (fenrinoByKey.TryGetValue(key, out var matches))
            {
                usedKeys.Add(key);
                CompareFields(book, row, sunat, matches);
            }
            else if (otherMonthByKey.TryGetValue(key, out var inOtherMonth))
            {
                // Está en el diario pero de otro mes: no es un faltante ni una diferencia.
                CompareFields(book, row, sunat, inOtherMonth);
                row.Status = SireMatchStatus.OtroMes;
                // Several FENRINO records may share the key, so their months are listed once each,
                // separated by commas.
                row.MesFenrino = string.Join(", ", inOtherMonth.Select(m => m.Mesv).Distinct());
                var nota = $"Registrado en FENRINO en el mes {row.MesFenrino} (voucher {row.VoucherFenrino}), no en este periodo.";
                // The note goes first and any detail from CompareFields follows after " · ".
                row.Detalle = row.Detalle.Length == 0 ? nota : nota + " · " + row.Detalle;
            }
            else
            {
                row.Status = SireMatchStatus.SoloSunat;
                row.Detalle = book == SireBook.Ventas
                    ? "SUNAT lo tiene como venta emitida y no está en el registro de FENRINO."
                    : "SUNAT lo tiene como compra recibida y no está en el registro de FENRINO.";
            }

            rows.Add(row);
        }

        // Lo que está en FENRINO este mes pero no figura en la propuesta de SUNAT.
        var onlyFenrino = new List<SireComparisonRow>();
        foreach (var (key, matches) in fenrinoByKey)
        {
            if (usedKeys.Contains(key)) continue;
            var first = matches[0];
            var row = new SireComparisonRow
            {
                Key = key,
                Status = SireMatchStatus.SoloFenrino,
                TipoCp = SireProposalParser.NormalizeTipo(first.TipoDoc),
                Serie = first.Serie,
                Numero = first.Numero,
                DocumentoContraparte = first.Rut,
                RazonSocial = first.RazonSocial,
                FechaEmision = first.FechaDoc is { Year: > 1970 } f ? f : null,
                Moneda = first.MonedaIso,
                RucEmisor = book == SireBook.Ventas ? ownRuc : first.Rut,
                Detalle = book == SireBook.Ventas
                    ? "Está en FENRINO pero SUNAT no lo tiene en la propuesta (¿no se envió a SUNAT o está anulado?)."
                    : "Está en FENRINO pero no figura en la propuesta de compras (¿proveedor no electrónico, otro periodo o mal digitado?).",
            };
            FillFromFenrino(row, matches);
            onlyFenrino.Add(row);
        }

        // Lo que falta en FENRINO puede ser una diferencia: a veces el número se pasó al
        // revés. Si la contraparte es la misma, el importe también y la serie o el número
        // están trocados o a medio teclear, es la misma operación registrada con el número
        // mal, y se empareja para mostrarlo como diferencia y no dos veces (una como falta
        // en un grupo y otra como sobra en el otro). Solo si hay un único candidato.
        if (fenrinoAvailable) PairMistypedNumbers(rows, onlyFenrino);

        rows.AddRange(onlyFenrino);

        var period = ParsePeriod(perTributario);
        foreach (var row in rows)
        {
            AddObservations(book, row, period);
        }

        // Sorted by status group, then type, series and number; the number is left-padded to 10
        // characters so "99" sorts before "100".
        rows = [.. rows
            .OrderBy(r => r.Status switch
            {
                SireMatchStatus.Diferencia => 0,
                SireMatchStatus.SoloSunat => 1,
                SireMatchStatus.OtroMes => 2,
                SireMatchStatus.SoloFenrino => 3,
                _ => 4,
            })
            .ThenBy(r => r.TipoCp, StringComparer.Ordinal)
            .ThenBy(r => r.Serie, StringComparer.Ordinal)
            .ThenBy(r => r.Numero.PadLeft(10, '0'), StringComparer.Ordinal)];

        // Without FENRINO the FENRINO totals are zero.
        var fenrino = fenrinoDocs ?? Array.Empty<FenrinoRegisterDoc>();
        var summary = new SireComparisonSummary
        {
            Coinciden = rows.Count(r => r.Status == SireMatchStatus.Coincide),
            ConDiferencia = rows.Count(r => r.Status == SireMatchStatus.Diferencia),
            SoloSunat = rows.Count(r => r.Status == SireMatchStatus.SoloSunat),
            SoloFenrino = rows.Count(r => r.Status == SireMatchStatus.SoloFenrino),
            OtroMes = rows.Count(r => r.Status == SireMatchStatus.OtroMes),
            ConObservaciones = rows.Count(r => r.HasObservaciones),
            TotalSunat = sunatRows.Sum(r => r.Total),
            TotalFenrino = fenrino.Sum(d => Signed(d.TipoDoc, d.Total)),
            BaseSunat = sunatRows.Sum(r => r.BaseImponible),
            BaseFenrino = fenrino.Sum(d => Signed(d.TipoDoc, d.BaseGravada ?? 0m)),
            IgvSunat = sunatRows.Sum(r => r.Igv),
            IgvFenrino = fenrino.Sum(d => Signed(d.TipoDoc, d.Igv)),
        };

        var message = fenrinoAvailable
            ? $"{summary.Coinciden} coinciden, {summary.ConDiferencia} con diferencias, {summary.SoloSunat} faltan en FENRINO" +
              (summary.OtroMes > 0 ? $", {summary.OtroMes} registrados en otro mes" : string.Empty) +
              $" y {summary.SoloFenrino} no están en SUNAT."
            : $"{sunatRows.Count} comprobantes en la propuesta de SUNAT. Configura FENRINO en Integraciones para compararlos.";

        return new SireComparisonResult
        {
            Succeeded = true,
            Message = message,
            Rows = rows,
            Summary = summary,
            FenrinoAvailable = fenrinoAvailable,
        };
    }

    /// Revisa de nuevo las filas cuya propuesta de SUNAT cambió respecto de la original
    /// (columnas de importes movidas) y vuelve a contrastarlas contra los importes que
    /// trae FENRINO. Si las cuentas cierran la fila pasa a coincidir; el resumen se
    /// recalcula solo cuando alguna fila cambió.
    public static SireComparisonResult RecheckMovedColumns(SireComparisonResult result)
    {
        var changed = false;
        foreach (var row in result.Rows)
        {
            if (RecheckMovedRow(row)) changed = true;
        }

        // With no row changed the same result instance is returned.
        if (!changed) return result;

        var rows = result.Rows;
        var s = result.Summary;
        var summary = new SireComparisonSummary
        {
            Coinciden = rows.Count(r => r.Status == SireMatchStatus.Coincide),
            ConDiferencia = rows.Count(r => r.Status == SireMatchStatus.Diferencia),
            SoloSunat = s.SoloSunat,
            SoloFenrino = s.SoloFenrino,
            OtroMes = s.OtroMes,
            ConObservaciones = rows.Count(r => r.HasObservaciones),
            TotalSunat = s.TotalSunat,
            TotalFenrino = s.TotalFenrino,
            BaseSunat = s.BaseSunat,
            BaseFenrino = s.BaseFenrino,
            IgvSunat = s.IgvSunat,
            IgvFenrino = s.IgvFenrino,
        };
        var message = result.FenrinoAvailable
            ? $"{summary.Coinciden} coinciden, {summary.ConDiferencia} con diferencias, {summary.SoloSunat} faltan en FENRINO" +
              (summary.OtroMes > 0 ? $", {summary.OtroMes} registrados en otro mes" : string.Empty) +
              $" y {summary.SoloFenrino} no están en SUNAT."
            : result.Message;
        return new SireComparisonResult
        {
            Succeeded = result.Succeeded,
            Message = message,
            Rows = rows,
            Summary = summary,
            FenrinoAvailable = result.FenrinoAvailable,
            Timings = result.Timings,
        };
    }

    private static bool RecheckMovedRow(SireComparisonRow row)
    {
        var s = row.Sunat;
        // Only rows whose SUNAT row was replaced by another instance are rechecked; an untouched
        // row still holds its original reference and keeps its result.
        if (s == null || row.SunatOriginal == null || ReferenceEquals(s, row.SunatOriginal)) return false;
        if (row.Status != SireMatchStatus.Coincide && row.Status != SireMatchStatus.Diferencia) return false;
        // Rows with no FENRINO total or no field comparisons (SoloSunat, SoloFenrino, the
        // FENRINO-not-connected case) are left as they are.
        if (row.TotalFenrino is not { } total || row.Campos.Count == 0) return false;
        // El número es parte de lo que se cruza: si no coincide la fila no es la misma.
        if (row.Campos.Any(c => c.Campo == "Número")) return false;

        var totalSunat = Math.Abs(s.Total);
        var totalFenrino = total;
        var igvSunat = Math.Abs(s.Igv);
        var igvFenrino = row.IgvFenrino ?? 0m;
        var baseSunat = Math.Abs(s.BaseImponible);
        var baseChecked = row.BaseFenrino is { } bs && Math.Abs(baseSunat - bs) > Tolerance;
        var igvChecked = Math.Abs(igvSunat - igvFenrino) > Tolerance;
        var noGravadoSunat = Math.Max(0m, totalSunat - baseSunat - igvSunat);
        var noGravadoFenrino = row.BaseFenrino is { } bi ? Math.Max(0m, totalFenrino - bi - igvFenrino) : (decimal?)null;
        // Same rule as in CompareFields: the remainder is not flagged when the base already
        // differs, so one gap is reported only once.
        var noGravadoChecked = noGravadoFenrino is { } ng && Math.Abs(noGravadoSunat - ng) > Tolerance && !baseChecked;
        var totalChecked = Math.Abs(totalSunat - totalFenrino) > Tolerance;

        var fields = new Dictionary<string, SireFieldComparison>(StringComparer.Ordinal)
        {
            ["Base gravada"] = new("Base gravada", Amount(baseSunat), row.BaseFenrino is { } b ? Amount(b) : "—", baseChecked),
            ["IGV"] = new("IGV", Amount(igvSunat), Amount(igvFenrino), igvChecked),
            ["No gravado y otros"] = new("No gravado y otros", Amount(noGravadoSunat), noGravadoFenrino is { } n ? Amount(n) : "—", noGravadoChecked),
            ["Total"] = new("Total", Amount(totalSunat), Amount(totalFenrino), totalChecked),
        };
        for (var i = 0; i < row.Campos.Count; i++)
        {
            // Only the four amount fields are replaced in place; date, currency, client and T.C.
            // entries keep their position and values.
            if (fields.TryGetValue(row.Campos[i].Campo, out var updated)) row.Campos[i] = updated;
        }

        // Se reconstruye el detalle: los avisos de importes se rehacen con los valores
        // nuevos y el aviso de "Total de FENRINO estimado" se deja al final.
        var kept = row.Detalle
            .Split(" · ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(p => !AmountProblemPrefixes.Any(prefix => p.StartsWith(prefix, StringComparison.Ordinal)))
            .ToList();
        var slideHint = kept.FirstOrDefault(p => p.StartsWith("Total de FENRINO estimado", StringComparison.Ordinal));
        if (slideHint != null) kept.Remove(slideHint);

        var problems = new List<string>();
        if (totalChecked) problems.Add($"Total: SUNAT {totalSunat:N2} vs FENRINO {totalFenrino:N2}");
        if (igvChecked) problems.Add($"IGV: SUNAT {igvSunat:N2} vs FENRINO {igvFenrino:N2}");
        if (baseChecked) problems.Add($"Base: SUNAT {baseSunat:N2} vs FENRINO {row.BaseFenrino:N2}");
        if (noGravadoChecked) problems.Add($"No gravado: SUNAT {noGravadoSunat:N2} vs FENRINO {noGravadoFenrino:N2}");
        // The new amount problems go first, matching the order CompareFields uses.
        kept.InsertRange(0, problems);

        // Status is decided before the estimate note is re-added, so "Total de FENRINO estimado"
        // alone never turns a row into Diferencia; only real amount problems or other kept notes
        // do.
        row.Status = kept.Count > 0 ? SireMatchStatus.Diferencia : SireMatchStatus.Coincide;
        if (slideHint != null) kept.Add(slideHint);
        row.Detalle = string.Join(" · ", kept);
        return true;
    }

    private static Dictionary<string, List<FenrinoRegisterDoc>> IndexByKey(SireBook book, string ownRuc, IReadOnlyList<FenrinoRegisterDoc>? docs)
    {
        // Keys compare case-insensitively, matching usedKeys.
        var map = new Dictionary<string, List<FenrinoRegisterDoc>>(StringComparer.OrdinalIgnoreCase);
        foreach (var doc in docs ?? Array.Empty<FenrinoRegisterDoc>())
        {
            var emisor = book == SireBook.Ventas ? ownRuc : doc.Rut; // en ventas el emisor es la empresa
            var key = BuildKey(book, doc.TipoDoc, doc.Serie, doc.Numero, emisor);
            if (!map.TryGetValue(key, out var list))
            {
                map[key] = list = [];
            }

            // Duplicate keys are kept together, so one voucher booked twice is compared as a
            // single entry.
            list.Add(doc);
        }

        return map;
    }

    private static SireComparisonRow NewSunatRow(SireProposalRow s, string key, string emisor)
        => new()
        {
            Key = key,
            TipoCp = s.TipoCp,
            Serie = s.Serie,
            Numero = s.Numero,
            DocumentoContraparte = s.NroDocIdentidad,
            RazonSocial = s.RazonSocial,
            FechaEmision = s.FechaEmision,
            Moneda = s.Moneda,
            TotalSunat = Math.Abs(s.Total),
            IgvSunat = Math.Abs(s.Igv),
            BaseSunat = Math.Abs(s.BaseImponible),
            TipoCambioSunat = s.TipoCambio,
            RefDocumento = s.RefDocumento,
            Car = s.Car,
            RucEmisor = emisor,
            Sunat = s,
        };

    private static void CompareFields(SireBook book, SireComparisonRow row, SireProposalRow s, IReadOnlyList<FenrinoRegisterDoc> matches)
    {
        FillFromFenrino(row, matches);
        var first = matches[0];
        var detail = new List<string>();

        var totalSunat = row.TotalSunat ?? 0m;
        var totalFenrino = row.TotalFenrino ?? 0m;
        var igvSunat = row.IgvSunat ?? 0m;
        var igvFenrino = row.IgvFenrino ?? 0m;
        var baseSunat = row.BaseSunat ?? 0m;
        var baseChecked = row.BaseFenrino is { } bc && Math.Abs(baseSunat - bc) > Tolerance;
        row.Campos.Add(new SireFieldComparison("Base gravada", Amount(baseSunat), row.BaseFenrino is { } b3 ? Amount(b3) : "—", baseChecked));

        var igvChecked = Math.Abs(igvSunat - igvFenrino) > Tolerance;
        row.Campos.Add(new SireFieldComparison("IGV", Amount(igvSunat), Amount(igvFenrino), igvChecked));

        // Lo que no es base ni IGV se compara aparte como "no gravado y otros", solo
        // cuando FENRINO da la base y la base misma no difiere ya.
        var noGravadoSunat = Math.Max(0m, totalSunat - baseSunat - igvSunat);
        var noGravadoFenrino = row.BaseFenrino is { } bi
            ? Math.Max(0m, totalFenrino - bi - igvFenrino)
            : (decimal?)null;
        // "No gravado y otros" is only flagged when the base agrees; a base gap already moves the
        // remainder by the same amount, so flagging both would report one error twice.
        var noGravadoChecked = noGravadoFenrino is { } ng && Math.Abs(noGravadoSunat - ng) > Tolerance && !baseChecked;
        row.Campos.Add(new SireFieldComparison("No gravado y otros", Amount(noGravadoSunat), noGravadoFenrino is { } n ? Amount(n) : "—", noGravadoChecked));

        var totalChecked = Math.Abs(totalSunat - totalFenrino) > Tolerance;
        row.Campos.Add(new SireFieldComparison("Total", Amount(totalSunat), Amount(totalFenrino), totalChecked));

        if (totalChecked) detail.Add($"Total: SUNAT {totalSunat:N2} vs FENRINO {totalFenrino:N2}");
        if (igvChecked) detail.Add($"IGV: SUNAT {igvSunat:N2} vs FENRINO {igvFenrino:N2}");
        if (baseChecked) detail.Add($"Base: SUNAT {baseSunat:N2} vs FENRINO {row.BaseFenrino:N2}");
        if (noGravadoChecked) detail.Add($"No gravado: SUNAT {noGravadoSunat:N2} vs FENRINO {noGravadoFenrino:N2}");

        var fechaFenrino = first.FechaDoc is { Year: > 1970 } f ? f : (DateTime?)null;
        var fechaSunat = s.FechaEmision;
        // Dates are compared only when both sides have one; a missing date never counts as a
        // difference.
        var fechaChecked = fechaSunat.HasValue && fechaFenrino.HasValue && fechaSunat.Value.Date != fechaFenrino.Value.Date;
        row.Campos.Add(new SireFieldComparison("Fecha de emisión", Date(fechaSunat), Date(fechaFenrino), fechaChecked));
        if (fechaChecked) detail.Add($"Fecha: SUNAT {fechaSunat:dd/MM/yyyy} vs FENRINO {fechaFenrino:dd/MM/yyyy}");

        var monedaSunat = NormalizeCurrency(s.Moneda);
        var monedaFenrino = first.MonedaIso;
        // An empty SUNAT currency is not compared.
        var monedaChecked = monedaSunat.Length > 0 && monedaSunat != monedaFenrino;
        row.Campos.Add(new SireFieldComparison("Moneda", monedaSunat.Length > 0 ? monedaSunat : "—", monedaFenrino, monedaChecked));
        if (monedaChecked) detail.Add($"Moneda: SUNAT {monedaSunat} vs FENRINO {monedaFenrino}");

        // Tipo de cambio (solo en operaciones en dólares, donde FENRINO lo guarda).
        if (monedaSunat == "USD" || monedaFenrino == "USD")
        {
            // The rate is compared only when both sides carry a positive value; a gap larger than
            // 0.0005 is only noted, it never makes the row a difference.
            var tcChecked = s.TipoCambio is > 0m && first.TipoCambio > 0m
                && Math.Abs(s.TipoCambio!.Value - first.TipoCambio) > ExchangeRateTolerance;
            row.Campos.Add(new SireFieldComparison("T.C.", Rate(s.TipoCambio), Rate(first.TipoCambio), tcChecked));
            if (tcChecked) row.Observaciones.Add($"T.C. distinto: SUNAT {s.TipoCambio:0.000} vs FENRINO {first.TipoCambio:0.000}");
        }

        // Cliente en ventas: SUNAT trae el nro de doc; FENRINO solo tiene el RUT del cliente.
        if (book == SireBook.Ventas)
        {
            // Clients are compared by digits without leading zeros, so "00012345678" and
            // "12345678" are the same client.
            var docSunat = DigitsOnly(s.NroDocIdentidad).TrimStart('0');
            var docFenrino = DigitsOnly(first.Rut).TrimStart('0');
            // If either side has no digits, the client is not compared.
            var clienteChecked = docSunat.Length > 0 && docFenrino.Length > 0 && docSunat != docFenrino;
            row.Campos.Add(new SireFieldComparison("Cliente (RUC/DNI)", s.NroDocIdentidad, first.Rut, clienteChecked));
            // En una boleta el cliente distinto solo se avisa; en los demás comprobantes
            // cuenta como diferencia.
            if (clienteChecked && SireProposalParser.NormalizeTipo(s.TipoCp) == "03") row.Observaciones.Add($"Cliente distinto: SUNAT {s.NroDocIdentidad} vs FENRINO {first.Rut}");
            else if (clienteChecked) detail.Add($"Cliente: SUNAT {s.NroDocIdentidad} vs FENRINO {first.Rut}");
        }

        // A voucher booked more than once always counts as a difference, even when the summed
        // amounts agree.
        if (matches.Count > 1) detail.Add($"Registrado {matches.Count} veces en FENRINO");

        foreach (var nota in matches.Select(m => m.NotaTotal).Where(n => n.Length > 0).Distinct())
        {
            row.Observaciones.Add(nota);
        }

        // Status is set before the estimate note is appended, so a total rebuilt as NETO + IGV is
        // reported but does not make the row a difference by itself.
        row.Status = detail.Count > 0 ? SireMatchStatus.Diferencia : SireMatchStatus.Coincide;
        if (!first.TotalFromAccountLine) detail.Add("Total de FENRINO estimado (NETO + IGV)");
        row.Detalle = string.Join(" · ", detail);
    }

    private static void FillFromFenrino(SireComparisonRow row, IReadOnlyList<FenrinoRegisterDoc> matches)
    {
        // Duplicates are summed as absolute values, so signs in FENRINO do not cancel amounts out.
        row.TotalFenrino = matches.Sum(m => Math.Abs(m.Total));
        row.IgvFenrino = matches.Sum(m => Math.Abs(m.Igv));
        // The base is only known when every record has one; if any record lacks it, the base stays
        // null and "No gravado" is not compared.
        row.BaseFenrino = matches.All(m => m.BaseGravada.HasValue) ? matches.Sum(m => Math.Abs(m.BaseGravada!.Value)) : null;
        // The rate and the fields below come from the first record only.
        row.TipoCambioFenrino = matches[0].TipoCambio > 0m ? matches[0].TipoCambio : null;
        row.VoucherFenrino = string.Join(", ", matches.Select(m => $"{m.Mesv}-{m.Origen}-{m.Voucher}"));
        // Se toma la primera glosa no vacía de los registros.
        row.GlosaFenrino = matches.Select(m => m.Glosa?.Trim() ?? string.Empty).FirstOrDefault(g => g.Length > 0) ?? string.Empty;
        // Cuenta, centro de costo y presupuesto se toman del primer registro que trae cuenta.
        var conAsiento = matches.FirstOrDefault(m => m.Cuenta.Length > 0);
        if (conAsiento != null)
        {
            row.CuentaFenrino = conAsiento.Cuenta;
            row.CentroCostoFenrino = conAsiento.CentroCosto;
            row.PresupuestoFenrino = conAsiento.Presupuesto;
            row.CuentasFenrinoDistintas = conAsiento.CuentasDistintas;
        }
        // SUNAT data wins; FENRINO only fills empty name, currency and reference.
        if (row.RazonSocial.Length == 0) row.RazonSocial = matches[0].RazonSocial;
        if (row.Moneda.Length == 0) row.Moneda = matches[0].MonedaIso;
        if (row.RefDocumento.Length == 0 && matches[0].RefNumero.Length > 0)
        {
            row.RefDocumento = (matches[0].RefTipo + " " + matches[0].RefNumero).Trim();
        }
    }

    /// Empareja filas que solo están en SUNAT con filas que solo están en FENRINO cuando
    /// evidentemente son el mismo comprobante con el número trocado (o a medio teclear) en
    /// un sistema. Convierte así el par en una sola fila con diferencias de número y de
    /// fecha, en vez de dos faltantes independientes.
    private static void PairMistypedNumbers(List<SireComparisonRow> rows, List<SireComparisonRow> onlyFenrino)
    {
        foreach (var missing in rows.Where(r => r.Status == SireMatchStatus.SoloSunat && r.Sunat != null).ToList())
        {
            var candidatos = onlyFenrino.Where(c => c.TipoCp == SireProposalParser.NormalizeTipo(missing.TipoCp)
                && SameParty(c.DocumentoContraparte, missing.DocumentoContraparte)
                && c.TotalFenrino is { } ts && Math.Abs(ts - missing.TotalSunat.GetValueOrDefault()) <= Tolerance
                && LooksMistyped(missing.Serie, missing.Numero, c.Serie, c.Numero)).ToList();
            // A row is paired only when exactly one candidate fits; with none or several it stays
            // as two separate rows, so no guess is made.
            if (candidatos.Count != 1) continue;

            var sc = candidatos[0];
            // The paired FENRINO row is removed so it is neither offered to a later SUNAT row nor
            // added as SoloFenrino.
            onlyFenrino.Remove(sc);
            missing.TotalFenrino = sc.TotalFenrino;
            missing.IgvFenrino = sc.IgvFenrino;
            missing.BaseFenrino = sc.BaseFenrino;
            missing.TipoCambioFenrino = sc.TipoCambioFenrino;
            missing.VoucherFenrino = sc.VoucherFenrino;
            missing.CuentaFenrino = sc.CuentaFenrino;
            missing.CentroCostoFenrino = sc.CentroCostoFenrino;
            missing.PresupuestoFenrino = sc.PresupuestoFenrino;
            missing.GlosaFenrino = sc.GlosaFenrino;
            missing.CuentasFenrinoDistintas = sc.CuentasFenrinoDistintas;
            missing.NumeroFenrino = (sc.Serie + "-" + sc.Numero).Trim('-');
            missing.Status = SireMatchStatus.Diferencia;

            missing.Campos.Add(new SireFieldComparison("Número", missing.Serie + "-" + missing.Numero, missing.NumeroFenrino, true));
            // Total is shown as not differing because the candidates were already filtered to
            // totals within Tolerance.
            missing.Campos.Add(new SireFieldComparison("Total", Amount(missing.TotalSunat.GetValueOrDefault()), Amount(sc.TotalFenrino.GetValueOrDefault()), false));
            var igvChecked = Math.Abs(missing.IgvSunat.GetValueOrDefault() - sc.IgvFenrino.GetValueOrDefault()) > Tolerance;
            missing.Campos.Add(new SireFieldComparison("IGV", Amount(missing.IgvSunat.GetValueOrDefault()), Amount(sc.IgvFenrino.GetValueOrDefault()), igvChecked));
            var fechaChecked = missing.FechaEmision is { } fs && sc.FechaEmision is { } fc && fs.Date != fc.Date;
            missing.Campos.Add(new SireFieldComparison("Fecha de emisión", Date(missing.FechaEmision), Date(sc.FechaEmision), fechaChecked));

            var detail = new List<string> { $"Número: SUNAT {missing.Serie}-{missing.Numero} vs FENRINO {missing.NumeroFenrino} (misma contraparte e importe: ¿mal digitado en FENRINO?)" };
            if (igvChecked) detail.Add($"IGV: SUNAT {missing.IgvSunat:N2} vs FENRINO {sc.IgvFenrino:N2}");
            if (fechaChecked) detail.Add($"Fecha: SUNAT {missing.FechaEmision:dd/MM/yyyy} vs FENRINO {sc.FechaEmision:dd/MM/yyyy}");
            missing.Detalle = string.Join(" · ", detail);
        }
    }

    private static bool LooksMistyped(string serieS, string numeroS, string serieC, string numeroC)
    {
        var a = SireProposalParser.NormalizeNumero(numeroS);
        var b = SireProposalParser.NormalizeNumero(numeroC);
        var mismaSerie = string.Equals(SireProposalParser.NormalizeSerie(serieS), SireProposalParser.NormalizeSerie(serieC), StringComparison.OrdinalIgnoreCase);
        // An equal number with an equal series would have produced the same key and matched
        // directly, so here an equal number only counts as mistyped when the series differs.
        if (a == b) return !mismaSerie;
        // From here the series must match and only the number may differ; empty numbers never
        // pair.
        if (!mismaSerie || a.Length == 0 || b.Length == 0) return false;
        // Mismos dígitos en otro orden: número trocado.
        if (a.Length == b.Length && string.Concat(a.OrderBy(c => c)) == string.Concat(b.OrderBy(c => c))) return true;
        // Allowed edits: 2 when the longer number has 4 or more digits, else 1. "12345" vs "1245"
        // is one deletion and pairs; "12" vs "35" needs 2 edits and does not.
        return EditDistance(a, b) <= (Math.Max(a.Length, b.Length) >= 4 ? 2 : 1);
    }

    private static int EditDistance(string a, string b)
    {
        var d = new int[a.Length + 1, b.Length + 1];
        for (var i = 0; i <= a.Length; i++) d[i, 0] = i;
        for (var j = 0; j <= b.Length; j++) d[0, j] = j;
        for (var i = 1; i <= a.Length; i++)
            for (var j = 1; j <= b.Length; j++)
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
        return d[a.Length, b.Length];
    }

    /// Indica si la propuesta marca la operación como anulada o de baja.
    public static bool IsAnnulled(SireBook book, string estado)
    {
        var value = SireProposalParser.Normalize(estado ?? string.Empty);
        if (value.Contains("anul") || value.Contains("baja")) return true;
        // En ventas el estado numérico 2 también cuenta como anulado.
        return book == SireBook.Ventas && value == "2";
    }

    /// Dos contrapartes son la misma: SUNAT da el doc de identidad (RUC/DNI) y FENRINO solo
    /// el RUT. Se comparan solo los dígitos, ignorando los ceros a la izquierda.
    private static bool SameParty(string a, string b)
    {
        var digits = (string s) => DigitsOnly(s).TrimStart('0');
        var x = digits(a); var y = digits(b);
        return x.Length > 0 && x == y;
    }

    /// Avisos de lo que el declarante tiene que revisar: anulaciones, notas sin
    /// documento de referencia, boletas con IGV en compras, facturas emitidas a un
    /// documento que no es RUC, crédito fiscal fuera de plazo y detracciones.
    private static void AddObservations(SireBook book, SireComparisonRow row, (int Year, int Month)? period)
    {
        var s = row.Sunat;
        var tipo = SireProposalParser.NormalizeTipo(row.TipoCp);
        var moneda = NormalizeCurrency(row.Moneda);

        if (s != null)
        {
            if (IsAnnulled(book, s.EstadoComprobante)) row.Observaciones.Add("Anulado / dado de baja en SUNAT");
            if ((tipo == "07" || tipo == "08") && s.RefNumero.Length == 0) row.Observaciones.Add("Nota sin documento de referencia en SUNAT");
            if (moneda == "USD" && s.TipoCambio is not > 1m) row.Observaciones.Add("En dólares sin tipo de cambio en SUNAT");
        }

        if (book == SireBook.Compras)
        {
            if (period is { } p && row.FechaEmision is { } fecha)
            {
                // Months between the tax period and the issue date, e.g. period 201406 and an
                // issue date in May 2013 gives 2014*12+6 − (2013*12+5) = 13, which is over the
                // 12-month limit.
                var meses = (p.Year * 12 + p.Month) - (fecha.Year * 12 + fecha.Month);
                if (meses > 12) row.Observaciones.Add($"Emitido hace {meses} meses: fuera del plazo de 12 meses para usar el crédito fiscal");
            }
            // The SUNAT IGV is preferred; FENRINO is used only when SUNAT has none.
            if (tipo == "03" && (row.IgvSunat ?? row.IgvFenrino ?? 0m) > 0m) row.Observaciones.Add("Boleta de venta con IGV: no da derecho a crédito fiscal");
            if (s != null && IsYes(s.Detraccion))
            {
                row.SujetaDetraccion = true;
                row.Observaciones.Add("Sujeta a detracción: verifica la constancia de depósito");
            }
        }
        else
        {
            var importe = row.TotalSunat ?? row.TotalFenrino ?? 0m;
            var dni = DigitsOnly(row.DocumentoContraparte).TrimStart('0');
            // Applies to sales receipts in soles over 700 (strictly greater) whose client has no
            // digits in its document.
            if (tipo == "03" && moneda != "USD" && importe > BoletaIdentificationLimit && dni.Length == 0)
            {
                row.Observaciones.Add($"Boleta mayor a S/ {BoletaIdentificationLimit:N0} sin DNI del cliente");
            }

            // An empty document type is not flagged; any other code than "6" is reported as not a
            // RUC.
            if (tipo == "01" && s != null && s.TipoDocIdentidad.Trim().Length > 0 && s.TipoDocIdentidad.Trim() != "6")
            {
                row.Observaciones.Add("Factura emitida a un documento que no es RUC");
            }
        }
    }

    /// Convierte el texto "1", "S", "SI", "X", etc. en booleano.
    public static bool IsYes(string value)
    {
        var v = SireProposalParser.Normalize(value);
        return v is "1" or "si" or "s" or "x" or "true";
    }

    /// "201406" → (2014, 6); null si no viene o el formato no cabe.
    private static (int Year, int Month)? ParsePeriod(string? per)
    {
        // NumberStyles.None rejects signs and spaces; the period must be exactly 6 digits with a
        // month from 1 to 12.
        if (per == null || per.Length != 6
            || !int.TryParse(per[..4], NumberStyles.None, Pe, out var year)
            || !int.TryParse(per[4..], NumberStyles.None, Pe, out var month)
            || month is < 1 or > 12) return null;
        return (year, month);
    }

    /// Deduce la base de una operación gravada partiendo del IGV y de los importes netos.
    /// Solo se acepta si la cuenta cierra con una tasa de 18 %, 10,5 % o 10 %; cualquier
    /// otro caso deja la base sin adivinar. Un IGV cero devuelve base cero.
    public static decimal? DetectBase(decimal igv, IReadOnlyList<decimal> netos)
    {
        var impuesto = Math.Abs(igv);
        // An IGV under half a cent counts as zero and gives base zero.
        if (impuesto < 0.005m) return 0m;

        decimal[] tasas = [0.18m, 0.105m, 0.10m];
        foreach (var tasa in tasas)
            foreach (var neto in netos)
                if (neto != 0 && Math.Abs(Math.Abs(neto) * tasa - impuesto) <= Tolerance)
                    return Math.Abs(neto);

        // Dos columnas gravadas repartiendo el mismo IGV.
        foreach (var tasa in tasas)
            for (var i = 0; i < netos.Count; i++)
                for (var j = i + 1; j < netos.Count; j++)
                {
                    if (netos[i] == 0 || netos[j] == 0) continue;
                    var suma = Math.Abs(netos[i]) + Math.Abs(netos[j]);
                    // Two net amounts may share one IGV, e.g. 60 + 40 at 18 % gives 18.00 and base
                    // 100.
                    if (Math.Abs(suma * tasa - impuesto) <= Tolerance) return suma;
                }

        return null;
    }

    /// Las notas de crédito restan: se comparan con signo negativo.
    private static decimal Signed(string tipoDoc, decimal amount)
        => SireProposalParser.NormalizeTipo(tipoDoc) == "07" ? -Math.Abs(amount) : Math.Abs(amount);

    /// Deja la moneda en ISO 4217 ("PEN"/"USD") sea cual sea la forma que traiga.
    public static string NormalizeCurrency(string moneda)
    {
        var value = (moneda ?? string.Empty).Trim().ToUpperInvariant();
        return value switch
        {
            "" => string.Empty,
            "PEN" or "S/" or "SOLES" or "1" or "S" => "PEN",
            "USD" or "US$" or "DOLARES" or "DÓLARES" or "2" or "D" => "USD",
            _ when value.Contains("DOLAR") || value.Contains("DÓLAR") || value.Contains("US$") || value.Contains("USD") => "USD",
            _ when value.Contains("SOL") || value.Contains("PEN") => "PEN",
            _ => value,
        };
    }

    private static string DigitsOnly(string value) => new((value ?? string.Empty).Where(char.IsDigit).ToArray());

    private static string Amount(decimal value) => value.ToString("N2", Pe);

    private static string Date(DateTime? value) => value?.ToString("dd/MM/yyyy", Pe) ?? "—";

    private static string Rate(decimal? value) => value is > 0m ? value.Value.ToString("0.000", Pe) : "—";

    private static readonly CultureInfo Pe = CultureInfo.InvariantCulture;

    /// Los avisos de importes que RecheckMovedColumns rehace: cada uno casa por prefijo
    /// con la línea que reemplaza.
    private static readonly string[] AmountProblemPrefixes = ["Total:", "IGV:", "Base:", "No gravado:"];
}
