using Solvedex.Persistence.Master;

namespace Solvedex.Persistence.Utilities;

/// <summary>
/// Equipos que tienen abierta la base Access de FENRINO, según su archivo de bloqueo (.ldb/.laccdb).
/// Sin archivo Access (FENRINO en un servidor) la lista queda vacía.
/// </summary>
internal static class FenrinoLockFile
{
    public static IReadOnlyList<string> OpenBy(string? accessPath) =>
        string.IsNullOrWhiteSpace(accessPath) ? [] : MasterDatabaseFile.MachinesInLockFile(accessPath);
}
