using Solvedex.Domain.Common;
using Solvedex.Domain.Entities;
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.CompanyDb;

/// <summary>
/// Control compartido del envío con confirmación (fiscal, MMEL, Hooks).
///
/// Dos controles distintos para dos tragedias distintas:
///
/// 1) <b>En vuelo</b> (<see cref="TryBegin"/>): el mismo comprobante en dos
///    threads, aunque sea en dos pantallas distintas del mismo pedido.
///    Es mutua exclusión real, en memoria. Si ya hay un envío corriendo
///    por este mismo evento, el segundo no envía.
///
/// 2) <b>Perdido</b> (<see cref="IsStale"/> + owner "envio:host:pid"): la app se
///    cerró o se cayó a mitad del envío y el comprobante quedó eternamente
///    en "Enviando", bloqueado para reintentar. Un lease caducado —o uno
///    marcado por esta misma máquina cuyo proceso ya no existe— se puede
///    reintentar sin tener que tocar la base a mano.
/// </summary>
public static class OutboxSendLease {
    private const string OwnerPrefix = "envio:";

    /// <summary>
    /// The format is "envio:machine:pid"; MarkedByThisPcAndNotRunning parses it back, so both must
    /// change together.
    /// </summary>
    public static string Owner { get; } = $"{OwnerPrefix}{Environment.MachineName}:{Environment.ProcessId}";

    public static void MarkProcessing(IntegrationOutbox outbox)
    {
        outbox.Status = IntegrationOutboxStatus.Processing;
        outbox.UpdatedAt = DateTime.UtcNow;
        // Recording the owner is what allows a later instant recovery once this process has died.
        outbox.UpdatedBy = Owner;
    }

    public static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Momento antes del cual un evento marcado como "Enviando" se considera caído
    /// cuando no se puede verificar que el proceso que lo marcó siga vivo.
    /// </summary>
    public static DateTime StaleBefore => DateTime.UtcNow - StaleAfter;

    /// <summary>
    /// Eventos en vuelo de ESTE proceso: id del evento -> 0 (un
    /// ConcurrentDictionary, no un HashSet, porque .NET no trae un conjunto
    /// concurrente). Es exclusión real entre threads, dentro de una misma
    /// instancia de la app.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, byte> InFlight = new();

    /// <summary>
    /// Marca el evento como "envío encendido". Devuelve false si ya había uno
    /// encendido — el que llama no debe mandar el mismo comprobante otra vez
    /// encima del que ya está yendo.
    /// </summary>
    public static bool TryBegin(Guid outboxId) => InFlight.TryAdd(outboxId, 0);

    /// <summary>
    /// Apaga la marca. Tiene que correr en un <c>finally</c>: si no, un envío
    /// que falla quedaría marcado para siempre en este mismo proceso.
    /// </summary>
    public static void End(Guid outboxId) => InFlight.TryRemove(outboxId, out _);

    public static bool IsInFlight(Guid outboxId) => InFlight.ContainsKey(outboxId);

    /// <summary>
    /// ¿Este evento "en envío" quedó varado (proceso muerto) y se puede volver
    /// a reintentar sin riesgo de duplicar? Nunca si no está en envío o si este
    /// mismo proceso lo está enviando ahora.
    ///
    /// Dos señales, cualquiera alcanza:
    ///  1) Sigue marcado por ESTA máquina y su proceso ya no existe en Windows
    ///     -> recuperable al instante, sin esperar el guard de tiempo (cerrar
    ///     la app de golpe, se corta la luz, un corte de Windows).
    ///  2) El lease expiró -> recuperable por tiempo, para cubrir procesos
    ///     muertos en máquinas que no podemos verificar desde acá.
    /// </summary>
    public static bool IsStale(IntegrationOutbox outbox)
    {
        if (outbox.Status != IntegrationOutboxStatus.Processing)
            return false;

        // A row this process is still sending never counts as stale, however old its timestamp is.
        if (IsInFlight(outbox.Id))
            return false;

        // A dead owner on this machine is recovered immediately, without waiting the 30 minutes.
        if (MarkedByThisPcAndNotRunning(outbox.UpdatedBy))
            return true;

        // Rows that were never updated fall back to CreatedAt for the age check.
        return (outbox.UpdatedAt ?? outbox.CreatedAt) < StaleBefore;
    }

    private static bool MarkedByThisPcAndNotRunning(string? owner)
    {
        if (owner is null || !owner.StartsWith(OwnerPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        var parts = owner[OwnerPrefix.Length..].Split(':');
        // A machine name containing ':' produces more than two parts and is treated as not
        // verifiable here.
        if (parts.Length != 2)
        {
            return false;
        }

        var machine = parts[0];
        if (!string.Equals(machine, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!int.TryParse(parts[1], out var ownerPid))
        {
            return false;
        }

        // Same PID but not in InFlight (checked earlier in IsStale) means this process restarted
        // its send loop or lost the mark, so it is treated as abandoned.
        if (ownerPid == Environment.ProcessId)
        {
            return true;
        }

        try
        {
            // A reused PID that now belongs to a process not named Solvedex is treated as the
            // owner having died.
            using var ownerProcess = Process.GetProcessById(ownerPid);
            return ownerProcess.HasExited
                || !ownerProcess.ProcessName.Contains("Solvedex", StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            // GetProcessById throws ArgumentException when no process has that PID, meaning the
            // owner is gone.
            return true;
        }
        catch
        {
            // Any other failure, such as access being denied, is read as "alive" so the row is not
            // sent twice.
            return false;
        }
    }

    /// <summary>
    /// Guarda el estado final (Sent/Failed/Retry) y devuelve si se pudo. Si falla,
    /// NO mata el flujo principal (el envío ya pasó o falló; eso mejor que reventar)
    /// y deja la falla registrada.
    /// </summary>
    public static async Task<bool> SaveFinalStateAsync(CompanyDbContext db, string what)
    {
        try
        {
            // Uses no cancellation token, so the final state is still written after the caller has
            // been cancelled.
            await db.SaveChangesAsync();
            return true;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "No se pudo guardar el estado final ({What}) del evento; el banner no refleja la realidad.", what);
            return false;
        }
    }
}
