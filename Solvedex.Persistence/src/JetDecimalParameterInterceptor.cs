using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Solvedex.Persistence;

/// <summary>
/// Interceptor de EF Core para Access (OleDb): un parámetro decimal sin precisión ni escala da
/// «Tipo de datos no coincide» en Jet/ACE. Antes de ejecutar, cada parámetro decimal de un comando
/// OleDb recibe precisión 28 y la escala de su propio valor. Con otros proveedores no hace nada.
/// </summary>
public sealed class JetDecimalParameterInterceptor : DbCommandInterceptor
{
    public static JetDecimalParameterInterceptor Instance { get; } = new();

    private static void FixDecimals(DbCommand command)
    {
        if (!OperatingSystem.IsWindows() || command is not OleDbCommand)
            return;

        foreach (OleDbParameter parameter in command.Parameters)
        {
            if (parameter.Value is decimal value)
            {
                parameter.OleDbType = OleDbType.Decimal;
                parameter.Precision = 28;
                parameter.Scale = (byte)((decimal.GetBits(value)[3] >> 16) & 0xFF);
            }
        }
    }

    public override InterceptionResult<DbDataReader> ReaderExecuting(DbCommand command, CommandEventData eventData, InterceptionResult<DbDataReader> result)
    {
        FixDecimals(command);
        return result;
    }

    public override ValueTask<InterceptionResult<DbDataReader>> ReaderExecutingAsync(DbCommand command, CommandEventData eventData, InterceptionResult<DbDataReader> result, CancellationToken cancellationToken = default)
    {
        FixDecimals(command);
        return ValueTask.FromResult(result);
    }

    public override InterceptionResult<int> NonQueryExecuting(DbCommand command, CommandEventData eventData, InterceptionResult<int> result)
    {
        FixDecimals(command);
        return result;
    }

    public override ValueTask<InterceptionResult<int>> NonQueryExecutingAsync(DbCommand command, CommandEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        FixDecimals(command);
        return ValueTask.FromResult(result);
    }

    public override InterceptionResult<object> ScalarExecuting(DbCommand command, CommandEventData eventData, InterceptionResult<object> result)
    {
        FixDecimals(command);
        return result;
    }

    public override ValueTask<InterceptionResult<object>> ScalarExecutingAsync(DbCommand command, CommandEventData eventData, InterceptionResult<object> result, CancellationToken cancellationToken = default)
    {
        FixDecimals(command);
        return ValueTask.FromResult(result);
    }
}
