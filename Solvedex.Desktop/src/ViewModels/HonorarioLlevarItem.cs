/*
 * Wraps one HonorarioComparisonRow as a bindable row for choosing whether a fee receipt is carried
 * to Fenrino. Amounts and texts come from the SUNAT side of the source row, and missing amounts
 * count as zero. Editable fields are generated observable properties. Changes to Llevar,
 * CuentaGasto, CentroCosto and Glosa call the Changed callback. PagoNota combines PagoResultado,
 * the chosen Pago option and PagoOptions, and WrittenVou decides whether viewing in Fenrino or
 * previewing is offered.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Solvedex.Application.Sunat;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Un recibo por honorarios marcado (o no) para llevar a Fenrino, con la
/// cuenta y el centro de costo.
/// </summary>
public sealed partial class HonorarioLlevarItem : ObservableObject
{
    public HonorarioLlevarItem(HonorarioComparisonRow source)
    {
        Source = source;
    }

    public HonorarioComparisonRow Source { get; }

    public string Recibo => Source.Recibo;
    /// <summary>
    /// A missing Fecha gives empty text; the invariant culture keeps the dd/MM/yyyy form.
    /// </summary>
    public string FechaTexto => Source.Fecha?.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
    public string Prestador => Source.Nombre;
    public string Ruc => Source.Ruc;
    /// <summary>
    /// Null SUNAT amounts count as 0, so with bruto 1000 and retención 80, Neto is 920 and
    /// NetoTexto shows "920.00".
    /// </summary>
    public decimal Bruto => Source.BrutoSunat ?? 0;
    public decimal Retencion => Source.RetencionSunat ?? 0;
    public decimal Neto => Bruto - Retencion;

    public string BrutoTexto => Bruto.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// A zero or negative retention shows a dash instead of "0.00".
    /// </summary>
    public string RetencionTexto => Retencion > 0
        ? Retencion.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)
        : "—";
    public string NetoTexto => Neto.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Resultado ya resuelto; si está, manda sobre las opciones.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PagoNota))]
    private string pagoResultado = string.Empty;

    /// <summary>Resumen del movimiento de pago.</summary>
    public string PagoNota => PagoResultado.Length > 0
        ? PagoResultado
        : Pago?.Candidate is { } c
            ? c.Reason
            : PagoOptions.Count > 1
                ? $"{PagoOptions.Count - 1} movimiento(s) posibles"
                : "Sin movimiento en Bancos";

    /// <summary>
    /// Filling PagoOptions does not notify PagoNota, so callers invoke this afterwards. PagoNota
    /// gives precedence to PagoResultado, then the candidate's Reason, then a count that excludes
    /// the leading None, so three options read "2 movimiento(s) posibles".
    /// </summary>
    public void NotifyPagoOptions() => OnPropertyChanged(nameof(PagoNota));

    /// <summary>
    /// A null concepto becomes empty, and this trimmed text is what GlosaMax and ConceptoLargo
    /// measure.
    /// </summary>
    public string Concepto => (Source.Concepto ?? string.Empty).Trim();

    /// <summary>Máximo de caracteres que deja poner Fenrino en la glosa.</summary>
    public const int GlosaMax = 60;

    /// <summary>El concepto de SUNAT no cabe entero: ahí sí se elige resumen.</summary>
    public bool ConceptoLargo => Concepto.Length > GlosaMax;

    /// <summary>
    /// Shows the trimmed gloss length against the maximum, for example "Glosa (45/60)". It is
    /// refreshed only when Glosa changes, because Concepto comes from the fixed Source.
    /// </summary>
    public string GlosaToolTip => Concepto.Length == 0
        ? "Glosa del asiento (máx. 60 caracteres). Doble clic en la fila para editarla en grande."
        : $"Concepto en SUNAT ({Concepto.Length} caracteres):{Environment.NewLine}{Concepto}{Environment.NewLine}{Environment.NewLine}Glosa ({Glosa.Trim().Length}/{GlosaMax}): {Glosa.Trim()}{Environment.NewLine}{Environment.NewLine}Doble clic en la fila (o el botón ⋯) para ver el concepto completo y elegir la glosa.";

    /// <summary>Opciones para el pago; la primera siempre es "no llevar nada".</summary>
    public ObservableCollection<SireLlevarPagoOption> PagoOptions { get; } =
        new() { SireLlevarPagoOption.None };

    [ObservableProperty] private bool listo;

    /// <summary>
    /// Starts at None, which matches the first entry of PagoOptions; changing it refreshes
    /// PagoNota.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PagoNota))]
    private SireLlevarPagoOption pago = SireLlevarPagoOption.None;
    /// <summary>Banco pagador y ficha, o el motivo de por qué no se pudo completar.</summary>
    [ObservableProperty] private string estado = string.Empty;
    /// <summary>
    /// New rows start marked to be carried.
    /// </summary>
    [ObservableProperty] private bool llevar = true;
    [ObservableProperty] private string cuentaGasto = string.Empty;
    [ObservableProperty] private string centroCosto = string.Empty;
    /// <summary>
    /// Plain property: setting it raises no notification and does not call Changed, like the other
    /// auto-properties below.
    /// </summary>
    public string Presupuesto { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GlosaToolTip))]
    private string glosa = string.Empty;
    [ObservableProperty] private string cuentaNota = string.Empty;
    public Guid? CuentaFichaId { get; set; }

    public string CuentaFicha { get; set; } = string.Empty;
    public string WrittenOrigen { get; set; } = string.Empty;
    public string WrittenMes { get; set; } = string.Empty;

    /// <summary>
    /// Once a voucher number is set, viewing in Fenrino is enabled and previewing is disabled;
    /// exactly one of the two is ever true.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanViewInFenrino), nameof(CanPreview))]
    private string writtenVou = string.Empty;

    public bool CanViewInFenrino => WrittenVou.Length > 0;
    public bool CanPreview => WrittenVou.Length == 0;

    /// <summary>
    /// Owner-supplied callback, called with this row from the four change hooks below.
    /// </summary>
    public Action<HonorarioLlevarItem>? Changed { get; set; }

    /// <summary>
    /// The generated setters run these hooks only when the value actually changes; changes to Pago,
    /// Estado, CuentaNota and Listo do not call Changed.
    /// </summary>
    partial void OnLlevarChanged(bool value) => Changed?.Invoke(this);
    partial void OnCuentaGastoChanged(string value) => Changed?.Invoke(this);
    partial void OnCentroCostoChanged(string value) => Changed?.Invoke(this);
    partial void OnGlosaChanged(string value) => Changed?.Invoke(this);
}
