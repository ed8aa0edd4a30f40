/*
 * Reviews fee receipts for one tax period by reading receipt lines from the FENRINO database
 * (voucher lines in mdh_vou, supplier names in mdh_pc) and setting them beside a SUNAT listing
 * saved as HTML. SaveSunatResponseAsync writes the SUNAT page into a per-company, per-period
 * folder. CompareAsync later reads that file back, so a download must be saved before the SUNAT
 * side of a comparison exists. CompareAsync also calls ReadFenrinoAsync and passes both sides to
 * HonorarioComparer; ExportAsync writes the compared rows to Excel. GetLlevarDefaultsAsync mines
 * past FENRINO vouchers and the company plan of accounts for the accounts used when a receipt is
 * carried into the books.
 */
using System.Data.Common;
using System.Globalization;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Integrations;
using Solvedex.Application.Sunat;
using Solvedex.Domain.Interfaces;
using ClosedXML.Excel;
using Serilog;

namespace Solvedex.Persistence.Sunat;

/// <summary>
/// Orquesta la revisión de recibos por honorarios (RHE): consulta los recibos de FENRINO, guarda los
/// de SUNAT (sesión ya iniciada por el usuario) y los compara; exporta a Excel y arma los datos para
/// llevar el recibo a una declaración.
/// </summary>
public class SunatHonorariosService : ISunatHonorariosService
{
    /// <summary>
    /// The integration service opens the FENRINO connection. The SIRE service supplies the RUC used
    /// to name folders and the configured FENRINO defaults. The company context is the folder
    /// fallback when the RUC is not 11 characters.
    /// </summary>
    private readonly IIntegrationConfigurationService _integrationService;
    private readonly ISunatSireService _sireService;
    private readonly ICompanyContext _companyContext;
    /// <summary>
    /// Only a response accepted as a receipt listing is written under this name. Rejected responses
    /// go to sunat_rhe_recibidos.error.html, so a failed download leaves any earlier good file in
    /// place for CompareAsync.
    /// </summary>
    private const string SunatFileName = "sunat_rhe_recibidos.html";

    public SunatHonorariosService(
        IIntegrationConfigurationService integrationService,
        ISunatSireService sireService,
        ICompanyContext companyContext)
    {
        _integrationService = integrationService;
        _sireService = sireService;
        _companyContext = companyContext;
    }

    /// <summary>
    /// The period must be exactly 6 characters, and only the part from index 4 on is used as the
    /// MESV filter. For example, "202403" queries month "03", and the year takes no part in the
    /// query.
    /// </summary>
    public async Task<HonorariosListResult> ReadFenrinoAsync(string perTributario, CancellationToken cancellationToken = default)
    {
        if (perTributario.Length != 6)
            return new HonorariosListResult { Succeeded = false, Message = "Periodo no válido." };
        try
        {
            // A null connection means the integration is off. await using disposes the connection
            // on every exit from the try, including the early returns and exceptions.
            await using var connection = await _integrationService.OpenFenrinoConnectionAsync(cancellationToken);
            if (connection is null)
                return new HonorariosListResult { Succeeded = false, Message = "La integración con FENRINO no está habilitada (Utilitarios → Integraciones)." };

            var monthCode = perTributario[4..];

            // Líneas del voucher del mes; el número del recibo viene en la columna NUMERO.
            var lines = new List<Line>();
            // All columns are selected so that the code can find them by name and still work if
            // the table layout varies.
            await using (var cmd = connection.CreateCommand("SELECT * FROM mdh_vou WHERE MESV = " + connection.Param(0), monthCode))
            await using (var reader = await cmd.ExecuteReaderAsync(cancellationToken))
            {
                // Lookups ignore case. If a column name repeats, TryAdd keeps the first ordinal.
                var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                for (var i = 0; i < reader.FieldCount; i++) map.TryAdd(reader.GetName(i), i);
                // A missing column maps to -1, which Str, Dec and Date turn into empty, 0 or null.
                // Only TL, DOC and NUMERO are required, as checked below.
                var iT = Col(map, "T");
                var iVou = Col(map, "VOU");
                var iCuenta = Col(map, "CUENTA");
                var iDebe = Col(map, "DEBE");
                var iHaber = Col(map, "HABER");
                var iMoneda = Col(map, "MONEDA");
                var iDoc = Col(map, "DOC");
                var iNumero = Col(map, "NUMERO");
                var iRut = Col(map, "RUT");
                var iFecha = Col(map, "FECHAD");
                var iTl = Col(map, "TL");
                var iGlosa = Col(map, "GLOSA");
                var iCc = Col(map, "CC");
                var iPre = Col(map, "PRE");
                // Columnas de neto (las que empiezan por NETO): el importe de la línea es su suma.
                var netos = map.Where(kv => kv.Key.StartsWith("NETO", StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Value).ToArray();
                // The required-column check runs after the reader opens. The exception is caught
                // by the outer catch and becomes a failed result carrying this message.
                if (iTl < 0 || iNumero < 0 || iDoc < 0)
                    throw new InvalidOperationException("La tabla mdh_vou de FENRINO no tiene las columnas TL, DOC y NUMERO.");
                while (await reader.ReadAsync(cancellationToken))
                {
                    // Moneda and Tl are upper-cased here, so the later checks against "H" match
                    // regardless of the case stored in the table.
                    lines.Add(new Line
                    {
                        T = Str(reader, iT),
                        Vou = Str(reader, iVou),
                        Cuenta = Str(reader, iCuenta),
                        Debe = Dec(reader, iDebe),
                        Haber = Dec(reader, iHaber),
                        Moneda = Str(reader, iMoneda).ToUpperInvariant(),
                        Doc = Str(reader, iDoc),
                        Numero = Str(reader, iNumero),
                        Rut = Str(reader, iRut),
                        FechaDoc = Date(reader, iFecha),
                        Tl = Str(reader, iTl).ToUpperInvariant(),
                        Glosa = Str(reader, iGlosa),
                        Cc = iCc >= 0 ? Str(reader, iCc) : string.Empty,
                        Pre = iPre >= 0 ? Str(reader, iPre) : string.Empty,
                        NetoSum = netos.Sum(i => Dec(reader, i)),
                    });
                }
            }

            // Nombre del proveedor por RUT (mdh_pc).
            var nombres = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Supplier names are optional. If this query fails, only a warning is logged and every
            // document gets an empty Nombre. When a RUT repeats, the last row read wins.
            try
            {
                await using var cmd = connection.CreateCommand("SELECT RUT, RS FROM mdh_pc");
                await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    var rut = Str(reader, 0);
                    // Rows with an empty RUT are skipped, so they cannot supply a name.
                    if (rut.Length > 0) nombres[rut] = Str(reader, 1);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Honorarios: no se pudieron leer los nombres de mdh_pc");
            }

            // Agrupa las líneas por voucher (origen + número) y se queda con las del recibo
            // (TL = H) que traen el número.
            var porVoucher = lines.GroupBy(l => (l.T, l.Vou)).ToDictionary(g => g.Key, g => g.ToList());
            // The group key includes Doc, Numero and Rut, so one voucher holding two receipts
            // yields two documents. Receipt lines with an empty Numero are dropped entirely.
            var docs = new List<FenrinoHonorarioDoc>();
            foreach (var grupo in lines.Where(l => l.Tl == "H" && l.Numero.Length > 0).GroupBy(l => (l.T, l.Vou, l.Doc, l.Numero, l.Rut)))
            {
                // The representative line is the one with the largest absolute NetoSum. On a tie
                // the stable sort keeps the earliest line read. Its Numero is split into series
                // and number by SireComparer.
                var main = grupo.OrderByDescending(l => Math.Abs(l.NetoSum)).First();
                var (serie, numero) = SireComparer.SplitFenrinoNumero(main.Numero);
                // En el mismo voucher puede haber varias operaciones; sólo se toman las de este recibo.
                var delReciboSet = porVoucher[(main.T, main.Vou)]
                    .Where(l => string.Equals(l.Numero, main.Numero, StringComparison.OrdinalIgnoreCase) && string.Equals(l.Doc, main.Doc, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // Retención de 4ta categoría: cuentas 4017.
                var retencion = delReciboSet.Where(l => l.Cuenta.StartsWith("4017", StringComparison.Ordinal)).Sum(l => l.Haber - l.Debe);
                // The 42/46 amount sums the absolute value of each line, while the retention sums
                // the signed HABER minus DEBE and only takes the absolute value of the total.
                var porPagar = delReciboSet.Where(l => l.Cuenta.StartsWith("42", StringComparison.Ordinal) || l.Cuenta.StartsWith("46", StringComparison.Ordinal)).Sum(l => Math.Abs(l.Haber - l.Debe));
                // Si el neto viene en cero, el bruto se arma con el por pagar (42/46) más la retención.
                var monto = Math.Abs(main.NetoSum);
                // Example: NetoSum 0, a 4017 line with HABER 80 and a 42 line with HABER 920 give
                // porPagar 920 and retention 80, so monto = 920 + 80 = 1000. If porPagar is also
                // 0, monto stays 0.
                if (monto == 0 && porPagar != 0) monto = porPagar + Math.Abs(retencion);
                // Cuenta de gasto: líneas al debe del recibo que no son tributos ni por pagar (40, 42, 46);
                // si no hay, las del voucher completo.
                var operacion = delReciboSet.Where(IsLineaDeGasto).ToList();
                // The fallback widens the search to every line of the voucher, including lines
                // that belong to other operations.
                if (operacion.Count == 0)
                    operacion = porVoucher[(main.T, main.Vou)].Where(IsLineaDeGasto).ToList();
                // The first expense line on a class-6 account is preferred, otherwise the one with
                // the largest DEBE. When there is none, Cuenta, CentroCosto and Presupuesto become
                // empty strings.
                var cuentaGasto = operacion.FirstOrDefault(l => l.Cuenta.StartsWith("6", StringComparison.Ordinal)) ?? operacion.OrderByDescending(l => l.Debe).FirstOrDefault();

                // Nombre is empty when the RUT was not found in mdh_pc or the name query failed.
                // Retencion is stored as an absolute value.
                docs.Add(new FenrinoHonorarioDoc
                {
                    Origen = main.T,
                    Voucher = main.Vou,
                    TipoDoc = main.Doc,
                    Serie = serie,
                    Numero = numero,
                    NumeroRaw = main.Numero,
                    Rut = main.Rut,
                    Nombre = nombres.TryGetValue(main.Rut, out var n) ? n : string.Empty,
                    FechaDoc = main.FechaDoc,
                    Moneda = main.Moneda,
                    Monto = monto,
                    Retencion = Math.Abs(retencion),
                    NetoPagar = porPagar,
                    Glosa = main.Glosa,
                    Cuenta = cuentaGasto?.Cuenta ?? string.Empty,
                    CentroCosto = cuentaGasto?.Cc ?? string.Empty,
                    Presupuesto = cuentaGasto?.Pre ?? string.Empty,
                });
            }

            // Documents without a date sort last because they are treated as DateTime.MaxValue.
            // Ties are ordered by origin, then by voucher.
            docs = docs.OrderBy(r => r.FechaDoc ?? DateTime.MaxValue).ThenBy(r => r.Origen).ThenBy(r => r.Voucher).ToList();
            // Succeeded is true even with zero documents; only the message changes. Totals use N2
            // in the current culture.
            return new HonorariosListResult
            {
                Succeeded = true,
                Message = docs.Count == 0
                    ? $"FENRINO no tiene recibos por honorarios (TL = H) en el mes {monthCode}."
                    : $"FENRINO: {docs.Count} recibos por honorarios en el mes {monthCode}; total {docs.Sum(r => r.Monto):N2}, retención 4ta {docs.Sum(r => r.Retencion):N2}.",
                Rows = docs,
            };
        }
        catch (Exception ex)
        {
            // Any failure, including the missing-column exception, becomes a failed result whose
            // message includes the exception text.
            Log.Warning(ex, "Honorarios: no se pudo leer FENRINO");
            return new HonorariosListResult { Succeeded = false, Message = "No se pudo leer FENRINO: " + ex.Message };
        }
    }

    /// <summary>
    /// Example: RUC "20123456789" and area "honorarios" give
    /// CommonApplicationData/Solvedex/SUNAT/20123456789/honorarios. Any other RUC length uses the
    /// company id formatted with "N".
    /// </summary>
    public async Task<string> GetAreaFolderAsync(string area, CancellationToken cancellationToken = default)
    {
        var credentials = await _sireService.GetCredentialsAsync(cancellationToken);
        var company = credentials.Ruc.Length == 11 ? credentials.Ruc : _companyContext.CompanyId.ToString("N");
        // Only letters, digits, '-' and '_' are kept. So "../x" becomes "x", and an area with
        // nothing left becomes "otros".
        var safeArea = new string(area.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').ToArray());
        string[] folderParts = [Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Solvedex", "SUNAT", company, safeArea.Length > 0 ? safeArea : "otros"];
        var folder = Path.Combine(folderParts);
        // CreateDirectory also creates missing parents and does nothing if the folder already
        // exists, so repeated calls are harmless.
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Carpeta de ejecución SOL compartida por un registro: archivos y capturas de la misma corrida.</summary>
    public async Task<string> CreateCaptureFolderAsync(string area, CancellationToken cancellationToken = default)
    {
        // Each run gets a subfolder of "registro" named from the local time to the second. Two
        // calls in the same second therefore share a folder.
        var registroFolder = Path.Combine(await GetAreaFolderAsync(area, cancellationToken), "registro");
        var folder = Path.Combine(registroFolder, DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture));
        Directory.CreateDirectory(folder);
        // Prune is called on the registro folder only after the new run folder exists.
        SolCaptureCleanup.Prune(registroFolder);
        return folder;
    }

    private async Task<string> PeriodFolderAsync(string perTributario, CancellationToken cancellationToken)
    {
        // The period text is appended exactly as given, giving one folder per period under the
        // "honorarios" area.
        var folder = Path.Combine(await GetAreaFolderAsync("honorarios", cancellationToken), perTributario);
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Guarda la respuesta de SUNAT a la consulta de recibos del periodo. Si no trae recibos y sí un mensaje,
    /// o no es la consulta de recibos, la guarda aparte como error y devuelve el fallo.
    /// </summary>
    public async Task<SunatOperationResult> SaveSunatResponseAsync(string perTributario, int status, string text, CancellationToken cancellationToken = default)
    {
        // Nothing is written for a non-200 status. A negative status means the text is itself the
        // error to show; any other status reports the HTTP code.
        if (status != 200)
            return SunatOperationResult.Fail(status < 0 ? "SUNAT: " + text : $"SUNAT respondió HTTP {status}.");

        // The parser returns the receipt rows and any message found on the page.
        var (rows, message) = SunatRheParser.Parse(text);
        var folder = await PeriodFolderAsync(perTributario, cancellationToken);
        // A page with no rows but with a parser message is kept as the error file and reported as
        // a failure.
        if (rows.Count == 0 && message.Length > 0)
        {
            await File.WriteAllTextAsync(Path.Combine(folder, "sunat_rhe_recibidos.error.html"), text, cancellationToken);
            return SunatOperationResult.Fail("SUNAT respondió: " + message);
        }

        // A page with no rows that does contain "Receptor" passes both checks and is saved below
        // as a genuine month with no receipts.
        if (rows.Count == 0 && !text.Contains("Receptor", StringComparison.OrdinalIgnoreCase))
        {
            // No es un listado de recibos (página de login, "sesión expirada", portada): se guarda aparte
            // para diagnosticar y no se trata como un mes sin recibos.
            await File.WriteAllTextAsync(Path.Combine(folder, "sunat_rhe_recibidos.error.html"), text, cancellationToken);
            return SunatOperationResult.Fail("SUNAT no devolvió la consulta de recibos (¿sesión vencida?).");
        }

        // This overwrites any earlier listing. Its last-write time is shown later by CompareAsync
        // as the download time.
        await File.WriteAllTextAsync(Path.Combine(folder, SunatFileName), text, cancellationToken);
        return SunatOperationResult.Ok($"SUNAT: {rows.Count} recibos por honorarios recibidos en el mes.");
    }

    public async Task<HonorarioComparisonResult> CompareAsync(string perTributario, CancellationToken cancellationToken = default)
    {
        // FENRINO is read first and may fail. The comparison still runs with whatever rows it
        // returned.
        var fenrino = await ReadFenrinoAsync(perTributario, cancellationToken);

        // sunat stays null when the file is absent or cannot be read. Null, rather than an empty
        // list, marks that SUNAT has not been loaded.
        List<SunatRhe>? sunat = null;
        DateTime? downloadedAt = null;
        var folder = await PeriodFolderAsync(perTributario, cancellationToken);
        var file = Path.Combine(folder, SunatFileName);
        if (File.Exists(file))
        {
            try
            {
                var html = await File.ReadAllTextAsync(file, cancellationToken);
                // Item1 holds the parsed rows; the parser message is ignored here because only
                // accepted listings were saved under this name.
                sunat = SunatRheParser.Parse(html).Item1.ToList();
                // This is local time, formatted in the message as dd/MM/yyyy HH:mm.
                downloadedAt = File.GetLastWriteTime(file);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Honorarios: no se pudo leer {File}", file);
            }
        }

        // HonorarioComparer receives null for SUNAT when no file was loaded, so it can report
        // FENRINO rows alone.
        var rows = HonorarioComparer.Compare(sunat, fenrino.Rows);
        var message = sunat is null
            ? fenrino.Message + " Aún no se bajaron los recibos de SUNAT de este mes: pulsa «Descargar de SUNAT»."
            : $"SUNAT: {sunat.Count} recibos (bajados el {downloadedAt:dd/MM/yyyy HH:mm}). "
              + $"Coinciden {rows.Count(r => r.Status == HonorarioMatchStatus.Match)}, "
              + $"con diferencia {rows.Count(r => r.Status == HonorarioMatchStatus.Different)}, "
              + $"faltan en FENRINO {rows.Count(r => r.Status == HonorarioMatchStatus.OnlyInSunat)}, "
              + $"no están en SUNAT {rows.Count(r => r.Status == HonorarioMatchStatus.OnlyInFenrino)}."
              + (fenrino.Succeeded ? string.Empty : " " + fenrino.Message);

        // The result counts as successful when at least one side is available. The FENRINO error
        // is appended to the message when only SUNAT loaded.
        return new HonorarioComparisonResult
        {
            Succeeded = fenrino.Succeeded || sunat is not null,
            Message = message,
            HasSunat = sunat is not null,
            Rows = rows,
        };
    }

    /// <summary>
    /// The work is synchronous, and the method returns an already completed task without observing
    /// the token. The 19 headers line up with the column numbers written per row below.
    /// </summary>
    public Task ExportAsync(string perTributario, IReadOnlyList<HonorarioComparisonRow> rows, string filePath, CancellationToken cancellationToken = default)
    {
        using var workbook = new XLWorkbook();
        var ws = workbook.Worksheets.Add("Honorarios " + perTributario);
        string[] headers = ["Estado", "Tipo", "Recibo", "Fecha", "RUC", "Prestador",
            "Bruto SUNAT", "Bruto FENRINO", "Retención SUNAT", "Retención FENRINO", "Pendiente de pago", "Estado SUNAT",
            "Pago", "Cuenta", "CC", "Cuenta de", "Pres.", "Voucher", "Detalle"];
        for (var i = 0; i < headers.Length; i++) ws.Cell(1, i + 1).Value = headers[i];
        ws.Row(1).Style.Font.Bold = true;

        var r = 2;
        // The local function captures r, so it always writes to the current row. A null amount
        // leaves the cell blank instead of writing 0, and decimals are converted to double for the
        // cell.
        void Money(int col, decimal? v)
        {
            if (v is null) return;
            ws.Cell(r, col).Value = (double)v.Value;
            ws.Cell(r, col).Style.NumberFormat.Format = "#,##0.00";
        }

        foreach (var row in rows)
        {
            ws.Cell(r, 1).Value = row.StatusText;
            ws.Cell(r, 2).Value = row.Tipo;
            ws.Cell(r, 3).Value = row.Recibo;
            // A date is written and formatted only when present; otherwise column 4 stays empty.
            if (row.Fecha is { } fecha) { ws.Cell(r, 4).Value = fecha; ws.Cell(r, 4).Style.DateFormat.Format = "dd/mm/yyyy"; }
            ws.Cell(r, 5).Value = row.Ruc;
            ws.Cell(r, 6).Value = row.Nombre;
            Money(7, row.BrutoSunat);
            Money(8, row.BrutoFenrino);
            Money(9, row.RetencionSunat);
            Money(10, row.RetencionFenrino);
            Money(11, row.Pendiente);
            ws.Cell(r, 12).Value = row.EstadoSunat;
            ws.Cell(r, 13).Value = row.PagoText;
            ws.Cell(r, 14).Value = row.Cuenta;
            ws.Cell(r, 15).Value = row.CentroCosto;
            // Column 16 stays blank when there is no account. Otherwise it tells a proposed
            // account apart from one taken from FENRINO, and proposed accounts are also
            // italicised.
            ws.Cell(r, 16).Value = row.Cuenta.Length == 0 ? string.Empty : row.CuentaEsPropuesta ? "Propuesta" : "FENRINO";
            // Columns 14 and 15 are italicised only for proposed accounts.
            if (row.CuentaEsPropuesta) ws.Range(r, 14, r, 15).Style.Font.Italic = true;
            ws.Cell(r, 17).Value = row.Presupuesto;
            ws.Cell(r, 18).Value = row.Voucher;
            ws.Cell(r, 19).Value = row.Detalle;
            r++;
        }

        // Column widths are fitted after all rows are written. SaveAs writes to filePath,
        // replacing an existing file.
        ws.Columns().AdjustToContents();
        workbook.SaveAs(filePath);
        return Task.CompletedTask;
    }

    /// <summary>
    /// For each account, the value configured for the company wins. Otherwise the most frequent
    /// account in past FENRINO vouchers is used, and failing that a search of the plan by prefix.
    /// Origen has no plan fallback and can stay empty.
    /// </summary>
    public async Task<HonorarioLlevarDefaults> GetLlevarDefaultsAsync(string perTributario, CancellationToken cancellationToken = default)
    {
        // Plan de cuentas y SellRate de la compañía seleccionada.
        var fenrino = await _sireService.GetFenrinoDefaultsAsync(SireBook.RecibosHonorarios, perTributario, cancellationToken);
        var plan = fenrino.Accounts;

        // Para cada prefijo, en orden, la cuenta más corta del plan que empiece por él y no tenga subcuentas.
        string FindAccount(params string[] prefixes)
        {
            foreach (var prefix in prefixes)
            {
                var best = plan.Keys
                    .Where(k => k.StartsWith(prefix, StringComparison.Ordinal))
                    .OrderBy(k => k.Length)
                    .ThenBy(k => k, StringComparer.Ordinal)
                    .FirstOrDefault(k => !plan.Keys.Any(other => other.Length > k.Length && other.StartsWith(k, StringComparison.Ordinal)));
                if (best is not null) return best;
            }
            return string.Empty;
        }

        // Unlike ReadFenrinoAsync, a disabled integration throws here instead of returning a
        // result. The connection is disposed in the finally block.
        var connection = await _integrationService.OpenFenrinoConnectionAsync(cancellationToken)
            ?? throw new InvalidOperationException("La integración con FENRINO no está habilitada (Utilitarios → Integraciones).");
        try
        {
            var lines = new List<(string Mesv, string T, string Vou, string Cuenta, decimal Debe, decimal Haber, string Tl, string Rut, string Cc, string Glosa, decimal Neto, DateTime? Fecha)>();
            // All lines with DOC "02" are read across every month, so defaults come from the whole
            // history; the period only reaches GetFenrinoDefaultsAsync. Here NETO is the single
            // column of that exact name, and the date comes from FECHA.
            await using (var cmd = connection.CreateCommand("SELECT * FROM mdh_vou WHERE DOC = " + connection.Param(0), "02"))
            await using (var reader = await cmd.ExecuteReaderAsync(cancellationToken))
            {
                // No columns are required here. If TL is missing, no line equals "H", so no
                // vouchers are found and only configured or plan-based defaults remain.
                var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                for (var i = 0; i < reader.FieldCount; i++) map.TryAdd(reader.GetName(i), i);
                var iMesv = Col(map, "MESV");
                var iT = Col(map, "T");
                var iVou = Col(map, "VOU");
                var iCuenta = Col(map, "CUENTA");
                var iDebe = Col(map, "DEBE");
                var iHaber = Col(map, "HABER");
                var iTl = Col(map, "TL");
                var iRut = Col(map, "RUT");
                var iCc = Col(map, "CC");
                var iGlosa = Col(map, "GLOSA");
                var iNeto = Col(map, "NETO");
                var iFecha = Col(map, "FECHA");
                while (await reader.ReadAsync(cancellationToken))
                    lines.Add((Str(reader, iMesv), Str(reader, iT), Str(reader, iVou), Str(reader, iCuenta), Dec(reader, iDebe), Dec(reader, iHaber),
                        Str(reader, iTl).ToUpperInvariant(), Str(reader, iRut), Str(reader, iCc), Str(reader, iGlosa), Dec(reader, iNeto), Date(reader, iFecha)));
            }

            // Un voucher por mes, origen y número; sólo los que traen la línea del recibo (TL = H), del más antiguo al más reciente.
            var vouchers = lines.GroupBy(l => (l.Mesv, l.T, l.Vou))
                .Where(g => g.Any(l => l.Tl == "H"))
                .Select(g => g.ToList())
                .OrderBy(v => v.Max(l => l.Fecha) ?? DateTime.MinValue)
                .ToList();

            var gastoByRut = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var ccByRut = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var porPagarByRut = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var glosaByRut = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var retenciones = new List<string>();
            var pagar = new List<string>();
            var gastoAll = new List<string>();
            var origenes = new List<string>();
            var neto = 0;
            var sinNeto = 0;

            foreach (var vou in vouchers)
            {
                // The first TL = H line is the receipt. Its account is counted as a retention
                // account and its origin as an origin.
                var recibo = vou.First(l => l.Tl == "H");
                origenes.Add(recibo.T);
                retenciones.Add(recibo.Cuenta);
                var rut = recibo.Rut;

                // FirstOrDefault on a tuple returns the default tuple, whose strings are null. The
                // pattern checks below therefore test for a non-empty Cuenta rather than for a
                // found line.
                var porPagar = vou.FirstOrDefault(l => l.Tl != "H" && l.Haber > 0 && IsProveedorOPagar(l.Cuenta));
                // The expense line is the first non-receipt debit line that is not on a 40 account
                // and not on a 42/46 account.
                var gasto = vou.FirstOrDefault(l => l.Tl != "H" && l.Debe > 0 && !l.Cuenta.StartsWith("40", StringComparison.Ordinal) && !IsProveedorOPagar(l.Cuenta));

                if (porPagar.Cuenta is { Length: > 0 })
                {
                    pagar.Add(porPagar.Cuenta);
                    if (rut.Length > 0) porPagarByRut[rut] = porPagar.Cuenta;
                }
                if (gasto.Cuenta is { Length: > 0 })
                {
                    gastoAll.Add(gasto.Cuenta);
                    if (rut.Length > 0)
                    {
                        gastoByRut[rut] = gasto.Cuenta;
                        // The cost center comes from the same line as the expense account and may
                        // be empty.
                        ccByRut[rut] = gasto.Cc;
                    }
                }
                if (rut.Length > 0 && recibo.Glosa.Length > 0) glosaByRut[rut] = recibo.Glosa;

                // These counters decide NetoEnTodasLasLineas. It is true only when strictly more
                // non-receipt lines have a nonzero NETO than a zero one, so a tie or no lines at
                // all gives false.
                foreach (var linea in vou.Where(l => l.Tl != "H"))
                {
                    if (linea.Neto != 0) neto++;
                    else sinNeto++;
                }
            }

            // Configured values win only when non-empty. Otherwise the history is used, and the
            // plan search runs in the initializer below when the history is also empty.
            var cuentaRetencion = fenrino.CuentaImpHonorarios.Length > 0 ? fenrino.CuentaImpHonorarios : MasFrecuente(retenciones);
            var cuentaPorPagar = fenrino.CuentaHonorariosPorPagarSoles.Length > 0 ? fenrino.CuentaHonorariosPorPagarSoles : MasFrecuente(pagar);
            var cuentaGasto = fenrino.CuentaHonorario.Length > 0 ? fenrino.CuentaHonorario : MasFrecuente(gastoAll);

            return new HonorarioLlevarDefaults
            {
                Origen = fenrino.OrigenHonorarios.Length > 0 ? fenrino.OrigenHonorarios : MasFrecuente(origenes),
                CuentaRetencion = cuentaRetencion.Length > 0 ? cuentaRetencion : FindAccount("40172", "4017"),
                CuentaPorPagar = cuentaPorPagar.Length > 0 ? cuentaPorPagar : FindAccount("4241", "424"),
                CuentaPorPagarDolares = fenrino.CuentaHonorariosPorPagarDolares.Length > 0
                    ? fenrino.CuentaHonorariosPorPagarDolares
                    : FindAccount("4242"),
                SellRate = fenrino.SellRate,
                CuentaGasto = cuentaGasto.Length > 0 ? cuentaGasto : FindAccount("6321", "632", "63"),
                GastoByRut = gastoByRut,
                CentroCostoByRut = ccByRut,
                PorPagarByRut = porPagarByRut,
                GlosaByRut = glosaByRut,
                Plan = plan,
                NetoEnTodasLasLineas = neto > sinNeto,
                Muestras = vouchers.Count,
            };
        }
        finally
        {
            await connection.DisposeAsync();
        }
    }

    /// <summary>
    /// Missing columns, DBNull and null all give an empty string. Values are formatted with the
    /// invariant culture and trimmed.
    /// </summary>
    private static string Str(DbDataReader reader, int ordinal)
        => ordinal >= 0 && !reader.IsDBNull(ordinal) ? Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture)?.Trim() ?? string.Empty : string.Empty;

    /// <summary>
    /// Strings go through SireProposalParser.ParseAmount, and other types through
    /// Convert.ToDecimal. Format, cast and overflow errors give 0, so one bad cell does not fail
    /// the read, while other exceptions propagate.
    /// </summary>
    private static decimal Dec(DbDataReader reader, int ordinal)
    {
        if (ordinal < 0 || reader.IsDBNull(ordinal)) return 0m;
        var value = reader.GetValue(ordinal);
        try { return value is string s ? SireProposalParser.ParseAmount(s) : Convert.ToDecimal(value, CultureInfo.InvariantCulture); }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) { return 0m; }
    }

    /// <summary>
    /// DateTime values in or before 1970 count as no date, and the time of day is dropped. Other
    /// value types are converted to invariant text and parsed by SireProposalParser.ParseDate.
    /// </summary>
    private static DateTime? Date(DbDataReader reader, int ordinal)
    {
        if (ordinal < 0 || reader.IsDBNull(ordinal)) return null;
        var value = reader.GetValue(ordinal);
        if (value is DateTime date)
            return date.Year <= 1970 ? null : date.Date;
        return SireProposalParser.ParseDate(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty);
    }

    /// <summary>
    /// Holds one mdh_vou row for ReadFenrinoAsync. Every string defaults to empty, so the grouping
    /// and prefix checks never meet null.
    /// </summary>
    private sealed class Line
    {
        /// <summary>
        /// T and Vou together identify a voucher; lines are grouped by this pair.
        /// </summary>
        public string T = string.Empty;
        public string Vou = string.Empty;
        public string Cuenta = string.Empty;
        public decimal Debe;
        public decimal Haber;
        public string Moneda = string.Empty;
        public string Doc = string.Empty;
        public string Numero = string.Empty;
        public string Rut = string.Empty;
        public DateTime? FechaDoc;
        /// <summary>
        /// Upper-cased when read; "H" marks the receipt line of a voucher.
        /// </summary>
        public string Tl = string.Empty;
        public string Glosa = string.Empty;
        public string Cc = string.Empty;
        public string Pre = string.Empty;
        /// <summary>Suma de las columnas de neto (las que empiezan por NETO).</summary>
        public decimal NetoSum;
    }

    /// <summary>Ubicación (-1 si no existe) de una columna insensible a mayúsculas, para no fallar si el esquema varía.</summary>
    private static int Col(Dictionary<string, int> map, string name)
        => map.TryGetValue(name, out var i) ? i : -1;

    /// <summary>Línea al debe que no es del recibo (TL = H) ni de tributos o cuentas por pagar (40, 42, 46).</summary>
    private static bool IsLineaDeGasto(Line l)
        => l.Tl != "H" && l.Debe > 0 && l.Cuenta.Length > 0
           && !l.Cuenta.StartsWith("40", StringComparison.Ordinal)
           && !l.Cuenta.StartsWith("42", StringComparison.Ordinal)
           && !l.Cuenta.StartsWith("46", StringComparison.Ordinal);

    // Cuentas por pagar (42 y 46).
    internal static bool IsProveedorOPagar(string c)
        => c.StartsWith("42", StringComparison.Ordinal) || c.StartsWith("46", StringComparison.Ordinal);

    /// <summary>
    /// Empty values are ignored and grouping is ordinal and case-sensitive. On equal counts, the
    /// stable sort keeps the value that appeared first. For example, ["632", "", "631", "632"]
    /// gives "632", and an input with no non-empty values gives an empty string.
    /// </summary>
    internal static string MasFrecuente(IEnumerable<string> values)
        => values.Where(v => v.Length > 0).GroupBy(v => v).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault() ?? string.Empty;
}
