using System;
using System.Collections.Generic;
using System.Linq;

namespace Solvedex.Application.Utilities.SalesImport;

/// <summary>
/// Diccionarios que el convertidor consulta/actualiza durante la conversión, ya cargados y
/// sincronizados con FENRINO (clientes, cuentas, tipos de documento, documentos existentes,
/// correlativos y tipos de cambio). Se construye antes de convertir.
/// </summary>
public sealed class FenrinoSalesLookups
{
    /// <summary>Cliente RUC/DNI → razón social, solo clientes que ya están en FENRINO.</summary>
    public Dictionary<string, string> PartyNames { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Clientes resueltos en la propia corrida (FENRINO + consulta RUC/DNI), para no repetir.</summary>
    public Dictionary<string, string> ResolvedNames { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Cuentas contables activas.</summary>
    public HashSet<string> Accounts { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Códigos válidos de tipo de documento.</summary>
    public HashSet<string> DocumentTypes { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Documentos ya registrados en FENRINO, clave "TIPODOC|NUMERO".</summary>
    public HashSet<string> ExistingDocuments { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Último correlativo de voucher usado en FENRINO por mes (1–12).</summary>
    public Dictionary<int, int> LastVoucherByMonth { get; init; } = new();

    /// <summary>Tipo de cambio por fecha, para ventas en dólares sin TC indicado.</summary>
    public Dictionary<DateTime, decimal> ExchangeRates { get; init; } = new();

    /// <summary>
    /// False for instances built by Offline, which leaves every lookup empty.
    /// </summary>
    public bool IsConnected { get; init; }
    /// <summary>
    /// Set only by Offline or an initializer; otherwise it stays null.
    /// </summary>
    public string ConnectionMessage { get; init; }
    public bool UseExchangeRate { get; set; } = true;

    /// <summary>
    /// Fallback when FENRINO can't be reached, so conversion still runs with empty lookups.
    /// </summary>
    public static FenrinoSalesLookups Offline(string message) => new() { IsConnected = false, ConnectionMessage = message };

    /// <summary>
    /// Trims and uppercases both parts, so " f001-98" under "01" and "F001-98" give the same key
    /// "01|F001-98".
    /// </summary>
    public static string DocumentKey(string tipoDoc, string numero) =>
        (tipoDoc.Trim() + "|" + numero.Trim()).ToUpperInvariant();
}

/// <summary>
/// Manual edits to one source row; a null value in Values is still an entry, so it counts towards
/// IsEmpty being false.
/// </summary>
public sealed class SaleOverride
{
    public Dictionary<SalesField, string?> Values { get; } = new();
    public bool Excluded { get; set; }

    /// <summary>
    /// An override with no values and no exclusion changes nothing and can be discarded.
    /// </summary>
    public bool IsEmpty => Values.Count == 0 && !Excluded;
}

/// <summary>Comprobante ya convertido y listo para revisar/ generar el Excel de FENRINO.</summary>
public sealed class ConvertedSale
{
    public int SourceRowNumber { get; init; }
    public SaleRowStatus Status { get; set; } = SaleRowStatus.Ok;
    public List<string> Messages { get; } = new();
    /// <summary>
    /// Joins messages in the order they were added.
    /// </summary>
    public string MessagesText => string.Join(" · ", Messages);
    public bool IsEdited { get; set; }
    public bool IsExcluded { get; set; }
    public bool IsAnulado { get; set; }

    public int VoucherNumber { get; set; }
    public string Origen { get; set; } = string.Empty;
    public string TipoDoc { get; set; } = string.Empty;
    public string Numero { get; set; } = string.Empty;
    public string Ruc { get; set; } = string.Empty;
    public string RazonSocial { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "0" until the converter sets the identity document type.
    /// </summary>
    public string TipoDocIdentidad { get; set; } = "0";
    public string Moneda { get; set; } = "S";
    public decimal TipoCambio { get; set; } = 1m;
    public DateTime? Fecha { get; set; }
    public DateTime? FechaVencimiento { get; set; }

    public decimal Exportacion { get; set; }
    public decimal Gravada { get; set; }
    public decimal Inafecta { get; set; }
    public decimal Exonerada { get; set; }
    public decimal Isc { get; set; }
    public decimal Igv { get; set; }
    public decimal OtrosTributos { get; set; }
    public decimal ImpuestoBolsa { get; set; }

    /// <summary>
    /// Computed, not stored: it always equals the sum of the parts, e.g. 100 gravada + 18 IGV gives
    /// 118. A source Total must be compared against it, not assigned.
    /// </summary>
    public decimal Total => Exportacion + Gravada + Inafecta + Exonerada + Isc + Igv + OtrosTributos + ImpuestoBolsa;

    public string CuentaIcbper { get; set; } = string.Empty;
    public string Glosa { get; set; } = string.Empty;
    public string CuentaIngreso { get; set; } = string.Empty;
    public string CuentaIgv { get; set; } = string.Empty;
    public string CuentaOtrosTributos { get; set; } = string.Empty;
    public string CuentaPorCobrar { get; set; } = string.Empty;
    public string CentroCosto { get; set; } = string.Empty;
    public List<SaleIncomePart> IngresoPartes { get; } = new();

    public string RefTipoDoc { get; set; } = string.Empty;
    public string RefNumero { get; set; } = string.Empty;
    public DateTime? RefFecha { get; set; }

    /// <summary>
    /// Warning never downgrades an Error, and Ok becomes Warning only on the first warning.
    /// </summary>
    internal void Warn(string message)
    {
        Messages.Add(message);
        if (Status == SaleRowStatus.Ok) Status = SaleRowStatus.Warning;
    }

    /// <summary>
    /// Error is final: later warnings don't change it.
    /// </summary>
    internal void Fail(string message)
    {
        Messages.Add(message);
        Status = SaleRowStatus.Error;
    }
}

/// <summary>Resultado de convertir una lista de comprobantes origen → formato FENRINO.</summary>
public sealed class SalesConversionResult
{
    public List<ConvertedSale> Sales { get; } = new();
    public List<string> BlockingErrors { get; } = new();
    public List<string> GeneralWarnings { get; } = new();

    public int OkCount => Sales.Count(s => s.Status == SaleRowStatus.Ok);
    public int WarningCount => Sales.Count(s => s.Status == SaleRowStatus.Warning);
    public int ErrorCount => Sales.Count(s => s.Status == SaleRowStatus.Error);

    /// <summary>
    /// Export needs no blocking error and at least one row not in Error; warnings don't block it.
    /// </summary>
    public bool CanExport => BlockingErrors.Count == 0 && Sales.Any(s => s.Status != SaleRowStatus.Error);
}

/// <summary>Parte del importe de ingreso de un comprobante (una línea por <see cref="Cuenta"/> de la plantilla).</summary>
/// <param name="Cuenta">Cuenta contable de ingreso.</param>
/// <param name="CentroCosto">Centro de costo de la línea (si viene en el comprobante).</param>
/// <param name="Presupuesto">Código de presupuesto de la línea.</param>
/// <param name="Importe">Importe de la parte.</param>
/// <param name="Glosa">Glosa de la línea; si está vacía, se usa la de la cabecera del comprobante.</param>
public sealed record SaleIncomePart(string Cuenta, string CentroCosto, string Presupuesto, decimal Importe, string Glosa = "");
