using System;
using System.Collections.Generic;

namespace Solvedex.Application.Sunat;

/// <summary>Prefijo de cuenta de IGV y nombre del libro del agente.</summary>
public static class IgvAgentKindExtensions
{
    /// <summary>40114 para las retenciones; 40113 para las percepciones.</summary>
    public static string FenrinoAccountPrefix(this IgvAgentKind kind) => kind == IgvAgentKind.Retencion ? "40114" : "40113";

    /// <summary>Nombre del libro para los mensajes.</summary>
    public static string DisplayName(this IgvAgentKind kind) => kind == IgvAgentKind.Retencion ? "Retenciones" : "Percepciones";
}

/// <summary>Una línea (movimiento) de retenciones o percepciones del agente leída de FENRINO.</summary>
public sealed class FenrinoIgvAgentLine
{
    /// <summary>Libro al que pertenece: retenciones o percepciones.</summary>
    public IgvAgentKind Kind { get; init; }

    /// <summary>
    /// Fields as read from the FENRINO line; empty strings stand in for absent values so the
    /// display members never see null.
    /// </summary>
    public string Origen { get; init; } = string.Empty;
    public string Voucher { get; init; } = string.Empty;
    public DateTime? Fecha { get; init; }
    public string Cuenta { get; init; } = string.Empty;
    public string CentroCosto { get; init; } = string.Empty;
    public string Presupuesto { get; init; } = string.Empty;

    /// <summary>Código SUNAT del comprobante de la línea.</summary>
    public string TipoDoc { get; init; } = string.Empty;

    public string Serie { get; init; } = string.Empty;
    public string Numero { get; init; } = string.Empty;

    /// <summary>Número crudo del comprobante; se muestra cuando no hay serie.</summary>
    public string NumeroRaw { get; init; } = string.Empty;

    public string Rut { get; init; } = string.Empty;
    public string RazonSocial { get; init; } = string.Empty;
    public string Glosa { get; init; } = string.Empty;
    public decimal Debe { get; init; }
    public decimal Haber { get; init; }
    public string Moneda { get; init; } = string.Empty;

    /// <summary>
    /// Shown as origin and voucher joined by a hyphen, for example "05-000123".
    /// </summary>
    public string VoucherDisplay => Origen + "-" + Voucher;

    /// <summary>
    /// With a serie the document shows as serie-número; without one the raw number is shown
    /// instead.
    /// </summary>
    public string DocumentoDisplay => Serie.Length > 0 ? Serie + "-" + Numero : NumeroRaw;

    /// <summary>
    /// A line whose DEBE equals HABER, including both zero, counts as a cargo.
    /// </summary>
    public bool IsCargo => Debe >= Haber;

    /// <summary>Movimiento por su nombre y no por DEBE/HABER: cargo cuando el DEBE es mayor o igual, abono si no.</summary>
    public string Movimiento => IsCargo ? "Cargo (sufrida / por aplicar)" : "Abono (aplicada o practicada)";
}

/// <summary>Resultado de leer el libro de retenciones o percepciones del agente.</summary>
public sealed class IgvAgentListResult
{
    /// <summary>
    /// The message is meant for display whether or not the read succeeded; Rows defaults to an
    /// empty list, never null.
    /// </summary>
    public bool Succeeded { get; init; }
    public string Message { get; init; } = string.Empty;
    public IReadOnlyList<FenrinoIgvAgentLine> Rows { get; init; } = System.Array.Empty<FenrinoIgvAgentLine>();
}
