/*
 * Writes and reads audit entries and per-action on/off flags in the current company's database,
 * using raw ADO.NET commands on the EF Core context's connection, with the SQL dialect chosen by
 * provider: SQL Server, Access, or a default that quotes with backticks and pages with LIMIT.
 * Every public method first calls OpenAsync, which creates a context for the current company,
 * opens its connection, and the first time in this process also creates both tables if they are
 * missing. Each method disposes that context when it returns. Command binds values by position as
 * @p0, @p1 and so on, matching the placeholders built with P. QueryAsync filters dates, action,
 * user and row count in SQL, and the free-text search in memory.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using Solvedex.Application.Auditing;
using Solvedex.Domain.Interfaces;
using Solvedex.Persistence.Routing;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.CompanyDb;

/// <summary>
/// Implementación de <see cref="IAuditLogService"/> sobre las tablas SolvedexAuditLog y
/// SolvedexAuditAction de la Base de Datos del Cliente. Crea esas tablas la primera vez que
/// se accede a ellas (cacheándolo por empresa).
/// </summary>
public sealed class AuditLogService : IAuditLogService
{
    /// <summary>
    /// These names go into SQL unquoted for Access and SQL Server and in backticks otherwise (see
    /// T); they must match the names written into the CREATE statements.
    /// </summary>
    private const string LogTable = "SolvedexAuditLog";
    private const string ActionTable = "SolvedexAuditAction";

    /// <summary>
    /// Static, so it is shared by all instances and keyed by company id; only the presence of a key
    /// is checked, and the stored bool is never read.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, bool> TablesReady = new();

    /// <summary>
    /// Largest Detail length RecordAsync stores; a 2500-character detail is saved as its first 2000
    /// characters.
    /// </summary>
    private const int MaxDetail = 2000;

    private readonly ICompanyDbContextFactory _dbFactory;
    private readonly ICompanyContext _companyContext;
    private readonly DatabaseProvider _provider;

    public AuditLogService(ICompanyDbContextFactory dbFactory, ICompanyContext companyContext, DatabaseProvider provider)
    {
        _dbFactory = dbFactory;
        _companyContext = companyContext;
        _provider = provider;
    }

    /// <summary>
    /// These two providers use bare table names and TOP; every other provider gets backticks and
    /// LIMIT.
    /// </summary>
    private bool IsAccess => _provider == DatabaseProvider.Access;
    private bool IsSqlServer => _provider == DatabaseProvider.SqlServer;

    private static string P(int index) => $"@p{index}";

    /// <summary>
    /// The caller owns the returned context and must dispose it; the connection belongs to that
    /// context and is opened only if it is not already open.
    /// </summary>
    private async Task<(CompanyDbContext Db, DbConnection Connection)> OpenAsync(CancellationToken cancellationToken)
    {
        var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        DbConnection connection = db.Database.GetDbConnection();
        if (connection.State != ConnectionState.Open)
            await connection.OpenAsync(cancellationToken);

        // The flag is set only after EnsureTablesAsync returns, so if creation throws, the next
        // call for that company probes and creates again.
        if (!TablesReady.ContainsKey(_companyContext.CompanyId))
        {
            await EnsureTablesAsync(connection, cancellationToken);
            TablesReady[_companyContext.CompanyId] = true;
        }
        return (db, connection);
    }

    private DbCommand Command(DbConnection connection, string sql, params object[] values)
    {
        DbCommand cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        for (int i = 0; i < values.Length; i++)
        {
            DbParameter p = cmd.CreateParameter();
            p.ParameterName = P(i);
            p.Value = values[i] ?? DBNull.Value;
            if (values[i] is DateTime) p.DbType = DbType.DateTime;
            cmd.Parameters.Add(p);
        }
        return cmd;
    }

    /// <summary>
    /// Runs a query that can match no rows (WHERE 1=0); any DbException, whatever its cause, is
    /// read as the table being absent.
    /// </summary>
    private async Task<bool> TableExistsAsync(DbConnection connection, string table, CancellationToken cancellationToken)
    {
        try
        {
            string probeSql = IsAccess || IsSqlServer
                ? "SELECT COUNT(*) FROM " + table + " WHERE 1=0"
                : "SELECT COUNT(*) FROM `" + table + "` WHERE 1=0";
            await using DbCommand probe = Command(connection, probeSql);
            await probe.ExecuteScalarAsync(cancellationToken);
            return true;
        }
        catch (DbException)
        {
            return false;
        }
    }

    /// <summary>
    /// Each table is created only when the probe reports it missing. Detail gets an unbounded text
    /// type, while the other text columns have the widths that Cut enforces when rows are written.
    /// </summary>
    private async Task EnsureTablesAsync(DbConnection connection, CancellationToken cancellationToken)
    {
        if (!await TableExistsAsync(connection, LogTable, cancellationToken))
        {
            string createSql = _provider switch
            {
                DatabaseProvider.SqlServer =>
                    "CREATE TABLE SolvedexAuditLog (Id BIGINT IDENTITY(1,1) PRIMARY KEY, OccurredAt DATETIME2 NOT NULL, UserName NVARCHAR(100), ActionCode NVARCHAR(100), Detail NVARCHAR(MAX), EntityId NVARCHAR(64), MachineName NVARCHAR(100))",
                DatabaseProvider.Access =>
                    "CREATE TABLE SolvedexAuditLog (Id COUNTER PRIMARY KEY, OccurredAt DATETIME, UserName TEXT(100), ActionCode TEXT(100), Detail MEMO, EntityId TEXT(64), MachineName TEXT(100))",
                _ =>
                    "CREATE TABLE IF NOT EXISTS `SolvedexAuditLog` (Id BIGINT AUTO_INCREMENT PRIMARY KEY, OccurredAt DATETIME NOT NULL, UserName VARCHAR(100), ActionCode VARCHAR(100), Detail TEXT, EntityId VARCHAR(64), MachineName VARCHAR(100))"
            };
            await using DbCommand create = Command(connection, createSql);
            await create.ExecuteNonQueryAsync(cancellationToken);
        }

        if (!await TableExistsAsync(connection, ActionTable, cancellationToken))
        {
            string createSql = _provider switch
            {
                DatabaseProvider.SqlServer =>
                    "CREATE TABLE SolvedexAuditAction (ActionCode NVARCHAR(100) PRIMARY KEY, IsEnabled BIT NOT NULL)",
                DatabaseProvider.Access =>
                    "CREATE TABLE SolvedexAuditAction (ActionCode TEXT(100) PRIMARY KEY, IsEnabled YESNO)",
                _ =>
                    "CREATE TABLE IF NOT EXISTS `SolvedexAuditAction` (ActionCode VARCHAR(100) PRIMARY KEY, IsEnabled TINYINT(1) NOT NULL)"
            };
            await using DbCommand create = Command(connection, createSql);
            await create.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Applies the same quoting rule as the existence probe.
    /// </summary>
    private string T(string table) => IsAccess || IsSqlServer ? table : "`" + table + "`";

    /// <summary>
    /// Inserts one row stamped with local time truncated to seconds; a null detail is stored as an
    /// empty string, a null entityId stays null (DBNull), and the machine name is that of the
    /// process running this code.
    /// </summary>
    public async Task RecordAsync(string actionCode, string? detail, string? entityId, string userName, CancellationToken cancellationToken = default)
    {
        var (db, connection) = await OpenAsync(cancellationToken);
        // Disposing the context on return also releases the connection used below.
        await using var _ = db;

        string safeDetail = detail ?? string.Empty;
        if (safeDetail.Length > MaxDetail) safeDetail = safeDetail.Substring(0, MaxDetail);

        await using DbCommand cmd = Command(connection,
            $"INSERT INTO {T(LogTable)} (OccurredAt, UserName, ActionCode, Detail, EntityId, MachineName) " +
            $"VALUES ({P(0)}, {P(1)}, {P(2)}, {P(3)}, {P(4)}, {P(5)})",
            NowToSeconds(), Cut(userName, 100), Cut(actionCode, 100), safeDetail,
            Cut(entityId, 64), Cut(Environment.MachineName, 100));
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<AuditEntryDto>> QueryAsync(AuditQuery query, CancellationToken cancellationToken = default)
    {
        var (db, connection) = await OpenAsync(cancellationToken);
        await using var _ = db;

        var where = new List<string>();
        var values = new List<object>();

        // From keeps only its date, so the range starts at midnight; To becomes the next midnight
        // and is exclusive, so a To of 15:30 still includes that whole day.
        if (query.From is { } from)
            AddCondition("OccurredAt >= {0}", from.Date);
        if (query.To is { } to)
            AddCondition("OccurredAt < {0}", to.Date.AddDays(1));
        // Blank or whitespace filters are skipped; non-blank ones are matched exactly, without
        // trimming.
        if (!string.IsNullOrWhiteSpace(query.ActionCode))
            AddCondition("ActionCode = {0}", query.ActionCode);
        if (!string.IsNullOrWhiteSpace(query.UserName))
            AddCondition("UserName = {0}", query.UserName);

        // A Max of 0 or less becomes 1 and 50000 becomes 10000. The cap is applied in SQL before
        // the text filter, so fewer than Max rows can come back even when more rows match.
        int max = Math.Clamp(query.Max, 1, 10000);
        string pagination = IsAccess || IsSqlServer
            ? $"TOP {max} "
            : string.Empty;
        string limitClause = IsAccess || IsSqlServer ? string.Empty : $" LIMIT {max}";

        // With From and UserName set, this builds WHERE OccurredAt >= @p0 AND UserName = @p1, with
        // values in that same order.
        string sql = "SELECT " + pagination + "Id, OccurredAt, UserName, ActionCode, Detail, EntityId, MachineName FROM " + T(LogTable) +
            (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : string.Empty) +
            " ORDER BY OccurredAt DESC, Id DESC" + limitClause;

        await using DbCommand cmd = Command(connection, sql, values.ToArray());
        await using DbDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken);

        var result = new List<AuditEntryDto>();
        string text = (query.Text ?? string.Empty).Trim();

        while (await reader.ReadAsync(cancellationToken))
        {
            // Columns are read by position in SELECT order; null text becomes empty, except
            // EntityId, which stays null, and a null timestamp becomes DateTime.MinValue.
            var entry = new AuditEntryDto
            {
                Id = Convert.ToInt64(reader.GetValue(0)),
                OccurredAt = reader.IsDBNull(1) ? DateTime.MinValue : Convert.ToDateTime(reader.GetValue(1)),
                UserName = reader.IsDBNull(2) ? string.Empty : reader.GetValue(2).ToString()!,
                ActionCode = reader.IsDBNull(3) ? string.Empty : reader.GetValue(3).ToString()!,
                Detail = reader.IsDBNull(4) ? string.Empty : reader.GetValue(4).ToString()!,
                EntityId = reader.IsDBNull(5) ? null : reader.GetValue(5).ToString(),
                MachineName = reader.IsDBNull(6) ? string.Empty : reader.GetValue(6).ToString()!
            };

            // Filtro de texto libre del lado del lector.
            if (text.Length > 0 &&
                !entry.Detail.Contains(text, StringComparison.OrdinalIgnoreCase) &&
                !entry.ActionLabel.Contains(text, StringComparison.OrdinalIgnoreCase) &&
                !entry.UserName.Contains(text, StringComparison.OrdinalIgnoreCase))
                continue;

            result.Add(entry);
        }

        return result;

        // Takes the placeholder index from values.Count before adding the value, so each condition
        // and its parameter always line up.
        void AddCondition(string condition, object value)
        {
            where.Add(string.Format(condition, P(values.Count)));
            values.Add(value);
        }
    }

    /// <summary>
    /// Starts with every code in AuditActions.All set to true, then applies the stored rows on top,
    /// including stored codes that are not in All; a null IsEnabled reads as false.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, bool>> GetActionStatesAsync(CancellationToken cancellationToken = default)
    {
        var (db, connection) = await OpenAsync(cancellationToken);
        await using var _ = db;

        // Toda acción ausente de la tabla se da por habilitada.
        var states = AuditActions.All.ToDictionary(a => a.Code, _ => true);

        await using DbCommand cmd = Command(connection, "SELECT ActionCode, IsEnabled FROM " + T(ActionTable));
        await using DbDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            // Rows without a code cannot be keyed and are skipped.
            if (reader.IsDBNull(0)) continue;
            string code = reader.GetValue(0).ToString()!;
            bool enabled = !reader.IsDBNull(1) && Convert.ToBoolean(reader.GetValue(1));
            states[code] = enabled;
        }
        return states;
    }

    /// <summary>
    /// Deletes every row and then inserts one row per entry, so codes left out of states are
    /// removed and later read back as enabled; codes are cut to 100 characters.
    /// </summary>
    public async Task SaveActionStatesAsync(IReadOnlyDictionary<string, bool> states, CancellationToken cancellationToken = default)
    {
        var (db, connection) = await OpenAsync(cancellationToken);
        await using var _ = db;

        // Se vacía la tabla y se reinserta el estado completo.
        await using DbCommand clear = Command(connection, "DELETE FROM " + T(ActionTable));
        await clear.ExecuteNonQueryAsync(cancellationToken);

        foreach (var (code, enabled) in states)
        {
            await using DbCommand cmd = Command(connection,
                $"INSERT INTO {T(ActionTable)} (ActionCode, IsEnabled) VALUES ({P(0)}, {P(1)})",
                Cut(code, 100), enabled);
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Local time with Kind Unspecified; 10:15:42.837 becomes 10:15:42.
    /// </summary>
    private static DateTime NowToSeconds()
    {
        // Se trunca a segundos: la auditoría no necesita precisión de milisegundo.
        var now = DateTime.Now;
        return new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, DateTimeKind.Unspecified);
    }

    /// <summary>
    /// Null passes through, strings up to max are unchanged, and longer ones keep their first max
    /// characters.
    /// </summary>
    private static string? Cut(string? value, int max) => value is null ? null : value.Length <= max ? value : value[..max];
}
