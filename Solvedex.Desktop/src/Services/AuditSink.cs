using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Solvedex.Application.Auditing;

namespace Solvedex.Desktop.Services;

/// <summary>
/// Lleva a la bitácora de la empresa abierta lo que recibe <see cref="AuditTrail"/>, salvo las
/// acciones que se apagaron en la pantalla de Auditoría. Los estados se leen una vez y se
/// guardan hasta que se vuelven a grabar (<see cref="InvalidateStates"/>).
/// </summary>
public static class AuditSink
{
    private static IServiceScopeFactory? _scopeFactory;
    private static Func<string>? _userName;
    private static IReadOnlyDictionary<string, bool>? _states;

    /// <summary>Conecta la bitácora al abrir una empresa.</summary>
    public static void Attach(IServiceScopeFactory scopeFactory, Func<string> userName)
    {
        _scopeFactory = scopeFactory;
        _userName = userName;
        _states = null;
        AuditTrail.Sink = Record;
    }

    /// <summary>Olvida los estados leídos, para que la próxima acción los lea de nuevo.</summary>
    public static void InvalidateStates() => _states = null;

    private static void Record(string actionCode, string detail, string? entityId)
    {
        var scopeFactory = _scopeFactory;
        if (scopeFactory is null)
            return;
        var userName = _userName?.Invoke() ?? string.Empty;
        _ = Task.Run(async () =>
        {
            try
            {
                using var scope = scopeFactory.CreateScope();
                var service = scope.ServiceProvider.GetRequiredService<IAuditLogService>();
                var states = _states ??= await service.GetActionStatesAsync();
                if (states.TryGetValue(actionCode, out var enabled) && !enabled)
                    return;
                await service.RecordAsync(actionCode, detail, entityId, userName);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Auditoría: no se pudo grabar {Action}", actionCode);
            }
        });
    }
}
