/*
 * Reads FENRINO accounting data from one of three backends: an Access file over OLE DB (Windows
 * only), SQL Server or MySQL. It covers voucher lines from mdh_vou, open items from mdh_vou joined
 * to party names in mdh_pc, and party lists from mdh_pc filtered by TIPO. Each backend method
 * opens its own connection, runs a query and hands the reader to a shared reader (ReadVoucherRows,
 * ReadOpenItemRows, ReadPartyRows) that maps columns by position, so every SELECT must list its
 * columns in the order the reader expects. The Access methods first check the file with
 * FenrinoAccessFile.Diagnose and run the blocking OLE DB calls inside Task.Run. The public entry
 * points create a company database context, take the first FENRINO integration and dispose the
 * context in a finally block.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Globalization;
using System.Text.RegularExpressions;
using ExcelDataReader;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Utilities;
using Solvedex.Application.Banking;
using Solvedex.Application.Integrations;
using Solvedex.Domain.Entities;
using Solvedex.Domain.Interfaces;
using Solvedex.Persistence.Routing;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using MySqlConnector;
using Serilog;

namespace Solvedex.Persistence.CompanyDb;

public partial class IntegrationConfigurationService : IIntegrationConfigurationService
{
    // Integraciones cuyo esquema de la tabla mdh_vou ya fue validado.
    private static readonly ConcurrentDictionary<Guid, bool> MdhVouSchemaValidated = new();
    private static readonly ConcurrentDictionary<Guid, int>  BankLinesVariant      = new();

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static Task<IReadOnlyList<FenrinoVoucherRawRow>> FetchVoucherRowsAccessAsync(
        IntegrationConfiguration config, string sql, IReadOnlyDictionary<string, object> parameters,
        CancellationToken cancellationToken)
    {
        var accessProblem = FenrinoAccessFile.Diagnose(config.FilePath);
        if (accessProblem is not null)
        {
            Serilog.Log.Warning("No se puede leer la base Access de FENRINO: {Problem}", accessProblem);
            return Task.FromResult<IReadOnlyList<FenrinoVoucherRawRow>>(Array.Empty<FenrinoVoucherRawRow>());
        }

        // The OLE DB calls inside run synchronously. The token only keeps the delegate from
        // starting if it is already cancelled; it does not stop a query that is running.
        return Task.Run<IReadOnlyList<FenrinoVoucherRawRow>>(() =>
        {
            var connStr = $"Provider=Microsoft.ACE.OLEDB.12.0;Data Source={config.FilePath};Locale Identifier=3082;";
            using var connection = new OleDbConnection(connStr);
            connection.Open();

            // The schema check runs at most once per integration id once it succeeds, because the
            // flag lives in a static dictionary shared by all instances. If ValidateMdhVouColumns
            // throws, no flag is stored and the next call checks again. Two first calls made at
            // the same time may both run the check.
            if (!MdhVouSchemaValidated.ContainsKey(config.Id))
            {
                // The restriction array is catalog, schema, table and column, so only columns of
                // mdh_vou come back. If the table does not exist, no rows come back and all
                // thirteen required columns are reported missing.
                var schema = connection.GetSchema("Columns", [null, null, "mdh_vou", null]);
                var actualColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (DataRow row in schema.Rows)
                    actualColumns.Add((string)row["COLUMN_NAME"]);
                ValidateMdhVouColumns(actualColumns);
                MdhVouSchemaValidated[config.Id] = true;
            }

            // OLE DB binds '?' placeholders by position, not by name, so values are collected in
            // the order the names appear in the SQL. For "a = @x AND b = @y OR c = @x" the values
            // are [x, y, x] and the SQL becomes "a = ? AND b = ? OR c = ?". A name missing from
            // the dictionary throws KeyNotFoundException.
            var paramValues = new List<object>();
            foreach (Match match in Regex.Matches(sql, @"@\w+"))
                paramValues.Add(parameters[match.Value]);
            var oleSql = Regex.Replace(sql, @"@\w+", "?");

            using var command = connection.CreateCommand();
            command.CommandText = oleSql;
            foreach (var value in paramValues)
            {
                var p = command.CreateParameter();
                p.Value = value;
                command.Parameters.Add(p);
            }

            using var reader = command.ExecuteReader();
            return ReadVoucherRows(reader);
        }, cancellationToken);
    }

    /// <summary>
    /// Only these thirteen columns are required. The optional columns that ReadVoucherRows reads at
    /// positions 12 to 17 are not checked. The check compares names case-insensitively, because the
    /// set was built with OrdinalIgnoreCase.
    /// </summary>
    private static void ValidateMdhVouColumns(HashSet<string> actualColumns)
    {
        var missing = new[] { "MESV", "T", "VOU", "CUENTA", "DEBE", "HABER", "MONEDA", "TC", "DOC", "NUMERO", "FECHA", "GLOSA", "RUT" }
            .Where(r => !actualColumns.Contains(r))
            .ToList();
        if (missing.Count > 0)
            throw new ArgumentException(
                $"La tabla mdh_vou de esta instalación de FENRINO no tiene la(s) columna(s) esperada(s): {string.Join(", ", missing)}. Puede ser una versión distinta de FENRINO.");
    }

    /// <summary>
    /// Maps each row by ordinal, so the query must return MESV, T, VOU, CUENTA, DEBE, HABER,
    /// MONEDA, TC, DOC, NUMERO, FECHA, GLOSA, PRE, MPAGO, RUT in that order, optionally followed by
    /// MTV, AUSER and MESC. Amounts and the rate become 0 on DB null. Pre, Mpago and Rut become
    /// null on DB null, unlike the other text fields, which become empty strings. The last three
    /// become empty when the query returns fewer columns.
    /// </summary>
    private static IReadOnlyList<FenrinoVoucherRawRow> ReadVoucherRows(DbDataReader reader)
    {
        var list = new List<FenrinoVoucherRawRow>();
        while (reader.Read())
        {
            list.Add(new FenrinoVoucherRawRow
            {
                Mesv   = ReadKeyString(reader, 0, pad: 0),
                T      = ReadKeyString(reader, 1, pad: 2),
                Vou    = ReadKeyString(reader, 2, pad: 0),
                Cuenta = ReadTrimmedString(reader, 3),
                Debe   = reader.IsDBNull(4) ? 0m : Convert.ToDecimal(reader.GetValue(4)),
                Haber  = reader.IsDBNull(5) ? 0m : Convert.ToDecimal(reader.GetValue(5)),
                Moneda = ReadTrimmedString(reader, 6),
                Tc     = reader.IsDBNull(7) ? 0m : Convert.ToDecimal(reader.GetValue(7)),
                Doc    = ReadTrimmedString(reader, 8),
                Numero = ReadTrimmedString(reader, 9),
                Fecha  = reader.IsDBNull(10) ? null : Convert.ToDateTime(reader.GetValue(10)),
                Glosa  = ReadTrimmedString(reader, 11),
                Pre    = reader.IsDBNull(12) ? null : ReadTrimmedString(reader, 12),
                Mpago  = reader.IsDBNull(13) ? null : ReadTrimmedString(reader, 13),
                Rut    = reader.IsDBNull(14) ? null : ReadTrimmedString(reader, 14),
                Mtv    = reader.FieldCount > 15 ? ReadTrimmedString(reader, 15) : string.Empty,
                Auser  = reader.FieldCount > 16 ? ReadTrimmedString(reader, 16) : string.Empty,
                Mesc   = reader.FieldCount > 17 ? ReadTrimmedString(reader, 17) : string.Empty,
            });
        }
        return list;
    }

    /// <summary>
    /// Lee una columna de clave: los valores numéricos se formatean como enteros (rellenados con ceros
    /// hasta <paramref name="pad"/> dígitos) y los de texto se recortan.
    /// </summary>
    private static string ReadKeyString(DbDataReader reader, int index, int pad)
    {
        // Null key columns become an empty string, never null.
        if (reader.IsDBNull(index))
            return string.Empty;

        var value = reader.GetValue(index);
        // Numeric keys are truncated, not rounded, then zero-padded. With pad 2, a value of 5.0
        // gives "05" and 123.9 gives "123". With pad 0, the format "0" just prints the whole
        // number. Text values skip the padding and are only trimmed and repaired.
        if (value is decimal or double or float or int or long or short or byte)
        {
            var whole = decimal.Truncate(Convert.ToDecimal(value, CultureInfo.InvariantCulture));
            return whole.ToString(pad > 0 ? new string('0', pad) : "0", CultureInfo.InvariantCulture);
        }
        return ReadTrimmedString(reader, index);
    }

    /// <summary>
    /// Trims the text first and then passes it through TextEncodingRepair.Repair, so every voucher
    /// text field and text key goes through the same repair.
    /// </summary>
    private static string ReadTrimmedString(DbDataReader reader, int index)
    {
        if (reader.IsDBNull(index))
            return string.Empty;
        var text = (reader.GetValue(index).ToString() ?? string.Empty).Trim();
        return TextEncodingRepair.Repair(text);
    }

    /// <summary>
    /// Any DatabaseType other than Access and SqlServer goes to MySQL. On a non-Windows host an
    /// Access integration yields an empty list instead of an error.
    /// </summary>
    private async Task<IReadOnlyList<FenrinoOpenItemRow>> FetchOpenItemRowsCoreAsync(
        IntegrationConfiguration config, string accountCodePrefix, bool withTcCc, CancellationToken cancellationToken)
        => config.DatabaseType switch
        {
            FenrinoDatabaseType.Access => OperatingSystem.IsWindows()
                ? await FetchOpenItemRowsAccessAsync(config, accountCodePrefix, withTcCc, cancellationToken)
                : Array.Empty<FenrinoOpenItemRow>(),
            FenrinoDatabaseType.SqlServer => await FetchOpenItemRowsSqlServerAsync(config, accountCodePrefix, withTcCc, cancellationToken),
            _ => await FetchOpenItemRowsMySqlAsync(config, accountCodePrefix, withTcCc, cancellationToken),
        };

    private static string OpenItemAccountFilter(string spec, bool literals, out List<string> values)
    {
        // Each comma-separated item is a code prefix; a leading '!' excludes accounts whose code has that prefix.
        var includes = new List<string>();
        var excludes = new List<string>();
        foreach (var part in (spec ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var exclude = part.StartsWith('!');
            var digits = new string(part.Where(char.IsDigit).ToArray());
            if (digits.Length == 0) continue;
            (exclude ? excludes : includes).Add(digits);
        }
        // Keeps the OR group from being empty, which would be invalid SQL. The test is an equality
        // test, not LIKE, so the underscores are compared literally.
        if (includes.Count == 0) includes.Add("__"); // matches nothing

        var list = new List<string>();
        // Each parameter is named after its index in the list, so @pN always matches values[N].
        // Includes are numbered before excludes because the first Select is materialized before
        // the second runs. Literal prefixes can be written inline in quotes because they hold only
        // digits.
        string Piece(string prefix)
        {
            if (literals)
                return $"LEFT(v.cuenta, {prefix.Length}) = '{prefix}'";
            list.Add(prefix);
            return $"LEFT(v.cuenta, {prefix.Length}) = @p{list.Count - 1}";
        }
        var filter = "(" + string.Join(" OR ", includes.Select(Piece).ToList()) + ")";
        if (excludes.Count > 0)
            filter += " AND NOT (" + string.Join(" OR ", excludes.Select(Piece).ToList()) + ")";
        values = list;
        return filter;
    }

    /// <summary>
    /// Returns 13 columns, or 15 with TC and CC. ReadOpenItemRows relies on these positions and
    /// detects the extra pair from the column count.
    /// </summary>
    private static string OpenItemColumns(bool withTcCc)
        => "SELECT v.RUT, v.CUENTA, v.NUMERO, v.DEBE, v.HABER, v.GLOSA, v.DOC, v.FECHA, v.FECHAD, v.FECHAV, v.VOU, v.MONEDA, p.RS"
          + (withTcCc ? ", v.TC, v.CC " : " "); // trailing space keeps the MySQL/Access FROM join well-formed

    private async Task<IReadOnlyList<FenrinoOpenItemRow>> FetchOpenItemRowsSqlServerAsync(
        IntegrationConfiguration config, string accountCodePrefix, bool withTcCc, CancellationToken cancellationToken)
    {
        // Builds the connection string through the shared helper, then binds the @pN names
        // produced by OpenItemAccountFilter one by one.
        var connStr = await BuildSqlServerConnectionStringAsync(config, cancellationToken);

        await using var connection = new SqlConnection(connStr);
        await connection.OpenAsync(cancellationToken);

        await using var command = connection.CreateCommand();
        var sql = OpenItemColumns(withTcCc)
            + "FROM mdh_vou v LEFT JOIN mdh_pc p ON v.RUT = p.RUT WHERE " + OpenItemAccountFilter(accountCodePrefix, literals: false, out var sqlValues) + ";";
        command.CommandText = sql;
        for (var i = 0; i < sqlValues.Count; i++)
        {
            var p = command.CreateParameter();
            p.ParameterName = "@p" + i;
            p.Value = sqlValues[i];
            command.Parameters.Add(p);
        }

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        return ReadOpenItemRows(reader);
    }

    /// <summary>
    /// Same query and parameter binding as the SQL Server path. The password comes from the
    /// credential store, becoming an empty string when none is stored, and the port defaults to
    /// 3306 when the configuration has none.
    /// </summary>
    private async Task<IReadOnlyList<FenrinoOpenItemRow>> FetchOpenItemRowsMySqlAsync(
        IntegrationConfiguration config, string accountCodePrefix, bool withTcCc, CancellationToken cancellationToken)
    {
        var password = await _credentialStore.GetSecretAsync(config.CredentialKey, cancellationToken) ?? "";
        var connStr = new MySqlConnectionStringBuilder
        {
            Server = DatabaseHostHelper.NormalizeHost(config.Host),
            Port = (uint)(config.Port ?? 3306),
            Database = config.DatabaseName,
            UserID = config.DatabaseUsername,
            Password = password,
            AllowPublicKeyRetrieval = true
        }.ConnectionString;

        await using var connection = new MySqlConnection(connStr);
        await connection.OpenAsync(cancellationToken);

        await using var command = connection.CreateCommand();
        var sql = OpenItemColumns(withTcCc)
            + "FROM mdh_vou v LEFT JOIN mdh_pc p ON v.RUT = p.RUT WHERE " + OpenItemAccountFilter(accountCodePrefix, literals: false, out var sqlValues) + ";";
        command.CommandText = sql;
        for (var i = 0; i < sqlValues.Count; i++)
        {
            var p = command.CreateParameter();
            p.ParameterName = "@p" + i;
            p.Value = sqlValues[i];
            command.Parameters.Add(p);
        }

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        return ReadOpenItemRows(reader);
    }

    /// <summary>
    /// Uses literal prefixes instead of parameters, so no positional binding is needed. Like the
    /// voucher path, it returns an empty list with a warning when the file check fails.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static Task<IReadOnlyList<FenrinoOpenItemRow>> FetchOpenItemRowsAccessAsync(
        IntegrationConfiguration config, string accountCodePrefix, bool withTcCc, CancellationToken cancellationToken)
    {
        var accessProblem = FenrinoAccessFile.Diagnose(config.FilePath);
        if (accessProblem is not null)
        {
            Serilog.Log.Warning("No se puede leer la base Access de FENRINO: {Problem}", accessProblem);
            return Task.FromResult<IReadOnlyList<FenrinoOpenItemRow>>(Array.Empty<FenrinoOpenItemRow>());
        }

        return Task.Run<IReadOnlyList<FenrinoOpenItemRow>>(() =>
        {
            var connStr = $"Provider=Microsoft.ACE.OLEDB.12.0;Data Source={config.FilePath};Locale Identifier=3082;";
            using var connection = new OleDbConnection(connStr);
            connection.Open();

            using var command = connection.CreateCommand();
            command.CommandText = OpenItemColumns(withTcCc)
                + "FROM mdh_vou v LEFT JOIN mdh_pc p ON v.RUT = p.RUT WHERE " + OpenItemAccountFilter(accountCodePrefix, literals: true, out _) + ";";

            using var reader = command.ExecuteReader();
            return ReadOpenItemRows(reader);
        }, cancellationToken);
    }

    /// <summary>
    /// A column count of 15 or more means the query included TC and CC. Otherwise Tc is 0 and Cc is
    /// null.
    /// </summary>
    private static IReadOnlyList<FenrinoOpenItemRow> ReadOpenItemRows(DbDataReader reader)
    {
        var list = new List<FenrinoOpenItemRow>();
        var hasTcCc = reader.FieldCount >= 15;
        while (reader.Read())
        {
            var rut = Str(0) ?? "";
            var cuenta = Str(1) ?? "";
            var numero = Str(2) ?? "";
            // Rows with no RUT, CUENTA or NUMERO are dropped, and that includes values that are
            // only spaces, since Str trims them.
            if (rut.Length == 0 || cuenta.Length == 0 || numero.Length == 0)
                continue;

            list.Add(new FenrinoOpenItemRow(
                Rut: rut,
                Cuenta: cuenta,
                Numero: numero,
                Debe: Dec(3),
                Haber: Dec(4),
                Glosa: Str(5),
                Doc: Str(6),
                Fecha: Date(7),
                FechaDoc: Date(8),
                FechaVenc: Date(9),
                Vou: Str(10),
                Moneda: Str(11),
                RazonSocial: Str(12),
                Tc: TcValue(13),
                Cc: hasTcCc ? Str(14) : null));
        }
        return list;

        // Unlike ReadTrimmedString, Str returns null for DB null and does not call
        // TextEncodingRepair. The local functions capture reader and hasTcCc from the enclosing
        // method.
        string? Str(int i) => reader.IsDBNull(i) ? null : reader.GetValue(i).ToString()?.Trim();
        decimal Dec(int i) => reader.IsDBNull(i) ? 0m : Convert.ToDecimal(reader.GetValue(i));
        DateTime? Date(int i) => reader.IsDBNull(i) ? null : Convert.ToDateTime(reader.GetValue(i));
        decimal TcValue(int i) => hasTcCc && !reader.IsDBNull(i) ? Convert.ToDecimal(reader.GetValue(i)) : 0m;
    }

    /// <summary>
    /// Returns (RUT, name) pairs for parties whose TIPO equals tipo. An Access integration on a
    /// non-Windows host yields an empty list. The tuple element names differ from the helpers'
    /// (Rut, Name) but the positions are the same.
    /// </summary>
    public async Task<IReadOnlyList<(string Rut, string Nom)>> FetchFenrinoPartiesRowsAsync(
        int tipo, CancellationToken cancellationToken = default)
    {
        var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        try
        {
            // Throws when the company has no FENRINO integration, rather than returning an empty
            // list.
            var config = (await FenrinoNetworkShare.FirstFenrinoAsync(db.IntegrationConfigurations, cancellationToken))
                ?? throw new InvalidOperationException("No hay ninguna integración FENRINO configurada para esta empresa.");

            return config.DatabaseType switch
            {
                FenrinoDatabaseType.SqlServer => await FetchPartiesRowsSqlServerAsync(config, tipo, cancellationToken),
                FenrinoDatabaseType.Access when OperatingSystem.IsWindows() =>
                    await FetchPartiesRowsAccessAsync(config, tipo, cancellationToken),
                FenrinoDatabaseType.Access => Array.Empty<(string, string)>(),
                _ => await FetchPartiesRowsMySqlAsync(config, tipo, cancellationToken),
            };
        }
        finally { await db.DisposeAsync(); }
    }

    private async Task<IReadOnlyList<(string Rut, string Name)>> FetchPartiesRowsSqlServerAsync(
        IntegrationConfiguration config, int tipo, CancellationToken cancellationToken)
    {
        var connStr = await BuildSqlServerConnectionStringAsync(config, cancellationToken);

        await using var connection = new SqlConnection(connStr);
        await connection.OpenAsync(cancellationToken);

        await using var command = connection.CreateCommand();
        // TIPO is cast to text and trimmed so that both numeric columns and padded text columns
        // compare equal to tipo's string form. For example, tipo 1 matches a stored 1 or ' 1 '.
        command.CommandText = "SELECT RUT, RS FROM mdh_pc WHERE LTRIM(RTRIM(CAST(TIPO AS VARCHAR(10)))) = @tipo;";
        var tipoParam = command.CreateParameter();
        tipoParam.ParameterName = "@tipo";
        tipoParam.Value          = tipo.ToString();
        command.Parameters.Add(tipoParam);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        return ReadPartyRows(reader);
    }

    private async Task<IReadOnlyList<(string Rut, string Name)>> FetchPartiesRowsMySqlAsync(
        IntegrationConfiguration config, int tipo, CancellationToken cancellationToken)
    {
        // The connection is built the same way as in FetchOpenItemRowsMySqlAsync. TRIM(CAST(TIPO
        // AS CHAR)) plays the role of LTRIM/RTRIM in the SQL Server query.
        var password = await _credentialStore.GetSecretAsync(config.CredentialKey, cancellationToken) ?? "";
        var connStr  = new MySqlConnectionStringBuilder
        {
            Server = DatabaseHostHelper.NormalizeHost(config.Host),
            Port = (uint)(config.Port ?? 3306),
            Database = config.DatabaseName,
            UserID = config.DatabaseUsername,
            Password = password,
            AllowPublicKeyRetrieval = true
        }.ConnectionString;

        await using var connection = new MySqlConnection(connStr);
        await connection.OpenAsync(cancellationToken);

        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT RUT, RS FROM mdh_pc WHERE TRIM(CAST(TIPO AS CHAR)) = @tipo;";
        var tipoParam = command.CreateParameter();
        tipoParam.ParameterName = "@tipo";
        tipoParam.Value          = tipo.ToString();
        command.Parameters.Add(tipoParam);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        return ReadPartyRows(reader);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static Task<IReadOnlyList<(string Rut, string Name)>> FetchPartiesRowsAccessAsync(
        IntegrationConfiguration config, int tipo, CancellationToken cancellationToken)
    {
        var accessProblem = FenrinoAccessFile.Diagnose(config.FilePath);
        if (accessProblem is not null)
        {
            Serilog.Log.Warning("No se puede leer la base Access de FENRINO: {Problem}", accessProblem);
            return Task.FromResult<IReadOnlyList<(string, string)>>(Array.Empty<(string, string)>());
        }

        return Task.Run<IReadOnlyList<(string, string)>>(() =>
        {
            var connStr = $"Provider=Microsoft.ACE.OLEDB.12.0;Data Source={config.FilePath};Locale Identifier=3082;";
            using var connection = new OleDbConnection(connStr);
            connection.Open();

            using var command = connection.CreateCommand();
            // tipo is an int, so the value written into the quoted literal holds only digits and
            // possibly a minus sign. CStr and Trim give the same text comparison as the other
            // backends.
            command.CommandText = $"SELECT RUT, RS FROM mdh_pc WHERE Trim(CStr(TIPO)) = '{tipo}';";

            using var reader = command.ExecuteReader();
            var rows = ReadPartyRows(reader);
            // The first reader is closed before more commands run on the same connection.
            reader.Close();

            // Diagnóstico: si el filtro devolvió cero filas, ver si al menos la
            // tabla mdh_pc tiene datos y cómo se almacenan los TIPO en esta base.
            if (rows.Count == 0)
            {
                // Runs only when the filter matched nothing. It logs the table's total row count
                // and up to five unfiltered TIPO values with their .NET types, to show how TIPO is
                // stored. Any failure here is logged and swallowed, so the empty result is still
                // returned.
                try
                {
                    using var countCmd = connection.CreateCommand();
                    countCmd.CommandText = "SELECT COUNT(*) FROM mdh_pc;";
                    var totalCount = Convert.ToInt32(countCmd.ExecuteScalar());

                    using var sampleCmd = connection.CreateCommand();
                    sampleCmd.CommandText = "SELECT TOP 5 TIPO, RUT, RS FROM mdh_pc;";
                    using var sampleReader = sampleCmd.ExecuteReader();
                    var samples = new List<string>();
                    while (sampleReader.Read())
                    {
                        var tipoVal = sampleReader.IsDBNull(0) ? "(NULL)" : $"'{sampleReader.GetValue(0)}' (tipo .NET: {sampleReader.GetValue(0).GetType().Name})";
                        var rutVal  = sampleReader.IsDBNull(1) ? "(NULL)" : sampleReader.GetValue(1).ToString();
                        samples.Add($"TIPO={tipoVal}, RUT={rutVal}");
                    }
                    Serilog.Log.Warning(
                        "Diagnóstico mdh_pc (Access): {TotalCount} filas totales en la tabla. Muestra sin filtrar: {Samples}",
                        totalCount, string.Join(" | ", samples));
                }
                catch (Exception diagEx)
                {
                    Serilog.Log.Warning(diagEx, "No se pudo ejecutar el diagnóstico sin filtro de mdh_pc");
                }
            }
            return rows;
        }, cancellationToken);
    }

    /// <summary>
    /// Drops rows whose RUT is null or blank. A null name becomes an empty string, and other names
    /// are trimmed and repaired. Duplicate RUTs are kept as they come.
    /// </summary>
    private static IReadOnlyList<(string Rut, string Name)> ReadPartyRows(DbDataReader reader)
    {
        var list = new List<(string Rut, string Name)>();
        while (reader.Read())
        {
            var rut  = reader.IsDBNull(0) ? "" : reader.GetValue(0).ToString()?.Trim() ?? "";
            var name = reader.IsDBNull(1) ? "" : TextEncodingRepair.Repair(reader.GetValue(1).ToString()?.Trim());
            if (rut.Length > 0)
                list.Add((rut, name));
        }
        return list;
    }

    public async Task<string> GetAccountingSystemDisplayNameAsync(CancellationToken cancellationToken = default)
    {
        // Each call creates its own company context and disposes it in the finally block, even
        // when the lookup throws.
        var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        try
        {
            var config = await FenrinoNetworkShare.FirstFenrinoAsync(db.IntegrationConfigurations, cancellationToken);
            // Returns the generic label both when no integration exists and when the configured
            // system is not FENRINO.
            return config is null
                ? "sistema contable"
                : config.AccountingSystem == AccountingSystemKey.Fenrino ? "FENRINO" : "sistema contable";
        }
        finally { await db.DisposeAsync(); }
    }
}
