namespace Solvedex.Application.Auditing;

/// <summary>
/// Bitácora de auditoría de la empresa abierta: graba acciones, las consulta y guarda qué
/// acciones se registran.
/// </summary>
public interface IAuditLogService
{
    Task RecordAsync(string actionCode, string? detail, string? entityId, string userName, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AuditEntryDto>> QueryAsync(AuditQuery query, CancellationToken cancellationToken = default);
    Task<IReadOnlyDictionary<string, bool>> GetActionStatesAsync(CancellationToken cancellationToken = default);
    Task SaveActionStatesAsync(IReadOnlyDictionary<string, bool> states, CancellationToken cancellationToken = default);
}
