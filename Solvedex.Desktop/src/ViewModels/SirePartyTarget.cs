using Solvedex.Application.Sunat;

namespace Solvedex.Desktop.ViewModels;

/// <summary>Un cliente o proveedor que se cruza con SUNAT por su RUC.</summary>
public sealed class SirePartyTarget
{
    public string Rut { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    /// <summary>Las monedas de sus comprobantes, para ofrecerle su cuenta a cada una.</summary>
    public IReadOnlyList<string> Currencies { get; init; } = [];

    /// <summary>Cuántos comprobantes del SIRE son suyos.</summary>
    public int Count { get; init; }

    /// <summary>
    /// Singular only for exactly one; zero reads "0 comprobantes".
    /// </summary>
    public string CountText => Count == 1 ? "1 comprobante" : $"{Count} comprobantes";

    /// <summary>Lo que ya tiene asignado.</summary>
    public string CurrentText { get; init; } = string.Empty;
}
