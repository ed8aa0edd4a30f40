/*
 * Defines immutable records for previewing an accounting entry, with lines and totals carried as
 * strings, and two observable rows for a SIRE closing panel. SireCierreRow wraps a SireCierreItem
 * and maps its Tone to a hex colour. SireCierreParty holds a RUC and name with lookup state and
 * maps IsRisky to a colour. NotifyPropertyChangedFor makes bindings refresh each colour when its
 * source property changes.
 */
using System.Collections.Generic;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Amounts and rate arrive already formatted as strings; Detraccion defaults to empty so callers
/// may omit it.
/// </summary>
public sealed record SireAsientoPreviewLine(
    string Cuenta,
    string CuentaNombre,
    string Debe,
    string Haber,
    string CentroCosto,
    string Presupuesto,
    string Doc,
    string Numero,
    string Rut,
    string Moneda,
    string Tc,
    string Registro,
    string Glosa,
    string Detraccion = "");

/// <summary>
/// Cuadra is supplied by the caller; the record never compares TotalDebe with TotalHaber itself.
/// </summary>
public sealed record SireAsientoPreview(
    string Title,
    string Subtitle,
    IReadOnlyList<SireAsientoPreviewLine> Lines,
    string TotalDebe,
    string TotalHaber,
    string CuadreText,
    bool Cuadra);

/// <summary>Fila de resultado del panel de cierre SIRE.</summary>
public sealed partial class SireCierreRow : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public SireCierreRow(Solvedex.Application.Sunat.SireCierreItem item)
    {
        Item = item;
    }

    public Solvedex.Application.Sunat.SireCierreItem Item { get; }

    /// <summary>Resultado visible de la fila.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _resultado = "Revisando…";

    /// <summary>Tono semántico (ok / warn / danger / info) que pinta la fila.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(ResultadoColor))]
    private string _tone = "info";

    /// <summary>
    /// Any tone other than ok, warn or danger, including the initial info, falls to grey.
    /// </summary>
    public string ResultadoColor => Tone switch
    {
        "ok" => "#1E6B34",
        "warn" => "#8A4B00",
        "danger" => "#A12A2A",
        _ => "#5C6F70",
    };
}

/// <summary>Tercero del panel de cierre SIRE.</summary>
public sealed partial class SireCierreParty : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(ResultadoColor))]
    private bool _isRisky;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _estado = string.Empty;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _condicion = string.Empty;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _origen = string.Empty;

    /// <summary>
    /// Unlike the generated properties, this plain property raises no change notification when set.
    /// </summary>
    public bool NeedsLookup { get; set; } = true;

    public SireCierreParty(string ruc, string nombre)
    {
        Ruc = ruc;
        Nombre = nombre;
    }

    public string Ruc { get; }
    public string Nombre { get; }

    public string ResultadoColor => IsRisky ? "#A12A2A" : "#1E6B34";

    public bool HasStoredData { get; set; }
}
