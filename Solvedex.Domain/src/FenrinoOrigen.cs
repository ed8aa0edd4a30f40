using Solvedex.Domain.Common;

namespace Solvedex.Domain.Entities;

/// <summary>
/// Origen de FENRINO (código + descripción) que se asigna a las cuentas bancarias.
/// </summary>
public class FenrinoOrigen : AuditableEntity
{
    public Guid Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;

    /// <summary>Falso cuando FENRINO ya no lo devuelve pero alguna cuenta aún lo usa.</summary>
    public bool IsActive { get; set; } = true;
}
