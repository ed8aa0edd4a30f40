/*
 * Describes each logical sales field for the mapping assistant and help, and defines the saved
 * template that pairs a field-to-column mapping with accounting defaults. The catalog is a fixed
 * list of 24 entries, six of them marked required: emission date, document type, number, customer
 * RUC/DNI, currency and IGV. Every template property has an initializer default, which a new
 * template starts with.
 */
using System.Collections.Generic;

namespace Solvedex.Application.Utilities.SalesImport;

/// <summary>Descripción de cada campo lógico: para el asistente de mapeo y la ayuda.</summary>
public sealed record SalesFieldInfo(SalesField Field, string Label, bool Required, string Hint);

public static class SalesFieldCatalog
{
    /// <summary>
    /// Built once by the static initializer and shared by every caller. Entry order here is
    /// independent of the auto-mapper's synonym order, which is what decides which field claims a
    /// header first.
    /// </summary>
    public static IReadOnlyList<SalesFieldInfo> All { get; } =
    [
        new(SalesField.Fecha, "Fecha de emisión", true, "Fecha del comprobante (también se usa como fecha del voucher)."),
        new(SalesField.TipoDoc, "Tipo de documento", true, "01 factura, 03 boleta, 07 nota de crédito, 08 nota de débito (acepta también el nombre)."),
        new(SalesField.Serie, "Serie", false, "Solo si la serie viene en una columna separada del número."),
        new(SalesField.Numero, "Número (o Serie-Número)", true, "Ej. F001-98. Si la serie viene aparte, asígnala en \"Serie\"."),
        new(SalesField.Ruc, "RUC / DNI del cliente", true, "Documento de identidad del cliente."),
        new(SalesField.RazonSocial, "Razón social", false, "Si no viene, se toma de FENRINO o de la consulta RUC/DNI."),
        new(SalesField.Moneda, "Moneda", true, "S / PEN / Soles o D / USD / Dólares."),
        new(SalesField.TipoCambio, "Tipo de cambio", false, "Si falta en dólares, se toma del tipo de cambio de FENRINO."),
        new(SalesField.Gravada, "Base imponible (gravada)", false, "Si no viene, se calcula como Total − IGV − demás importes."),
        new(SalesField.Exportacion, "Valor de exportación", false, ""),
        new(SalesField.Inafecta, "Inafecto", false, ""),
        new(SalesField.Exonerada, "Exonerado", false, ""),
        new(SalesField.Isc, "ISC", false, ""),
        new(SalesField.Igv, "IGV", true, ""),
        new(SalesField.OtrosTributos, "Otros tributos", false, ""),
        new(SalesField.ImpuestoBolsa, "Impuesto a la bolsa (ICBPER)", false, ""),
        new(SalesField.Total, "Importe total", false, "Se usa para detectar anulados (total 0) y para cuadrar importes."),
        new(SalesField.Glosa, "Glosa / descripción", false, "Si no viene, se usa la glosa por defecto de la plantilla."),
        new(SalesField.FechaVencimiento, "Fecha de vencimiento", false, "Si no viene, se usa la fecha de emisión."),
        new(SalesField.RefTipoDoc, "Doc. referencia: tipo", false, "Para notas de crédito/débito."),
        new(SalesField.RefNumero, "Doc. referencia: número", false, "Para notas de crédito/débito."),
        new(SalesField.RefFecha, "Doc. referencia: fecha", false, "Para notas de crédito/débito."),
        new(SalesField.Estado, "Estado", false, "Si contiene \"ANUL\", el comprobante se carga como anulado."),
        new(SalesField.CentroCosto, "Centro de costo", false, ""),
    ];
}

/// <summary>Plantilla de mapeo + configuración contable. Se guarda como JSON.</summary>
public sealed class SalesImportTemplate
{
    /// <summary>
    /// Default name given to every new template.
    /// </summary>
    public string Name { get; set; } = "Nueva plantilla";

    /// <summary>Campo lógico → nombre de columna del origen.</summary>
    public Dictionary<SalesField, string> Mappings { get; set; } = new();

    /// <summary>
    /// Defaults apply to new templates and to saved JSON lacking the property; account codes are
    /// compared against FenrinoSalesLookups.Accounts.
    /// </summary>
    public string Origen { get; set; } = "02";
    public string CuentaIngreso { get; set; } = "70121";
    /// <summary>
    /// Starts empty, unlike the general income account, so no account code is supplied for export
    /// sales until the user sets one.
    /// </summary>
    public string CuentaIngresoExportacion { get; set; } = "";
    public string CuentaIgv { get; set; } = "40111";
    /// <summary>
    /// Also starts empty, while the IGV account above it comes with a default code.
    /// </summary>
    public string CuentaOtrosTributos { get; set; } = "";

    /// <summary>Cuenta de cobranza por moneda. La cuenta exacta de cada cliente se toma de FENRINO cuando existe.</summary>
    public string CuentaPorCobrarSoles { get; set; } = "12121";
    public string CuentaPorCobrarDolares { get; set; } = "12122";

    /// <summary>
    /// The Glosa field's hint points users to this value for rows that bring no gloss; it defaults
    /// to VENTA.
    /// </summary>
    public string GlosaPorDefecto { get; set; } = "VENTA";
    /// <summary>
    /// First voucher number of the run. The setter applies no bounds, so whatever int the JSON
    /// holds is kept as is, zero or negative included.
    /// </summary>
    public int NumeroVoucherInicial { get; set; } = 1;
}
