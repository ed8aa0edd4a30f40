using Solvedex.Application.Parties;

namespace Solvedex.Application.Sunat;

/// <summary>
/// Qué tal casa una detracción de FENRINO con la consulta de SUNAT (ver
/// <see cref="DetraccionComparer"/>). El valor 0 es "sin comparar".
/// </summary>
public enum DetraccionMatchStatus
{
    Ok = 1,
    Difiere,
    FaltaEnFenrino,
    NoEstaEnSunat,

    Coincide = Ok,
    ConDiferencia = Difiere,
    Mismatch = Difiere,
    FaltanEnFenrino = FaltaEnFenrino,
    MissingInFenrino = FaltaEnFenrino,
    MissingInSunat = NoEstaEnSunat,
}

/// <summary>Un comprobante de FENRINO con detracción (o un depósito de SUNAT que no está en FENRINO).</summary>
public sealed class FenrinoDetraccionDoc
{
    public string Mesv { get; init; } = string.Empty;
    public string Origen { get; init; } = string.Empty;
    public string Voucher { get; init; } = string.Empty;
    public string TipoDoc { get; init; } = string.Empty;
    public string Serie { get; init; } = string.Empty;
    public string Numero { get; init; } = string.Empty;

    /// <summary>Número crudo del comprobante; se muestra cuando no hay serie.</summary>
    public string NumeroRaw { get; init; } = string.Empty;

    public string Rut { get; init; } = string.Empty;
    public string RazonSocial { get; init; } = string.Empty;
    public DateTime? FechaDoc { get; init; }
    public string Moneda { get; init; } = string.Empty;
    public decimal Total { get; init; }
    public decimal Igv { get; init; }
    public decimal TipoCambio { get; init; }

    /// <summary>Constancia de depósito registrada en FENRINO.</summary>
    public string Constancia { get; init; } = string.Empty;
    public DateTime? FechaConstancia { get; init; }
    public bool HasConstancia => Constancia.Trim().Length > 0;

    /// <summary>Sin constancia, en soles y por más de S/ 700: revisar si está sujeta.</summary>
    public bool NeedsReview { get; init; }

    /// <summary>Fila que solo está en SUNAT (no hay comprobante de FENRINO).</summary>
    public bool OnlyInSunat { get; init; }

    /// <summary>En una fila solo de SUNAT: se supo si es compra o venta.</summary>
    public bool SunatLadoConocido { get; init; }

    public DetraccionMatchStatus Status { get; set; }
    public string Nota { get; set; } = string.Empty;
    public string SunatConstancia { get; set; } = string.Empty;
    public DateTime? SunatFechaPago { get; set; }
    public decimal? SunatMonto { get; set; }
    public string SunatPeriodo { get; set; } = string.Empty;

    /// <summary>Origen y voucher unidos por un guion, por ejemplo "05-000123".</summary>
    public string VoucherDisplay => OnlyInSunat ? string.Empty : Origen + "-" + Voucher;

    /// <summary>Serie-número; sin serie, el número crudo.</summary>
    public string DocumentoDisplay => Serie.Length > 0 ? Serie + "-" + Numero : NumeroRaw;

    public string StatusDisplay => Status switch
    {
        DetraccionMatchStatus.Ok => "Coincide",
        DetraccionMatchStatus.Difiere => "Con diferencia",
        DetraccionMatchStatus.FaltaEnFenrino => "Falta en FENRINO",
        DetraccionMatchStatus.NoEstaEnSunat => "No está en SUNAT",
        _ => string.Empty
    };
}

/// <summary>Detracciones del mes: las de FENRINO y, si ya se bajó, el cruce con SUNAT.</summary>
public sealed class DetraccionListResult
{
    public bool Succeeded { get; init; }
    public string Message { get; init; } = string.Empty;
    public bool FenrinoAvailable { get; init; }

    /// <summary>Ya se bajaron los depósitos de SUNAT del periodo.</summary>
    public bool SunatLoaded { get; init; }

    public IReadOnlyList<FenrinoDetraccionDoc> Rows { get; init; } = Array.Empty<FenrinoDetraccionDoc>();
}

/// <summary>Código de bien o servicio sujeto a detracción y su porcentaje.</summary>
public sealed record DetraccionTasa(string Codigo, string Descripcion, decimal Porcentaje)
{
    public override string ToString() => $"{Codigo} · {Descripcion} ({Porcentaje:0.##} %)";
}

/// <summary>La tabla de detracciones (la misma del catálogo de proveedores).</summary>
public static class DetraccionTasas
{
    public static IReadOnlyList<DetraccionTasa> Default { get; } = PartyProfileTexts.DetraccionOptions
        .Select(o => new DetraccionTasa(o.Code, o.Description, o.Percent))
        .ToList();

    /// <summary>La tasa del código (con o sin ceros a la izquierda); null si no está en la tabla.</summary>
    public static DetraccionTasa? Find(string? codigo)
    {
        var c = (codigo ?? string.Empty).Trim();
        if (c.Length == 0) return null;
        c = c.PadLeft(3, '0');
        return Default.FirstOrDefault(t => t.Codigo == c);
    }
}

/// <summary>Situación de una compra con detracción.</summary>
public enum DetraccionCompraEstado
{
    Vencida,
    VencePronto,
    FaltaDato,
    PorDepositar,
    Depositada,
    NoCorresponde,
    // Vence hoy.
    HoyVence,
    // El depósito ya figura en la cuenta del Banco de la Nación.
    EnCuentaBn,

    PagadaBn = Depositada,
    Pendiente = PorDepositar,
    Atiende = VencePronto,
    PorVencer = VencePronto,
    ConMonto = VencePronto,
    SinCodigo = FaltaDato,
    SinDetraccion = NoCorresponde,
}

/// <summary>Una compra sujeta a detracción, lista para depositar o ya depositada.</summary>
public sealed class DetraccionCompraItem
{
    public SireProposalRow Row { get; init; } = new();
    public string Clave { get; init; } = string.Empty;
    public string Documento { get; init; } = string.Empty;
    public string Proveedor { get; init; } = string.Empty;
    public string Ruc { get; init; } = string.Empty;
    public DateTime? Fecha { get; init; }
    public decimal TotalSoles { get; init; }
    public string TotalTexto { get; init; } = string.Empty;
    public string Codigo { get; init; } = string.Empty;
    public bool CodigoDelXml { get; init; }
    public bool CodigoDelProveedor { get; init; }
    public bool CuentaDelXml { get; init; }
    public string CodigoTexto { get; init; } = string.Empty;
    public decimal? Porcentaje { get; init; }

    /// <summary>De dónde salió el monto: "del XML", "del proveedor" o "de la tabla".</summary>
    public string Origen { get; init; } = string.Empty;

    public decimal? Monto { get; init; }
    public string CuentaBn { get; init; } = string.Empty;
    public DateTime Plazo { get; init; }
    public string Constancia { get; init; } = string.Empty;
    public DateTime? FechaConstancia { get; init; }

    /// <summary>"FENRINO", "SUNAT" o vacío.</summary>
    public string ConstanciaOrigen { get; init; } = string.Empty;

    /// <summary>La constancia vino de SUNAT y falta grabarla en el voucher de FENRINO.</summary>
    public bool ConstanciaPorGrabar { get; init; }

    public string FenrinoMes { get; init; } = string.Empty;
    public string FenrinoOrigen { get; init; } = string.Empty;
    public string FenrinoVoucher { get; init; } = string.Empty;
    public string FenrinoRut { get; init; } = string.Empty;
    public string FenrinoDoc { get; init; } = string.Empty;
    public string FenrinoNumero { get; init; } = string.Empty;

    public DetraccionCompraEstado Estado { get; init; }
    public string EstadoTexto { get; init; } = string.Empty;
    public string QueHacer { get; init; } = string.Empty;

    /// <summary>La compra ya está registrada en FENRINO.</summary>
    public bool EnFenrino => FenrinoVoucher.Length > 0;

    /// <summary>Tiene monto, cuenta del Banco de la Nación y aún no se deposita.</summary>
    public bool PuedeDepositar =>
        Estado is DetraccionCompraEstado.PorDepositar or DetraccionCompraEstado.VencePronto or DetraccionCompraEstado.Vencida
        && Monto is > 0 && CuentaBn.Length > 0;
}

/// <summary>Situación de una venta con detracción (el cliente deposita en nuestra cuenta del BN).</summary>
public enum DetraccionVentaEstado
{
    Pendiente,
    SinDeposito,
    Depositada,
    Listo,
    NoCorresponde,
    SinCodigo,
    SinCodigoBd,
    SinCuenta,
}

/// <summary>Una venta sujeta a detracción y su depósito.</summary>
public sealed class DetraccionVentaItem
{
    public SireProposalRow Row { get; init; } = new();
    public string Clave { get; init; } = string.Empty;
    public string Documento { get; init; } = string.Empty;
    public string Cliente { get; init; } = string.Empty;
    public string Proveedor { get; init; } = string.Empty;
    public string Ruc { get; init; } = string.Empty;
    public DateTime? Fecha { get; init; }
    public string TotalTexto { get; init; } = string.Empty;
    public string Codigo { get; init; } = string.Empty;
    public string CodigoTexto { get; init; } = string.Empty;
    public decimal? Monto { get; init; }
    public string CuentaBn { get; init; } = string.Empty;
    public string Constancia { get; init; } = string.Empty;
    public DateTime? FechaDeposito { get; init; }
    public decimal? MontoDepositado { get; init; }
    public bool ConstanciaPorGrabar { get; init; }
    public string FenrinoMes { get; init; } = string.Empty;
    public string FenrinoOrigen { get; init; } = string.Empty;
    public string FenrinoVoucher { get; init; } = string.Empty;
    public string FenrinoRut { get; init; } = string.Empty;
    public string FenrinoDoc { get; init; } = string.Empty;
    public string FenrinoNumero { get; init; } = string.Empty;
    public DetraccionVentaEstado Estado { get; init; }
    public string EstadoTexto { get; init; } = string.Empty;
    public string QueHacer { get; init; } = string.Empty;

    /// <summary>La venta ya está registrada en FENRINO.</summary>
    public bool EnFenrino => FenrinoVoucher.Length > 0;
}
