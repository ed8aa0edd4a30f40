namespace Solvedex.Domain.Entities;

/// <summary>
/// Proveedor de la empresa; Code es su RUC/documento.
/// </summary>
public class Supplier : Party
{
}
