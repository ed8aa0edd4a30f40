/*
 * Reads ledger lines for one withholding or perception account from the database opened through
 * the integration service, stores raw SUNAT responses in per-period folders, and compares the two
 * sources. ReadFenrinoWithNamesAsync is the shared reader: it pulls the month's voucher lines,
 * keeps those whose account starts with the kind's prefix, attaches names from mdh_pc and sorts
 * them. SaveSunatResponsesAsync writes each parsed response as sunat_<key>.json, and CompareAsync
 * reads those same files back, so a download must be saved before a comparison can include SUNAT
 * data. All folders sit under GetBaseFolderAsync, keyed by RUC or company id, and ExportAsync
 * writes compared rows to an Excel sheet.
 */
using System.Data.Common;
using System.Globalization;
using System.IO;
using ClosedXML.Excel;
using Solvedex.Application.Sunat;
using Solvedex.Application.Abstractions;
using Solvedex.Domain.Interfaces;
using Serilog;

namespace Solvedex.Persistence.Sunat;

/// <summary>
/// Holds only injected services; each method opens and disposes its own connection, readers and
/// files, so no state is shared between calls.
/// </summary>
public class SunatIgvAgentesService : ISunatIgvAgentesService
{
    /// <summary>
    /// Provides the ledger connection; a null connection means the integration is switched off.
    /// </summary>
    private readonly IIntegrationConfigurationService _integrationService;
    /// <summary>
    /// Used only for the RUC in the stored credentials, which names the company folder.
    /// </summary>
    private readonly ISunatSireService _sireService;
    /// <summary>
    /// Supplies the company id for the folder name when no 11-character RUC is configured.
    /// </summary>
    private readonly ICompanyContext _companyContext;

    public SunatIgvAgentesService(
        IIntegrationConfigurationService integrationService,
        ISunatSireService sireService,
        ICompanyContext companyContext)
    {
        _integrationService = integrationService;
        _sireService = sireService;
        _companyContext = companyContext;
    }

    // ----- FENRINO -----

    public async Task<IgvAgentListResult> ReadFenrinoAsync(IgvAgentKind kind, string perTributario, CancellationToken cancellationToken = default)
        => (await ReadFenrinoWithNamesAsync(kind, perTributario, cancellationToken)).Item1;

    /// <summary>
    /// Returns the ledger list together with the case-insensitive RUT-to-name map from mdh_pc, so
    /// CompareAsync can hand the names to IgvAgentComparer without a second query. The map is
    /// returned on every path, empty or partly filled when reading stops early.
    /// </summary>
    private async Task<(IgvAgentListResult, Dictionary<string, string>)> ReadFenrinoWithNamesAsync(
        IgvAgentKind kind, string perTributario, CancellationToken cancellationToken)
    {
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The period must be six characters with the month in the last two, e.g. 202403 gives mes
        // 03; any other length fails before a connection is opened.
        if (perTributario.Length != 6) return (new IgvAgentListResult { Succeeded = false, Message = "Periodo no válido." }, names);

        try
        {
            await using var connection = await _integrationService.OpenFenrinoConnectionAsync(cancellationToken);
            if (connection is null) return (new IgvAgentListResult { Succeeded = false, Message = "La integración con FENRINO no está habilitada (Utilitarios → Integraciones)." }, names);

            // Only the two month characters are sent as the query filter; the year part of the
            // period is not used in the SQL.
            var mes = perTributario.Substring(4, 2);
            // The account prefix is applied in the read loop with an ordinal StartsWith, not in
            // the SQL.
            var prefix = kind.FenrinoAccountPrefix();
            var lines = new List<FenrinoIgvAgentLine>();

            // Solo las líneas de este auxiliar en este mes.
            await using (var command = connection.CreateCommand(
                $"SELECT * FROM mdh_vou WHERE MESV = {connection.Param(0)}", mes))
            await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
            {
                // Columns are located by name because the query uses SELECT *. TryAdd keeps the
                // first of any repeated name, and an absent column gets ordinal -1, which Str, Dec
                // and Date turn into empty text, zero or null.
                var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                for (var i = 0; i < reader.FieldCount; i++) map.TryAdd(reader.GetName(i), i);
                var tO = Ord(map, "T");
                var volO = Ord(map, "VOU");
                var cuentaO = Ord(map, "CUENTA");
                var debeO = Ord(map, "DEBE");
                var haberO = Ord(map, "HABER");
                var monedaO = Ord(map, "MONEDA");
                var docO = Ord(map, "DOC");
                var numeroO = Ord(map, "NUMERO");
                var rutO = Ord(map, "RUT");
                var fechadO = Ord(map, "FECHAD");
                var fechaO = Ord(map, "FECHA");
                var glosaO = Ord(map, "GLOSA");
                var ccO = Ord(map, "CC");
                var preO = Ord(map, "PRE");
                // CUENTA is the only required column because the prefix filter depends on it; this
                // exception is caught below and becomes a failed result.
                if (cuentaO < 0) throw new InvalidOperationException("La tabla mdh_vou de FENRINO no tiene la columna CUENTA.");

                while (await reader.ReadAsync(cancellationToken))
                {
                    var cuenta = Str(reader, cuentaO);
                    if (!cuenta.StartsWith(prefix, StringComparison.Ordinal)) continue;

                    var number = Str(reader, numeroO);
                    // An empty NUMERO skips SplitFenrinoNumero and leaves series and number empty;
                    // NumeroRaw keeps the original text either way.
                    var (serie, parsedNumber) = number.Length == 0
                        ? (string.Empty, string.Empty)
                        : SireComparer.SplitFenrinoNumero(number);
                    // FECHAD is preferred; when it is missing, unparseable or in 1970 or earlier,
                    // FECHA is tried, and if that also fails the same year test the line is stored
                    // without a date.
                    var fecha = Date(reader, fechadO);
                    if (fecha is null || fecha.Value.Year <= 1970) fecha = Date(reader, fechaO);

                    lines.Add(new FenrinoIgvAgentLine
                    {
                        Kind = kind,
                        Origen = Str(reader, tO),
                        Voucher = Str(reader, volO),
                        Fecha = fecha is not null && fecha.Value.Year > 1970 ? fecha : null,
                        Cuenta = cuenta,
                        CentroCosto = ccO >= 0 ? Str(reader, ccO) : string.Empty,
                        Presupuesto = preO >= 0 ? Str(reader, preO) : string.Empty,
                        TipoDoc = Str(reader, docO),
                        Serie = serie,
                        Numero = parsedNumber,
                        NumeroRaw = number,
                        Rut = Str(reader, rutO),
                        Glosa = Str(reader, glosaO),
                        Moneda = Str(reader, monedaO).ToUpperInvariant(),
                        Debe = Dec(reader, debeO),
                        Haber = Dec(reader, haberO),
                    });
                }
            }

            // Names are optional: a failure reading mdh_pc is only logged here, and the lines are
            // still returned without RazonSocial.
            try
            {
                await using var command = connection.CreateCommand("SELECT RUT, RS FROM mdh_pc");
                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    var rut = Str(reader, 0);
                    // Blank RUTs are skipped, and when a RUT repeats the last name read wins.
                    if (rut.Length > 0) names[rut] = Str(reader, 1);
                }
            }
            catch (Exception ex) { Log.Warning(ex, "Retenciones/Percepciones: no se pudieron leer las razones sociales de mdh_pc"); }

            // Each line with a known RUT is rebuilt with every field copied plus RazonSocial;
            // lines are then ordered by date with undated ones last, then by origin and voucher.
            lines = lines
                .Select(r => names.TryGetValue(r.Rut, out var n)
                    ? new FenrinoIgvAgentLine
                    {
                        Kind = r.Kind,
                        Origen = r.Origen,
                        Voucher = r.Voucher,
                        Fecha = r.Fecha,
                        Cuenta = r.Cuenta,
                        CentroCosto = r.CentroCosto,
                        Presupuesto = r.Presupuesto,
                        TipoDoc = r.TipoDoc,
                        Serie = r.Serie,
                        Numero = r.Numero,
                        NumeroRaw = r.NumeroRaw,
                        Rut = r.Rut,
                        RazonSocial = n,
                        Glosa = r.Glosa,
                        Moneda = r.Moneda,
                        Debe = r.Debe,
                        Haber = r.Haber,
                    }
                    : r)
                .OrderBy(r => r.Fecha ?? DateTime.MaxValue).ThenBy(r => r.Origen).ThenBy(r => r.Voucher)
                .ToList();

            // These totals feed only the message and add DEBE and HABER as stored, without any
            // currency conversion.
            var debe = lines.Sum(r => r.Debe);
            var haber = lines.Sum(r => r.Haber);
            var result = new IgvAgentListResult
            {
                Succeeded = true,
                Rows = lines,
                Message = lines.Count == 0
                    ? $"FENRINO no tiene movimientos en la cuenta {prefix} en el mes {mes}."
                    : $"FENRINO, cuenta {prefix}: {lines.Count} líneas en el mes {mes}; cargos {debe:N2}, abonos {haber:N2}.",
            };
            return (result, names);
        }
        catch (Exception ex)
        {
            // Any failure, including a missing CUENTA column or a connection error, becomes a
            // failed result carrying the exception text instead of propagating.
            Log.Warning(ex, "Retenciones/Percepciones: no se pudo leer FENRINO");
            return (new IgvAgentListResult { Succeeded = false, Message = "No se pudo leer FENRINO: " + ex.Message }, names);
        }
    }

    /// <summary>
    /// Returns -1 for an absent column, the value the cell readers treat as missing.
    /// </summary>
    private static int Ord(Dictionary<string, int> map, string name) => map.TryGetValue(name, out var i) ? i : -1;

    /// <inheritdoc />
    public async Task<decimal?> GetSaldoAnteriorAsync(IgvAgentKind kind, string perTributario, CancellationToken cancellationToken = default)
    {
        // Returns null rather than zero for a bad period, a disabled integration or a read
        // failure, so callers can tell an unknown balance from a zero one.
        if (perTributario.Length != 6) return null;
        try
        {
            await using var connection = await _integrationService.OpenFenrinoConnectionAsync(cancellationToken);
            if (connection is null) return null;
            var mes = perTributario.Substring(4, 2);
            var prefix = kind.FenrinoAccountPrefix();
            // The SQL narrows rows to months before the period's month and accounts matching
            // prefix plus %; the StartsWith check below repeats the prefix test with ordinal
            // comparison.
            await using var command = connection.CreateCommand(
                $"SELECT * FROM mdh_vou WHERE MESV < {connection.Param(0)} AND CUENTA LIKE {connection.Param(1)}",
                mes, prefix + "%");
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);

            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < reader.FieldCount; i++) map.TryAdd(reader.GetName(i), i);
            var cuentaO = Ord(map, "CUENTA");
            var debeO = Ord(map, "DEBE");
            var haberO = Ord(map, "HABER");
            var monedaO = Ord(map, "MONEDA");
            var tcO = Ord(map, "TC");

            decimal total = 0;
            while (await reader.ReadAsync(cancellationToken))
            {
                if (!Str(reader, cuentaO).StartsWith(prefix, StringComparison.Ordinal)) continue;
                // Each line adds DEBE minus HABER; when MONEDA starts with D and TC is positive
                // the difference is multiplied by TC. E.g. DEBE 100, HABER 0, MONEDA DOL, TC 3.75
                // adds 375; with TC 0 it adds 100.
                var soles = Dec(reader, debeO) - Dec(reader, haberO);
                if (Str(reader, monedaO).StartsWith("D", StringComparison.OrdinalIgnoreCase))
                {
                    var tc = Dec(reader, tcO);
                    if (tc > 0) soles *= tc;
                }
                total += soles;
            }
            // Rounding to two decimals happens once, on the final total, not per line.
            return Math.Round(total, 2);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Retenciones/Percepciones: no se pudo leer el saldo anterior de {Cuenta}", kind.FenrinoAccountPrefix());
            return null;
        }
    }

    /// <summary>
    /// Missing columns and database nulls read as empty text; other values are converted with
    /// invariant culture and trimmed, so numbers come out with a dot as decimal separator.
    /// </summary>
    private static string Str(DbDataReader reader, int ordinal)
        => ordinal < 0 || reader.IsDBNull(ordinal) ? string.Empty
            : Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;

    /// <summary>
    /// Text cells go through SireProposalParser.ParseAmount and other types through
    /// Convert.ToDecimal. Format, cast and overflow errors give zero so one bad cell does not stop
    /// the read; other exceptions still propagate.
    /// </summary>
    private static decimal Dec(DbDataReader reader, int ordinal)
    {
        if (ordinal < 0 || reader.IsDBNull(ordinal)) return 0m;
        var raw = reader.GetValue(ordinal);
        try
        {
            return raw is string text
                ? SireProposalParser.ParseAmount(text)
                : Convert.ToDecimal(raw, CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            return 0m;
        }
    }

    /// <summary>
    /// DateTime values keep only their date part; any other value is turned into invariant text and
    /// handed to SireProposalParser.ParseDate.
    /// </summary>
    private static DateTime? Date(DbDataReader reader, int ordinal)
    {
        if (ordinal < 0 || reader.IsDBNull(ordinal)) return null;
        var raw = reader.GetValue(ordinal);
        return raw is DateTime dt ? dt.Date : SireProposalParser.ParseDate(Convert.ToString(raw, CultureInfo.InvariantCulture) ?? string.Empty);
    }

    /// <summary>
    /// Builds the period folder under the base folder and creates it if absent, so callers can
    /// write or look for files right away.
    /// </summary>
    private async Task<string> GetPeriodFolderAsync(string perTributario, CancellationToken cancellationToken)
    {
        var folder = Path.Combine(await GetBaseFolderAsync(cancellationToken), perTributario);
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <inheritdoc />
    public async Task<SunatOperationResult> SaveSunatResponsesAsync(
        string perTributario,
        IReadOnlyDictionary<string, (int StatusCode, string Body)> responses,
        CancellationToken cancellationToken = default)
    {
        var folder = await GetPeriodFolderAsync(perTributario, cancellationToken);
        var parts = new List<string>();
        var errors = new List<string>();
        var counted = 0;
        var found = 0;

        // The expected requests come from SunatAgentRequests.ForPeriod and are looked up in the
        // responses by key, so an expected key with no response is reported as not queried and
        // responses under other keys are ignored.
        foreach (var request in SunatAgentRequests.ForPeriod(perTributario, DateTime.Today))
        {
            if (!responses.TryGetValue(request.Key, out var response))
            {
                errors.Add(request.Description + ": no se consultó");
                continue;
            }
            if (response.StatusCode != 200)
            {
                // A negative status code carries its error text in Body, which is reported instead
                // of an HTTP code.
                errors.Add(request.Description + ": " + (response.StatusCode < 0 ? response.Body : $"HTTP {response.StatusCode}"));
                continue;
            }

            try
            {
                // The body is parsed before it is written, so when Parse throws JsonException
                // nothing is saved as .json and CompareAsync cannot pick it up; the body is kept
                // as .error.html for inspection instead.
                var (rows, message) = SunatAgentCpeParser.Parse(request.Kind, request.Direction, response.Body);
                await File.WriteAllTextAsync(Path.Combine(folder, "sunat_" + request.Key + ".json"), response.Body, cancellationToken);
                parts.Add($"{request.Description}: {rows.Count}");
                counted++;
                found += rows.Count;

                // Un mensaje de SUNAT distinto de «ningún registro» se avisa como error.
                var text = System.Net.WebUtility.HtmlDecode(message ?? string.Empty).Trim();
                if (text.Length > 0
                    && !text.Contains("ningún registro", StringComparison.OrdinalIgnoreCase)
                    && !text.Contains("ningun registro", StringComparison.OrdinalIgnoreCase))
                {
                    errors.Add(request.Description + ": SUNAT dice «" + text + "»");
                }
            }
            catch (System.Text.Json.JsonException)
            {
                await File.WriteAllTextAsync(Path.Combine(folder, "sunat_" + request.Key + ".error.html"), response.Body, cancellationToken);
                errors.Add(request.Description + ": SUNAT no devolvió datos (¿sesión vencida?)");
            }
        }

        // A six-character period is shown month first, e.g. 202403 becomes 03/2024; any other
        // value is shown as given.
        var periodo = perTributario.Length == 6 ? perTributario.Substring(4) + "/" + perTributario.Substring(0, 4) : perTributario;
        // Nothing saved gives the failure text; when the saved responses held no rows the summary
        // states that SUNAT has none for the period; otherwise it lists the row count per request.
        // Errors are appended in every case.
        var summary = parts.Count == 0
            ? "No se bajó nada de SUNAT."
            : found == 0 && counted == parts.Count
                ? "Listo: SUNAT no tiene comprobantes de retención ni de percepción para " + periodo + " (recibidos ni emitidos)."
                : "Bajado de SUNAT (" + periodo + "): " + string.Join("; ", parts) + ".";
        if (errors.Count > 0) summary += " Revisar: " + string.Join("; ", errors) + ".";

        // The operation succeeds as soon as one response was saved, even when others are listed as
        // errors.
        return parts.Count > 0 ? SunatOperationResult.Ok(summary) : SunatOperationResult.Fail(summary);
    }

    // ----- Comparación -----

    /// <inheritdoc />
    public async Task<IgvAgentComparisonResult> CompareAsync(
        IgvAgentKind kind,
        string perTributario,
        CancellationToken cancellationToken = default)
    {
        // Ledger failures come back inside the result rather than as exceptions, so the SUNAT
        // files are still read and compared.
        var (fenrino, names) = await ReadFenrinoWithNamesAsync(kind, perTributario, cancellationToken);

        List<SunatAgentCpe>? sunat = null;
        DateTime? downloadedAt = null;
        // Getting the period folder also creates it, so a comparison before any download leaves an
        // empty folder behind.
        var folder = await GetPeriodFolderAsync(perTributario, cancellationToken);
        // Received and issued files are merged into one list. sunat stays null only when neither
        // file exists or none parses, which is how the message and HasSunat tell "not downloaded"
        // apart from "downloaded with zero rows".
        foreach (var direction in new[] { AgentCpeDirection.Received, AgentCpeDirection.Issued })
        {
            var file = Path.Combine(folder, "sunat_" + SunatAgentRequests.KeyOf(kind, direction) + ".json");
            if (!File.Exists(file)) continue;
            try
            {
                var (rows, _) = SunatAgentCpeParser.Parse(kind, direction, await File.ReadAllTextAsync(file, cancellationToken));
                (sunat ??= new()).AddRange(rows);
                // downloadedAt ends as the latest local write time among the files that parsed.
                var written = File.GetLastWriteTime(file);
                if (downloadedAt is null || written > downloadedAt) downloadedAt = written;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Retenciones/Percepciones: no se pudo leer {File}", file);
            }
        }

        // IgvAgentComparer receives a null SUNAT list when nothing was downloaded, together with
        // the ledger rows and names.
        var comparedRows = IgvAgentComparer.Compare(sunat, fenrino.Rows, names);
        var label = kind.DisplayName().ToLowerInvariant();
        string message;
        if (sunat is null)
        {
            message = fenrino.Message + " Aún no se bajaron las " + label + " de SUNAT de este mes: pulsa «Descargar de SUNAT».";
        }
        else
        {
            var matched = comparedRows.Count(r => r.Status == IgvAgentMatchStatus.Matched);
            var missing = comparedRows.Count(r => r.Status == IgvAgentMatchStatus.MissingInFenrino);
            var orphan = comparedRows.Count(r => r.Status == IgvAgentMatchStatus.OrphanInFenrino);
            var conflict = comparedRows.Count(r => r.Status == IgvAgentMatchStatus.AmountMismatch);
            message = $"SUNAT: {sunat.Count} comprobantes de {label} (bajados el {downloadedAt:dd/MM/yyyy HH:mm}). " +
                      $"Coinciden {matched}, con diferencia {conflict}, faltan en FENRINO {missing}, no están en SUNAT {orphan}." +
                      (fenrino.Succeeded ? string.Empty : " " + fenrino.Message);
        }

        return new IgvAgentComparisonResult
        {
            Succeeded = fenrino.Succeeded || sunat is not null,
            Message = message,
            HasSunat = sunat is not null,
            SunatDownloadedAt = downloadedAt,
            Rows = comparedRows,
        };
    }

    // ----- Carpeta -----

    /// <inheritdoc />
    public async Task<string> GetBaseFolderAsync(CancellationToken cancellationToken = default)
    {
        // An 11-character RUC names the folder; otherwise the company id formatted with "N" is
        // used, e.g. when no RUC is stored.
        var ruc = (await _sireService.GetCredentialsAsync(cancellationToken)).Ruc;
        var company = ruc.Length == 11 ? ruc : _companyContext.CompanyId.ToString("N");
        // The folder lives under the machine-wide application data folder, not a per-user one, and
        // is created on every call.
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Solvedex", "SUNAT", company, "retenciones-percepciones");
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <inheritdoc />
    public async Task<string> CreateCaptureFolderAsync(CancellationToken cancellationToken = default)
    {
        // Each capture gets a timestamped subfolder under registro, created before
        // SolCaptureCleanup.Prune runs over registro.
        var captures = Path.Combine(await GetBaseFolderAsync(cancellationToken), "registro");
        var folder = Path.Combine(captures, DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture));
        Directory.CreateDirectory(folder);
        SolCaptureCleanup.Prune(captures);
        return folder;
    }

    // ----- Exportar -----

    /// <inheritdoc />
    public Task ExportAsync(
        IgvAgentKind kind,
        string perTributario,
        IReadOnlyList<IgvAgentComparisonRow> rows,
        string filePath,
        CancellationToken cancellationToken = default)
    {
        // The export runs synchronously and returns a completed task; the cancellation token is
        // not consulted.
        using var workbook = new XLWorkbook();
        // The sheet is named after the kind's display name and the period.
        var sheet = workbook.Worksheets.Add(kind.DisplayName() + " " + perTributario);
        string[] headers =
        [
            "Estado", "Origen", "Comprobante", "Fecha", "RUC", "Razón social", "Régimen",
            "Monto SUNAT", "Monto FENRINO", "Voucher", "Cuenta", "CC", "Pres.", "Glosa", "Detalle",
        ];
        // Headers go in row 1 and data starts in row 2; the header order must match the column
        // numbers used for each cell below.
        for (var i = 0; i < headers.Length; i++) sheet.Cell(1, i + 1).Value = headers[i];
        sheet.Row(1).Style.Font.Bold = true;

        var rowIndex = 2;
        foreach (var row in rows)
        {
            sheet.Cell(rowIndex, 1).Value = row.StatusText;
            sheet.Cell(rowIndex, 2).Value = row.Origen;
            sheet.Cell(rowIndex, 3).Value = row.Comprobante;
            // A missing date or amount leaves its cell empty rather than writing zero.
            if (row.Fecha is not null)
            {
                sheet.Cell(rowIndex, 4).Value = row.Fecha.Value;
                sheet.Cell(rowIndex, 4).Style.DateFormat.Format = "dd/mm/yyyy";
            }
            sheet.Cell(rowIndex, 5).Value = row.Ruc;
            sheet.Cell(rowIndex, 6).Value = row.RazonSocial;
            sheet.Cell(rowIndex, 7).Value = row.Regimen;
            // Amounts are stored as double with a two-decimal thousands format so the sheet treats
            // them as numbers.
            if (row.MontoSunat is not null) { sheet.Cell(rowIndex, 8).Value = (double)row.MontoSunat.Value; sheet.Cell(rowIndex, 8).Style.NumberFormat.Format = "#,##0.00"; }
            if (row.MontoFenrino is not null) { sheet.Cell(rowIndex, 9).Value = (double)row.MontoFenrino.Value; sheet.Cell(rowIndex, 9).Style.NumberFormat.Format = "#,##0.00"; }
            sheet.Cell(rowIndex, 10).Value = row.Voucher;
            sheet.Cell(rowIndex, 11).Value = row.Cuenta;
            sheet.Cell(rowIndex, 12).Value = row.CentroCosto;
            sheet.Cell(rowIndex, 13).Value = row.Presupuesto;
            sheet.Cell(rowIndex, 14).Value = row.Glosa;
            sheet.Cell(rowIndex, 15).Value = row.Detalle;
            rowIndex++;
        }

        // Column widths are fitted after all rows are written, so they account for the data as
        // well as the headers.
        sheet.Columns().AdjustToContents();
        workbook.SaveAs(filePath);
        return Task.CompletedTask;
    }
}
