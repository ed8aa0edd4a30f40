using Solvedex.Domain.Common;

namespace Solvedex.Domain.Entities;

/// <summary>
/// Banco (entidad financiera) al que pertenecen las cuentas bancarias de la empresa.
/// </summary>
public class Bank : AuditableEntity
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;

    /// <summary>Código corto (BCP, BBVA, ...) con el que se elige el lector de estados de cuenta.</summary>
    public string? ShortCode { get; set; }

    /// <summary>RUC del banco (11 dígitos).</summary>
    public string? Ruc { get; set; }

    /// <summary>Razón social.</summary>
    public string? LegalName { get; set; }

    public bool IsActive { get; set; } = true;
}
