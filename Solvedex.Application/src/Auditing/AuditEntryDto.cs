namespace Solvedex.Application.Auditing;

public sealed class AuditEntryDto
{
    public long Id { get; init; }

    /// <summary>Hora de Lima.</summary>
    public DateTime OccurredAt { get; init; }

    public string UserName { get; init; } = string.Empty;

    public string ActionCode { get; init; } = string.Empty;

    /// <summary>Texto ya listo para mostrar, con la descripción de la acción al frente.</summary>
    public string Detail { get; init; } = string.Empty;

    public string? EntityId { get; init; }

    /// <summary>«SERVIDOR/usuario», para ver desde dónde se hizo.</summary>
    public string MachineName { get; init; } = string.Empty;

    /// <summary>Descripción de la acción (p. ej. «Eliminar movimientos»).</summary>
    public string ActionLabel => AuditActions.LabelFor(ActionCode);

    /// <summary>Grupo al que pertenece la acción (p. ej. «Bancos», «Integración»…).</summary>
    public string ActionGroup => AuditActions.All.FirstOrDefault(a => a.Code == ActionCode)?.Group ?? string.Empty;

    /// <summary>Iniciales del usuario (p. ej. «AD» para «ADMIN»), para la columna «Usuario».</summary>
    public string UserInitials
    {
        // Splitting on space, dot, underscore and hyphen gives "JUAN.PEREZ" → "JP", "ADMIN" →
        // "AD", "x" → "X"; only separators or empty yields "?".
        get
        {
            // RemoveEmptyEntries guarantees every part has at least one character, so parts[0][0]
            // and parts[1][0] cannot be out of range.
            var parts = UserName.Split([' ', '.', '_', '-'], StringSplitOptions.RemoveEmptyEntries);
            return parts.Length switch
            {
                0 => "?",
                1 => parts[0][..Math.Min(2, parts[0].Length)].ToUpperInvariant(),
                _ => $"{char.ToUpperInvariant(parts[0][0])}{char.ToUpperInvariant(parts[1][0])}",
            };
        }
    }
}
