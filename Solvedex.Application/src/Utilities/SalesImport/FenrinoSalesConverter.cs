/*
 * Turns spreadsheet sales rows, already mapped to fields by a template, into converted sales with
 * one accounting entry each. Convert first checks the template, and any blocking error stops it
 * before a row is read. Otherwise ConvertRow builds each sale, with per-row user overrides taking
 * precedence over the sheet. Convert then marks exclusions, flags documents already in the lookups
 * or repeated in the sheet, sorts the sales chronologically and numbers vouchers per month. The
 * lookups object supplies connection state, accounts, document types, existing documents, names,
 * exchange rates and last voucher numbers, and row problems are recorded on each sale through Fail
 * and Warn rather than thrown.
 */
namespace Solvedex.Application.Utilities.SalesImport;

using System.Globalization;

/// <summary>
/// Convierte el Excel de ventas en el detalle de asientos que acepta FENRINO (F.6.7).
/// </summary>
/// <remarks>
/// Por cada venta se arma UN asiento:
/// <list type="bullet">
///   <item>Debe: la cuenta por cobrar (en soles o en dólares, según la moneda).</item>
///   <item>Haber: la cuenta de ingreso y, si hay IGV/otros tributos, su propia cuenta.</item>
/// </list>
/// </remarks>
public static class FenrinoSalesConverter
{
    /// <summary>Marca de las ventas anuladas/de baja.</summary>
    public const string AnuladoCode = "00000000000";
    /// <summary>
    /// Written as the customer name and the gloss of annulled sales, while AnuladoCode takes the
    /// place of the identity number (see MarkAsAnulado).
    /// </summary>
    public const string AnuladoText = "ANULADO";

    /// <summary>Largo máximo de la glosa.</summary>
    public const int MaxGlosaLength = 60;

    /// <summary>Largo máximo de la razón social.</summary>
    public const int MaxRazonSocialLength = 60;

    /// <summary>
    /// Largest gap allowed between sale.Total and the sheet's total before a warning; e.g. 118.00
    /// against 118.04 passes, against 118.06 warns. It is only checked when both the gravada and
    /// total columns are mapped.
    /// </summary>
    private const decimal TotalTolerance = 0.05m;

    /// <summary>
    /// Each of these needs a mapped column present in the headers, or a blocking error is added;
    /// Gravada and Total are left out because either one suffices.
    /// </summary>
    private static readonly SalesField[] RequiredFields =
    {
        SalesField.Fecha,
        SalesField.TipoDoc,
        SalesField.Numero,
        SalesField.Ruc,
        SalesField.Moneda,
        SalesField.Igv,
    };

    /// <summary>
    /// Convierte las filas (ya mapeadas por el asistente) en ventas listas para el resumen.
    /// <paramref name="overrides"/> guarda, por número de fila del Excel, lo que el usuario corrigió a mano.
    /// </summary>
    public static SalesConversionResult Convert(
        SalesSourceTable table,
        SalesImportTemplate template,
        FenrinoSalesLookups lookups,
        IReadOnlyDictionary<int, SaleOverride>? overrides = null)
    {
        // One result gathers blocking errors, general warnings and the sales; on an early return
        // it holds no sales.
        var result = new SalesConversionResult();

        ValidateTemplate(table, template, lookups, result);
        if (result.BlockingErrors.Count > 0)
        {
            return result;
        }

        if (!lookups.IsConnected)
        {
            // Uses the lookup's own message when it has one, then explains which checks are
            // skipped offline and where voucher numbering starts.
            result.GeneralWarnings.Add(
                (string.IsNullOrWhiteSpace(lookups.ConnectionMessage)
                    ? "No hay conexión con FENRINO."
                    : lookups.ConnectionMessage)
                + $" No se validan comprobantes repetidos, cuentas ni tipos de documento, y los vouchers se numeran desde {template.NumeroVoucherInicial} en cada mes.");
        }

        // Document keys already met in the sheet; keys that differ only in letter case count as
        // the same document.
        var seenInExcel = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < table.Rows.Count; index++)
        {
            // Falls back to index + 2 when no row number is stored, so index 0 becomes row 2.
            var rowOfExcel = index < table.RowNumbers.Count ? table.RowNumbers[index] : index + 2;
            SaleOverride? rowOverride = null;
            // Leaves rowOverride null when the row has no entry or no overrides were passed.
            overrides?.TryGetValue(rowOfExcel, out rowOverride);
            // Excluded rows are still converted so they appear in the summary with their values.
            var sale = ConvertRow(table.Rows[index], rowOfExcel, template, lookups, rowOverride);

            // El usuario excluyó la fila: queda marcada pero no se exporta.
            if (rowOverride is { Excluded: true })
            {
                sale.IsExcluded = true;
                sale.Fail("Excluida manualmente: no se exporta.");
            }
            else if (sale.TipoDoc.Length > 0 && sale.Numero.Length > 0)
            {
                // The duplicate checks run only when both type and number are non-empty. A
                // document found in the lookups is never added to seenInExcel, so every sheet copy
                // of it fails as already registered; otherwise the first copy in sheet order
                // passes and later copies fail as repeated.
                var documentKey = FenrinoSalesLookups.DocumentKey(sale.TipoDoc, sale.Numero);
                if (lookups.ExistingDocuments.Contains(documentKey))
                {
                    sale.Fail($"Ya está registrado en FENRINO (origen {template.Origen}).");
                }
                else if (!seenInExcel.Add(documentKey))
                {
                    sale.Fail("Está repetido en el Excel.");
                }
            }

            // Sales with errors are kept in the list so the user can see and correct them.
            result.Sales.Add(sale);
        }

        // Orden cronológico (fecha, tipo, número y fila del Excel) antes de numerar los vouchers.
        var chronological = result.Sales
            .OrderBy(s => s.Fecha ?? DateTime.MaxValue)
            .ThenBy(s => s.TipoDoc, StringComparer.Ordinal)
            .ThenBy(s => s.Numero, StringComparer.Ordinal)
            .ThenBy(s => s.SourceRowNumber)
            .ToList();
        // Sales without a date were sorted last through DateTime.MaxValue; the list is refilled in
        // place with the sorted order.
        result.Sales.Clear();
        result.Sales.AddRange(chronological);

        // Must follow the sort, because numbers are handed out consecutively in list order within
        // each month.
        AssignVoucherNumbers(result, template, lookups);

        // Every dated sale counts here, including ones that failed or were excluded.
        var years = result.Sales.Where(s => s.Fecha.HasValue).Select(s => s.Fecha!.Value.Year).Distinct().ToList();
        if (years.Count > 1)
        {
            // Cada año es una base contable distinta en FENRINO.
            result.GeneralWarnings.Add(
                "El Excel tiene ventas de más de un año (" + string.Join(", ", years.OrderBy(y => y)) +
                "). En FENRINO cada año es una base distinta: impórtalas por separado.");
        }

        return result;
    }

    /// <summary>
    /// Adds blocking errors for missing column mappings, a missing origin and missing or unknown
    /// accounts; it only appends to the result and never clears it.
    /// </summary>
    private static void ValidateTemplate(SalesSourceTable table, SalesImportTemplate template, FenrinoSalesLookups lookups, SalesConversionResult result)
    {
        // Header matching is case-sensitive, so a mapping must name the header exactly.
        var headers = new HashSet<string>(table.Headers, StringComparer.Ordinal);

        // A field counts as mapped only when its template entry is non-blank and names an existing
        // header.
        bool IsMapped(SalesField field) =>
            template.Mappings.TryGetValue(field, out var mapped)
            && !string.IsNullOrWhiteSpace(mapped)
            && headers.Contains(mapped);

        // A blank account is always an error; a filled one is checked against the chart of
        // accounts only when connected and the chart is non-empty.
        void RequireAccount(string? value, string label)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                result.BlockingErrors.Add($"Falta la {label}.");
            }
            else if (lookups.IsConnected && lookups.Accounts.Count > 0 && !lookups.Accounts.Contains(value.Trim()))
            {
                result.BlockingErrors.Add($"La {label} ({value.Trim()}) no existe en el plan de cuentas de FENRINO.");
            }
        }

        foreach (var field in RequiredFields)
        {
            if (!IsMapped(field))
            {
                result.BlockingErrors.Add($"Falta asignar la columna de «{Label(field)}».");
            }
        }

        if (!IsMapped(SalesField.Gravada) && !IsMapped(SalesField.Total))
        {
            result.BlockingErrors.Add("Asigna la columna de «Base imponible (gravada)» o la de «Importe total».");
        }

        if (string.IsNullOrWhiteSpace(template.Origen))
        {
            result.BlockingErrors.Add("Falta el origen de ventas de FENRINO (ej. 02).");
        }

        RequireAccount(template.CuentaIngreso, "cuenta de ingreso");
        RequireAccount(template.CuentaIgv, "cuenta de IGV");
        RequireAccount(template.CuentaPorCobrarSoles, "cuenta por cobrar en soles");
        RequireAccount(template.CuentaPorCobrarDolares, "cuenta por cobrar en dólares");

        // The export and other-tax accounts are optional and are validated only when filled in.
        if (!string.IsNullOrWhiteSpace(template.CuentaIngresoExportacion))
        {
            RequireAccount(template.CuentaIngresoExportacion, "cuenta de ingreso de exportación");
        }

        if (!string.IsNullOrWhiteSpace(template.CuentaOtrosTributos))
        {
            RequireAccount(template.CuentaOtrosTributos, "cuenta de otros tributos");
        }
    }

    /// <summary>
    /// Builds one sale from a row, reading each field from the override or the mapped column.
    /// Annulled or all-zero rows return early with fixed identity fields; other rows get amounts,
    /// client, currency and rate, accounts, gloss, due date and reference data.
    /// </summary>
    private static ConvertedSale ConvertRow(
        IReadOnlyDictionary<string, object?> row,
        int rowNumber,
        SalesImportTemplate template,
        FenrinoSalesLookups lookups,
        SaleOverride? rowOverride)
    {
        // The sale starts as Ok, and the checks below record problems on it through Fail and Warn.
        var sale = new ConvertedSale { SourceRowNumber = rowNumber, Status = SaleRowStatus.Ok, Origen = template.Origen.Trim() };
        // Lo que el usuario corrigió a mano prevalece sobre la plantilla y sobre el Excel.
        sale.IsEdited = rowOverride?.Values?.Count > 0;

        // Lee un campo: primero lo que el usuario corrigió a mano, y si no, la columna asignada.
        bool IsMapped(SalesField field) =>
            rowOverride is not null && rowOverride.Values.ContainsKey(field)
            || (template.Mappings.TryGetValue(field, out var mapped)
                && !string.IsNullOrWhiteSpace(mapped)
                && row.ContainsKey(mapped));
        // An override entry wins even when its stored value is null; a mapping whose column is
        // missing from the row yields null.
        object? Raw(SalesField field)
        {
            if (rowOverride is not null && rowOverride.Values.TryGetValue(field, out var overridden))
            {
                return overridden;
            }
            return template.Mappings.TryGetValue(field, out var mapped) && mapped is not null && row.TryGetValue(mapped, out var value)
                ? value
                : null;
        }

        // Importe: sin columna = 0; no numérico = error de la fila.
        decimal Money(SalesField field)
        {
            // An unmapped amount is silently 0; an unreadable one records a failure and also
            // returns 0, so the later arithmetic still runs.
            if (!IsMapped(field))
            {
                return 0m;
            }

            var raw = Raw(field);
            var value = SalesValueParser.Amount(raw, out var recognized);
            if (!value.HasValue)
            {
                sale.Fail($"Importe no numérico en «{Label(field)}»: '{SalesValueParser.Text(raw)}'.");
                return 0m;
            }

            return value.Value;
        }

        // ----- Identificación del documento -----
        sale.Fecha = SalesValueParser.Date(Raw(SalesField.Fecha));
        // The sale keeps a null date when parsing fails, which later sorts it last and keeps it
        // out of voucher numbering.
        if (!sale.Fecha.HasValue)
        {
            sale.Fail($"Fecha de emisión vacía o no válida ('{SalesValueParser.Text(Raw(SalesField.Fecha))}').");
        }

        sale.TipoDoc = SalesValueParser.DocumentType(Raw(SalesField.TipoDoc));
        if (sale.TipoDoc.Length == 0)
        {
            sale.Fail("Falta el tipo de documento.");
        }
        else if (lookups.IsConnected && lookups.DocumentTypes.Count > 0 && !lookups.DocumentTypes.Contains(sale.TipoDoc))
        {
            sale.Fail($"El tipo de documento '{sale.TipoDoc}' no existe en FENRINO.");
        }

        // El número puede venir partido en serie y número (F001 / 00000123).
        var number = SalesValueParser.Text(Raw(SalesField.Numero));
        var series = IsMapped(SalesField.Serie) ? SalesValueParser.Text(Raw(SalesField.Serie)) : string.Empty;
        // E.g. series "F001" with number "123" gives "F001-123", while a number "f001-123" already
        // starts with the series (case ignored) and is kept as it is.
        sale.Numero = series.Length > 0 && number.Length > 0 && !number.StartsWith(series, StringComparison.OrdinalIgnoreCase)
            ? $"{series}-{number}"
            : number;
        if (sale.Numero.Length == 0)
        {
            sale.Fail("Falta el número del comprobante.");
        }

        // Only types 07 and 08 count as credit/debit notes, which are the only documents allowed
        // negative amounts.
        var creditOrDebit = sale.TipoDoc is "07" or "08";

        // ----- Importes -----
        var exportacion = Money(SalesField.Exportacion);
        var inafecta = Money(SalesField.Inafecta);
        var exonerada = Money(SalesField.Exonerada);
        var isc = Money(SalesField.Isc);
        var igv = Money(SalesField.Igv);
        var otrosTributos = Money(SalesField.OtrosTributos);
        var impuestoBolsa = Money(SalesField.ImpuestoBolsa);
        var hasTotal = IsMapped(SalesField.Total);
        // Read even when unmapped, giving 0, so the derived gravada below still works.
        var total = Money(SalesField.Total);

        // Si hay columna gravada, se usa tal cual; si no, queda lo que no es IGV ni el resto.
        var hasGravada = IsMapped(SalesField.Gravada);
        // E.g. total 118 with IGV 18 and no other amounts gives a derived gravada of 100.
        var gravada = hasGravada ? Money(SalesField.Gravada) : total - exportacion - inafecta - exonerada - isc - igv - otrosTributos - impuestoBolsa;

        // Los importes negativos solo se aceptan en notas de crédito/débito, donde se cargan en
        // valor absoluto. En una factura/boleta un negativo es un error.
        if ((new[] { exportacion, gravada, inafecta, exonerada, isc, igv, otrosTributos, impuestoBolsa, total }).Any(v => v < 0m))
        {
            // Every amount is made absolute, not only the negative ones; a note with gravada -100,
            // IGV -18 and total -118 becomes 100, 18 and 118.
            if (creditOrDebit)
            {
                exportacion = Math.Abs(exportacion);
                gravada = Math.Abs(gravada);
                inafecta = Math.Abs(inafecta);
                exonerada = Math.Abs(exonerada);
                isc = Math.Abs(isc);
                igv = Math.Abs(igv);
                otrosTributos = Math.Abs(otrosTributos);
                impuestoBolsa = Math.Abs(impuestoBolsa);
                total = Math.Abs(total);
            }
            else
            {
                sale.Fail("Tiene importes negativos y no es una nota de crédito/débito.");
            }
        }

        // Upper-casing lets "Anulada" or "de baja" match the ANUL and BAJA tests below.
        var state = IsMapped(SalesField.Estado) ? SalesValueParser.Text(Raw(SalesField.Estado)).ToUpperInvariant() : string.Empty;
        var isAnnulled = state.Contains("ANUL", StringComparison.Ordinal) || state.Contains("BAJA", StringComparison.Ordinal);
        // The derived gravada takes part, so a row whose total and parts are all 0 counts as zero.
        var isZeroRow = exportacion == 0m && gravada == 0m && inafecta == 0m && exonerada == 0m && isc == 0m && igv == 0m && otrosTributos == 0m && impuestoBolsa == 0m && total == 0m;

        // Rows that already failed are not turned into annulled ones. Annulled rows skip amounts,
        // client, income and receivable accounts, fall back to soles when the currency is
        // unreadable, and a missing rate does not fail them.
        if (sale.Status != SaleRowStatus.Error && (isAnnulled || isZeroRow))
        {
            MarkAsAnulado(sale, template, isAnnulled ? "Estado anulado" : "Total 0");
            sale.Moneda = SalesValueParser.Currency(Raw(SalesField.Moneda)) ?? "S";
            sale.TipoCambio = sale.Moneda == "S" ? 1m : ReadExchangeRate(sale, IsMapped(SalesField.TipoCambio) ? Raw(SalesField.TipoCambio) : null, lookups, failIfMissing: false);
            sale.FechaVencimiento = sale.Fecha;
            return sale;
        }

        // Amounts are stored only for sales that are not annulled.
        sale.Exportacion = exportacion;
        sale.Gravada = gravada;
        sale.Inafecta = inafecta;
        sale.Exonerada = exonerada;
        sale.Isc = isc;
        sale.Igv = igv;
        sale.OtrosTributos = otrosTributos;
        sale.ImpuestoBolsa = impuestoBolsa;

        // Only a derived gravada is checked here; e.g. a total of 100 with IGV 118 derives -18.
        if (!hasGravada && gravada < 0m)
        {
            sale.Fail($"La base imponible calculada (Total − IGV − demás) es negativa ({gravada:0.00}).");
        }

        // Compared with the sheet's total after any sign change made for credit/debit notes.
        if (hasTotal && hasGravada && Math.Abs(sale.Total - total) > TotalTolerance)
        {
            sale.Warn($"La suma de importes ({sale.Total:0.00}) no coincide con el total del Excel ({total:0.00}).");
        }

        // ----- Cliente -----
        sale.Ruc = SalesValueParser.IdentityDocument(Raw(SalesField.Ruc), out var identityCompleted);
        if (sale.Ruc.Length == 0)
        {
            sale.Fail("Falta el RUC/DNI del cliente.");
        }
        else
        {
            // The parser reports through identityCompleted that it padded the number, which is
            // kept but flagged.
            if (identityCompleted)
            {
                sale.Warn("DNI de 7 dígitos: se completó con un 0 inicial.");
            }

            sale.TipoDocIdentidad = SalesValueParser.IdentityType(sale.Ruc);
            if (sale.TipoDocIdentidad == "0")
            {
                sale.Warn($"'{sale.Ruc}' no es RUC ni DNI: se carga con tipo de documento de identidad 0 (otros).");
            }
        }

        // Si el Excel no trae la razón social, se busca por RUC/DNI en los nombres conocidos
        // y, si no está ahí, en los ya resueltos.
        var razonSocial = IsMapped(SalesField.RazonSocial) ? SalesValueParser.Text(Raw(SalesField.RazonSocial)) : string.Empty;
        // A name from the sheet wins; otherwise PartyNames is tried before ResolvedNames, and
        // blank entries in either are ignored.
        if (razonSocial.Length == 0 && sale.Ruc.Length > 0 && lookups.PartyNames.TryGetValue(sale.Ruc, out var overrideName) && !string.IsNullOrWhiteSpace(overrideName))
        {
            razonSocial = overrideName.Trim();
        }
        if (razonSocial.Length == 0 && sale.Ruc.Length > 0 && lookups.ResolvedNames.TryGetValue(sale.Ruc, out var learnedName) && !string.IsNullOrWhiteSpace(learnedName))
        {
            razonSocial = learnedName.Trim();
        }

        // Truncate trims trailing spaces, so the stored name can be shorter than 60 characters.
        sale.RazonSocial = Truncate(razonSocial, MaxRazonSocialLength);
        if (sale.RazonSocial.Length == 0 && sale.Ruc.Length > 0)
        {
            sale.Warn(lookups.IsConnected
                ? "Sin razón social: el cliente no existe en FENRINO y el Excel no la trae (usa «Completar razones sociales»)."
                : "Sin razón social.");
        }

        // ----- Moneda y tipo de cambio -----
        var rawCurrency = Raw(SalesField.Moneda);
        var currency = SalesValueParser.Currency(rawCurrency);
        // An unreadable currency fails the row but falls back to soles so the remaining steps
        // still run with a rate of 1.
        if (currency is null)
        {
            sale.Fail($"Moneda no reconocida: '{SalesValueParser.Text(rawCurrency)}'.");
            currency = "S";
        }

        sale.Moneda = currency;
        // Soles always take a rate of 1; any other currency reads a rate and fails if none is
        // found.
        sale.TipoCambio = currency == "S" ? 1m : ReadExchangeRate(sale, IsMapped(SalesField.TipoCambio) ? Raw(SalesField.TipoCambio) : null, lookups, failIfMissing: true);

        // ----- Asiento -----
        var usesExportCuenta = exportacion > 0m && gravada == 0m && !string.IsNullOrWhiteSpace(template.CuentaIngresoExportacion);
        // The export income account is used only when there is export, no gravada and the template
        // has that account; a mixed sale keeps the ordinary income account.
        if (exportacion > 0m && gravada > 0m)
        {
            sale.Warn("Tiene importe gravado y de exportación a la vez: se usa la cuenta de ingreso gravada.");
        }

        sale.CuentaIngreso = (usesExportCuenta ? template.CuentaIngresoExportacion : template.CuentaIngreso).Trim();
        sale.CuentaIgv = template.CuentaIgv.Trim();
        // "D" selects the dollar receivable account; every other currency uses the soles one.
        sale.CuentaPorCobrar = (currency == "D" ? template.CuentaPorCobrarDolares : template.CuentaPorCobrarSoles).Trim();

        // The other-taxes account is set only for a positive amount and a filled template account;
        // otherwise the sale keeps whatever it had.
        if (otrosTributos > 0m)
        {
            if (string.IsNullOrWhiteSpace(template.CuentaOtrosTributos))
            {
                sale.Warn("Tiene otros tributos, pero la plantilla no tiene «Cuenta de otros tributos».");
            }
            else
            {
                sale.CuentaOtrosTributos = template.CuentaOtrosTributos.Trim();
            }
        }

        var rawGlosa = IsMapped(SalesField.Glosa) ? SalesValueParser.Text(Raw(SalesField.Glosa)) : string.Empty;
        // The sheet's gloss wins; the template default is used only when the sheet value is empty,
        // and either is cut to 60 characters.
        sale.Glosa = Truncate(rawGlosa.Length > 0 ? rawGlosa : template.GlosaPorDefecto.Trim(), MaxGlosaLength);
        // A missing or unreadable due date falls back to the issue date.
        sale.FechaVencimiento = (IsMapped(SalesField.FechaVencimiento) ? SalesValueParser.Date(Raw(SalesField.FechaVencimiento)) : null) ?? sale.Fecha;
        sale.CentroCosto = IsMapped(SalesField.CentroCosto) ? SalesValueParser.Text(Raw(SalesField.CentroCosto)) : string.Empty;

        // ----- Referencia (notas de crédito/débito) -----
        if (IsMapped(SalesField.RefTipoDoc))
        {
            sale.RefTipoDoc = SalesValueParser.DocumentType(Raw(SalesField.RefTipoDoc));
        }

        if (IsMapped(SalesField.RefNumero))
        {
            sale.RefNumero = SalesValueParser.Text(Raw(SalesField.RefNumero));
        }

        if (IsMapped(SalesField.RefFecha))
        {
            sale.RefFecha = SalesValueParser.Date(Raw(SalesField.RefFecha));
        }

        // A note without a reference still converts; it is only warned.
        if (creditOrDebit && sale.RefNumero.Length == 0)
        {
            sale.Warn("Nota de crédito/débito sin documento de referencia.");
        }

        return sale;
    }

    /// <summary>
    /// Looks for a rate in order: a positive sheet value, then 1 if the lookups do not use rates,
    /// then the lookup rate for the sale's date, and finally 1, recording a failure only when
    /// failIfMissing is set.
    /// </summary>
    private static decimal ReadExchangeRate(ConvertedSale sale, object? rawRate, FenrinoSalesLookups lookups, bool failIfMissing)
    {
        var fromExcel = rawRate is null ? null : SalesValueParser.Amount(rawRate, out _);
        // A rate of zero, a negative rate or text that is not a number falls through to the
        // FENRINO lookup.
        if (fromExcel > 0m)
        {
            return fromExcel.Value;
        }

        if (!lookups.UseExchangeRate)
        {
            return 1m;
        }

        // Looked up by the date part only; a zero or negative stored rate is ignored.
        if (sale.Fecha.HasValue && lookups.ExchangeRates.TryGetValue(sale.Fecha.Value.Date, out var fromFenrino) && fromFenrino > 0m)
        {
            sale.Warn($"Tipo de cambio tomado de FENRINO ({fromFenrino.ToString("0.000", CultureInfo.InvariantCulture)}).");
            return fromFenrino;
        }

        if (failIfMissing)
        {
            sale.Fail("Falta el tipo de cambio (venta en dólares) y FENRINO no tiene uno registrado para esa fecha.");
        }

        return 1m;
    }

    /// <summary>
    /// Replaces the identity number, name, identity type and gloss with fixed marks and keeps the
    /// IGV account; amounts are not stored for these sales.
    /// </summary>
    private static void MarkAsAnulado(ConvertedSale sale, SalesImportTemplate template, string reason)
    {
        sale.IsAnulado = true;
        sale.Ruc = AnuladoCode;
        sale.RazonSocial = AnuladoText;
        sale.TipoDocIdentidad = "0";
        sale.Glosa = AnuladoText;
        sale.CuentaIgv = template.CuentaIgv.Trim();
        sale.Warn($"{reason}: se carga como ANULADO.");
    }

    /// <summary>
    /// Sales with errors or without a date are skipped and use up no number.
    /// </summary>
    private static void AssignVoucherNumbers(SalesConversionResult result, SalesImportTemplate template, FenrinoSalesLookups lookups)
    {
        var nextByMonth = new Dictionary<(int Year, int Month), int>();
        foreach (var sale in result.Sales)
        {
            if (sale.Status == SaleRowStatus.Error || sale.Fecha is null)
            {
                continue;
            }

            var key = (sale.Fecha.Value.Year, sale.Fecha.Value.Month);
            if (!nextByMonth.TryGetValue(key, out var next))
            {
                // Connected: numbering continues after the last voucher of that month in FENRINO.
                // Offline: numbering starts at the template value, with a minimum of 1.
                next = lookups.IsConnected
                    ? (lookups.LastVoucherByMonth.TryGetValue(key.Month, out var last) ? last : 0) + 1
                    : Math.Max(1, template.NumeroVoucherInicial);
            }

            // E.g. connected with last voucher 7 for March, March sales get 8, 9, 10; offline with
            // an initial number of 0, numbering starts at 1. The last-voucher lookup is keyed by
            // month alone, not year.
            sale.VoucherNumber = next;
            nextByMonth[key] = next + 1;
        }
    }

    /// <summary>
    /// E.g. "ABC   DEF" cut to 4 gives "ABC " and then "ABC" after TrimEnd.
    /// </summary>
    private static string Truncate(string value, int maxLength) => value.Length <= maxLength ? value : value[..maxLength].TrimEnd();

    /// <summary>
    /// Falls back to the enum name when the catalog has no entry for the field.
    /// </summary>
    private static string Label(SalesField field) =>
        SalesFieldCatalog.All.FirstOrDefault(f => f.Field == field) is { } info ? info.Label : field.ToString();
}
