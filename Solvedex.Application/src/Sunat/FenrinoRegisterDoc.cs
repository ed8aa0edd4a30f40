using System;

namespace Solvedex.Application.Sunat;

/// <summary>
/// Documento del registro de ventas/compras de Fenrino con sus montos calculados a
/// partir de las cuentas contables de sus asientos del período.
/// </summary>
public sealed class FenrinoRegisterDoc
{
    public DateTime? FechaDoc { get; set; }

    /// <summary>Mes del asiento del documento — "yyyyMM"; string.Empty si no se conoce.</summary>
    public string Mesv { get; set; } = string.Empty;
    /// <summary>
    /// Origen and Voucher identify the accounting entry the document came from, not the document
    /// itself.
    /// </summary>
    public string Origen { get; set; } = string.Empty;
    public string Voucher { get; set; } = string.Empty;
    public string TipoDoc { get; set; } = string.Empty;
    public string NumeroRaw { get; set; } = string.Empty;
    public string Serie { get; set; } = string.Empty;
    public string Numero { get; set; } = string.Empty;
    /// <summary>
    /// Holds the counterparty's identity document number, compared against NroDocIdentidad in the
    /// proposal.
    /// </summary>
    public string Rut { get; set; } = string.Empty;
    public string RazonSocial { get; set; } = string.Empty;
    public string NotaTotal { get; set; } = string.Empty;
    public string Moneda { get; set; } = string.Empty;
    public string RefTipo { get; set; } = string.Empty;
    public string RefNumero { get; set; } = string.Empty;

    /// <summary>
    /// Monto IGV del documento, para comparar contra <c>SireProposalRow.Igv</c>.
    /// </summary>
    public decimal Igv { get; set; }

    /// <summary>
    /// Total del documento.
    /// </summary>
    public decimal Total { get; set; }

    /// <summary>
    /// True si <see cref="Total"/> viene leído directamente de la cuenta de total del documento.
    /// </summary>
    public bool TotalFromAccountLine { get; set; }

    /// <summary>
    /// Base gravada del documento; <c>null</c> significa que no hay montos calculados
    /// para este documento.
    /// </summary>
    public decimal? BaseGravada { get; set; }
    /// <summary>
    /// Not nullable, unlike SireProposalRow.TipoCambio, so a missing rate reads as zero here.
    /// </summary>
    public decimal TipoCambio { get; set; }
    public DateTime? FechaVencimiento { get; set; }

    /// <summary>
    /// Fecha del documento original referenciado por una nota de crédito/débito.
    /// Nulo para documentos que no son una nota de modificación.
    /// </summary>
    public DateTime? RefFecha { get; set; }

    /// <summary>
    /// Cantidad de cuentas distintas encontradas en los asientos del documento.
    /// </summary>
    public int CuentasDistintas { get; set; }
    /// <summary>
    /// These fields describe the entry lines; when lines differ, CuentasDistintas shows how many
    /// accounts were involved.
    /// </summary>
    public string Glosa { get; set; } = string.Empty;
    public string Cuenta { get; set; } = string.Empty;
    public string CentroCosto { get; set; } = string.Empty;
    public string Presupuesto { get; set; } = string.Empty;

    /// <summary>
    /// Falls back to "PEN" when NormalizeCurrency returns null or an empty string, so this value is
    /// never empty.
    /// </summary>
    public string MonedaIso => SireComparer.NormalizeCurrency(Moneda) is { Length: > 0 } m ? m : "PEN";
    /// <summary>
    /// When there is no serie, the unsplit number is used as it stands, so documents lacking a
    /// split still have a number to show.
    /// </summary>
    public string NumeroCompleto => Serie.Length > 0 ? $"{Serie}-{Numero}" : NumeroRaw;
}
