/*
 * Holds the fields read from an electronic receipt: header data, issuer and receiver, and the
 * detraction details. It also keeps line items, total concepts and notes in lists that have no
 * init accessor, so they are filled after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Solvedex.Application.Sunat;

/// <summary>
/// ValorUnitario may be null while ValorVenta may not, so an item can carry a line value without a
/// unit price.
/// </summary>
public sealed record CpeItem(string Descripcion, decimal Cantidad, string Unidad, decimal? ValorUnitario, decimal ValorVenta);
public sealed record CpeAmount(string Concepto, decimal Importe);

public sealed class CpeDocument
{
    public string TipoTexto { get; init; } = string.Empty;
    public string TipoCodigo { get; init; } = string.Empty;
    public string Numero { get; init; } = string.Empty;
    public DateTime? FechaEmision { get; init; }
    public string HoraEmision { get; init; } = string.Empty;
    public DateTime? FechaVencimiento { get; init; }
    public string Moneda { get; init; } = string.Empty;
    public string EmisorRuc { get; init; } = string.Empty;
    public string EmisorNombre { get; init; } = string.Empty;
    public string EmisorDireccion { get; init; } = string.Empty;
    public string ReceptorDocumento { get; init; } = string.Empty;
    public string ReceptorNombre { get; init; } = string.Empty;
    public string FormaPago { get; init; } = string.Empty;
    public List<CpeItem> Items { get; } = new();
    public List<CpeAmount> Totales { get; } = new();
    public List<string> Notas { get; } = new();
    public string OrdenCompra { get; init; } = string.Empty;
    public string DocumentoReferencia { get; init; } = string.Empty;
    public string Motivo { get; init; } = string.Empty;
    public string Detraccion { get; init; } = string.Empty;
    public string DetraccionCodigo { get; init; } = string.Empty;
    public decimal? DetraccionPorcentaje { get; init; }
    public decimal? DetraccionMonto { get; init; }
    public string DetraccionMoneda { get; init; } = string.Empty;
    public string DetraccionCuenta { get; init; } = string.Empty;
    /// <summary>
    /// Stored as given; it is not derived from Items or Totales.
    /// </summary>
    public decimal Total { get; init; }
    /// <summary>
    /// Keeps distinct, non-empty descriptions in first-seen order, compared case-sensitively, and
    /// joins them with "; ". For example, "Flete", "", "Flete", "Seguro" gives "Flete; Seguro", and
    /// no items gives an empty string.
    /// </summary>
    public string DescripcionResumen => string.Join("; ", Items.Select(i => i.Descripcion).Where(d => d.Length > 0).Distinct());
}
