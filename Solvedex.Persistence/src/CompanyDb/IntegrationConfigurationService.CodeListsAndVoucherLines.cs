/*
 * Reads code/description lists and voucher lines from the source system's database. The engine
 * (SQL Server, MySQL or an Access file) comes from the company's enabled integration
 * configuration. Reads that reach the database load that configuration through a fresh company
 * context, throw when it is missing, disabled or has no database type, and then dispatch to an
 * engine-specific reader. Code lists are first checked against the table schema, then passed
 * through ReadCodeDescriptionRows, which trims values, drops empty codes and pads single digits.
 * Voucher reads share FetchVoucherRowsAsync, and bank lines also try up to four query shapes,
 * remembering per company in BankLinesVariant the one that settles.
 */
using System.Collections.Concurrent;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Banking;
using Solvedex.Domain.Entities;
using Solvedex.Domain.Interfaces;
using Solvedex.Persistence.Routing;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using Serilog;
using System.Data;
using System.Data.OleDb;
using System.Runtime.Versioning;
using System.Globalization;
using System.Linq;

namespace Solvedex.Persistence.CompanyDb;

/// <summary>
/// Lectura de la base del sistema origen (FENRINO). Traduce FENRINO a Solvedex: aquí viven las
/// particularidades de FENRINO (padding de códigos, listados, variantes de lectura). Los datos de
/// FENRINO son siempre la fuente de verdad.
/// </summary>
public partial class IntegrationConfigurationService : IIntegrationConfigurationService
{
    /// <summary>
    /// Reads the origins table straight from an Access file. If the file diagnosis reports a
    /// problem, it logs a warning and returns an empty list instead of throwing;
    /// FetchCodeDescriptionTableAsync throws on the same condition.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static async Task<IReadOnlyList<(string Code, string Description)>> FetchOrigenesRowsAccessAsync(
        IntegrationConfiguration config,
        CancellationToken cancellationToken)
    {
        var problem = FenrinoAccessFile.Diagnose(config.FilePath);
        if (problem is not null)
        {
            Log.Warning("No se puede leer la base Access de FENRINO: {Problem}", problem);
            return [];
        }

        // OleDb calls here are synchronous, so the work runs on a thread-pool thread. The token
        // only keeps the task from starting and does not interrupt a query that is already
        // running.
        return await Task.Run(() =>
        {
            var connectionString =
                "Provider=Microsoft.ACE.OLEDB.12.0;" +
                $"Data Source={config.FilePath};" +
                "Locale Identifier=3082;";

            using var connection = new OleDbConnection(connectionString);
            connection.Open();

            // The restriction array is catalog, schema, table, column, and only the table slot is
            // set. The result therefore lists every column of mdh_to, and the validation below
            // checks those names before the SELECT runs.
            var columns = connection.GetSchema("Columns", new[] { null, null, "mdh_to", null });
            var actualColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow row in columns.Rows)
            {
                actualColumns.Add((string)row["COLUMN_NAME"]);
            }

            ValidateMdhToColumns(actualColumns);

            using var command = connection.CreateCommand();
            // mdh_to es la tabla de orígenes/automatizaciones:
            // TOV = código de 2 dígitos, ORIGEN = descripción. Solo cargan los registrados — los orígenes
            // vacíos de Pruebas no aparecen en el listado de FENRINO y tampoco deben llegar a Solvedex.
            command.CommandText = "SELECT TOV, ORIGEN FROM mdh_to;";

            using var reader = command.ExecuteReader();
            // ReadCodeDescriptionRows builds the whole list before returning, so nothing touches
            // the reader after the using scopes close.
            return ReadCodeDescriptionRows(reader);
        }, cancellationToken);
    }


    /// <summary>
    /// Verifica que la tabla de orígenes (mdh_to) tiene las columnas que cargamos (TOV, ORIGEN).
    /// Si faltan, falla de forma visible en vez de avisar de "no hay nada en FENRINO" cuando en
    /// realidad es la estructura la que cambió. Mismo criterio que FetchCodeDescription*Async.
    /// </summary>
    private static void ValidateMdhToColumns(HashSet<string> actualColumns)
    {
        // The set was built with OrdinalIgnoreCase, so a column stored as "tov" satisfies "TOV".
        // Only names that are absent in every casing are reported.
        var missing = new[] { "TOV", "ORIGEN" }
            .Where(r => !actualColumns.Contains(r))
            .ToList();

        if (missing.Count > 0)
        {
            throw new ArgumentException(
                "La tabla mdh_to de esta instalación de FENRINO no tiene la(s) columna(s) esperada(s): " +
                $"{string.Join(", ", missing)}. Puede ser una versión distinta de FENRINO — revisa la " +
                "estructura real de mdh_to antes de continuar.");
        }
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<(string Code, string Description)>> FetchFenrinoMedioPagoRowsAsync(
        CancellationToken cancellationToken = default) =>
        FetchCodeDescriptionTableAsync("mdh_pago", "codigo", "nombre", cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyList<(string Code, string Description)>> FetchFenrinoFlujoEfectivoRowsAsync(
        CancellationToken cancellationToken = default) =>
        FetchCodeDescriptionTableAsync("mdh_fe", "CUENTA", "NOMBRE", cancellationToken);

    /// <summary>
    /// Shared entry point for the code/description tables. It reads the integration row with
    /// AsNoTracking from a context created for the current company, disposes that context when the
    /// method ends, and routes by engine. Configuration problems throw InvalidOperationException,
    /// an unknown engine throws NotSupportedException, and missing columns come back as
    /// ArgumentException from the validator.
    /// </summary>
    private async Task<IReadOnlyList<(string Code, string Description)>> FetchCodeDescriptionTableAsync(
        string tableName, string codeColumn, string descColumn, CancellationToken cancellationToken)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var config = await db.IntegrationConfigurations
            .AsNoTracking()
            .FirstOrDefaultAsync(i => i.SystemKey == IntegrationSystemKey.Fenrino, cancellationToken);

        if (config is null || config.DatabaseType is null || !config.IsEnabled)
        {
            throw new InvalidOperationException("La integración con FENRINO no está configurada.");
        }

        switch (config.DatabaseType)
        {
            case FenrinoDatabaseType.SqlServer:
                return await FetchCodeDescriptionSqlServerAsync(config, tableName, codeColumn, descColumn, cancellationToken);
            case FenrinoDatabaseType.MySql:
                return await FetchCodeDescriptionMySqlAsync(config, tableName, codeColumn, descColumn, cancellationToken);
            case FenrinoDatabaseType.Access:
                // The Windows check also satisfies the platform requirement of the Access reader.
                // Diagnosing the file here makes an unusable Access file throw before the reader's
                // log-and-return-empty branch can be reached.
                if (!OperatingSystem.IsWindows() || FenrinoAccessFile.Diagnose(config.FilePath) is not null)
                {
                    throw new InvalidOperationException("No se puede abrir la base Access de FENRINO.");
                }

                return await FetchCodeDescriptionAccessAsync(config, tableName, codeColumn, descColumn, cancellationToken);
            default:
                throw new NotSupportedException($"Motor no soportado: {config.DatabaseType}.");
        }
    }

    private async Task<IReadOnlyList<(string Code, string Description)>> FetchCodeDescriptionSqlServerAsync(
        IntegrationConfiguration config, string tableName, string codeColumn, string descColumn,
        CancellationToken cancellationToken)
    {
        // The connection string comes from BuildSqlServerConnectionStringAsync, which takes the
        // same configuration row that chose this engine.
        var connectionString = await BuildSqlServerConnectionStringAsync(config, cancellationToken);

        await using var connection = new Microsoft.Data.SqlClient.SqlConnection(connectionString);
        await connection.OpenAsync(cancellationToken);

        // Same schema restriction layout as the Access reader. A renamed column fails with the
        // descriptive ArgumentException before any data query, instead of a provider error.
        var schema = await connection.GetSchemaAsync("Columns", new[] { null, null, tableName, null }, cancellationToken);
        var actualColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (DataRow row in schema.Rows) actualColumns.Add((string)row["COLUMN_NAME"]);
        ValidateCodeDescriptionColumns(tableName, codeColumn, descColumn, actualColumns);

        await using var command = connection.CreateCommand();
        // Column order matters here: ReadCodeDescriptionRows reads ordinal 0 as the code and
        // ordinal 1 as the description.
        command.CommandText = $"SELECT {codeColumn}, {descColumn} FROM {tableName};";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        return ReadCodeDescriptionRows(reader);
    }

    /// <summary>
    /// Access counterpart of the SQL Server reader, with the same validate-then-select steps inside
    /// Task.Run. Like FetchOrigenesRowsAccessAsync, it returns an empty list on a file problem, a
    /// branch the dispatcher pre-empts by checking the file first.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static async Task<IReadOnlyList<(string Code, string Description)>> FetchCodeDescriptionAccessAsync(
        IntegrationConfiguration config, string tableName, string codeColumn, string descColumn,
        CancellationToken cancellationToken)
    {
        var problem = FenrinoAccessFile.Diagnose(config.FilePath);
        if (problem is not null)
        {
            Log.Warning("No se puede leer la base Access de FENRINO: {Problem}", problem);
            return [];
        }

        return await Task.Run(() =>
        {
            var connectionString =
                "Provider=Microsoft.ACE.OLEDB.12.0;" +
                $"Data Source={config.FilePath};" +
                "Locale Identifier=3082;";

            using var connection = new OleDbConnection(connectionString);
            connection.Open();

            var schema = connection.GetSchema("Columns", new[] { null, null, tableName, null });
            var actualColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow row in schema.Rows)
            {
                actualColumns.Add((string)row["COLUMN_NAME"]);
            }

            ValidateCodeDescriptionColumns(tableName, codeColumn, descColumn, actualColumns);

            using var command = connection.CreateCommand();
            command.CommandText = $"SELECT {codeColumn}, {descColumn} FROM {tableName};";

            using var reader = command.ExecuteReader();
            return ReadCodeDescriptionRows(reader);
        }, cancellationToken);
    }

    /// <summary>
    /// Mismo criterio que <see cref="ValidateMdhToColumns"/>, parametrizado por las columnas exactas de
    /// cada tabla: mdh_pago → codigo/nombre, mdh_fe → CUENTA/NOMBRE. Si una columna esperada falta, la
    /// estructura de FENRINO cambió y hay que revisarla, no vale decir "no hay registros".
    /// </summary>
    private static void ValidateCodeDescriptionColumns(
        string tableName, string codeColumn, string descColumn, HashSet<string> actualColumns)
    {
        // Same case-insensitive check with the caller's column names. For example, an mdh_fe table
        // that holds only CUENTA reports "NOMBRE" as missing.
        var missing = new[] { codeColumn, descColumn }
            .Where(r => !actualColumns.Contains(r))
            .ToList();

        if (missing.Count > 0)
        {
            throw new ArgumentException(
                $"La tabla {tableName} de esta instalación de FENRINO no tiene la(s) columna(s) " +
                $"esperada(s): {string.Join(", ", missing)}. Puede ser una versión distinta de FENRINO.");
        }
    }


    /// <summary>
    /// Turns the first two columns of any reader into trimmed (code, description) pairs and keeps
    /// the reader's row order.
    /// </summary>
    private static IReadOnlyList<(string Code, string Description)> ReadCodeDescriptionRows(System.Data.Common.DbDataReader reader)
    {
        var rows = new List<(string Code, string Description)>();
        while (reader.Read())
        {
            // NULL becomes an empty string. Any other value goes through ToString and Trim, so
            // numeric codes arrive as text.
            var code = reader.IsDBNull(0) ? string.Empty : reader.GetValue(0).ToString()?.Trim() ?? string.Empty;
            var description = reader.IsDBNull(1) ? string.Empty : reader.GetValue(1).ToString()?.Trim() ?? string.Empty;

            // Rows without a code are dropped. A row with a code and an empty description is kept.
            if (code.Length > 0)
            {
                rows.Add((code, description));
            }
        }

        // The lookup set is filled with every code before any padding, so each padding decision
        // depends on all rows, not only on earlier ones.
        var codes = rows.Select(r => r.Code).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var normalized = new List<(string Code, string Description)>();
        foreach (var row in rows)
        {
            var code = row.Code;
            var description = row.Description;

            // FENRINO guarda los orígenes de 1 dígito sin el 0 adelante ("1" vs "01"): lo unimos a la cadena de 2.
            var joinCode = code.Length == 1 && char.IsDigit(code[0]) && !codes.Contains("0" + code) ? "0" + code : code;
            normalized.Add((joinCode, description));
        }

        return normalized;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<FenrinoVoucherRawRow>> FetchFenrinoVoucherLinesAsync(
        string chartAccountCode, CancellationToken cancellationToken = default)
    {
        // Matches on the trimmed account, so padded stored values still equal the caller's trimmed
        // code. The newest dates come first.
        const string sql = "SELECT MESV, T, VOU, CUENTA, DEBE, HABER, MONEDA, TC, DOC, NUMERO, FECHA, GLOSA, PRE, mpago, RUT, MTV, AUSER FROM mdh_vou " +
            "WHERE TRIM(CUENTA) = @cuenta ORDER BY FECHA DESC;";
        return await FetchVoucherRowsAsync(sql, new Dictionary<string, object?> { ["@cuenta"] = chartAccountCode.Trim() }, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<FenrinoVoucherRawRow>> FetchFenrinoBankLinesAsync(
        string chartAccountCode, DateTime? from = null, DateTime? to = null, CancellationToken cancellationToken = default)
    {
        // A null or blank account code switches the query to every account under the fixed
        // prefixes below, with no parameter.
        var code = chartAccountCode?.Trim() ?? string.Empty;
        // Campo en SELECT: ver FetchFenrinoVoucherLinesAsync — CUENTA se carga en el mismo hit que alimenta las pantallas.
        var allBanks = "(CUENTA LIKE '104%' OR CUENTA LIKE '105%' OR CUENTA LIKE '106%' OR CUENTA LIKE '107%')";
        var company = _companyContext.CompanyId;
        // Starts at the variant remembered for this company. Once a company settles on variant 2,
        // variants 0 and 1 are not tried again for it.
        var startVariant = BankLinesVariant.GetValueOrDefault(company, 0);
        IReadOnlyList<FenrinoVoucherRawRow> rows = Array.Empty<FenrinoVoucherRawRow>();

        // El formato de lectura de mdh_vou varía entre empresas: en algunas bases no existe la columna MESC
        // y en otras la comparación LIKE con parámetro falla. Así que se auto-descubre la variante que
        // funcione y se recuerda por empresa.
        for (var variant = startVariant; variant <= 3; variant++)
        {
            // Variants: 0 = MESC plus LIKE, 1 = LIKE without MESC, 2 = MESC plus trimmed equality,
            // 3 = trimmed equality without MESC.
            var includeMesc = variant is 0 or 2;
            var trimMatch = variant >= 2;
            // With an empty code the prefix filter is used for every variant, so the variants then
            // differ only in whether MESC is selected.
            var cuentaMatch = code.Length == 0 ? allBanks : trimMatch ? "TRIM(CUENTA) = @cuenta" : "CUENTA LIKE @cuenta";
            var vouSql = "SELECT MESV, T, VOU, CUENTA, DEBE, HABER, MONEDA, TC, DOC, NUMERO, FECHA, GLOSA, PRE, mpago, RUT, MTV, AUSER" +
                (includeMesc ? ", MESC" : string.Empty) +
                $" FROM mdh_vou WHERE {cuentaMatch} ORDER BY FECHA DESC;";

            var parameters = new Dictionary<string, object?>();
            // LIKE variants get the code with a trailing "%", while equality variants get the bare
            // code.
            if (code.Length > 0) parameters["@cuenta"] = trimMatch ? code : code + "%";

            try
            {
                rows = await FetchVoucherRowsAsync(vouSql, parameters, cancellationToken);
                if (code.Length > 0) // la variante LIKE es tolerante: el filtro exacto se aplica en memoria
                {
                    // LIKE with "104%" also returns account "1041", so only rows whose Cuenta
                    // equals the code (ignoring case) are kept. If none are left, the variant
                    // counts as empty and the loop moves on.
                    rows = rows.Where(r => string.Equals(r.Cuenta, code, StringComparison.OrdinalIgnoreCase)).ToList();
                }

                // Se recuerda la primera variante que devuelve líneas; si ninguna, se deja la última
                // para no re-sondear en cada llamada de esta empresa.
                if (rows.Count > 0 || variant == 3 || (code.Length == 0 && variant >= 1))
                {
                    // With an empty code, an empty variant 0 still falls through to variant 1,
                    // which is stored whether or not it returns rows. With a code, empty results
                    // keep the loop going until variant 3.
                    BankLinesVariant[company] = variant;
                    break;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException && variant < 3)
            {
                // A failure below variant 3 is logged and the next variant is tried. A failure at
                // variant 3, or a cancellation, reaches the caller, and a failed variant is never
                // stored.
                Log.Warning(ex, "FENRINO: las líneas de bancos no se pudieron leer (variante {Variant}); se prueba la siguiente", variant);
            }
        }

        // The date window applies only when both bounds are given. It compares date parts
        // inclusively and keeps rows with no FECHA, so with from and to on the same day a row
        // timestamped late that day still passes.
        if (from.HasValue && to.HasValue)
        {
            var fromDate = from.Value;
            var toDate = to.Value;
            rows = rows.Where(r => !r.Fecha.HasValue || (r.Fecha.Value.Date >= fromDate.Date && r.Fecha.Value.Date <= toDate.Date)).ToList();
        }

        return rows;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<FenrinoVoucherRawRow>> FetchFenrinoVoucherLinesByPartyAsync(
        string rut, CancellationToken cancellationToken = default)
    {
        var sql = "SELECT MESV, T, VOU, CUENTA, DEBE, HABER, MONEDA, TC, DOC, NUMERO, FECHA, GLOSA, PRE, mpago, RUT, MTV, AUSER FROM mdh_vou " +
            $"WHERE TRIM(RUT) = @rut ORDER BY FECHA DESC;";
        // Same lookup as the account query, keyed on the trimmed RUT.
        return await FetchVoucherRowsAsync(sql, new Dictionary<string, object?> { ["@rut"] = rut.Trim() }, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<FenrinoVoucherRawRow>> FetchFenrinoVoucherLinesByPartiesAsync(
        IReadOnlyList<string> ruts, CancellationToken cancellationToken = default)
    {
        // Blank RUTs are removed, and the rest are trimmed and de-duplicated with case-sensitive
        // Distinct. An empty list returns before the configuration or the database is touched.
        var distinct = ruts.Where(r => !string.IsNullOrWhiteSpace(r)).Select(r => r.Trim()).Distinct().ToList();
        if (distinct.Count == 0) return Array.Empty<FenrinoVoucherRawRow>();

        var result = new List<FenrinoVoucherRawRow>();
        // Batches of 100 keep each IN list to at most 100 parameters, named @p0 to @p99 again in
        // every batch. Each batch is ordered by FECHA DESC on its own, so the combined list is
        // date-ordered only within a batch.
        foreach (var chunk in distinct.Chunk(100))
        {
            var placeholders = string.Join(", ", chunk.Select((_, i) => $"@p{i}"));
            var parameters = chunk.Select((rut, i) => new KeyValuePair<string, object?>($"@p{i}", rut))
                .ToDictionary(x => x.Key, x => x.Value);
            var sql = "SELECT MESV, T, VOU, CUENTA, DEBE, HABER, MONEDA, TC, DOC, NUMERO, FECHA, GLOSA, PRE, mpago, RUT, MTV, AUSER FROM mdh_vou " +
                $"WHERE TRIM(RUT) IN ({placeholders}) ORDER BY FECHA DESC;";
            result.AddRange(await FetchVoucherRowsAsync(sql, parameters, cancellationToken));
        }

        return result;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<FenrinoVoucherRawRow>> FetchFenrinoVoucherDetailAsync(
        string origen, string vou, CancellationToken cancellationToken = default, string? mesv = null)
    {
        // FENRINO no tiene una clave única por comprobante (secuenciales que se repiten entre meses/origenes) —
        // el detalle se busca por origen + número, con MESV en la búsqueda cuando el detalle lo trae.
        var hasMesv = !string.IsNullOrWhiteSpace(mesv);
        // MESV narrows the match only when supplied. Without it, origin "01" and number "5" return
        // the lines of every voucher 5 of that origin across months.
        var sql = "SELECT MESV, T, VOU, CUENTA, DEBE, HABER, MONEDA, TC, DOC, NUMERO, FECHA, GLOSA, PRE, mpago, RUT, MTV, AUSER FROM mdh_vou " +
            $"WHERE TRIM(T) = @origen AND TRIM(VOU) = @vou{(hasMesv ? " AND TRIM(MESV) = @mesv;" : ";")}";
        var parameters = new Dictionary<string, object?> { ["@origen"] = origen.Trim(), ["@vou"] = vou.Trim() };
        // hasMesv guarantees mesv is not blank here, so the null-forgiving access never sees null.
        if (hasMesv) parameters["@mesv"] = mesv!.Trim();
        return await FetchVoucherRowsAsync(sql, parameters, cancellationToken);
    }

    /// <summary>
    /// Reports which of the requested voucher numbers exist for one origin, as VoucherKey strings
    /// built from each matching row's T, MESV and VOU. Blank inputs are dropped and duplicates
    /// collapsed, and an empty input returns an empty set without checking configuration.
    /// </summary>
    public async Task<IReadOnlySet<string>> FetchExistingFenrinoVoucherKeysAsync(
        string origen, IReadOnlyList<string> vous, CancellationToken cancellationToken = default)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var distinct = vous.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim()).Distinct().ToList();
        if (distinct.Count == 0) return result;

        // Verifica que FENRINO esté configurado y tenga la base — sino la consulta devuelve vacío y se
        // confunde con "cero comprobantes existen en FENRINO".
        await using (var configCheck = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken))
        {
            var config = await configCheck.IntegrationConfigurations
                .AsNoTracking()
                .FirstOrDefaultAsync(i => i.SystemKey == IntegrationSystemKey.Fenrino, cancellationToken);
            if (config is null || config.DatabaseType is null || !config.IsEnabled)
            {
                throw new InvalidOperationException("La integración con FENRINO no está configurada.");
            }
            // For Access the file is also diagnosed here, so an unusable file throws before the
            // key set is built.
            if (config.DatabaseType == FenrinoDatabaseType.Access &&
                (!OperatingSystem.IsWindows() || FenrinoAccessFile.Diagnose(config.FilePath) is not null))
            {
                throw new InvalidOperationException("No se puede abrir la base Access de FENRINO.");
            }
        }

        // Both requested numbers and database VOU values are compared on what follows the first
        // two characters of a VoucherKey built with empty origin and month, so both sides pass
        // through the same normalization.
        var wanted = distinct.Select(v => IIntegrationConfigurationService.VoucherKey(string.Empty, string.Empty, v)[2..])
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // More than 100 numbers triggers one read of the whole origin with filtering in memory.
        // Otherwise the single IN batch below runs.
        if (distinct.Count > 100)
        {
            // Masivo (conciliación genérica): una sola lectura por origen, filtro en memoria — más
            // rápido que muchos lotes con IN (...), sobre todo en Access y MySQL. VOU se compara por su
            // clave normalizada (VoucherKey).
            const string allSql = "SELECT MESV, T, VOU, CUENTA, DEBE, HABER, MONEDA, TC, DOC, NUMERO, FECHA, GLOSA, PRE, mpago, RUT, MTV, AUSER FROM mdh_vou WHERE TRIM(T) = @origen;";
            // A null origin becomes an empty string, which matches rows whose trimmed T is empty.
            var allParameters = new Dictionary<string, object?> { ["@origen"] = (origen ?? string.Empty).Trim() };
            foreach (var row in await FetchVoucherRowsAsync(allSql, allParameters, cancellationToken))
            {
                // The stored key uses the row's own T and MESV, so a number found in several
                // months adds one key per month.
                var key = IIntegrationConfigurationService.VoucherKey(row.T, row.Mesv, row.Vou);
                if (wanted.Contains(IIntegrationConfigurationService.VoucherKey(string.Empty, string.Empty, row.Vou)[2..]))
                {
                    result.Add(key);
                }
            }
            return result;
        }

        // Here distinct holds at most 100 entries, so this loop runs exactly once. Its @origen
        // parameter shares the dictionary with @p0 to @pN.
        foreach (var chunk in distinct.Chunk(100))
        {
            var parameters = new Dictionary<string, object?> { ["@origen"] = (origen ?? string.Empty).Trim() };
            for (var i = 0; i < chunk.Length; i++) parameters[$"@p{i}"] = chunk[i];
            var placeholders = string.Join(", ", chunk.Select((_, i) => $"@p{i}"));
            var sql = $"SELECT MESV, T, VOU, CUENTA, DEBE, HABER, MONEDA, TC, DOC, NUMERO, FECHA, GLOSA, PRE, mpago, RUT, MTV, AUSER FROM mdh_vou WHERE TRIM(T) = @origen AND TRIM(VOU) IN ({placeholders});";

            foreach (var row in await FetchVoucherRowsAsync(sql, parameters, cancellationToken))
            {
                result.Add(IIntegrationConfigurationService.VoucherKey(row.T, row.Mesv, row.Vou));
            }
        }

        return result;
    }

    /// <summary>
    /// Common voucher-query runner that opens a company context, reads the enabled integration row
    /// without tracking, and passes the SQL and parameters unchanged to the engine reader. Every
    /// call repeats this lookup, so batch loops reload the configuration once per batch.
    /// </summary>
    private async Task<IReadOnlyList<FenrinoVoucherRawRow>> FetchVoucherRowsAsync(
        string sql, IReadOnlyDictionary<string, object?> parameters, CancellationToken cancellationToken)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var config = await db.IntegrationConfigurations
            .AsNoTracking()
            .FirstOrDefaultAsync(i => i.SystemKey == IntegrationSystemKey.Fenrino, cancellationToken);

        if (config is null || config.DatabaseType is null || !config.IsEnabled)
        {
            throw new InvalidOperationException("La integración con FENRINO no está configurada.");
        }

        switch (config.DatabaseType)
        {
            case FenrinoDatabaseType.SqlServer:
                return await FetchVoucherRowsSqlServerAsync(config, sql, parameters, cancellationToken);
            case FenrinoDatabaseType.MySql:
                return await FetchVoucherRowsMySqlAsync(config, sql, parameters, cancellationToken);
            case FenrinoDatabaseType.Access:
            {
                // Access runs only on Windows with a file that passes diagnosis. Otherwise the
                // call throws instead of returning empty rows.
                if (!OperatingSystem.IsWindows() || FenrinoAccessFile.Diagnose(config.FilePath) is not null)
                {
                    throw new InvalidOperationException("No se puede abrir la base Access de FENRINO.");
                }
                return await FetchVoucherRowsAccessAsync(config, sql, parameters, cancellationToken);
            }
            default:
                throw new NotSupportedException($"Motor no soportado: {config.DatabaseType}.");
        }
    }


    /// <summary>
    /// Traduce una consulta a SQL Server con comparación numérica de T, MESV y VOU. FENRINO guarda VOU
    /// como texto, pero a veces llega como FLOAT en notación científica: la forma canónica
    /// (texto recortado, o entero si resulta numérico) atraviesa texto, mezcla texto/entero y FLOAT.
    /// Los parámetros de clave se normalizan igual con <see cref="NumericKey"/>.
    /// </summary>
    internal static (string Sql, Dictionary<string, object?> Parameters) SqlServerVoucherKeys(string sql, IReadOnlyDictionary<string, object?> parameters)
    {
        // Builds a SQL expression that converts the column to text and trims both ends. When
        // ISNUMERIC accepts that text with "e0" appended, it casts through FLOAT to BIGINT and
        // back to text. For example, " 0012 " becomes "12", while "A12" fails the test and stays
        // "A12".
        string Key(string column)
        {
            var varchar = $"CONVERT(VARCHAR(60), {column})";
            return $"(CASE WHEN ISNUMERIC(LTRIM(RTRIM({varchar})) + 'e0') = 1 " +
                   $"THEN CONVERT(VARCHAR(30), CAST(CAST(LTRIM(RTRIM({varchar})) AS FLOAT) AS BIGINT)) " +
                   $"ELSE LTRIM(RTRIM({varchar})) END)";
        }

        // Must be tested before the replacements, which remove the literal "TRIM(VOU) IN (" text.
        // It decides whether @p parameters are voucher numbers; in the RUT batch query they sit
        // under "TRIM(RUT) IN (" and are left alone.
        var isLote = sql.Contains("TRIM(VOU) IN (", StringComparison.OrdinalIgnoreCase);
        // Replacement is textual and case-insensitive, so every TRIM(T), TRIM(MESV) and TRIM(VOU)
        // in the query becomes the canonical expression. TRIM(CUENTA) and TRIM(RUT) stay as they
        // are.
        var modifiedSql = sql
            .Replace("TRIM(T)", Key("T"), StringComparison.OrdinalIgnoreCase)
            .Replace("TRIM(MESV)", Key("MESV"), StringComparison.OrdinalIgnoreCase)
            .Replace("TRIM(VOU)", Key("VOU"), StringComparison.OrdinalIgnoreCase);

        var modifiedParameters = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, rawValue) in parameters)
        {
            // Only string values of @origen, @vou, @mesv and, in batch queries, @p* go through
            // NumericKey. @cuenta, @rut and non-string values pass through unchanged, so each key
            // comparison sees the integer-or-text form on both sides.
            var isClave = key == "@origen" || key == "@vou" || key == "@mesv"
                          || (isLote && key.StartsWith("@p", StringComparison.OrdinalIgnoreCase));
            modifiedParameters[key] = isClave && rawValue is string text ? NumericKey(text) : rawValue;
        }

        return (modifiedSql, modifiedParameters);
    }

    /// <summary>Forma número-entero de un campo de clave FENRINO/Excel (mismo criterio que la expresión SQL de SqlServerVoucherKeys) — ver también NormalizarVou en el repositorio de contrapartida.</summary>
    internal static string NumericKey(string value)
    {
        // NumberStyles.Number accepts surrounding whitespace, a sign, a decimal point and
        // thousands separators, but no exponent. So "0012" gives "12", "12.00" gives "12" and
        // "1,200" gives "1200", while "12.5" and "1E3" come back trimmed but otherwise unchanged.
        var trimmed = value.Trim();
        return decimal.TryParse(trimmed, NumberStyles.Number, CultureInfo.InvariantCulture, out var number) && number == decimal.Truncate(number)
            ? decimal.Truncate(number).ToString("0", CultureInfo.InvariantCulture)
            : trimmed;
    }
}
