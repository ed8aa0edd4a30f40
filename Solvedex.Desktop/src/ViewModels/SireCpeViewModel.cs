/*
 * Wraps one CPE item as an editable row: quantity, unit, description and amounts are read from the
 * item, while account, cost center and gloss start from an optional choice and report each edit
 * through a callback from the owner.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Solvedex.Desktop.ViewModels;

/// <summary>Línea editable del staging CPE.</summary>
public sealed partial class CpeItemRow : ObservableObject
{
    /// <summary>
    /// Owner-supplied callback, run after any of the three editable fields changes.
    /// </summary>
    private readonly System.Action _changed;

    public CpeItemRow(
        int linea,
        Solvedex.Application.Sunat.CpeItem item,
        Solvedex.Application.Sunat.SireItemChoice? choice,
        System.Action changed)
    {
        Linea         = linea;
        Item          = item;
        // When no choice is given, all three fields start as empty strings rather than null.
        _cuenta       = choice?.Cuenta       ?? string.Empty;
        _centroCosto  = choice?.CentroCosto  ?? string.Empty;
        _glosa        = choice?.Glosa        ?? string.Empty;
        _changed      = changed;
    }

    public int              Linea { get; }
    public Solvedex.Application.Sunat.CpeItem      Item { get; }

    public decimal  Cantidad       => Item.Cantidad;
    public string   Unidad         => Item.Unidad;
    public string   Descripcion    => Item.Descripcion;
    public decimal? ValorUnitario  => Item.ValorUnitario;
    public decimal  ValorVenta     => Item.ValorVenta;

    [ObservableProperty]
    private string _cuenta;

    [ObservableProperty]
    private string _centroCosto;

    [ObservableProperty]
    private string _glosa;

    /// <summary>
    /// The toolkit's generated setters call these only when the new value differs, so assigning the
    /// same text does not fire the callback.
    /// </summary>
    partial void OnCuentaChanged(string value)      => _changed.Invoke();
    partial void OnCentroCostoChanged(string value) => _changed.Invoke();
    partial void OnGlosaChanged(string value)       => _changed.Invoke();
}
