using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Solvedex.Application.Sunat;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Una fila del reporte de detracciones (solo en memoria). Guarda la fila entera
/// del reporte (<see cref="Item"/>). Un cambio en el código o en la cuenta avisa al padre.
/// </summary>
public sealed partial class DetraccionCompraRow : ObservableObject
{
    private readonly Action<DetraccionCompraRow> _codigoChanged;
    private readonly Action<DetraccionCompraRow> _cuentaChanged;
    private bool _loading;

    [ObservableProperty] private bool isSelected;

    public DetraccionCompraRow(
        DetraccionCompraItem item,
        Action<DetraccionCompraRow> codigoChanged,
        Action<DetraccionCompraRow> cuentaChanged)
    {
        _codigoChanged = codigoChanged;
        _cuentaChanged = cuentaChanged;
        // Both callbacks must be set before this call, because Update sets properties whose change
        // handlers use them.
        Update(item);
    }

    /// <summary>
    /// Lote en que está la detracción; al cambiar se actualiza <see cref="QueHacer"/>.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(QueHacer))]
    private string enLote = string.Empty;

    [ObservableProperty] private string cuentaBn = string.Empty;

    [ObservableProperty] private string cuentaAsiento = string.Empty;

    public IReadOnlyList<DetraccionTasa> Tasas => DetraccionTasas.Default;

    public DetraccionCompraItem Item { get; private set; } = new();

    /// <summary>Tasa/código SUNAT elegido.</summary>
    [ObservableProperty]
    private DetraccionTasa? codigoElegido;

    /// <summary>Vuelve a llenar la fila con lo que acaba de evaluarse o guardarse.</summary>
    public void Update(DetraccionCompraItem item)
    {
        // While loading, the change handlers for the code and the account see the flag set and do
        // not notify the parent, so refilling a row never looks like a user edit.
        _loading = true;
        Item = item;
        CodigoElegido = DetraccionTasas.Find(item.Codigo);
        CuentaBn = item.CuentaBn;
        _loading = false;
        // An empty property name raises change notification for every property, because the
        // computed texts all read Item and have no notifications of their own.
        OnPropertyChanged(string.Empty);
    }

    public string Documento => Item.Documento;

    public string FechaTexto =>
        Item.Fecha?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? string.Empty;

    public string Proveedor => Item.Proveedor;

    public string Ruc => Item.Ruc;

    public string TotalTexto => Item.TotalTexto;

    /// <summary>
    /// The code cannot be picked when it came from the XML or the deposit is already paid.
    /// </summary>
    public bool PuedeElegirCodigo =>
        !Item.CodigoDelXml && Item.Estado is not DetraccionCompraEstado.PagadaBn;

    public string CodigoTexto => Item.CodigoTexto;

    public string TasaTexto =>
        Item.Porcentaje is { } p
            ? $"{p.ToString("0.##", CultureInfo.InvariantCulture)} % · {Item.Origen}".TrimEnd(' ', '·')
            : string.Empty;

    public string MontoTexto =>
        Item.Monto is { } m ? "S/ " + m.ToString("N0", CultureInfo.InvariantCulture) : "—";

    public string EstadoTexto => Item.EstadoTexto;

    public string ConstanciaTexto => Item.Constancia.Length > 0 ? Item.Constancia : "—";

    public string ConstanciaDetalle =>
        Item.Constancia.Length > 0
            ? (Item.FechaConstancia is { } f
                  ? f.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " · "
                  : string.Empty) +
              "según " + Item.ConstanciaOrigen
            : string.Empty;

    /// <summary>
    /// Si la detracción está en un lote y aún no se deposita, indica bajar la constancia;
    /// si no, lo que diga el reporte.
    /// </summary>
    public string QueHacer =>
        EnLote.Length > 0 &&
        Item.Estado is DetraccionCompraEstado.Pendiente
            or DetraccionCompraEstado.Atiende
            or DetraccionCompraEstado.Vencida
            ? "En el lote " + EnLote + ": bajar la constancia"
            : Item.QueHacer;

    public bool PuedeDepositar => Item.PuedeDepositar;

    public bool PuedeEditarCuenta =>
        !Item.CuentaDelXml && Item.Estado is not (DetraccionCompraEstado.PagadaBn or DetraccionCompraEstado.EnCuentaBn);

    public string CuentaAyuda =>
        Item.CuentaDelXml
            ? "Del XML del proveedor"
            : Item.CuentaBn.Length > 0
                ? "Registrada en Clientes y Proveedores"
                : "Escribe la cuenta de detracciones del proveedor (11 dígitos)";

    public string FenrinoTexto =>
        !Item.EnFenrino ? "No está" : $"{Item.FenrinoMes}-{Item.FenrinoOrigen}-{Item.FenrinoVoucher}";

    /// <summary>
    /// Si la detracción se depositó después de su fecha límite, el IGV de la compra
    /// recién da crédito fiscal en el mes del depósito.
    /// </summary>
    public string CreditoFiscalAviso
    {
        get
        {
            // Only the dates are compared, so a deposit later on the deadline day itself still
            // counts as on time.
            if (Item.FechaConstancia is { } baja && baja.Date > Item.Plazo.Date)
            {
                // The month name comes from the es-PE culture so the warning reads in Spanish,
                // whatever the machine's culture is.
                var mes = CultureInfo.GetCultureInfo("es-PE").DateTimeFormat.GetMonthName(baja.Month);
                return $"Depositada tarde ({baja.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)}): "
                     + $"el IGV de esta compra da crédito fiscal recién en {mes} {baja.Year}, no en el mes de la compra.";
            }

            // This is checked after the late-deposit case, so a row with a late proof date shows
            // the month of the deposit and not this message.
            if (Item.Estado == DetraccionCompraEstado.Vencida)
                return "Vencida sin depositar: el IGV de esta compra no da crédito fiscal hasta el mes en que deposites la detracción.";

            return string.Empty;
        }
    }
    public bool HasCreditoFiscalAviso => CreditoFiscalAviso.Length > 0;

    /// <summary>late | soon | ok | quiet | normal.</summary>
    public string Tono =>
        Item.Estado switch
        {
            DetraccionCompraEstado.Vencida => "late",
            DetraccionCompraEstado.Atiende => "soon",
            DetraccionCompraEstado.PagadaBn => "ok",
            DetraccionCompraEstado.EnCuentaBn => "quiet",
            DetraccionCompraEstado.HoyVence => "soon",
            _ => "normal",
        };

    partial void OnCodigoElegidoChanged(DetraccionTasa? value)
    {
        // A null choice, or picking the code the row already has, does not notify the parent.
        if (!_loading && value is not null && value.Codigo != Item.Codigo)
            _codigoChanged(this);
    }

    partial void OnCuentaBnChanged(string value)
    {
        // The typed value is trimmed before comparing, so added spaces alone do not notify the
        // parent; the stored Item value is compared as it is.
        if (!_loading && value.Trim() != Item.CuentaBn)
            _cuentaChanged(this);
    }
}
