using System;
using Solvedex.Application.Reconciliation;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Solvedex.Domain;

namespace Solvedex.Application.Sunat;

/// <summary>Constancia que se registró en un lote.</summary>
public sealed class DetraccionLoteItem
{
    public string Clave { get; set; } = string.Empty;
    public string Ruc { get; set; } = string.Empty;
    public string TipoCp { get; set; } = string.Empty;
    public string Serie { get; set; } = string.Empty;
    public string Numero { get; set; } = string.Empty;
    public string Documento { get; set; } = string.Empty;
    public string Proveedor { get; set; } = string.Empty;
    public decimal Monto { get; set; }
    public bool Dolares { get; set; }
    public decimal? TipoCambio { get; set; }
    /// <summary>Depósito ya conciliado contra el banco: ya no está pendiente de vincular.</summary>
    public bool Vinculado { get; set; }
    /// <summary>Parte del monto ya cubierta contra el banco.</summary>
    public decimal MontoVinculado { get; set; }

    /// <summary>Lo que falta cubrir contra el banco.</summary>
    public decimal Pendiente => Vinculado ? 0 : Math.Max(0, Monto - MontoVinculado);
}

/// <summary>Lote de detracciones ya registradas.</summary>
public sealed class DetraccionLoteGuardado
{
    public string Lote { get; set; } = string.Empty;
    public string Periodo { get; set; } = string.Empty;
    public DateTime Generado { get; set; }
    public decimal Total { get; set; }
    public string Archivo { get; set; } = string.Empty;
    public List<DetraccionLoteItem> Items { get; set; } = [];

    /// <summary>Queda algún depósito sin conciliar contra los movimientos del banco.</summary>
    public bool PorVincular => Items.Any(i => !i.Vinculado);
    /// <summary>
    /// Sums only the per-item pending amounts, so fully linked items and overpaid ones add zero.
    /// </summary>
    public decimal TotalPorVincular => Items.Sum(i => i.Pendiente);

    /// <summary>Movimiento con el que se vinculó el lote (null si no se vinculó).</summary>
    public Guid? MovimientoId { get; set; }
    /// <summary>
    /// Date the batch was linked; distinct from each item's Vinculado flag.
    /// </summary>
    public DateTime? Vinculado { get; set; }

    /// <summary>
    /// Total is shown without decimals, e.g. 1234.56 as "1,235".
    /// </summary>
    public string Label
        => $"Lote {Lote} · {Items.Count} depósito(s) · S/ {Total.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)} · {Generado:dd/MM}";
}
