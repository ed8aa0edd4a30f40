using Solvedex.Domain.Common;

namespace Solvedex.Domain.Entities;

/// <summary>
/// Lo común a clientes y proveedores de la empresa; Code es su RUC/documento.
/// </summary>
public abstract class Party : AuditableEntity
{
    public Guid Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public DataSource Source { get; set; } = DataSource.External;
    public DateTime? LastSyncedAt { get; set; }

    /// <summary>El nombre lo puso el usuario: la importación ya no lo reemplaza.</summary>
    public bool NameEditedManually { get; set; }
}
