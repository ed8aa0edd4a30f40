using System;
using System.Collections.Generic;

namespace Solvedex.Application.Sunat;

/// <summary>
/// Un periodo declarado en el registro SIRE.
/// </summary>
/// <remarks>
/// Valores observados de CodEstado: 01 "Registro Cargado (Editado)",
/// 02 "Registro Cargado con errores", 10 "Registro aceptado sin detracciones",
/// 12 "Registro aceptado sin errores". Otros códigos pueden existir.
/// </remarks>
public sealed record SirePeriod(string PerTributario, string CodEstado, string DesEstado)
{
    /// <summary>"04/2026 — Registro Aceptado".</summary>
    public string Display => PerTributario.Length == 6
        ? PerTributario[4..] + "/" + PerTributario[..4] + (string.IsNullOrWhiteSpace(DesEstado) ? string.Empty : " — " + DesEstado)
        : PerTributario;
}

/// <summary>
/// Fila de la propuesta SIRE (o recién creada en modo manual) que el usuario edita.
/// </summary>
/// <remarks>
/// Todos los valores están en decimal, moneda del comprobante, salvo indicación
/// explícita (ej. tipo de cambio).
/// </remarks>
public sealed class SireProposalRow
{
    // ===== Estado del flujo =====
    /// <summary>True si la fila fue creada por el usuario.</summary>
    public bool Manual { get; set; }

    // ===== Identificación del comprobante =====
    public string ManualId { get; set; } = string.Empty;
    /// <summary>
    /// Year then month, six characters, the same layout SirePeriod.Display expects (e.g. "202604").
    /// </summary>
    public string Periodo { get; set; } = string.Empty;            // 4 AÑO + 2 MES de emisión
    public string Car { get; set; } = string.Empty;
    /// <summary>
    /// The trailing numbers on these fields are expected widths in characters; nothing here
    /// enforces or truncates them.
    /// </summary>
    public string TipoCp { get; set; } = string.Empty;             // 2
    public string Serie { get; set; } = string.Empty;              // 4
    public string Numero { get; set; } = string.Empty;
    public DateTime? FechaEmision { get; set; }
    public string TipoDocIdentidad { get; set; } = string.Empty;   // 2
    public string NroDocIdentidad { get; set; } = string.Empty;    // 15
    public string RazonSocial { get; set; } = string.Empty;        // 100
    public string Moneda { get; set; } = string.Empty;             // ISO 4217

    // ===== Bases imponibles + IGV (casillas comunes) =====
    /// <summary>Base imponible.</summary>
    public decimal BaseImponible { get; set; }
    /// <summary>IGV/IPM.</summary>
    public decimal Igv { get; set; }

    // ===== Documento de referencia =====
    public string RefTipo { get; set; } = string.Empty;
    public string RefSerie { get; set; } = string.Empty;
    public string RefNumero { get; set; } = string.Empty;
    public DateTime? RefFecha { get; set; }

    /// <summary>
    /// Empty whenever RefNumero is empty, even if RefTipo or RefSerie are set; the type and the
    /// "serie-" prefix are added only when present. Example: RefTipo "01", RefSerie "F001",
    /// RefNumero "123" gives "01 F001-123".
    /// </summary>
    public string RefDocumento =>
        RefNumero.Length == 0 ? string.Empty : $"{RefTipo}{(RefTipo.Length > 0 ? " " : string.Empty)}{(RefSerie.Length > 0 ? RefSerie + "-" : string.Empty)}{RefNumero}";

    // ===== Compras — base por destino =====
    /// <summary>Destino Gravado.</summary>
    public decimal BaseDg { get; set; }
    /// <summary>
    /// Each destination pairs a base with its own IGV amount; purchases use these three pairs
    /// instead of the sales fields below.
    /// </summary>
    public decimal IgvDg { get; set; }
    /// <summary>Destino Gravado y No Gravado.</summary>
    public decimal BaseDgng { get; set; }
    public decimal IgvDgng { get; set; }
    /// <summary>Destino No Gravado.</summary>
    public decimal BaseDng { get; set; }
    public decimal IgvDng { get; set; }

    // ===== Ventas =====
    public decimal BiGravada { get; set; }
    public decimal IgvIpm { get; set; }
    public decimal DsctoBi { get; set; }
    public decimal DsctoIgv { get; set; }
    // ===== IVAP =====
    public decimal BiIvap { get; set; }
    public decimal Ivap { get; set; }
    public string NroFinal { get; set; } = string.Empty;

    // ===== No gravadas =====
    public decimal Exportacion { get; set; }
    public decimal Exonerado { get; set; }
    public decimal Inafecto { get; set; }
    public decimal NoGravado { get; set; }
    /// <summary>
    /// Recomputed on each read from the four non-taxed amounts; it has no setter, so edits go to
    /// the parts. Example: 100 export plus 50 exempt gives 150.
    /// </summary>
    public decimal NoGravadoTotal => Exportacion + Exonerado + Inafecto + NoGravado;

    // ===== Otros tributos =====
    public decimal Isc { get; set; }
    public decimal Icbper { get; set; }
    public decimal OtrosTributos { get; set; }

    /// <summary>Total del comprobante.</summary>
    public decimal Total { get; set; }
    /// <summary>Tipo de cambio.</summary>
    public decimal? TipoCambio { get; set; }
    public DateTime? FechaVencimiento { get; set; }
    public string Detraccion { get; set; } = string.Empty;

    // ===== Metadatos =====
    public string Anio { get; set; } = string.Empty;
    public string EstadoComprobante { get; set; } = string.Empty;
    /// <summary>
    /// Keeps the source line of the proposal, so a row can be traced back to what was parsed.
    /// </summary>
    public string RawLine { get; set; } = string.Empty;

    /// <summary>
    /// Shallow copy: every member here is a string, a decimal or a DateTime, so the copy can be
    /// edited without touching the original row.
    /// </summary>
    public SireProposalRow Clone() => (SireProposalRow)MemberwiseClone();
}

/// <summary>
/// Resultado del parseo de la propuesta SIRE.
/// </summary>
public sealed class SireProposalParseResult
{
    /// <summary>
    /// Both lists are created empty and cannot be replaced, so callers add to them and never see
    /// null.
    /// </summary>
    public List<SireProposalRow> Rows { get; } = new();
    public List<string> Warnings { get; } = new();
    /// <summary>Indica si se reconoció el encabezado SIRE.</summary>
    public bool HeaderDetected { get; set; }
}
