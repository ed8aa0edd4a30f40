namespace Solvedex.Application.Utilities.FenrinoWrite;

/// <summary>Resultado del chequeo previo a escribir: si el destino esta configurado y, si no, el motivo.</summary>
public sealed class FenrinoWritePreflight
{
    public bool IsConfigured { get; init; }
    public bool CanWrite { get; init; }
    public string? Problem { get; init; }
    public bool WillBackup { get; init; }
    /// <summary>
    /// Defaults to an empty list, never null, so callers can check Count directly.
    /// </summary>
    public IReadOnlyList<string> OpenElsewhere { get; init; } = [];
}
