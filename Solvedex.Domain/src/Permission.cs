namespace Solvedex.Domain.Entities;

/// <summary>
/// Permiso con código "Grupo.Accion" (p. ej. "Bancos.Importar"); se asigna a roles por RolePermission.
/// </summary>
public class Permission
{
    public Guid Id { get; set; }

    public string Code { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;
}
