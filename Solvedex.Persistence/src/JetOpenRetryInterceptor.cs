using System.Data.Common;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Serilog;

namespace Solvedex.Persistence;

/// <summary>
/// Interceptor de EF Core para abrir conexiones contra proveedores OleDb de
/// Access (<see cref="AccessEngineCheck"/>), que puede reportar
/// «Error no especificado» (HRESULT 0x80004005 / E_FAIL) de forma transitoria.
/// En ese caso se reintenta la apertura hasta <see cref="MaxAttempts"/> veces,
/// con una espera creciente entre intentos.
///
/// Además serializa las aperturas con un semáforo, de modo que solo se abre
/// una conexión a la vez.
/// </summary>
public sealed class JetOpenRetryInterceptor : DbConnectionInterceptor
{
    private const int MaxAttempts = 6;

    /// <summary>
    /// Static, so every instance shares one gate and opens never overlap across the process.
    /// </summary>
    private static readonly SemaphoreSlim OpenGate = new(1, 1);

    public static JetOpenRetryInterceptor Instance { get; } = new();

    /// <summary>
    /// E_FAIL alone is not enough. The message must also say "unspecified" in Spanish or English,
    /// and any other error propagates immediately.
    /// </summary>
    private static bool IsTransient(Exception ex) =>
        ex is DbException dbEx
        && (dbEx.ErrorCode == unchecked((int)0x80004005) || dbEx.HResult == unchecked((int)0x80004005))
        && (dbEx.Message.Contains("no especificado", StringComparison.OrdinalIgnoreCase)
            || dbEx.Message.Contains("unspecified", StringComparison.OrdinalIgnoreCase));

    public override InterceptionResult ConnectionOpening(
        DbConnection connection, ConnectionEventData eventData, InterceptionResult result)
    {
        // Another interceptor already suppressed the open, so it is left alone.
        if (result.IsSuppressed)
        {
            return result;
        }

        // The loop ends only by a successful open or an exception. On attempt 6, or on a
        // non-transient error, the filter is false and the exception propagates.
        for (var attempt = 1; ; attempt++)
        {
            OpenGate.Wait();
            try
            {
                connection.Open();
                // Suppressing tells EF the connection is already open, so it does not open it
                // again.
                return InterceptionResult.Suppress();
            }
            catch (Exception ex) when (attempt < MaxAttempts && IsTransient(ex))
            {
                Log.Debug("Access: «Error no especificado» al abrir (intento {Attempt}); se reintenta", attempt);
            }
            finally
            {
                // Released before the backoff so other openers are not blocked while this one
                // waits.
                OpenGate.Release();
            }

            // Waits 80, 160, 240, 320 and 400 ms after attempts 1–5, at most 1200 ms in total.
            Thread.Sleep(80 * attempt);
        }
    }

    public override async ValueTask<InterceptionResult> ConnectionOpeningAsync(
        DbConnection connection, ConnectionEventData eventData, InterceptionResult result,
        CancellationToken cancellationToken = default)
    {
        if (result.IsSuppressed)
        {
            return result;
        }

        for (var attempt = 1; ; attempt++)
        {
            // Cancellation here throws before the try, so no Release runs for a gate never taken.
            await OpenGate.WaitAsync(cancellationToken);
            try
            {
                await connection.OpenAsync(cancellationToken);
                return InterceptionResult.Suppress();
            }
            catch (Exception ex) when (attempt < MaxAttempts && IsTransient(ex))
            {
                Log.Debug("Access: «Error no especificado» al abrir (intento {Attempt}); se reintenta", attempt);
            }
            finally
            {
                OpenGate.Release();
            }

            await Task.Delay(80 * attempt, cancellationToken);
        }
    }
}
