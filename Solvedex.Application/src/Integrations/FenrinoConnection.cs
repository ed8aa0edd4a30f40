/*
 * Pairs a DbConnection with the SQL dialect it speaks, so callers can write dialect-correct
 * parameter placeholders and build parameterized commands, and disposing the wrapper disposes the
 * connection.
 */
using System.Data.Common;
using Solvedex.Domain.Entities;

namespace Solvedex.Application.Integrations;

public sealed class FenrinoConnection : IAsyncDisposable, IDisposable
{
    public FenrinoConnection(DbConnection connection, FenrinoSqlDialect dialect)
    {
        Connection = connection;
        Dialect = dialect;
    }

    public DbConnection Connection { get; }

    public FenrinoSqlDialect Dialect { get; }

    public string Param(int index) => Dialect == FenrinoSqlDialect.SqlServer ? $"@p{index}" : "?";

    public DbCommand CreateCommand(string sql, params object[] parameters)
    {
        var cmd = Connection.CreateCommand();
        cmd.CommandText = sql;

        for (var i = 0; i < parameters.Length; i++)
        {
            var p = cmd.CreateParameter();
            // Names are always @p0, @p1 and so on whatever the dialect, matching Param for
            // SqlServer; a null value is sent as DBNull.Value.
            p.ParameterName = $"@p{i}";
            p.Value = parameters[i] ?? DBNull.Value;
            cmd.Parameters.Add(p);
        }

        return cmd;
    }

    public void Dispose() => Connection.Dispose();

    public ValueTask DisposeAsync() => Connection.DisposeAsync();
}
