namespace Solvedex.Application.Utilities.SalesImport;

/// <summary>Estado de una fila de venta convertida.</summary>
public enum SaleRowStatus
{
    Ok,
    Warning,
    Error,
}
