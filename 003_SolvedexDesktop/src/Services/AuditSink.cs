using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Solvedex.Application.Auditing;
using Solvedex.Domain.Interfaces;
using Solvedex.Infrastructure.Security;

namespace Solvedex.Desktop.Services;

/// <summary>
/// Receptor de <see cref="AuditTrail"/>: graba cada acción en la bitácora de la empresa abierta,
/// salvo las que la empresa desactivó. Qué acciones se registran se lee una vez y se guarda
/// hasta que <see cref="InvalidateStates"/> lo descarta.
/// </summary>
public static class AuditSink
{
    private static IServiceScopeFactory? _scopeFactory;
    private static IReadOnlyDictionary<string, bool>? _states;

    /// <summary>Conecta <see cref="AuditTrail"/> con la bitácora.</summary>
    public static void Attach(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
        AuditTrail.Sink = (actionCode, detail, entityId) => _ = WriteAsync(actionCode, detail, entityId);
    }

    /// <summary>Olvida los estados leídos; la próxima acción los vuelve a leer.</summary>
    public static void InvalidateStates() => _states = null;

    private static async Task WriteAsync(string actionCode, string detail, string? entityId)
    {
        if (_scopeFactory is null)
            return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IAuditLogService>();
            var states = _states ??= await service.GetActionStatesAsync();
            // An action absent from the states counts as enabled, as the service reads them.
            if (states.TryGetValue(actionCode, out var enabled) && !enabled)
                return;
            var user = scope.ServiceProvider.GetRequiredService<ICompanyContext>() is SessionCompanyContext { Username: { Length: > 0 } name }
                ? name
                : Environment.UserName;
            await service.RecordAsync(actionCode, detail, entityId, user);
        }
        catch (Exception ex)
        {
            // La bitácora nunca aborta el trabajo de quien la llamó.
            Log.Warning(ex, "Auditoría: no se pudo registrar {Action}", actionCode);
        }
    }
}
