using System;
using System.Collections.Generic;

namespace Solvedex.Application.Sunat;

/// <summary>
/// Defaults contables inyectados a <see cref="ComprobantePayloadBuilder"/> desde FenriNo.
/// Mientras FenriNo no entregue el delta, este record se ensambla in-process consultando
/// la BD local del CFM. Cuando llegue FenriNo, solo se construye desde su payload de entrada.
/// </summary>
public sealed record FenrinoAppDefaults
{
    /// <summary>
    /// True cuando los defaults vienen del payload FenriNo.
    /// False cuando son los fallbacks constantes del record (modo
    /// contabilidad normal sin FenriNo o sin payload de entrada).
    /// </summary>
    public bool FromFenrino { get; init; } = false;

    /// <summary>
    /// DefaultCodigo para el lookup de tipo-compra. "01" = Factura — el tipo mas tipico en compras.
    /// Para ventas el default es "02" = Boleta.
    /// </summary>
    public string OrigenCompras { get; init; } = "01";

    /// <summary>
    /// Sales origin defaults to "02", unlike purchases which default to "01"; each module keeps its
    /// own default, so changing one does not change the other.
    /// </summary>
    public string OrigenVentas { get; init; } = "02";

    /// <summary>
    /// Cuenta contable del IGV en compras. <c>40111</c> es la subcuenta generica del IGV.
    /// </summary>
    public string CuentaIgvCompras { get; init; } = "40111";

    /// <summary>
    /// IGV debito fiscal en ventas. Usualmente igual a la cuenta de IGV compras
    /// (PCGE no maneja cuentas separadas para debito/credito) salvo planes que usan
    /// otra estructura — el operador lo configura.
    /// </summary>
    public string CuentaIgvVentas { get; init; } = "40111";

    /// <summary>
    /// Cuentas hermanas del plan de cuentas por moneda. Los defaults (42121 PEN,
    /// 42122 USD, 12121 PEN, 12122 USD) son los nombres canonicos del PCGE; algun
    /// catalogo FenriNo puede diferir y el operador lo confirma.
    /// </summary>
    public string CuentaPorPagarSoles { get; init; } = "42121";
    /// <summary>
    /// The USD payable sibling. Each currency pair must be set together, so a document lands in the
    /// account matching its currency.
    /// </summary>
    public string CuentaPorPagarDolares { get; init; } = "42122";
    /// <summary>
    /// Receivable counterpart for sales in soles; like the payables, its pair is chosen by the
    /// document currency.
    /// </summary>
    public string CuentaPorCobrarSoles { get; init; } = "12121";
    /// <summary>
    /// Receivable in dollars; the default differs from the soles account only in the last digit,
    /// following the same pattern as 42121/42122.
    /// </summary>
    public string CuentaPorCobrarDolares { get; init; } = "12122";

    /// <summary>
    /// Cuenta para los "otros cargos" y "otros tributos" del comprobante. Default vacio.
    /// </summary>
    public string CuentaOtrosTributos { get; init; } = "";

    /// <summary>
    /// Cuenta contable para el ICBPER (Impuesto al Consumo de Bolsas Plastico,
    /// Ley 31045). Default vacio.
    /// </summary>
    public string CuentaIcbper { get; init; } = "";

    /// <summary>
    /// Cuentas contables de "Ventas", "Compra" y "Honorario". Defaults vacios.
    /// </summary>
    public string CuentaVentas { get; init; } = "";
    /// <summary>
    /// An empty string means no account is configured; callers must treat "" as unset rather than
    /// as a valid code.
    /// </summary>
    public string CuentaCompras { get; init; } = "";
    /// <summary>
    /// Empty by default, like the sales and purchase accounts; init-only, so it can only be set
    /// when the record is built.
    /// </summary>
    public string CuentaHonorario { get; init; } = "";

    /// <summary>
    /// Cuentas FENRINO para los impuestos de honorarios y de retencion. Defaults vacios.
    /// </summary>
    public string CuentaImpHonorarios { get; init; } = "";
    /// <summary>
    /// Empty by default; the honorarium and withholding tax accounts are independent and may be
    /// configured separately.
    /// </summary>
    public string CuentaImpRetencion { get; init; } = "";

    /// <summary>
    /// Cuenta FENRINO para el bloque de percepcion IGV. Default vacio.
    /// </summary>
    public string CuentaPercepcion { get; init; } = "";

    /// <summary>
    /// Cuentas de "Por Pagar" para comprobantes de Honorarios (RHE). Defaults vacios.
    /// </summary>
    public string CuentaHonorariosPorPagarSoles { get; init; } = "";
    /// <summary>
    /// Dollar counterpart of the honorarium payable; it stays empty unless supplied, even when the
    /// soles account is set.
    /// </summary>
    public string CuentaHonorariosPorPagarDolares { get; init; } = "";

    /// <summary>
    /// Origen de transaccion del destino por documento: honorarios, pagos y cobranzas.
    /// </summary>
    public string OrigenHonorarios { get; init; } = "03";
    /// <summary>
    /// Payments and collections use distinct origins ("12" and "13"), so the codes keep the two
    /// flows apart in the voucher.
    /// </summary>
    public string OrigenPagos { get; init; } = "12";
    /// <summary>
    /// These origin codes are the same kind of key used in Origenes, where the codes can be matched
    /// to their descriptions.
    /// </summary>
    public string OrigenCobranzas { get; init; } = "13";

    /// <summary>
    /// Cuentas FENRINO de efectivo caja, para Soles y Dolares. Defaults vacios.
    /// </summary>
    public string CuentaPagoCajaSoles { get; init; } = "";
    /// <summary>
    /// Dollar cash account; empty means unset, the same rule as the soles cash account.
    /// </summary>
    public string CuentaPagoCajaDolares { get; init; } = "";

    /// <summary>
    /// Lookup compuesto <c>rutCliente|modulo|codMone</c> con los valores de la ultima
    /// factura del cliente en el modulo y moneda pedidos.
    /// Si el cliente no tiene historico en el modulo y moneda pedidos, no hay entrada.
    /// </summary>
    public IReadOnlyDictionary<string, FenrinoLastEntry> LastByRut { get; init; }
        = new Dictionary<string, FenrinoLastEntry>();

    /// <summary>
    /// Lookup compuesto <c>rutCliente|modulo|codMone</c> con los defaults per-cliente
    /// que el operador confirmo. Cada value es una tupla
    /// <c>(DefaultCuenta, DefaultCentroCosto)</c>. Vacio por defecto.
    /// </summary>
    public IReadOnlyDictionary<string, (string DefaultCuenta, string DefaultCentroCosto)> DefaultByRut { get; init; }
        = new Dictionary<string, (string, string)>();

    /// <summary>
    /// Cantidad de documentos del historico por cliente, para cada key
    /// <c>{rut}|{modulo}|{codMone}</c>. Vacio por defecto.
    /// </summary>
    public IReadOnlyDictionary<string, int> CountByRut { get; init; }
        = new Dictionary<string, int>();

    /// <summary>
    /// Bundle de cuentas del plan de cuentas FENRINO keyed por codigo (p.ej. "42121", "12121",
    /// "40111") con su descripcion completa. Vacio por defecto.
    /// </summary>
    public IReadOnlyDictionary<string, string> Accounts { get; init; }
        = new Dictionary<string, string>();

    /// <summary>
    /// Bundle de centros de costo keyed por codigo (p.ej. "001", "PD1") con su
    /// descripcion completa. Vacio por defecto.
    /// </summary>
    public IReadOnlyDictionary<string, string> CentrosCosto { get; init; }
        = new Dictionary<string, string>();

    /// <summary>
    /// Bundle de destinos keyed por codigo de cuenta. Vacio por defecto.
    /// </summary>
    public IReadOnlyDictionary<string, string> DestinoFijoPorCuenta { get; init; }
        = new Dictionary<string, string>();

    /// <summary>
    /// Codigos de centros de costo con destino. Vacio por defecto.
    /// </summary>
    public IReadOnlySet<string> DestinoPorCentroCosto { get; init; }
        = new HashSet<string>();

    /// <summary>
    /// Bundle de presupuestos FENRINO keyed por codigo con su descripcion completa.
    /// Vacio por defecto.
    /// </summary>
    public IReadOnlyDictionary<string, string> Presupuestos { get; init; }
        = new Dictionary<string, string>();

    /// <summary>
    /// Ultimo voucher para un modulo concreto, considerando mes y año. Keys son
    /// <c>"{modulo}-{anio}-{mes2d}"</c>, p.ej. <c>"1-2026-06"</c>.
    /// </summary>
    public IReadOnlyDictionary<string, int> LastVoucherByMes { get; init; }
        = new Dictionary<string, int>();

    /// <summary>
    /// Funcion que resuelve la tasa de cambio venta (USD->PEN) para una fecha.
    /// Devuelve null cuando no hay tasa disponible.
    /// </summary>
    public Func<DateTime, decimal?> SellRate { get; init; } = _ => null;

    /// <summary>
    /// Bundle de orígenes de transacción keyed por código (p. ej. "01", "02", "12",
    /// "13") con su descripción completa. Vacio por defecto.
    /// </summary>
    public IReadOnlyDictionary<string, string> Origenes { get; init; }
        = new Dictionary<string, string>();

}
