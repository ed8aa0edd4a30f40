/*
 * Generates monthly PLE book text files from the FENRINO voucher table and tracks the status of
 * each period in a JSON file on disk. GenerateAsync checks the period and resolves the RUC. It
 * then reads voucher lines (with fallbacks for how the month is keyed), the chart of accounts,
 * party names and bank accounts, and passes them to PleBuilder. After that it replaces each book's
 * file in the period folder and writes revision.txt and estado.json. ListFilesAsync parses those
 * files again to recover line counts and debit/credit totals, and the status methods read and
 * rewrite estado.json. Every per-period call goes through GetPeriodFolderAsync, which creates the
 * folder when it is missing.
 */
using System.Data.Common;
using System.Globalization;
using System.Linq.Expressions;
using System.Text;
using System.Text.Json;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Integrations;
using Solvedex.Application.Sunat;
using Solvedex.Domain.Entities;
using Solvedex.Domain.Interfaces;
using Solvedex.Persistence.Routing;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace Solvedex.Persistence.Sunat;

/// <summary>
/// Keeps no per-period state in memory; everything a period needs between calls is stored in its
/// folder, so calls for the same period share data only through those files.
/// </summary>
public class SunatPleService : ISunatPleService
{
    private readonly IIntegrationConfigurationService _integrationService;
    private readonly ISunatSireService _sireService;
    private readonly ISunatHonorariosService _honorariosService;
    private readonly ICompanyDbContextFactory _dbFactory;
    private readonly ICompanyContext _companyContext;

    /// <summary>
    /// Each period folder has one status file; GenerateAsync, MarkPresentedAsync and
    /// ClearPresentedAsync read it, change it and write it back, and a missing or unreadable file
    /// counts as a fresh status.
    /// </summary>
    private const string StatusFileName = "estado.json";

    public SunatPleService(
        IIntegrationConfigurationService integrationService,
        ISunatSireService sireService,
        ISunatHonorariosService honorariosService,
        ICompanyDbContextFactory dbFactory,
        ICompanyContext companyContext)
    {
        _integrationService = integrationService;
        _sireService = sireService;
        _honorariosService = honorariosService;
        _dbFactory = dbFactory;
        _companyContext = companyContext;
    }

    /// <summary>
    /// The catch at the end turns any exception thrown after the period check (a missing mdh_vou
    /// column, a file write error, cancellation) into a failed result that still carries the issues
    /// gathered so far.
    /// </summary>
    public async Task<PleGenerationResult> GenerateAsync(PleGenerationRequest request, CancellationToken cancellationToken = default)
    {
        // Months must be 1 to 12 and the year at least 2000; otherwise the call fails before any
        // connection is opened.
        if (request.Month is < 1 or > 12 || request.Year < 2000)
            return new PleGenerationResult { Succeeded = false, Message = "Periodo no válido." };

        var issues = new List<PleIssue>();

        try
        {
            // A null connection means the integration is switched off; the connection is disposed
            // when the try block ends, including on early returns.
            await using var connection = await _integrationService.OpenFenrinoConnectionAsync(cancellationToken);
            if (connection is null)
                return new PleGenerationResult { Succeeded = false, Message = "La integración con FENRINO no está habilitada (Utilitarios → Integraciones)." };

            var ruc = await ResolveRucAsync(connection, cancellationToken);
            // ResolveRucAsync returns an empty string when it finds nothing, and the fallback
            // table may give a number of the wrong length, so anything other than 11 digits stops
            // here.
            if (ruc.Length != 11)
                return new PleGenerationResult { Succeeded = false, Message = "No se encontró el RUC de la empresa: complétalo en Utilitarios → Integraciones, tarjeta SUNAT." };

            // 1. Lee los asientos del periodo: enero incluye la apertura (00) y diciembre el cierre (13).
            var mesKeys = new List<string> { request.Month.ToString("00", CultureInfo.InvariantCulture) };
            // Month 1 reads keys "00" and then "01", so opening lines come first; month 12 reads
            // "12" and then "13"; any other month reads a single key, for example 5 gives "05".
            if (request.Month == 1) mesKeys.Insert(0, "00");
            if (request.Month == 12) mesKeys.Add("13");

            var source = new List<PleSourceLine>();
            foreach (var mk in mesKeys)
                source.AddRange(await ReadVoucherLinesAsync(connection, mk, cancellationToken));

            if (source.Count == 0)
            {
                // El mes puede estar guardado con otro formato (por ejemplo «1» en lugar de «01»).
                var monthsWithData = await ReadMonthsWithDataAsync(connection, cancellationToken);
                // Picks the first stored MESV key that parses to the requested month but is not
                // its two-digit form, for example "5" or " 5" for May; its lines are relabelled
                // "05" through mesvLabel so later steps see the standard key.
                var presented = monthsWithData.Keys.FirstOrDefault(m => m != request.Month.ToString("00", CultureInfo.InvariantCulture) && NormalizeMonth(m) == request.Month);
                if (presented is not null)
                {
                    source.AddRange(await ReadVoucherLinesAsync(connection, presented, cancellationToken, request.Month.ToString("00", CultureInfo.InvariantCulture)));
                }

                if (source.Count == 0)
                {
                    // Only zero-length LE*.txt files are removed before reporting failure; book
                    // files that have content stay in the folder.
                    var folderEmpty = await GetPeriodFolderAsync(request.Year, request.Month, cancellationToken);
                    foreach (var vacio in Directory.EnumerateFiles(folderEmpty, "LE*.txt")
                                 .Where(f => new FileInfo(f).Length == 0)
                                 .ToList())
                    {
                        // Only IOException is absorbed here, so one locked file does not stop the
                        // others from being deleted.
                        try { File.Delete(vacio); }
                        catch (IOException ex) { Log.Warning(ex, "PLE: no se pudo borrar {File}", vacio); }
                    }

                    // Builds the hint list by normalising keys so that variants of the same month
                    // merge, keeping months 0 to 13 with lines, and summing counts. For example
                    // {"01":10, "1":5, "13":2} gives "01 (15 líneas), 13 (2 líneas)".
                    var months = monthsWithData
                        .Select(kv => (K: NormalizeMonth(kv.Key), C: kv.Value))
                        .Where(m => m.K is >= 0 and <= 13 && m.C > 0)
                        .GroupBy(m => m.K)
                        .OrderBy(g => g.Key)
                        .Select(g => $"{g.Key:00} ({g.Sum(x => x.C)} líneas)")
                        .ToList();
                    return new PleGenerationResult
                    {
                        Succeeded = false,
                        Message = $"FENRINO no tiene asientos en {request.Month:00}/{request.Year} (MESV {request.Month:00}) en la base conectada, " +
                                  "así que no se generó ningún archivo. " +
                                  (months.Count > 0
                                      ? $"Meses con asientos en esa base: {string.Join(", ", months)}. Elige uno de esos meses o revisa en Integraciones que la base de FENRINO sea la del año {request.Year}."
                                      : "La base conectada no tiene asientos: revisa en Utilitarios → Integraciones qué base de FENRINO está conectada.")
                    };
                }
            }

            // 2. Plan de cuentas, nombres y cuentas bancarias.
            var accounts = await ReadPlanAsync(connection, cancellationToken);
            // An empty plan is only a warning; knownAccounts is then empty and PlanLines gets no
            // accounts.
            if (accounts.Count == 0)
                issues.Add(new PleIssue { Severity = PleIssueSeverity.Warning, Message = "No se pudo leer el plan de cuentas de FENRINO (mdh_plan): no se revisa si las cuentas existen y el 5.3 va sin información." });

            var partyNames = await ReadPartyNamesAsync(connection, cancellationToken);
            var bankAccounts = await ReadBankAccountsAsync(cancellationToken);

            // Cuentas de banco del plan que no están en Cuentas bancarias: la entidad se deduce del
            // nombre de la cuenta en el plan.
            foreach (var account in accounts.Where(a => PleBuilder.IsBankAccount(a.Code.Trim())))
            {
                var code = account.Code.Trim();
                // A plan account is already covered when it is a key or starts with a Solvedex
                // chart code; for example a Solvedex code "1041" covers plan account "104101".
                if (bankAccounts.ContainsKey(code) || bankAccounts.Values.Any(b => b.ChartAccountCode.Length > 0 && code.StartsWith(b.ChartAccountCode, StringComparison.Ordinal)))
                    continue;
                var fromPlan = PleBuilder.BankFromPlanName(code, account.Name);
                // When BankFromPlanName cannot deduce an entity, the account stays out of the bank
                // map.
                if (fromPlan is not null)
                    bankAccounts[code] = fromPlan;
            }

            // Codes are trimmed and compared ordinally, so account lookups are case-sensitive.
            var knownAccounts = accounts.Select(a => a.Code.Trim()).Where(c => c.Length > 0)
                .ToHashSet(StringComparer.Ordinal);

            // 3. Construye las líneas PLE.
            var entries = PleBuilder.PrepareEntries(request.Year, request.Month, source, knownAccounts, issues);
            var periodo = PleBuilder.Periodo(request.Year, request.Month);
            // The plan goes out with content only in January or when the user asks for it;
            // otherwise its book file is written empty.
            var includePlan = request.Month == 1 || request.IncludeFullPlan;
            if (!includePlan)
                issues.Add(new PleIssue { Severity = PleIssueSeverity.Info, Message = "El plan contable (5.3/5.4) va sin información porque no es enero. Si este mes creaste cuentas nuevas, marca «Incluir el plan contable completo»." });

            // The third item feeds only the debit and credit totals in the result; it is null for
            // the plan, so the plan's totals are 0.
            var prepared = new List<(PleBook Book, IReadOnlyList<string> Lines, IReadOnlyList<PleBuilder.Entry>? Entries)>();
            if (request.IncludeDiario)
            {
                // The simplified flag switches both the journal and its plan, and a plan file is
                // produced only together with a journal.
                var diarioBook = request.SimplifiedDiario ? PleBook.DiarioSimplifiado : PleBook.Diario;
                var diarioPlan = request.SimplifiedDiario ? PleBook.PlanSimplificado : PleBook.Plan;
                prepared.Add((diarioBook, PleBuilder.DiarioLines(periodo, entries), entries));
                // An empty line list makes FileName receive false and leads to an empty file.
                prepared.Add((diarioPlan, includePlan ? PleBuilder.PlanLines(periodo, accounts) : Array.Empty<string>(), null));
            }

            if (request.IncludeMayor)
                prepared.Add((PleBook.Mayor, PleBuilder.MayorLines(periodo, entries), entries));

            if (request.IncludeCajaEfectivo)
                prepared.Add((PleBook.CajaEfectivo, PleBuilder.Caja11Lines(periodo, entries),
                    entries.Where(e => PleBuilder.IsCashAccount(e.Cuenta)).ToList()));

            if (request.IncludeCajaCuentaCorriente)
                prepared.Add((PleBook.CajaCuentaCorriente, PleBuilder.Caja12Lines(periodo, entries, bankAccounts, partyNames, issues),
                    entries.Where(e => PleBuilder.IsBankAccount(e.Cuenta)).ToList()));

            // No file is written when no book is selected.
            if (prepared.Count == 0)
                return new PleGenerationResult { Succeeded = false, Message = "Elige al menos un libro." };

            // 4. Escribe los archivos.
            var folder = await GetPeriodFolderAsync(request.Year, request.Month, cancellationToken);
            // Books are written as single-byte Latin-1, and ListFilesAsync reads them back with
            // the same encoding.
            var encoding = Encoding.Latin1;
            var files = new List<PleGeneratedFile>();
            foreach (var item in prepared)
            {
                // "LE" plus 11 RUC digits, a 4-digit year, a 2-digit month and "00" make 21
                // characters, so the book code starts at offset 21, where ListFilesAsync reads it.
                var prefix = $"LE{ruc}{request.Year:0000}{request.Month:00}00{PleBooks.Code(item.Book)}";
                // Un solo archivo por libro: si cambia el indicador de contenido del nombre, no se queda el viejo.
                foreach (var viejo in Directory.EnumerateFiles(folder, prefix + "*.txt"))
                {
                    try { File.Delete(viejo); }
                    catch (IOException ex) { Log.Warning(ex, "PLE: no se pudo reemplazar {File}", viejo); }
                }

                var fileName = PleBuilder.FileName(ruc, request.Year, request.Month, item.Book, item.Lines.Count > 0);
                var path = Path.Combine(folder, fileName);
                // Two lines "a" and "b" become "a\r\nb\r\n", with a trailing CRLF; no lines give
                // an empty file.
                var content = item.Lines.Count == 0 ? string.Empty : string.Join("\r\n", item.Lines) + "\r\n";
                await File.WriteAllTextAsync(path, content, encoding, cancellationToken);
                files.Add(new PleGeneratedFile
                {
                    Book = item.Book,
                    FileName = fileName,
                    FullPath = path,
                    Lines = item.Lines.Count,
                    TotalDebe = item.Entries?.Sum(e => e.Debe) ?? 0,
                    TotalHaber = item.Entries?.Sum(e => e.Haber) ?? 0
                });
            }

            // revision.txt is rewritten on every successful run, even when there are no issues.
            await SaveIssuesAsync(folder, issues, cancellationToken);

            // The existing status is loaded first, so the presentation fields survive a
            // regeneration and only GeneratedAt changes.
            var status = await GetStatusAsync(request.Year, request.Month, cancellationToken);
            status.GeneratedAt = DateTime.Now;
            await SaveStatusAsync(folder, status, cancellationToken);

            var errors = issues.Count(i => i.Severity == PleIssueSeverity.Error);
            var warnings = issues.Count(i => i.Severity == PleIssueSeverity.Warning);
            // Asientos counts distinct Cuo values while líneas counts entries; for example Cuo
            // values A, A, B give 2 asientos and 3 líneas.
            var asientos = entries.Select(e => e.Cuo).Distinct().Count();
            // Errors take priority over warnings in the message; warnings are shown only when
            // there are no errors.
            var message = $"{files.Count} archivos generados de {request.Month:00}/{request.Year}: {asientos} asientos, {entries.Count} líneas. " +
                          (errors > 0
                              ? $"Hay {errors} errores que el PLE va a rechazar: corrígelos en FENRINO y vuelve a generar."
                              : warnings > 0 ? $"{warnings} advertencias para revisar." : "Sin observaciones.");

            return new PleGenerationResult
            {
                Succeeded = true,
                Message = message,
                Folder = folder,
                Files = files,
                Issues = issues
            };
        }
        catch (Exception ex)
        {
            // The request values are logged as the caller sent them.
            Log.Warning(ex, "PLE: no se pudieron generar los libros de {Mes}/{Anio}", request.Month, request.Year);
            return new PleGenerationResult
            {
                Succeeded = false,
                Message = "No se pudieron generar los libros: " + ex.Message,
                Issues = issues
            };
        }
    }

    /// <summary>
    /// The folder is the "ple" area folder plus the year padded to four digits and the month to
    /// two, so month 4 ends in "04"; the folder is created even by read-only callers.
    /// </summary>
    public async Task<string> GetPeriodFolderAsync(int year, int month, CancellationToken cancellationToken = default)
    {
        var baseFolder = await _honorariosService.GetAreaFolderAsync("ple", cancellationToken);
        var folder = Path.Combine(baseFolder, $"{year:0000}{month:00}");
        Directory.CreateDirectory(folder);
        return folder;
    }

    public async Task<IReadOnlyList<PleGeneratedFile>> ListFilesAsync(int year, int month, CancellationToken cancellationToken = default)
    {
        var folder = await GetPeriodFolderAsync(year, month, cancellationToken);
        var files = new List<PleGeneratedFile>();
        foreach (var path in Directory.EnumerateFiles(folder, "LE*.txt").OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            var name = Path.GetFileName(path);
            // Names shorter than 37 characters cannot hold the prefix, the 6-character book code
            // at offset 21 and the rest of the name, so they are skipped.
            if (name.Length < 37) continue;
            var code = name.Substring(21, 6);
            // (PleBook)(-1) is the no-match sentinel, and the check below skips files whose code
            // maps to no book.
            var book = Enum.GetValues<PleBook>().FirstOrDefault(b => PleBooks.Code(b) == code, (PleBook)(-1));
            if ((int)book < 0) continue;

            var totalDebe = 0m;
            var totalHaber = 0m;
            var lines = 0;
            try
            {
                foreach (var line in await File.ReadAllLinesAsync(path, Encoding.Latin1, cancellationToken))
                {
                    if (line.Length == 0) continue;
                    lines++;
                    var c = line.Split('|');
                    // Column indexes are zero-based positions after splitting on '|'; the plan
                    // books map to (-1, -1), so only their lines are counted.
                    var (debeCol, haberCol) = book switch
                    {
                        PleBook.Diario or PleBook.DiarioSimplifiado or PleBook.Mayor => (17, 18),
                        PleBook.CajaEfectivo => (15, 16),
                        PleBook.CajaCuentaCorriente => (12, 13),
                        _ => (-1, -1)
                    };
                    // Requiring more fields than the credit index ensures that both amount columns
                    // exist before they are read.
                    if (debeCol >= 0 && c.Length > haberCol)
                    {
                        // Amounts are read with the invariant culture, so '.' is the decimal
                        // point; fields that do not parse add nothing.
                        totalDebe += decimal.TryParse(c[debeCol], NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0;
                        totalHaber += decimal.TryParse(c[haberCol], NumberStyles.Number, CultureInfo.InvariantCulture, out var h) ? h : 0;
                    }
                }
            }
            catch (IOException ex) { Log.Warning(ex, "PLE: no se pudo leer {File}", path); }

            // A file that fails to read is still listed, with whatever lines and totals were
            // counted before the error.
            files.Add(new PleGeneratedFile
            {
                Book = book,
                FileName = name,
                FullPath = path,
                Lines = lines,
                TotalDebe = totalDebe,
                TotalHaber = totalHaber
            });
        }

        // Sorting by book code gives a stable order that does not depend on file name casing.
        return files.OrderBy(f => PleBooks.Code(f.Book), StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// A missing file, a JSON "null", an IOException or a JsonException all give a new default
    /// status; other exceptions reach the caller.
    /// </summary>
    public async Task<PlePeriodStatus> GetStatusAsync(int year, int month, CancellationToken cancellationToken = default)
    {
        var folder = await GetPeriodFolderAsync(year, month, cancellationToken);
        var path = Path.Combine(folder, StatusFileName);
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<PlePeriodStatus>(await File.ReadAllTextAsync(path, cancellationToken)) ?? new PlePeriodStatus();
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            Log.Warning(ex, "PLE: no se pudo leer {File}", path);
        }

        return new PlePeriodStatus();
    }

    /// <summary>
    /// The status is loaded before the copy and saved last, so a failing copy leaves estado.json
    /// unchanged.
    /// </summary>
    public async Task<PlePeriodStatus> MarkPresentedAsync(int year, int month, string? constanciaPath, string? userName, CancellationToken cancellationToken = default)
    {
        var folder = await GetPeriodFolderAsync(year, month, cancellationToken);
        var status = await GetStatusAsync(year, month, cancellationToken);

        // A path that is blank or does not exist skips the copy and keeps any earlier
        // ConstanciaFile, but the presentation date and user are still set.
        if (!string.IsNullOrWhiteSpace(constanciaPath) && File.Exists(constanciaPath))
        {
            var dest = Path.Combine(folder, "constancia_" + Path.GetFileName(constanciaPath));
            // When the chosen file is already the copy in the period folder (compared
            // case-insensitively by full path), copying it onto itself is skipped.
            if (!string.Equals(Path.GetFullPath(constanciaPath), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(constanciaPath, dest, true);
            }

            status.ConstanciaFile = Path.GetFileName(dest);
        }

        status.PresentedAt = DateTime.Now;
        status.PresentedBy = userName;
        await SaveStatusAsync(folder, status, cancellationToken);
        return status;
    }

    /// <summary>
    /// Only the presentation date and user are cleared; GeneratedAt, ConstanciaFile and the copied
    /// proof file stay.
    /// </summary>
    public async Task<PlePeriodStatus> ClearPresentedAsync(int year, int month, CancellationToken cancellationToken = default)
    {
        var folder = await GetPeriodFolderAsync(year, month, cancellationToken);
        var status = await GetStatusAsync(year, month, cancellationToken);
        status.PresentedAt = null;
        status.PresentedBy = null;
        await SaveStatusAsync(folder, status, cancellationToken);
        return status;
    }

    // -------------------------------------------------------------------------------------------
    // Lectura de FENRINO
    // -------------------------------------------------------------------------------------------

    private async Task<string> ResolveRucAsync(FenrinoConnection connection, CancellationToken cancellationToken)
    {
        try
        {
            // El RUC de la tarjeta SUNAT de Integraciones es la fuente preferida; si no está
            // completo, se toma de mdh_var.
            var digits = (await _sireService.GetCredentialsAsync(cancellationToken)).Ruc ?? string.Empty;
            // The card value is used only when it has exactly 11 digits; otherwise the code falls
            // through to the table.
            var ruc = new string(digits.Where(char.IsDigit).ToArray());
            if (ruc.Length == 11) return ruc;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "PLE: no se pudo leer el RUC de la tarjeta SUNAT");
        }

        try
        {
            // Only the first row of mdh_var is read.
            await using var command = connection.CreateCommand("SELECT VAR33 FROM mdh_var");
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            if (await reader.ReadAsync(cancellationToken))
                return new string(Str(reader, 0).Where(char.IsDigit).ToArray());
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "PLE: no se pudo leer el RUC de mdh_var");
        }

        return string.Empty;
    }

    /// <summary>
    /// SELECT * is used and columns are found by name, case-insensitively, with the first of any
    /// duplicate names kept. An optional column that is absent gets -1, which Str, Dec and Date
    /// turn into "", 0 and null.
    /// </summary>
    private static async Task<List<PleSourceLine>> ReadVoucherLinesAsync(FenrinoConnection connection, string mesv, CancellationToken cancellationToken, string? mesvLabel = null)
    {
        var lines = new List<PleSourceLine>();
        // The month key goes in as parameter 0 rather than being joined into the SQL text.
        await using var command = connection.CreateCommand("SELECT * FROM mdh_vou WHERE MESV = " + connection.Param(0), mesv);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);

        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < reader.FieldCount; i++) map.TryAdd(reader.GetName(i), i);

        int Ord(string name) => map.TryGetValue(name, out var i) ? i : -1;

        var tOrd = Ord("T");
        var vouOrd = Ord("VOU");
        var mtvOrd = Ord("MTV");
        var fechaOrd = Ord("FECHA");
        var cuentaOrd = Ord("CUENTA");
        var debeOrd = Ord("DEBE");
        var haberOrd = Ord("HABER");
        var monedaOrd = Ord("MONEDA");
        var tcOrd = Ord("TC");
        var docOrd = Ord("DOC");
        var serieOrd = Ord("SERIE");
        var numeroOrd = Ord("NUMERO");
        var fechaDOrd = Ord("FECHAD");
        var fechaVOrd = Ord("FECHAV");
        var rutOrd = Ord("RUT");
        var glosaOrd = Ord("GLOSA");
        var mpagoOrd = Ord("MPAGO");
        var tlOrd = Ord("TL");

        // This exception reaches the outer catch in GenerateAsync and becomes a failed result.
        if (tOrd < 0 || vouOrd < 0 || cuentaOrd < 0 || debeOrd < 0 || haberOrd < 0)
            throw new InvalidOperationException("La tabla mdh_vou de FENRINO no tiene las columnas T, VOU, CUENTA, DEBE y HABER.");

        while (await reader.ReadAsync(cancellationToken))
        {
            lines.Add(new PleSourceLine
            {
                Mesv = mesvLabel ?? mesv,
                Origen = Str(reader, tOrd),
                Voucher = Str(reader, vouOrd),
                Mtv = Str(reader, mtvOrd),
                Fecha = Date(reader, fechaOrd),
                Cuenta = Str(reader, cuentaOrd),
                Debe = Dec(reader, debeOrd),
                Haber = Dec(reader, haberOrd),
                Moneda = Str(reader, monedaOrd).ToUpperInvariant() is { Length: > 0 } m ? m : "S",
                TipoCambio = Dec(reader, tcOrd),
                TipoDoc = Str(reader, docOrd),
                Serie = Str(reader, serieOrd),
                Numero = Str(reader, numeroOrd),
                FechaDoc = Date(reader, fechaDOrd),
                FechaVencimiento = Date(reader, fechaVOrd),
                Rut = Str(reader, rutOrd),
                Glosa = Str(reader, glosaOrd),
                MedioPago = Str(reader, mpagoOrd),
                Tl = Str(reader, tlOrd)
            });
        }

        return lines;
    }

    /// <summary>Cuenta las líneas de mdh_vou por mes, para saber qué meses vienen en la base.</summary>
    private static async Task<Dictionary<string, int>> ReadMonthsWithDataAsync(FenrinoConnection connection, CancellationToken cancellationToken)
    {
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        try
        {
            await using var command = connection.CreateCommand("SELECT MESV, COUNT(*) FROM mdh_vou GROUP BY MESV");
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                var mesv = reader.IsDBNull(0) ? string.Empty : Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture) ?? string.Empty;
                result[mesv] = result.GetValueOrDefault(mesv) + Convert.ToInt32(reader.GetValue(1), CultureInfo.InvariantCulture);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "PLE: no se pudieron contar los asientos por mes");
        }

        return result;
    }

    /// <summary>
    /// Trims and parses, so " 7" and "07" give 7 and "13" gives 13; text such as "ab" gives -1,
    /// which the 0 to 13 filter drops.
    /// </summary>
    private static int NormalizeMonth(string raw)
        => int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : -1;

    /// <summary>
    /// Str already trims codes, and rows with a blank code are dropped; if reading fails partway,
    /// the accounts read so far are returned.
    /// </summary>
    private static async Task<List<PleAccount>> ReadPlanAsync(FenrinoConnection connection, CancellationToken cancellationToken)
    {
        var accounts = new List<PleAccount>();
        try
        {
            await using var command = connection.CreateCommand("SELECT CUENTA, NOMBRE FROM mdh_plan");
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                var code = Str(reader, 0);
                if (code.Length > 0)
                    accounts.Add(new PleAccount(code, Str(reader, 1)));
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "PLE: no se pudo leer mdh_plan");
        }

        return accounts;
    }

    /// <summary>
    /// Keys are compared case-insensitively, and a later row with the same RUT overwrites the
    /// earlier name.
    /// </summary>
    private static async Task<Dictionary<string, string>> ReadPartyNamesAsync(FenrinoConnection connection, CancellationToken cancellationToken)
    {
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            await using var command = connection.CreateCommand("SELECT RUT, RS FROM mdh_pc");
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                var rut = Str(reader, 0);
                if (rut.Length > 0) names[rut] = Str(reader, 1);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "PLE: no se pudieron leer los nombres de mdh_pc");
        }

        return names;
    }

    /// <summary>Cuentas bancarias de Solvedex, indexadas por el código de cuenta que usa FENRINO.</summary>
    private async Task<Dictionary<string, PleBankAccount>> ReadBankAccountsAsync(CancellationToken cancellationToken)
    {
        var result = new Dictionary<string, PleBankAccount>(StringComparer.Ordinal);
        try
        {
            await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
            var accounts = await db.BankAccounts.AsNoTracking()
                .Where(a => a.ChartAccountCode != null && a.ChartAccountCode != "")
                .ToListAsync(cancellationToken);
            var banks = await db.Banks.AsNoTracking().ToDictionaryAsync(b => b.Id, cancellationToken);

            foreach (var account in accounts)
            {
                var code = account.ChartAccountCode!.Trim();
                if (code.Length == 0 || result.ContainsKey(code)) continue;
                var bank = banks.TryGetValue(account.BankId, out var b) ? b : null;
                var bankName = bank?.LegalName is { Length: > 0 } ln ? ln : bank?.Name ?? string.Empty;
                var entityCode = PleBuilder.BankEntityCode(bankName);
                if (entityCode == "99" && bank is not null)
                    entityCode = PleBuilder.BankEntityCode(bank.Name + " " + bank.ShortCode);
                result[code] = new PleBankAccount(code, entityCode, account.AccountNumber, bankName);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "PLE: no se pudieron leer las cuentas bancarias de Solvedex");
        }

        return result;
    }

    // -------------------------------------------------------------------------------------------
    // Persistencia del periodo
    // -------------------------------------------------------------------------------------------

    private static async Task SaveIssuesAsync(string folder, IReadOnlyList<PleIssue> issues, CancellationToken cancellationToken)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Revisión previa de Solvedex — {DateTime.Now:dd/MM/yyyy HH:mm}");
        foreach (var issue in issues)
            sb.AppendLine($"[{issue.SeverityText}] {(issue.Book.Length > 0 ? issue.Book + " " : string.Empty)}{(issue.Voucher.Length > 0 ? "Asiento " + issue.Voucher + ": " : string.Empty)}{issue.Message}");

        if (issues.Count == 0)
            sb.AppendLine("Sin observaciones.");

        // Unlike the book files, the review file is UTF-8.
        await File.WriteAllTextAsync(Path.Combine(folder, "revision.txt"), sb.ToString(), Encoding.UTF8, cancellationToken);
    }

    /// <summary>
    /// Overwrites estado.json with indented JSON.
    /// </summary>
    private static Task SaveStatusAsync(string folder, PlePeriodStatus status, CancellationToken cancellationToken)
        => File.WriteAllTextAsync(Path.Combine(folder, StatusFileName), JsonSerializer.Serialize(status, new JsonSerializerOptions { WriteIndented = true }), cancellationToken);

    /// <summary>
    /// A missing column (-1) or a database null gives an empty string; any other value is converted
    /// with the invariant culture and trimmed.
    /// </summary>
    private static string Str(DbDataReader reader, int ordinal)
        => ordinal < 0 || reader.IsDBNull(ordinal) ? string.Empty : Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;

    /// <summary>
    /// Text values go through SireProposalParser.ParseAmount and other values through Convert;
    /// format, cast and overflow errors give 0, and any other exception reaches the caller.
    /// </summary>
    private static decimal Dec(DbDataReader reader, int ordinal)
    {
        if (ordinal < 0 || reader.IsDBNull(ordinal)) return 0m;
        var value = reader.GetValue(ordinal);
        try
        {
            return value is string s
                ? SireProposalParser.ParseAmount(s)
                : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            return 0m;
        }
    }

    /// <summary>
    /// DateTime values from 1970 or earlier count as no date, and the time part is dropped;
    /// non-DateTime values are parsed as text by SireProposalParser.ParseDate.
    /// </summary>
    private static DateTime? Date(DbDataReader reader, int ordinal)
    {
        if (ordinal < 0 || reader.IsDBNull(ordinal)) return null;
        var value = reader.GetValue(ordinal);
        if (value is DateTime date)
            return date.Year <= 1970 ? null : date.Date;
        return SireProposalParser.ParseDate(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty);
    }
}
