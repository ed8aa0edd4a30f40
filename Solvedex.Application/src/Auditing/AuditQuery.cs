namespace Solvedex.Application.Auditing;

/// <summary>Filtros para consultar la bitácora.</summary>
public sealed class AuditQuery
{
    /// <summary>Fecha Lima, inclusive.</summary>
    public DateTime? From { get; init; }

    /// <summary>Fecha Lima, inclusive.</summary>
    public DateTime? To { get; init; }

    public string? ActionCode { get; init; }

    public string? UserName { get; init; }

    /// <summary>Busca dentro del texto del detalle.</summary>
    public string? Text { get; init; }

    /// <summary>
    /// Caps the rows returned so an unfiltered query over a long log stays bounded; 2000 unless the
    /// caller sets another value.
    /// </summary>
    public int Max { get; init; } = 2000;
}
