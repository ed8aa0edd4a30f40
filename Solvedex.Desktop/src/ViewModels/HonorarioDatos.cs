using Solvedex.Application.Sunat;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Datos del gasto que no vienen de SUNAT (ni de la ficha), guardados por RUC:
/// los rellena una vez y al llevar los recibos los arrastra.
/// </summary>
public sealed record HonorarioDatos(
    string? Cuenta = null,
    string? CentroCosto = null,
    string? Presupuesto = null,
    SirePagoCaja? PagoCaja = null)
{
    /// <summary>
    /// Cuenta counts as empty when blank, but the other fields only when null, so an empty
    /// CentroCosto still keeps the record alive.
    /// </summary>
    public bool IsEmpty =>
        string.IsNullOrWhiteSpace(Cuenta)
        && CentroCosto is null
        && Presupuesto is null
        && PagoCaja is null;
}
