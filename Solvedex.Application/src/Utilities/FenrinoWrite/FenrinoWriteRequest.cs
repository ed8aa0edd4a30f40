namespace Solvedex.Application.Utilities.FenrinoWrite;

/// <summary>
/// Un voucher (el «Comprobante» de Fenrino) con sus líneas.
/// </summary>
public sealed class FenrinoVoucherToWrite
{
    public DateTime Fecha { get; set; }
    public string Key { get; set; } = string.Empty;
    public string Origen { get; set; } = string.Empty;
    public string Mes { get; set; } = string.Empty;
    /// <summary>
    /// Has no setter, so lines are added to the existing list.
    /// </summary>
    public List<FenrinoLineToWrite> Lines { get; } = [];
}

/// <summary>
/// Una línea de voucher, con las columnas que Fenrino lleva además del debe y el haber.
/// </summary>
public sealed class FenrinoLineToWrite
{
    public string Cuenta { get; set; } = string.Empty;
    public decimal Debe { get; set; }
    public decimal Haber { get; set; }
    public string Glosa { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "S" with an exchange rate of 1; change TipoCambio together with Moneda.
    /// </summary>
    public string Moneda { get; set; } = "S";
    public decimal TipoCambio { get; set; } = 1m;

    /// <summary>Fecha del documento de la línea.</summary>
    public DateTime? FechaDoc { get; set; }

    public string Doc { get; set; } = "00";
    public string Numero { get; set; } = string.Empty;
    public string Rut { get; set; } = string.Empty;
    public string CentroCosto { get; set; } = string.Empty;
    public string Presupuesto { get; set; } = string.Empty;
    public string FlujoEfectivo { get; set; } = string.Empty;
    public string MedioPago { get; set; } = string.Empty;
    public string Libro { get; set; } = string.Empty;

    /// <summary>Fecha de vencimiento del documento.</summary>
    public DateTime? FechaVencimiento { get; set; }

    public decimal Igv { get; set; }

    public string RefDoc { get; set; } = string.Empty;

    public string RefNumero { get; set; } = string.Empty;

    /// <summary>Fecha del documento de referencia.</summary>
    public DateTime? RefFecha { get; set; }

    /// <summary>
    /// A fixed length of 10 with no setter; fill it by index instead of assigning a new array.
    /// </summary>
    public decimal[] Netos { get; } = new decimal[10];

    public string DetraccionNumero { get; set; } = string.Empty;
    public string LibroSerie { get; set; } = string.Empty;
}

/// <summary>La petición entera: vouchers, terceros a crear y regla de duplicados.</summary>
public sealed class FenrinoWriteRequest
{
    public IReadOnlyList<FenrinoVoucherToWrite> Vouchers { get; init; } = [];
    public IReadOnlyList<FenrinoPartyToCreate> Parties { get; init; } = [];
    /// <summary>
    /// Used when no rule is given.
    /// </summary>
    public FenrinoDuplicateRule DuplicateRule { get; init; } = FenrinoDuplicateRule.SameLines;
    public bool AcknowledgedOpenElsewhere { get; init; }
    public string Description { get; init; } = string.Empty;
}
