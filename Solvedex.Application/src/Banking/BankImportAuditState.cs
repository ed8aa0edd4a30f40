namespace Solvedex.Application.Banking;

/// <summary>Estado en Solvedex de un movimiento del archivo que ya estaba importado.</summary>
public enum BankImportAuditState
{
    Untouched,
    PartiallyLinked,
    Linked,
    InCola,
    Imported,
}
