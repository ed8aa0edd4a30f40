/*
 * Writes batches of vouchers, and the parties they need, into the database reached through
 * FenrinoConnection, which can be Access, MySQL or SQL Server. A separate path updates the names
 * and addresses of existing parties. A write runs in a fixed order. It first checks permission,
 * validates every voucher, checks the period guard and the lock file, and, on MySQL, confirms that
 * mdh_vou is transactional. Then it copies an Access file and opens one transaction. Inside it,
 * duplicates are dropped, parties are created, each voucher is numbered above both the stored
 * maximum and the mdh_to counter, the lines are inserted, the counters are raised, and the JSON
 * audit is written before the commit. Column sets are read at run time, so only the columns an
 * installation really has are written.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Banking;
using Solvedex.Application.Integrations;
using Solvedex.Application.Parties;
using Solvedex.Application.Utilities.FenrinoWrite;
using Solvedex.Domain.Interfaces;
using Solvedex.Persistence.CompanyDb;
using Serilog;

namespace Solvedex.Persistence.Utilities;

/// <summary>
/// Graba lotes de asientos (y los terceros que les faltan) en la base de FENRINO (Access, MySQL o
/// SQL Server): valida cada voucher con <see cref="FenrinoWritePlanner"/>, descarta los que ya están
/// según la regla de duplicados de la pantalla, numera cada voucher después del último de su origen
/// y mes, y graba todo en una sola transacción, con copia previa si la base es Access y bitácora.
/// </summary>
public class FenrinoBatchWriterService : IFenrinoBatchWriterService
{
    /// <summary>
    /// Timeout for the heavier reads and inserts. The party, counter and column-list commands keep
    /// the provider's default timeout.
    /// </summary>
    private const int CommandTimeoutSeconds = 180;
    private const string PermissionMessage =
        "Tu usuario no tiene permiso para grabar en FENRINO (se requiere «Integraciones → Configurar»).";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly IIntegrationConfigurationService _integrationService;
    private readonly ICompanyContext _companyContext;

    public FenrinoBatchWriterService(
        IIntegrationConfigurationService integrationService,
        ICompanyContext companyContext)
    {
        _integrationService = integrationService;
        _companyContext = companyContext;
    }

    /// <summary>
    /// Permission comes from the current company context, so it can differ between companies for
    /// the same user.
    /// </summary>
    public bool CanWrite => _companyContext.HasPermission(IFenrinoBatchWriterService.RequiredPermission);

    /// <summary>
    /// Audit files are kept per company under the machine-wide application data folder, one JSON
    /// file per batch id.
    /// </summary>
    private string AuditDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Solvedex", "auditoria", _companyContext.CompanyId.ToString("N"), "fenrino-grabaciones");

    private string BackupDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Solvedex", "backups", "fenrino", _companyContext.CompanyId.ToString("N"));

    /// <summary>
    /// A null connection from the integration service means the integration is off. It is turned
    /// into an exception, so callers never receive a null connection.
    /// </summary>
    private async Task<FenrinoConnection> OpenAsync(CancellationToken cancellationToken)
    {
        return await _integrationService.OpenFenrinoConnectionAsync(cancellationToken)
               ?? throw new InvalidOperationException(
                   "La integración con FENRINO no está habilitada (Utilitarios → Integraciones).");
    }

    /// <summary>
    /// Reports problems in the result instead of throwing: integration off, no permission, missing
    /// mdh_vou columns, a non-InnoDB MySQL table, or a failure to open the database. Cancellation
    /// still propagates. WillBackup is true exactly when an Access file path is configured, which
    /// is the same condition WriteCoreAsync uses before taking its copy.
    /// </summary>
    public async Task<FenrinoWritePreflight> PreflightAsync(CancellationToken cancellationToken = default)
    {
        if (!await _integrationService.IsFenrinoEnabledAsync(cancellationToken))
        {
            return new FenrinoWritePreflight
            {
                Problem = "La integración con FENRINO no está habilitada o configurada (Utilitarios → Integraciones)."
            };
        }

        if (!CanWrite)
            return new FenrinoWritePreflight { IsConfigured = true, Problem = PermissionMessage };

        var accessPath = await _integrationService.GetFenrinoAccessFilePathAsync(cancellationToken);
        string? problem = null;
        try
        {
            await using var connection = await OpenAsync(cancellationToken);
            var columns = await ColumnsAsync(connection, null, "mdh_vou", cancellationToken);
            // ColumnsAsync builds a case-insensitive set, so the required names match whatever
            // case the installation uses.
            if (!new[] { "MESV", "T", "VOU", "FECHA", "CUENTA", "DEBE", "HABER" }.All(columns.Contains))
                problem = "La tabla mdh_vou de FENRINO no tiene las columnas MESV, T, VOU, FECHA, CUENTA, DEBE y HABER.";
            else if (connection.Dialect == FenrinoSqlDialect.MySql && !await IsTransactionalAsync(connection, cancellationToken))
                problem = "La tabla mdh_vou de FENRINO no admite transacciones (no es InnoDB): una grabación a medias no " +
                          "se podría revertir. Por seguridad no se graba.";
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Log.Warning(exception, "Grabar en FENRINO: no se pudo revisar la base");
            problem = "No se pudo abrir la base de FENRINO: " + exception.Message;
        }

        return new FenrinoWritePreflight
        {
            IsConfigured = true,
            CanWrite = problem is null,
            Problem = problem,
            WillBackup = accessPath is not null,
            OpenElsewhere = FenrinoLockFile.OpenBy(accessPath)
        };
    }

    /// <summary>
    /// Reads every line whose TL is "V" to feed DetectSalesLayout. netos holds the ordinals of
    /// consecutive amount columns named by ColumnName(0), ColumnName(1) and so on, up to 10, and
    /// stops at the first missing name. Without an IGV column or a first amount column the loop
    /// never runs, and detection receives empty lists.
    /// </summary>
    public async Task<SalesLayoutDetection> DetectSalesLayoutAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        var samples = new List<(string DiasPagado, decimal Igv, decimal[] Netos)>();
        var zeroIgv = new List<decimal[]>();
        await using var command = connection.CreateCommand(
            $"SELECT * FROM mdh_vou WHERE TL = {connection.Param(0)}", "V");
        command.CommandTimeout = CommandTimeoutSeconds;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var map = Ordinals(reader);
        var netos = Enumerable.Range(0, 10).Select(i => map.GetValueOrDefault(FenrinoWritePlanner.ColumnName(i), -1))
            .TakeWhile(i => i >= 0).ToArray();
        var igvOrd = map.GetValueOrDefault("IGV", -1);
        var docOrd = map.GetValueOrDefault("DOC", -1);
        while (igvOrd >= 0 && netos.Length > 0 && await reader.ReadAsync(cancellationToken))
        {
            // Lines with a non-zero IGV become samples together with their DOC. Lines with zero
            // IGV but some non-zero amount are kept apart, and all-zero lines are dropped.
            var values = netos.Select(i => Dec(reader.GetValue(i))).ToArray();
            var igv = Dec(reader.GetValue(igvOrd));
            // The sample's first item is the document type: "07" marks the credit notes.
            if (igv != 0m)
                samples.Add((docOrd >= 0 ? Text(reader.GetValue(docOrd)) : string.Empty, igv, values));
            else if (values.Any(v => v != 0m))
                zeroIgv.Add(values);
        }

        return FenrinoWritePlanner.DetectSalesLayout(samples, zeroIgv);
    }

    public Task<FenrinoWriteResult> WriteAsync(
        FenrinoWriteRequest request, string userName, CancellationToken cancellationToken = default)
        => WriteCoreAsync(request, userName, null, cancellationToken);

    public Task<FenrinoWriteResult> WriteAsync(
        FenrinoWriteRequest request, string userName, IProgress<FenrinoWriteProgress> progress,
        CancellationToken cancellationToken = default)
        => WriteCoreAsync(request, userName, progress, cancellationToken);

    private async Task<FenrinoWriteResult> WriteCoreAsync(
        FenrinoWriteRequest request, string userName, IProgress<FenrinoWriteProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Permission is checked before anything is read. Every voucher is validated up front, so
        // one bad voucher stops the whole batch before any connection is opened. The message names
        // at most 5; for example, 8 invalid vouchers list five and end with "(y 3 más)."
        if (!CanWrite) throw new UnauthorizedAccessException(PermissionMessage);

        var invalid = request.Vouchers
            .Select(v => (v.Key, Errors: FenrinoWritePlanner.Validate(v)))
            .Where(x => x.Errors.Count > 0)
            .ToList();
        if (invalid.Count > 0)
        {
            throw new InvalidOperationException("No se grabó nada: " + string.Join("; ",
                invalid.Take(5).Select(x => $"el asiento {x.Key} {string.Join(", ", x.Errors)}")) +
                (invalid.Count > 5 ? $" (y {invalid.Count - 5} más)." : "."));
        }

        // The period guard checks every voucher date against the configured rules. Any problem it
        // returns stops the write before the database is touched.
        if (await FenrinoPeriodGuard.CheckConfiguredAsync(
                _integrationService, request.Vouchers.Select(v => v.Fecha), cancellationToken) is { } periodProblem)
            throw new InvalidOperationException(periodProblem);

        var accessPath = await _integrationService.GetFenrinoAccessFilePathAsync(cancellationToken);
        var openElsewhere = FenrinoLockFile.OpenBy(accessPath);
        // The lock file blocks only when another machine has the database open and the request has
        // not acknowledged that. An acknowledged request goes on.
        if (openElsewhere.Count > 0 && !request.AcknowledgedOpenElsewhere)
        {
            throw new InvalidOperationException(
                $"FENRINO está abierto en {string.Join(", ", openElsewhere)}. Confirma que quieres grabar igual.");
        }

        progress?.Report(new FenrinoWriteProgress("Abriendo FENRINO…"));
        await using var connection = await OpenAsync(cancellationToken);
        // Checked again at write time, because on a non-transactional engine the rollback below
        // could not undo a partial batch.
        if (connection.Dialect == FenrinoSqlDialect.MySql && !await IsTransactionalAsync(connection, cancellationToken))
        {
            throw new InvalidOperationException(
                "La tabla mdh_vou de FENRINO no admite transacciones (no es InnoDB). Por seguridad no se graba.");
        }

        var result = new FenrinoWriteResult { BatchId = NewBatchId() };
        // The Access copy is taken before the transaction starts. If the copy fails,
        // BackupAccessFileAsync throws and nothing is written.
        if (accessPath is not null)
        {
            progress?.Report(new FenrinoWriteProgress("Copiando la base de FENRINO…"));
            result.BackupPath = await BackupAccessFileAsync(accessPath, cancellationToken);
        }

        // committed stops the catch below from rolling back once CommitAsync has succeeded.
        await using var transaction = await BeginTransactionAsync(connection, cancellationToken);
        var committed = false;
        try
        {
            var voucherColumns = await ColumnsAsync(connection, transaction, "mdh_vou", cancellationToken);
            // Only the months present in the request are loaded. These lines feed both the
            // duplicate check and the search for the highest voucher number by origin and month.
            var stored = await ReadMonthLinesAsync(connection, transaction,
                request.Vouchers.Select(v => v.Mes).Distinct(StringComparer.Ordinal), cancellationToken);

            // Skipped vouchers are reported by key only; they get no number and insert no lines.
            var (toWrite, skipped) = await SplitAsync(connection, transaction, request, stored, cancellationToken);
            result.SkippedDuplicates.AddRange(skipped.Select(v => v.Key));

            // Parties are created inside the same transaction, so a later failure also undoes
            // them.
            result.PartiesCreated = await CreatePartiesAsync(connection, transaction, request.Parties, cancellationToken);

            // The next number of each origin and month continues the highest of the stored vouchers
            // and the counter that FENRINO keeps in mdh_to.
            var counters = await ReadCountersAsync(connection, transaction, cancellationToken);
            // Highest stored VOU for each normalized origin and month. For example, stored numbers
            // 1, 2 and 7 for one key give 7.
            var last = stored
                .GroupBy(l => (FenrinoWritePlanner.NormalizeOrigin(l.T), l.Mesv))
                .ToDictionary(g => g.Key, g => g.Max(l => l.Vou));
            var stamp = DateTime.Now;
            // Each line's MTV is this prefix (the Solvedex marker plus a timestamp to the second)
            // followed by a four-digit counter, so all lines of one batch share the prefix.
            var mtvPrefix = FenrinoVoucherRawRow.SolvedexMtvPrefix + stamp.ToString("yyMMddHHmmss", CultureInfo.InvariantCulture);
            // Line keys number on from the highest key of this second already in FENRINO (another
            // write in the same second, here or on another PC).
            var lineNumber = await LastLineNumberAsync(connection, transaction, mtvPrefix, cancellationToken);
            var written = new Dictionary<(string Origen, string Mes), int>();
            for (var i = 0; i < toWrite.Count; i++)
            {
                var voucher = toWrite[i];
                var key = (FenrinoWritePlanner.NormalizeOrigin(voucher.Origen), voucher.Mes);
                // The next number is one above the larger of the stored maximum and the mdh_to
                // counter for that month. For example, stored 7 and counter 9 give 10. Writing it
                // back into last makes the next voucher with the same key get 11, and written
                // keeps the final number of each key for the counter update.
                var vou = Math.Max(last.GetValueOrDefault(key),
                    counters.TryGetValue(key.Item1, out var counter) ? counter.Numbers.GetValueOrDefault(key.Mes) : 0) + 1;
                last[key] = vou;
                written[key] = vou;
                foreach (var line in voucher.Lines)
                {
                    // The line counter runs across the whole batch, not per voucher. For example,
                    // a starting value of 3 gives the first line the suffix "0004".
                    var mtv = mtvPrefix + (++lineNumber).ToString("0000", CultureInfo.InvariantCulture);
                    await InsertAsync(connection, transaction, "mdh_vou",
                        LineValues(voucher, line, key.Item1, vou, mtv, userName, stamp), voucherColumns, cancellationToken);
                }

                result.Written.Add(new FenrinoWrittenVoucher(voucher.Key, key.Item1, voucher.Mes, vou, voucher.Lines.Count));
                progress?.Report(new FenrinoWriteProgress($"Grabando asiento {i + 1} de {toWrite.Count}…", i + 1, toWrite.Count));
            }

            // Counters are raised inside the same transaction, so they stay consistent with the
            // inserted vouchers if the batch is rolled back.
            await UpdateCountersAsync(connection, transaction, counters, written, cancellationToken);

            // The audit is written before the commit, so every committed batch has one. If the
            // commit fails, the catch deletes it.
            result.AuditPath = await WriteAuditAsync(result, request, userName, cancellationToken);
            // CancellationToken.None keeps a cancel request from interrupting the commit once it
            // has started; the rollback in the catch does the same.
            await transaction.CommitAsync(CancellationToken.None);
            committed = true;
        }
        catch (Exception) when (!committed)
        {
            // A failed rollback is only logged, so the exception that is rethrown is the original
            // one.
            try
            {
                await transaction.RollbackAsync(CancellationToken.None);
            }
            catch (Exception exception)
            {
                Log.Warning(exception, "Grabar en FENRINO: no se pudo revertir la transacción");
            }

            if (result.AuditPath is not null && File.Exists(result.AuditPath))
                File.Delete(result.AuditPath);
            throw;
        }

        Log.Information(
            "Grabar en FENRINO: {User} grabó {Vouchers} asientos ({Lines} líneas), omitió {Skipped} y creó {Parties} terceros ({Description}). Lote {BatchId}",
            userName, result.Written.Count, result.LinesWritten, result.SkippedDuplicates.Count, result.PartiesCreated,
            request.Description, result.BatchId);
        return result;
    }

    /// <summary>
    /// Separa lo que ya está en FENRINO según la regla de la pantalla: los registros de compras y
    /// ventas se comparan por documento y, el resto, por sus líneas.
    /// </summary>
    private static async Task<(List<FenrinoVoucherToWrite> ToWrite, List<FenrinoVoucherToWrite> Skipped)> SplitAsync(
        FenrinoConnection connection, DbTransaction transaction, FenrinoWriteRequest request,
        IReadOnlyList<StoredLine> stored, CancellationToken cancellationToken)
    {
        // Keep writes everything. SkipExisting and SkipAndCount first drop vouchers whose registro
        // key (TL, RUT, DOC, NUMERO) appears among the table's lines with a non-empty TL. After
        // that, every rule except Keep also drops vouchers whose lines already appear in the
        // stored months.
        var vouchers = request.Vouchers.ToList();
        if (request.DuplicateRule == FenrinoDuplicateRule.Keep)
            return (vouchers, []);

        var skipped = new List<FenrinoVoucherToWrite>();
        if (request.DuplicateRule is FenrinoDuplicateRule.SkipExisting or FenrinoDuplicateRule.SkipAndCount)
        {
            var registros = new HashSet<string>(StringComparer.Ordinal);
            await using var command = connection.CreateCommand(
                $"SELECT TL, RUT, DOC, NUMERO FROM mdh_vou WHERE TL <> {connection.Param(0)}", string.Empty);
            command.Transaction = transaction;
            command.CommandTimeout = CommandTimeoutSeconds;
            await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
            {
                while (await reader.ReadAsync(cancellationToken))
                {
                    registros.Add(FenrinoWritePlanner.RegistroKey(Text(reader.GetValue(0)), Text(reader.GetValue(1)),
                        Text(reader.GetValue(2)), Text(reader.GetValue(3))));
                }
            }

            (vouchers, skipped) = FenrinoWritePlanner.SplitDuplicatesByRegistro(vouchers, registros);
        }

        // Each stored line is counted under two keys, one with its glosa and one without. A
        // dictionary of counts, rather than a set, records how many identical stored lines exist
        // for each key.
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var line in stored)
        {
            foreach (var key in new[]
                     {
                         FenrinoWritePlanner.LineKey(line.T, line.Mesv, line.Cuenta, line.Debe, line.Haber, line.Numero, line.Rut, line.Glosa),
                         FenrinoWritePlanner.LineKeyNoGlosa(line.T, line.Mesv, line.Cuenta, line.Debe, line.Haber, line.Numero, line.Rut)
                     })
                counts[key] = counts.GetValueOrDefault(key) + 1;
        }

        var (write, sameLines) = FenrinoWritePlanner.SplitDuplicatesBySameLines(vouchers, counts);
        skipped.AddRange(sameLines);
        return (write, skipped);
    }

    /// <summary>El contador de la última clave MTV de mdh_vou que empieza con <paramref name="prefix"/>; 0 si no hay.</summary>
    private static async Task<int> LastLineNumberAsync(
        FenrinoConnection connection, DbTransaction transaction, string prefix, CancellationToken cancellationToken)
    {
        // For example, with the prefix followed by "0003" already stored, the tail "0003" parses
        // to 3. No match, or a tail that is not a number, gives 0, so the batch's lines start at
        // 0001.
        await using var command = connection.CreateCommand(
            $"SELECT MAX(MTV) FROM mdh_vou WHERE MTV LIKE {connection.Param(0)}", prefix + "%");
        command.Transaction = transaction;
        command.CommandTimeout = CommandTimeoutSeconds;
        var last = Text(await command.ExecuteScalarAsync(cancellationToken));
        return last.Length > prefix.Length
               && int.TryParse(last[prefix.Length..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
            ? number
            : 0;
    }

    private sealed record StoredLine(string T, string Mesv, int Vou, string Cuenta, decimal Debe, decimal Haber,
        string Numero, string Rut, string Glosa);

    /// <summary>
    /// One query runs per month. A VOU that is not an integer is read as 0, so it cannot raise the
    /// next number.
    /// </summary>
    private static async Task<List<StoredLine>> ReadMonthLinesAsync(
        FenrinoConnection connection, DbTransaction transaction, IEnumerable<string> months,
        CancellationToken cancellationToken)
    {
        var lines = new List<StoredLine>();
        foreach (var mes in months)
        {
            await using var command = connection.CreateCommand(
                $"SELECT T, MESV, VOU, CUENTA, DEBE, HABER, NUMERO, RUT, GLOSA FROM mdh_vou WHERE MESV = {connection.Param(0)}", mes);
            command.Transaction = transaction;
            command.CommandTimeout = CommandTimeoutSeconds;
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                lines.Add(new StoredLine(Text(reader.GetValue(0)), Text(reader.GetValue(1)),
                    int.TryParse(Text(reader.GetValue(2)), NumberStyles.Integer, CultureInfo.InvariantCulture, out var vou) ? vou : 0,
                    Text(reader.GetValue(3)), Dec(reader.GetValue(4)), Dec(reader.GetValue(5)),
                    Text(reader.GetValue(6)), Text(reader.GetValue(7)), Text(reader.GetValue(8))));
            }
        }

        return lines;
    }

    /// <summary>Las columnas de mdh_vou que lleva cada línea; las que la base no tiene se omiten al grabar.</summary>
    private static Dictionary<string, object?> LineValues(
        FenrinoVoucherToWrite voucher, FenrinoLineToWrite line, string origen, int vou, string mtv, string userName, DateTime stamp)
    {
        // Keys are matched case-insensitively against the table columns by InsertAsync, so a
        // column an installation lacks is simply left out. Amounts are rounded to 2 decimals,
        // GLOSA is cut to 60 characters and AUSER to 20, and AFECHA and AHORA hold the batch
        // stamp's date and time.
        var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["MTV"] = mtv,
            ["MESV"] = voucher.Mes,
            ["T"] = origen,
            ["VOU"] = vou,
            ["FECHA"] = voucher.Fecha.Date,
            ["CUENTA"] = line.Cuenta.Trim(),
            ["DEBE"] = Math.Round(line.Debe, 2),
            ["HABER"] = Math.Round(line.Haber, 2),
            ["GLOSA"] = Cut(line.Glosa, 60),
            ["MONEDA"] = line.Moneda,
            ["TC"] = line.TipoCambio,
            ["FECHAD"] = line.FechaDoc?.Date,
            ["DOC"] = (line.Doc ?? string.Empty).Trim(),
            ["NUMERO"] = (line.Numero ?? string.Empty).Trim(),
            ["RUT"] = line.Rut.Trim(),
            ["CC"] = line.CentroCosto.Trim(),
            ["PRE"] = line.Presupuesto.Trim(),
            ["FE"] = line.FlujoEfectivo.Trim(),
            ["MPAGO"] = line.MedioPago.Trim(),
            ["TL"] = line.Libro.Trim(),
            ["FECHAV"] = line.FechaVencimiento?.Date,
            ["IGV"] = line.Igv,
            ["RTDOC"] = line.RefDoc.Trim(),
            ["RNUMERO"] = line.RefNumero.Trim(),
            ["RFECHA"] = line.RefFecha?.Date,
            ["SNUMERO"] = line.DetraccionNumero.Trim(),
            ["SERIE"] = line.LibroSerie.Trim(),
            ["AUSER"] = Cut(userName, 20),
            ["AFECHA"] = stamp.Date,
            ["AHORA"] = stamp.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
        };
        // Amount columns are added by position. For example, three netos fill the columns named by
        // ColumnName(0) to ColumnName(2).
        for (var i = 0; i < line.Netos.Length; i++)
            values[FenrinoWritePlanner.ColumnName(i)] = line.Netos[i];
        return values;
    }

    /// <summary>Crea en mdh_pc los terceros que todavía no están; devuelve cuántos creó.</summary>
    private static async Task<int> CreatePartiesAsync(
        FenrinoConnection connection, DbTransaction transaction, IReadOnlyList<FenrinoPartyToCreate> parties,
        CancellationToken cancellationToken)
    {
        if (parties.Count == 0) return 0;

        // Existing RUTs come back trimmed and are compared case-insensitively. Because Add returns
        // false for a RUT already in the set, a repeat within the request is also skipped, so each
        // RUT is created at most once.
        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using (var command = connection.CreateCommand("SELECT RUT FROM mdh_pc"))
        {
            command.Transaction = transaction;
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
                existing.Add(Text(reader.GetValue(0)));
        }

        var columns = await ColumnsAsync(connection, transaction, "mdh_pc", cancellationToken);
        var created = 0;
        foreach (var party in parties.Where(p => p.Rut.Trim().Length > 0))
        {
            if (!existing.Add(party.Rut.Trim())) continue;
            await InsertAsync(connection, transaction, "mdh_pc", new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                ["RUT"] = party.Rut.Trim(),
                ["RS"] = Cut(party.RazonSocial, 60),
                ["TIPO"] = party.Tipo.ToString(CultureInfo.InvariantCulture),
                ["TDOCI"] = party.TipoDocIdentidad.Trim(),
            }, columns, cancellationToken);
            created++;
        }

        return created;
    }

    /// <summary>
    /// Tov keeps the TOV value exactly as read, because it is passed back unchanged as the WHERE
    /// parameter of the counter update. Numbers maps each month suffix to its counter.
    /// </summary>
    internal sealed record OriginCounter(object Tov, string Name, Dictionary<string, int> Numbers);

    /// <summary>Los orígenes de mdh_to con sus contadores NUMERO00..NUMERO13, por código normalizado.</summary>
    internal static async Task<Dictionary<string, OriginCounter>> ReadCountersAsync(
        FenrinoConnection connection, DbTransaction? transaction, CancellationToken cancellationToken)
    {
        var counters = new Dictionary<string, OriginCounter>(StringComparer.Ordinal);
        await using var command = connection.CreateCommand("SELECT * FROM mdh_to");
        command.Transaction = transaction;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var map = Ordinals(reader);
        // Without a TOV column no counters are read, and numbering relies on the stored vouchers
        // alone. A month column is NUMERO followed by a two-character suffix that IsValidMonth
        // accepts; for example, NUMERO03 maps to "03". Values are read through Dec and truncated
        // to int.
        if (!map.TryGetValue("TOV", out var tovOrd)) return counters;
        var months = map.Where(kv => kv.Key.Length == 8 && kv.Key.StartsWith("NUMERO", StringComparison.Ordinal)
                                     && FenrinoWritePlanner.IsValidMonth(kv.Key[6..]))
            .ToList();
        while (await reader.ReadAsync(cancellationToken))
        {
            var tov = reader.GetValue(tovOrd);
            // Rows with an empty TOV are skipped. When two rows normalize to the same origin, the
            // later row replaces the earlier one.
            if (Text(tov).Length == 0) continue;
            counters[FenrinoWritePlanner.NormalizeOrigin(Text(tov))] = new OriginCounter(tov,
                map.TryGetValue("ORIGEN", out var nameOrd) ? Text(reader.GetValue(nameOrd)) : string.Empty,
                months.ToDictionary(m => m.Key[6..], m => (int)Dec(reader.GetValue(m.Value)), StringComparer.Ordinal));
        }

        return counters;
    }

    private static async Task UpdateCountersAsync(
        FenrinoConnection connection, DbTransaction transaction, Dictionary<string, OriginCounter> counters,
        Dictionary<(string Origen, string Mes), int> written, CancellationToken cancellationToken)
    {
        foreach (var ((origen, mes), vou) in written)
        {
            // The counter is only raised, and only where mdh_to has the origin and the month column.
            if (!counters.TryGetValue(origen, out var counter) || !counter.Numbers.TryGetValue(mes, out var current)
                || current >= vou)
                continue;
            // The month in the column name always comes from a key already found among mdh_to's
            // NUMERO columns by the check above. For example, a counter of 9 with 12 last written
            // sets NUMERO03 to 12.
            await using var command = connection.CreateCommand(
                $"UPDATE mdh_to SET NUMERO{mes} = {connection.Param(0)} WHERE TOV = {connection.Param(1)}", vou, counter.Tov);
            command.Transaction = transaction;
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Uses the same permission and open-elsewhere checks as the voucher write, and copies an
    /// Access file before the transaction opens. For each RUT the current rows are kept as the
    /// audit's before-image, and RUTs with no row go to NotFound. Only non-null fields whose column
    /// exists are set, trimmed. The audit is written before the commit and removed if anything
    /// fails.
    /// </summary>
    public async Task<FenrinoPartyUpdateResult> UpdatePartiesAsync(
        IReadOnlyList<FenrinoPartyUpdate> updates, bool acknowledgedOpenElsewhere,
        CancellationToken cancellationToken = default)
    {
        if (!CanWrite) throw new UnauthorizedAccessException(PermissionMessage);

        var accessPath = await _integrationService.GetFenrinoAccessFilePathAsync(cancellationToken);
        var openElsewhere = FenrinoLockFile.OpenBy(accessPath);
        if (openElsewhere.Count > 0 && !acknowledgedOpenElsewhere)
        {
            throw new InvalidOperationException(
                $"FENRINO está abierto en {string.Join(", ", openElsewhere)}. Confirma que quieres grabar igual.");
        }

        await using var connection = await OpenAsync(cancellationToken);
        var backupPath = accessPath is null ? null : await BackupAccessFileAsync(accessPath, cancellationToken);
        var columns = await ColumnsAsync(connection, null, "mdh_pc", cancellationToken);

        await using var transaction = await BeginTransactionAsync(connection, cancellationToken);
        var notFound = new List<string>();
        var changed = new SortedSet<string>(StringComparer.Ordinal);
        var before = new List<Dictionary<string, string>>();
        var rows = 0;
        string? auditPath = null;
        try
        {
            foreach (var update in updates)
            {
                var rut = update.Rut.Trim();
                // The reader is closed at the end of this block, before the UPDATE for the same
                // RUT runs on the connection.
                await using (var select = connection.CreateCommand(
                                 $"SELECT * FROM mdh_pc WHERE RUT = {connection.Param(0)}", rut))
                {
                    select.Transaction = transaction;
                    await using var reader = await select.ExecuteReaderAsync(cancellationToken);
                    var found = false;
                    while (await reader.ReadAsync(cancellationToken))
                    {
                        found = true;
                        before.Add(Enumerable.Range(0, reader.FieldCount)
                            .ToDictionary(i => reader.GetName(i), i => Text(reader.GetValue(i))));
                    }

                    if (!found)
                    {
                        notFound.Add(rut);
                        continue;
                    }
                }

                var set = new List<(string Column, object Value)>();
                foreach (var (column, value) in new (string, string?)[]
                         {
                             ("RS", update.RazonSocial), ("DI", update.Direccion), ("APE1", update.ApellidoPaterno),
                             ("APE2", update.ApellidoMaterno), ("NOMBRE", update.Nombres)
                         })
                {
                    if (value is not null && columns.Contains(column))
                        set.Add((column, value.Trim()));
                }

                // A RUT with nothing to set stays in the before-image but sends no UPDATE.
                if (set.Count == 0) continue;
                // The parameters are the set values in order, followed by the RUT. For example, RS
                // and DI use Param(0) and Param(1), and the WHERE uses Param(2).
                var parameters = set.Select(s => s.Value).Append(rut).ToArray();
                await using var command = connection.CreateCommand(
                    "UPDATE mdh_pc SET " + string.Join(", ", set.Select((s, i) => $"{s.Column} = {connection.Param(i)}")) +
                    $" WHERE RUT = {connection.Param(set.Count)}", parameters);
                command.Transaction = transaction;
                // Adds the rows the database reports as affected, so a RUT stored in several rows
                // counts more than once.
                rows += await command.ExecuteNonQueryAsync(cancellationToken);
                foreach (var (column, _) in set) changed.Add("MDH_PC." + column);
            }

            auditPath = Path.Combine(AuditDirectory, NewBatchId() + "_terceros.json");
            Directory.CreateDirectory(AuditDirectory);
            await File.WriteAllTextAsync(auditPath,
                JsonSerializer.Serialize(new { Antes = before, Cambios = updates }, JsonOptions), cancellationToken);
            await transaction.CommitAsync(CancellationToken.None);
        }
        catch (Exception)
        {
            // On any failure the transaction is rolled back, an audit file already written is
            // deleted, and the error propagates to the caller.
            await transaction.RollbackAsync(CancellationToken.None);
            if (auditPath is not null && File.Exists(auditPath)) File.Delete(auditPath);
            throw;
        }

        return new FenrinoPartyUpdateResult
        {
            RowsUpdated = rows,
            NotFound = notFound,
            Columns = changed.ToList(),
            BackupPath = backupPath,
            AuditPath = auditPath,
        };
    }

    /// <summary>INSERT parametrizado con las columnas que la tabla de esta instalación sí tiene.</summary>
    internal static async Task InsertAsync(
        FenrinoConnection connection, DbTransaction transaction, string table, Dictionary<string, object?> values,
        ISet<string> columns, CancellationToken cancellationToken)
    {
        // Only keys that appear in columns are inserted, with upper-cased names and positional
        // parameters in the same order. Null values are sent as DBNull.
        var present = values.Where(kv => columns.Contains(kv.Key)).ToList();
        await using var command = connection.CreateCommand(
            $"INSERT INTO {table} ({string.Join(", ", present.Select(kv => kv.Key.ToUpperInvariant()))}) VALUES (" +
            string.Join(", ", present.Select((_, i) => connection.Param(i))) + ")",
            present.Select(kv => kv.Value ?? DBNull.Value).ToArray());
        command.Transaction = transaction;
        command.CommandTimeout = CommandTimeoutSeconds;
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>Nombres de columna de una tabla de FENRINO, en mayúsculas.</summary>
    internal static async Task<HashSet<string>> ColumnsAsync(
        FenrinoConnection connection, DbTransaction? transaction, string table, CancellationToken cancellationToken)
    {
        // WHERE 1 = 0 returns no rows, only the schema, so the reader yields the column names
        // without reading any data.
        await using var command = connection.CreateCommand($"SELECT * FROM {table} WHERE 1 = 0");
        command.Transaction = transaction;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        return Ordinals(reader).Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    internal static Dictionary<string, int> Ordinals(DbDataReader reader)
    {
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Names are trimmed and upper-cased, and TryAdd keeps the first ordinal when two columns
        // end up with the same name.
        for (var i = 0; i < reader.FieldCount; i++)
            map.TryAdd(reader.GetName(i).Trim().ToUpperInvariant(), i);
        return map;
    }

    /// <summary>
    /// Null and DBNull become an empty string; any other value is converted with the invariant
    /// culture and trimmed.
    /// </summary>
    internal static string Text(object? value)
        => value is null or DBNull ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;

    /// <summary>
    /// Strings are parsed with the invariant culture: for example, "12.50" gives 12.50 and text
    /// that does not parse gives 0. Other non-null values go through Convert.ToDecimal.
    /// </summary>
    internal static decimal Dec(object? value)
        => value is null or DBNull ? 0m
            : value is string text
                ? decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0m
                : Convert.ToDecimal(value, CultureInfo.InvariantCulture);

    /// <summary>
    /// Trims first, cuts to the length, then trims spaces left at the end by the cut, so the result
    /// can be shorter than the length given.
    /// </summary>
    private static string Cut(string? value, int length)
    {
        var text = (value ?? string.Empty).Trim();
        return text.Length > length ? text[..length].TrimEnd() : text;
    }

    private static async Task<bool> IsTransactionalAsync(FenrinoConnection connection, CancellationToken cancellationToken)
    {
        // Reads the storage engine of mdh_vou in the current schema. When no table is found the
        // scalar is null, which compares as not InnoDB.
        await using var command = connection.CreateCommand(
            "SELECT ENGINE FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = " + connection.Param(0),
            "mdh_vou");
        var engine = Convert.ToString(await command.ExecuteScalarAsync(cancellationToken), CultureInfo.InvariantCulture);
        return string.Equals(engine, "InnoDB", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Access va con su aislamiento predeterminado; los motores de servidor, con Serializable.</summary>
    private static async Task<DbTransaction> BeginTransactionAsync(FenrinoConnection connection, CancellationToken cancellationToken)
        => connection.Dialect == FenrinoSqlDialect.Access
            ? await connection.Connection.BeginTransactionAsync(cancellationToken)
            : await connection.Connection.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken);

    /// <summary>
    /// A timestamp to the second plus the first six hex characters of a new GUID, so two batches in
    /// the same second still get different ids. The id also names the audit files.
    /// </summary>
    private static string NewBatchId()
        => DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N")[..6];

    private async Task<string> WriteAuditAsync(
        FenrinoWriteResult result, FenrinoWriteRequest request, string userName, CancellationToken cancellationToken)
    {
        // The audit records what was written, what was skipped, how many parties were created and
        // the backup path, together with the user and machine.
        Directory.CreateDirectory(AuditDirectory);
        var path = Path.Combine(AuditDirectory, result.BatchId + ".json");
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(new
        {
            result.BatchId,
            Fecha = DateTime.Now,
            Usuario = userName,
            Equipo = Environment.MachineName,
            request.Description,
            result.Written,
            result.SkippedDuplicates,
            result.PartiesCreated,
            result.BackupPath,
        }, JsonOptions), cancellationToken);
        return path;
    }

    /// <summary>Copia completa de la base Access antes de grabar; si no se puede copiar, no se graba.</summary>
    private async Task<string> BackupAccessFileAsync(string sourcePath, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(BackupDirectory);
        // The millisecond stamp and FileMode.CreateNew give each backup its own file and never
        // overwrite an earlier one. The source is opened with ReadWrite and Delete sharing, so the
        // copy can proceed while the file is open elsewhere.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
        var target = Path.Combine(BackupDirectory, $"{stamp}_antes-de-grabar_{Path.GetFileName(sourcePath)}");
        try
        {
            await using var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 65536, useAsync: true);
            await using var destination = new FileStream(target, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 65536, useAsync: true);
            await source.CopyToAsync(destination, cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A partial copy is deleted, and the failure is rethrown as InvalidOperationException,
            // which stops the write before any transaction begins.
            if (File.Exists(target)) File.Delete(target);
            throw new InvalidOperationException(
                $"No se pudo hacer la copia de seguridad de la base Access ({exception.Message}). " +
                "Por seguridad no se grabó nada.", exception);
        }

        return target;
    }
}
