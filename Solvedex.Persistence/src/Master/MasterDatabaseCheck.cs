namespace Solvedex.Persistence.Master;

/// <summary>
/// Resultado de revisar un archivo como base principal: si se puede abrir y cuántas empresas y
/// usuarios tiene.
/// </summary>
public sealed record MasterDatabaseCheck(string? Problem, int Companies = 0, int Users = 0);
