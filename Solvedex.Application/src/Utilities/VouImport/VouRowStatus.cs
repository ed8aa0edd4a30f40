namespace Solvedex.Application.Utilities.VouImport;

/// <summary>Estado de una fila del PLE convertida.</summary>
public enum VouRowStatus
{
    Ok,
    Warning,
    Error,
}
