namespace Solvedex.Application.Abstractions;

/// <summary>Lee VOUs del mes vigente en FenriNo (read-only).</summary>
public interface IFenrinoPresupuestoService
{
    /// <summary>codcc → nombre para los centros de costo.</summary>
    Task<IReadOnlyDictionary<string, string>> GetCatalogAsync(CancellationToken cancellationToken = default);

    /// <summary>Carga los VOUs del mes indicado.</summary>
    Task<PresupuestoResult> LoadAsync(string mesv, CancellationToken cancellationToken = default);
}
