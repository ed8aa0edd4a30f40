namespace Solvedex.Domain.Entities;

/// <summary>
/// Cliente de la empresa; Code es su RUC/documento.
/// </summary>
public class Customer : Party
{
}
