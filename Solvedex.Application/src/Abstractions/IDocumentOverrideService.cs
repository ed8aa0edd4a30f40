using Solvedex.Application.Reconciliation;
using Solvedex.Domain.Entities;

namespace Solvedex.Application.Abstractions;

/// <summary>
/// Tipo de cambio, centro de costo y partida que el usuario fija por documento
/// (<see cref="DocumentOverrideKeys"/>), y los que trae FENRINO para compararlos.
/// </summary>
public interface IDocumentOverrideService
{
    /// <summary>Lo guardado por el usuario, por clave de documento.</summary>
    Task<IReadOnlyDictionary<string, DocumentOverride>> LoadAsync(CancellationToken cancellationToken = default);

    /// <summary>Lo último leído de FENRINO, por clave de documento.</summary>
    Task<IReadOnlyDictionary<string, DocumentOverride>> LoadFenrinoAsync(CancellationToken cancellationToken = default);

    /// <summary>Vuelve a leer de FENRINO los documentos del tipo; devuelve cuántos leyó.</summary>
    Task<int> RefreshFenrinoAsync(ReconciliationTargetType type, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<(string Codigo, string Nombre)>> LoadCostCentersAsync(CancellationToken cancellationToken = default);

    /// <summary>Guarda lo fijado para el documento; un valor vacío lo quita.</summary>
    Task SaveAsync(string key, DocumentOverride value, CancellationToken cancellationToken = default);
}
