namespace Solvedex.Application.Auditing;

/// <summary>
/// Punto de entrada para dejar constancia de una acción. Cada vista lo llama sin saber
/// dónde se guarda todo eso, y nunca le aborta el trabajo.
/// </summary>
public static class AuditTrail
{
    /// <summary>Quién graba.</summary>
    public static Action<string, string, string?>? Sink { get; set; }

    /// <summary>
    /// With no Sink assigned this does nothing, so actions taken before the sink is wired up are
    /// not recorded.
    /// </summary>
    public static void Record(string actionCode, string detail, string? entityId = null)
    {
        // A null detail is stored as an empty string; any exception from the sink is swallowed so
        // auditing can never undo the caller's work.
        try { Sink?.Invoke(actionCode, detail ?? string.Empty, entityId); }
        catch { /* la bitácora nunca aborta una operación de negocio */ }
    }
}
