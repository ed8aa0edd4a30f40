using System.ComponentModel;

namespace Solvedex.Application.Sunat;

/// <summary>Cruce de un recibo por honorarios SUNAT ↔ FENRINO.</summary>
public enum HonorarioMatchStatus
{
    Match,
    Different,
    OnlyInSunat,
    OnlyInFenrino,
    /// <summary>SUNAT lo tiene anulado: no cuenta en los totales.</summary>
    CanceledInSunat,

    Matches = Match,
    DifferenceFound = Different,
    MissingInFenrino = OnlyInSunat,
    InSunatOnly = OnlyInSunat,
    MissingInSunat = OnlyInFenrino,
}

/// <summary>Un recibo por honorarios (TL = H) leído de FENRINO.</summary>
public sealed class FenrinoHonorarioDoc
{
    public string Origen { get; init; } = string.Empty;
    public string Voucher { get; init; } = string.Empty;
    public string TipoDoc { get; init; } = string.Empty;
    public string Serie { get; init; } = string.Empty;
    public string Numero { get; init; } = string.Empty;
    public string NumeroRaw { get; init; } = string.Empty;
    public string Rut { get; init; } = string.Empty;
    public string Nombre { get; init; } = string.Empty;
    public DateTime? FechaDoc { get; init; }
    public string Moneda { get; init; } = string.Empty;

    /// <summary>Bruto del recibo.</summary>
    public decimal Monto { get; init; }

    /// <summary>Retención de 4ta categoría (cuentas 4017), en positivo.</summary>
    public decimal Retencion { get; init; }

    /// <summary>Por pagar (cuentas 42/46).</summary>
    public decimal NetoPagar { get; init; }

    public string Glosa { get; init; } = string.Empty;
    public string Cuenta { get; init; } = string.Empty;
    public string CentroCosto { get; init; } = string.Empty;
    public string Presupuesto { get; init; } = string.Empty;
}

/// <summary>Recibos por honorarios del mes en FENRINO.</summary>
public sealed class HonorariosListResult
{
    public bool Succeeded { get; init; }
    public string Message { get; init; } = string.Empty;
    public IReadOnlyList<FenrinoHonorarioDoc> Rows { get; init; } = Array.Empty<FenrinoHonorarioDoc>();
}

/// <summary>
/// Fila del comparativo de honorarios: datos de SUNAT y de FENRINO del mismo recibo, y lo que el
/// usuario elige para llevarlo (cuenta, centro de costo, presupuesto, pago con caja).
/// </summary>
public sealed class HonorarioComparisonRow : INotifyPropertyChanged
{
    private string _cuenta = string.Empty;
    private string _centroCosto = string.Empty;
    private string _presupuesto = string.Empty;
    private string _cuentaToolTip = string.Empty;
    private bool _cuentaEsPropuesta;
    private bool _excluido;
    private bool _isSelected;
    private SirePagoCaja? _pagoCaja;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Una columna editable (cuenta, centro de costo o presupuesto) cambiada por el usuario.</summary>
    public event Action<HonorarioComparisonRow, string>? EditedByUser;

    public HonorarioMatchStatus Status { get; init; }

    public string StatusText => Status switch
    {
        HonorarioMatchStatus.Match => "Coincide",
        HonorarioMatchStatus.Different => "Diferencia",
        HonorarioMatchStatus.OnlyInSunat => "Falta en FENRINO",
        HonorarioMatchStatus.OnlyInFenrino => "No está en SUNAT",
        HonorarioMatchStatus.CanceledInSunat => "Anulado en SUNAT",
        _ => Status.ToString()
    };

    public string Tipo { get; init; } = string.Empty;
    public string Recibo { get; init; } = string.Empty;
    public DateTime? Fecha { get; init; }
    public string Ruc { get; init; } = string.Empty;
    public string Nombre { get; init; } = string.Empty;
    public string Concepto { get; init; } = string.Empty;
    public string MonedaSunat { get; init; } = string.Empty;
    public decimal? BrutoSunat { get; init; }
    public decimal? BrutoFenrino { get; init; }
    public decimal? RetencionSunat { get; init; }
    public decimal? RetencionFenrino { get; init; }
    public decimal? NetoSunat { get; init; }

    /// <summary>Lo que falta pagar del recibo.</summary>
    public decimal? Pendiente { get; init; }

    /// <summary>Estado del recibo en SUNAT (emitido, anulado…).</summary>
    public string EstadoSunat { get; init; } = string.Empty;

    /// <summary>Cómo se pagó el recibo, según SUNAT.</summary>
    public string PagoText { get; init; } = string.Empty;

    public string Voucher { get; init; } = string.Empty;
    public string Detalle { get; init; } = string.Empty;

    /// <summary>Clave estable del recibo (RUC y recibo) con que se recuerdan exclusiones y marcas.</summary>
    public string ExclusionKey => Ruc.Trim() + "|" + Recibo.Trim().ToUpperInvariant();

    /// <summary>Se puede llevar a FENRINO: SUNAT lo tiene, FENRINO no, y no se excluyó.</summary>
    public bool CanLlevar => Status == HonorarioMatchStatus.OnlyInSunat && !_excluido;

    public string Cuenta { get => _cuenta; set => Set(ref _cuenta, value ?? string.Empty, nameof(Cuenta)); }
    public string CentroCosto { get => _centroCosto; set => Set(ref _centroCosto, value ?? string.Empty, nameof(CentroCosto)); }
    public string Presupuesto { get => _presupuesto; set => Set(ref _presupuesto, value ?? string.Empty, nameof(Presupuesto)); }
    public string CuentaToolTip { get => _cuentaToolTip; set => Set(ref _cuentaToolTip, value ?? string.Empty, nameof(CuentaToolTip)); }
    public bool CuentaEsPropuesta { get => _cuentaEsPropuesta; set => Set(ref _cuentaEsPropuesta, value, nameof(CuentaEsPropuesta)); }
    public SirePagoCaja? PagoCaja { get => _pagoCaja; set => Set(ref _pagoCaja, value, nameof(PagoCaja)); }
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value, nameof(IsSelected)); }

    public bool Excluido
    {
        get => _excluido;
        set
        {
            if (!Set(ref _excluido, value, nameof(Excluido))) return;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanLlevar)));
        }
    }

    /// <summary>Avisa que el usuario cambió en la grilla la columna <paramref name="field"/>.</summary>
    public void NotifyEditedByUser(string field) => EditedByUser?.Invoke(this, field);

    private bool Set<T>(ref T field, T value, string name)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }
}

/// <summary>Comparativo de honorarios del periodo.</summary>
public sealed class HonorarioComparisonResult
{
    public bool Succeeded { get; init; }
    public string Message { get; init; } = string.Empty;

    /// <summary>Ya se bajaron los recibos de SUNAT del mes.</summary>
    public bool HasSunat { get; init; }

    public IReadOnlyList<HonorarioComparisonRow> Rows { get; init; } = Array.Empty<HonorarioComparisonRow>();
}

/// <summary>
/// Valores con que se llena el diálogo de llevar honorarios a FENRINO: lo configurado en FENRINO
/// o, si falta, lo más usado en los asientos de honorarios del mes.
/// </summary>
public sealed class HonorarioLlevarDefaults
{
    public string Origen { get; init; } = string.Empty;
    public string CuentaRetencion { get; init; } = string.Empty;
    public string CuentaPorPagar { get; init; } = string.Empty;
    public string CuentaPorPagarDolares { get; init; } = string.Empty;
    public string CuentaGasto { get; init; } = string.Empty;

    /// <summary>Tipo de cambio venta de FENRINO para una fecha; null si no está cargado.</summary>
    public Func<DateTime, decimal?> SellRate { get; init; } = _ => null;

    /// <summary>Última cuenta de gasto, centro de costo, cuenta por pagar y glosa usadas por RUC.</summary>
    public IReadOnlyDictionary<string, string> GastoByRut { get; init; } = new Dictionary<string, string>();
    public IReadOnlyDictionary<string, string> CentroCostoByRut { get; init; } = new Dictionary<string, string>();
    public IReadOnlyDictionary<string, string> PorPagarByRut { get; init; } = new Dictionary<string, string>();
    public IReadOnlyDictionary<string, string> GlosaByRut { get; init; } = new Dictionary<string, string>();

    /// <summary>Plan de cuentas de FENRINO: código → nombre.</summary>
    public IReadOnlyDictionary<string, string> Plan { get; init; } = new Dictionary<string, string>();

    /// <summary>Los asientos de FENRINO llevan el neto en todas sus líneas.</summary>
    public bool NetoEnTodasLasLineas { get; init; }

    /// <summary>Cuántos asientos de honorarios se tomaron como muestra.</summary>
    public int Muestras { get; init; }
}
