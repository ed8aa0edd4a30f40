namespace Solvedex.Application.Reconciliation;

using System.Globalization;
using System.Text.Json;
using System.ComponentModel;
using Solvedex.Domain.Entities;

/// <summary>Anulación local de campos de un documento (ver <see cref="DocumentOverrideKeys"/>). Null = usa el valor del documento en FENRINO.</summary>
/// <param name="TipoCambio">T.C. a usar cuando la cobranza/pago se contabiliza. Null = usa el T.C. del día, como siempre.</param>
/// <param name="CentroCosto">Siglas del CC a usar en lugar del que tenga el documento. Null = usa el del documento.</param>
/// <param name="Presupuesto">Nombre del presupuesto a usar en lugar del que tenga la cobranza/pago. Null = usa el del documento.</param>
public sealed record DocumentOverride(decimal? TipoCambio, string? CentroCosto, string? Presupuesto = null)
{
    /// <summary>True si no hay ningún valor: el registro de anulaciones se borra en lugar de conservarse.</summary>
    public bool IsEmpty => TipoCambio is null or <= 0m && string.IsNullOrWhiteSpace(CentroCosto) && string.IsNullOrWhiteSpace(Presupuesto);
}

/// <summary>Claves de documento para las anulaciones locales: tipo (C/P), código de la parte, tipo de documento y número.</summary>
public static class DocumentOverrideKeys
{
    /// <summary>Clave normalizada (sin espacios extremos, en mayúsculas) de un documento.</summary>
    public static string Of(ReconciliationTargetType type, string partyCode, string documentTypeCode, string documentNumber) =>
        $"{(type == ReconciliationTargetType.Receivable ? "C" : "P")}|{N(partyCode)}|{N(documentTypeCode)}|{N(documentNumber)}";

    /// <summary>
    /// Null and whitespace become the same part of the key, so "f001 " and "F001" map to one
    /// document.
    /// </summary>
    private static string N(string? value) => (value ?? string.Empty).Trim().ToUpperInvariant();
}

/// <summary>Estado editable del T.C. + centro de costo de un documento, que comparten el diálogo de cobro/pago, la fila del estado de cuenta y la liquidación.</summary>
public sealed class DocumentOverrideState : INotifyPropertyChanged
{
    private decimal? _exchangeRate;
    private bool _loading;
    private string _costCenter = string.Empty;
    private string _presupuesto = string.Empty;
    private DocumentOverride? _fenrino;
    private bool _userExchangeRate;
    private bool _userCostCenter;
    private bool _userPresupuesto;

    /// <summary>Identificador del documento (<see cref="DocumentOverrideKeys"/>).</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>Se dispara cuando el operador edita algo; el que la usa guarda este documento solo.</summary>
    public event Action<DocumentOverrideState>? Edited;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Siglas del CC, editable en la BD local. Vacío = usa el del documento.</summary>
    public string CostCenterEdit
    {
        get => _costCenter;
        set
        {
            var v = (value ?? string.Empty).Trim();
            // Only the trimmed value is compared and stored, so whitespace-only edits raise no
            // Edited event.
            if (v == _costCenter) return;
            _costCenter = v;
            Notify(nameof(CostCenterEdit));
            if (_loading) return;
            // Typing the same center FENRINO already has, in any case, is not an operator choice
            // and is not saved as an override.
            _userCostCenter = v.Length > 0 && !string.Equals(v, _fenrino?.CentroCosto, StringComparison.OrdinalIgnoreCase);
            Notify(nameof(IsUserCostCenter));
            Edited?.Invoke(this);
        }
    }

    /// <summary>Nombre del presupuesto, editable en la BD local. Vacío = usa el del documento.</summary>
    public string PresupuestoEdit
    {
        get => _presupuesto;
        set
        {
            var v = (value ?? string.Empty).Trim();
            if (v == _presupuesto) return;
            _presupuesto = v;
            Notify(nameof(PresupuestoEdit));
            if (_loading) return;
            // The FENRINO budget is trimmed before comparing, matching how Load fills the field.
            _userPresupuesto = v.Length > 0 && !string.Equals(v, _fenrino?.Presupuesto?.Trim(), StringComparison.OrdinalIgnoreCase);
            Notify(nameof(IsUserPresupuesto));
            Edited?.Invoke(this);
        }
    }

    /// <summary>T.C. escrito en el campo (el del operador o el del documento en FENRINO). Null = vacío.</summary>
    public decimal? ExchangeRate => _exchangeRate;

    /// <summary>Si hay un T.C. escrito en el campo.</summary>
    public bool HasExchangeRate => _exchangeRate is > 0m;

    /// <summary>Texto del T.C., editable en la BD local (3 decimales). Vacío = usa el del documento.</summary>
    public string ExchangeRateText
    {
        get => _exchangeRate is > 0m ? _exchangeRate.Value.ToString("0.000", CultureInfo.InvariantCulture) : string.Empty;
        set
        {
            var raw = (value ?? string.Empty).Trim().Replace(',', '.');
            decimal? parsed = null;
            if (raw.Length > 0)
            {
                // Rejected text leaves the previous rate in place; notifying still makes the bound
                // field redisplay the last valid value. Only rates above 0 and below 100 are
                // accepted, and a comma is read as the decimal point, so "3,75" gives 3.75.
                if (!decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var n) || n <= 0m || n >= 100m)
                {
                    Notify(nameof(ExchangeRateText));
                    return;
                }
                parsed = Math.Round(n, 6);
            }

            // Equal values raise no notification and no Edited, including clearing an already
            // empty field.
            if (parsed == _exchangeRate)
            {
                return;
            }

            _exchangeRate = parsed;
            Notify(nameof(ExchangeRateText));
            Notify(nameof(HasExchangeRate));
            if (_loading)
            {
                return;
            }

            // Clearing the field (parsed null) drops the operator flag, so ToOverride returns no
            // rate and the day's rate applies again.
            _userExchangeRate = parsed is > 0m;
            Notify(nameof(IsUserExchangeRate));
            Notify(nameof(ExchangeRateToolTip));
            Edited?.Invoke(this);
        }
    }

    /// <summary>Si el T.C. guardado es uno elegido por el operador (existe un T.C. y fue editado) y no el del documento en FENRINO.</summary>
    public bool IsUserExchangeRate => _userExchangeRate && HasExchangeRate;

    /// <summary>Si el centro de costo guardado es uno elegido por el operador y no el del documento en FENRINO.</summary>
    public bool IsUserCostCenter => _userCostCenter && _costCenter.Length > 0;

    /// <summary>Si el presupuesto guardado es uno elegido por el operador y no el de la cobranza/pago en FENRINO.</summary>
    public bool IsUserPresupuesto => _userPresupuesto && _presupuesto.Length > 0;

    /// <summary>Presupuesto que tenía la cobranza/pago en FENRINO (vacío = ninguno); muestra de qué está anulando el del operador.</summary>
    public string PresupuestoFenrino => _fenrino?.Presupuesto?.Trim() ?? string.Empty;

    /// <summary>
    /// The text depends on whether the rate is the operator's, comes from FENRINO, or is empty; it
    /// must be notified wherever the user flag or the FENRINO value changes.
    /// </summary>
    public string ExchangeRateToolTip => IsUserExchangeRate
        ? "T.C. elegido para el asiento de cobro/pago (bórralo para volver al del día del movimiento)."
        : _fenrino?.TipoCambio is > 0m
            ? "T.C. con que el documento está en FENRINO. El asiento de cobro/pago usa el del día del movimiento, salvo que escribas otro aquí."
            : "Vacío: el asiento de cobro/pago usa el T.C. del día del movimiento. Escribe uno para usar otro.";

    /// <summary>
    /// Carga el estado desde una fila existente (o limpia si no hay). <paramref name="fenrino"/> es el valor actual en FENRINO; con <paramref name="value"/> null el campo queda con él escrito.
    /// </summary>
    public void Load(DocumentOverride? value, DocumentOverride? fenrino = null)
    {
        // While loading, setters store values but skip the user flags and Edited, so filling the
        // fields from FENRINO never counts as an operator edit and is never saved as an override.
        _loading = true;
        try
        {
            _fenrino = fenrino;
            // User flags are set before the setters run because the setters return early while
            // loading; a value present in the stored override means the operator chose it.
            _userCostCenter = !string.IsNullOrWhiteSpace(value?.CentroCosto);
            _userExchangeRate = value?.TipoCambio is > 0m;
            CostCenterEdit = _userCostCenter ? value!.CentroCosto! : fenrino?.CentroCosto ?? string.Empty;
            _userPresupuesto = !string.IsNullOrWhiteSpace(value?.Presupuesto);
            PresupuestoEdit = _userPresupuesto ? value!.Presupuesto! : fenrino?.Presupuesto?.Trim() ?? string.Empty;
            var tc = _userExchangeRate ? value!.TipoCambio : fenrino?.TipoCambio;
            // The FENRINO or stored rate is written with up to six decimals so the setter's round
            // to six keeps it unchanged; the display still shows three, e.g. 3.7512 shows as
            // "3.751".
            ExchangeRateText = tc is > 0m ? tc.Value.ToString("0.######", CultureInfo.InvariantCulture) : string.Empty;
        }
        finally
        {
            _loading = false;
        }

        // These flags and the tool tip are notified here because the setters skipped them while
        // loading.
        Notify(nameof(IsUserExchangeRate));
        Notify(nameof(IsUserCostCenter));
        Notify(nameof(ExchangeRateToolTip));
        Notify(nameof(PresupuestoFenrino));
        Notify(nameof(IsUserPresupuesto));
    }

    /// <summary>Estado actual como anulación.</summary>
    public DocumentOverride ToOverride() =>
        new(_userExchangeRate ? _exchangeRate : null,
            _userCostCenter && _costCenter.Length > 0 ? _costCenter : null,
            _userPresupuesto && _presupuesto.Length > 0 ? _presupuesto : null);

    /// <summary>
    /// Raised synchronously on the caller's thread; bindings update before the setter continues.
    /// </summary>
    private void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
