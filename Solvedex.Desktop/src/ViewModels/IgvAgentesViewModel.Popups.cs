using Solvedex.Application.Sunat;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Catalog lists offered by the fee popup: accounts, cost centers, budgets, origins and cash boxes,
/// each a list of catalog options for the user to pick from.
/// </summary>
public sealed record HonorarioDatosOptions(
    IReadOnlyList<CatalogOption> Cuentas,
    IReadOnlyList<CatalogOption> CentrosCosto,
    IReadOnlyList<CatalogOption> Presupuestos,
    IReadOnlyList<CatalogOption> Origenes,
    IReadOnlyList<CatalogOption> Cajas);

/// Resultado del popup de llevar un honorario a FENRINO: la cuenta/presupuesto/CC elegidos y,
/// opcionalmente, el medio de pago con que se canceló.
public sealed record HonorarioDatosRequest(
    string Cuenta,
    string CentroCosto,
    bool GuardarEnFicha,
    string Presupuesto,
    SirePagoCaja PagoCaja,
    bool QuitarPagoCaja);
