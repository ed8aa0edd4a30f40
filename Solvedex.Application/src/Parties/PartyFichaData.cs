/*
 * Defines the data shown on a party's 360 profile sheet. PartyFichaOptions chooses which sections
 * are filled, and AnySelected reports whether at least one is on. PartyFichaDoc is one receivable
 * or payable document, and PartyFichaMonth holds one month of register totals. PartyFichaData
 * gathers the sheet's tax profile, bank accounts, accounting accounts, open documents and register
 * documents.
 */
using Solvedex.Application.Sunat;

namespace Solvedex.Application.Parties;

/// <summary>
/// Opciones de la ficha 360: qué secciones se incluyen y el ejercicio a consultar.
/// </summary>
public sealed class PartyFichaOptions
{
    public bool Generales { get; set; } = true;

    public bool Tributarios { get; set; } = true;

    public bool Bancos { get; set; } = true;

    public bool Contables { get; set; } = true;

    /// <summary>
    /// The sections from here down start unchecked, so by default only the four sections above are
    /// included.
    /// </summary>
    public bool Cxc { get; set; }

    public bool Cxp { get; set; }

    public bool ResumenVentas { get; set; }

    public bool ResumenCompras { get; set; }

    public bool DetalleVentas { get; set; }

    public bool DetalleCompras { get; set; }

    public bool AnySelected =>
        Generales || Tributarios || Bancos || Contables ||
        Cxc || Cxp || ResumenVentas || ResumenCompras || DetalleVentas || DetalleCompras;
}

/// <summary>
/// Un documento de CxC o CxP: cobro o pago específico que el usuario revisa y reclama.
/// </summary>
public sealed class PartyFichaDoc
{
    public string Tipo { get; init; } = string.Empty;

    public string Numero { get; init; } = string.Empty;

    public DateTime? Fecha { get; init; }

    public DateTime? Vencimiento { get; init; }

    public decimal Total { get; init; }

    public decimal Saldo { get; init; }

    public string Moneda { get; init; } = "PEN";

    public string Glosa { get; init; } = string.Empty;

    /// <summary>
    /// Counts whole days past due using dates only, ignoring the time of day. No due date, or a due
    /// date on or after hoy, gives 0. Example: due on the 3rd and hoy is the 10th gives 7.
    /// </summary>
    public int DiasVencido(DateTime hoy)
    {
        if (Vencimiento is not { } v || v.Date >= hoy.Date) return 0;
        return (hoy.Date - v.Date).Days;
    }
}

/// <summary>
/// Totales de una línea del Libro (ventas o compras) en un mes del ejercicio.
/// </summary>
public sealed class PartyFichaMonth
{
    public int Mes { get; init; }

    public int Cantidad { get; init; }

    public decimal Base { get; init; }

    public decimal Igv { get; init; }

    public decimal Total { get; init; }

    public string Moneda { get; init; } = "PEN";

    public string MesTexto
    {
        get
        {
            // Months outside 1 to 12 show "Sin mes" and never reach GetMonthName.
            if (Mes < 1 || Mes > 12) return "Sin mes";
            var raw = System.Globalization.CultureInfo.GetCultureInfo("es-PE").DateTimeFormat.GetMonthName(Mes);
            // Uppercases only the first letter with es-PE casing, so "marzo" becomes "Marzo". An
            // empty name falls back to the month number written in invariant digits.
            return string.IsNullOrEmpty(raw)
                ? Mes.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : char.ToUpper(raw[0], System.Globalization.CultureInfo.GetCultureInfo("es-PE")) + raw[1..];
        }
    }
}

/// <summary>
/// Ficha 360 completa del tercero: todo lo de él en un solo objeto.
/// </summary>
public sealed class PartyFichaData
{
    public int Ejercicio { get; init; }

    public string Rut { get; init; } = string.Empty;

    public string RazonSocial { get; init; } = string.Empty;

    public string Tipo { get; init; } = string.Empty;

    public string TipoDocumento { get; init; } = string.Empty;

    public string Direccion { get; init; } = string.Empty;

    public string Telefono { get; init; } = string.Empty;

    public string Ciudad { get; init; } = string.Empty;

    /// <summary>
    /// This is null when no tax profile was loaded. The list properties below default to empty
    /// arrays instead.
    /// </summary>
    public PartyTaxProfileDto? Tributario { get; init; }

    public IReadOnlyList<PartyBankAccountDto> Bancos { get; init; } = Array.Empty<PartyBankAccountDto>();

    public IReadOnlyList<PartyAccountingAccountDto> Contables { get; init; } = Array.Empty<PartyAccountingAccountDto>();

    public IReadOnlyList<PartyFichaDoc> Cxc { get; init; } = Array.Empty<PartyFichaDoc>();

    public IReadOnlyList<PartyFichaDoc> Cxp { get; init; } = Array.Empty<PartyFichaDoc>();

    public IReadOnlyList<FenrinoRegisterDoc> Ventas { get; init; } = Array.Empty<FenrinoRegisterDoc>();

    public IReadOnlyList<FenrinoRegisterDoc> Compras { get; init; } = Array.Empty<FenrinoRegisterDoc>();

    public string Codigo { get; init; } = string.Empty;

    public string Sunat { get; init; } = string.Empty;

    public string AvisoRegistro { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to the local time at which the object is built, unless the initializer sets it.
    /// </summary>
    public DateTime Generada { get; init; } = DateTime.Now;
}
