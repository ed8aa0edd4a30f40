using System.Diagnostics;
using Solvedex.Application.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.Services;

/// <summary>
/// Resultado del envío directo a FENRINO. <see cref="Prepared"/> indica si el asiento llegó a
/// prepararse; <see cref="Sent"/> si el envío se completó.
/// </summary>
public sealed record DirectSendResult(bool Prepared, bool Sent, int? Voucher, string? Error);

/// <summary>
/// Envía asientos a FENRINO: los prepara si hace falta y los manda con el servicio de escritura,
/// mostrando el progreso. Si algo falla, devuelve el motivo.
/// </summary>
public static class DirectFenrinoDispatch
{
    /// <summary>Indica si el usuario activó el envío directo en sus preferencias.</summary>
    public static bool IsEnabled
    {
        get
        {
            // Any failure reading the preferences counts as disabled, so a broken preferences file
            // never turns direct sending on.
            try { return new UiPreferencesService().Load().SendDirectToFenrino; }
            catch { return false; }
        }
    }

    /// <summary>Envía un asiento ya preparado (bandeja o comprobante).</summary>
    public static async Task<DirectSendResult> SendPreparedAsync(System.IServiceProvider services, Guid outboxId, CancellationToken cancellationToken = default, bool showProgress = true)
    {
        var writer = services.GetRequiredService<IFenrinoVouWriterService>();
        // Null when showProgress is false; the using declaration accepts null, so no progress
        // window is opened or closed.
        using var progress = showProgress ? FenrinoProgress.Begin("Enviando el asiento a FENRINO…") : null;

        // The writer runs on a pool thread so the UI thread stays responsive; cancellation also
        // stops the task before it starts.
        var result = await Task.Run(() => writer.SendAsync(outboxId, cancellationToken), cancellationToken);
        return result.Succeeded
            ? new DirectSendResult(true, true, result.ExternalVou, null)
            : new DirectSendResult(true, false, null, result.ErrorMessage ?? "No se pudo enviar a FENRINO.");
    }

    /// <summary>Prepara y envía el asiento de un movimiento de banco.</summary>
    public static async Task<DirectSendResult> PrepareAndSendAsync(System.IServiceProvider services, Guid bankTransactionId, CancellationToken cancellationToken = default, bool showProgress = true)
    {
        // Varios pasos a FENRINO: no reanalizamos el resto de la vista con cada alta.
        using var progress = showProgress ? FenrinoProgress.Begin("Preparando el asiento…") : null;
        // The batch stays open until both preparing and sending finish, so listeners see one
        // change instead of one per step.
        using var _batch = services.GetRequiredService<Solvedex.Application.Abstractions.IBankTransactionsChangeNotifier>().BeginBatch();

        var clock = Stopwatch.StartNew();
        var preparation = services.GetRequiredService<IJournalPreparationService>();
        var prepared = await Task.Run(() => preparation.PrepareAsync(bankTransactionId, cancellationToken), cancellationToken);
        var prepareMs = clock.ElapsedMilliseconds;
        // Success without an outbox id is also treated as a failure, since there would be nothing
        // to send.
        if (!prepared.Succeeded || prepared.OutboxId is not { } outboxId)
        {
            Log.Information("Envío directo a FENRINO: no se preparó el movimiento {TransactionId} ({Ms} ms)", bankTransactionId, prepareMs);
            return new DirectSendResult(false, false, null, prepared.ErrorMessage ?? "No se pudo preparar el asiento.");
        }

        // Sólo cambiamos el rótulo del progreso ya abierto.
        if (showProgress)
        {
            FenrinoProgress.Update("Enviando el asiento a FENRINO…");
        }

        // Progress is turned off for the inner call so that it reuses the window already open
        // instead of opening a second one.
        var result = await SendPreparedAsync(services, outboxId, cancellationToken, showProgress: false);
        // The send time is the total minus the preparation time; for example, 1800 ms in total
        // with 500 ms to prepare logs 1300 ms to send.
        Log.Information("Envío directo a FENRINO: movimiento {TransactionId} en {Total} ms (preparar {Prepare} ms, enviar {Send} ms){Resultado}",
            bankTransactionId, clock.ElapsedMilliseconds, prepareMs, clock.ElapsedMilliseconds - prepareMs,
            result.Sent ? $" — comprobante {result.Voucher}" : " — con error");
        return result;
    }
}
