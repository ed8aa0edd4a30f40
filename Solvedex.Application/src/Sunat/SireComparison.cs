using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace Solvedex.Application.Sunat;

/// <summary>
/// Comparación SUNAT ↔ FENRINO de los registros de compra o venta de un mes
/// tributario. Cruza la propuesta que devuelve SUNAT con lo que hay en
/// FENRINO para mostrar, comprobante por comprobante, dónde hay diferencias
/// o falta registrar algo.
/// </summary>
public sealed class SireComparisonRow : INotifyPropertyChanged
{
    private string _glosa = string.Empty;
    private string _glosaOrigen = string.Empty;
    private string _cuentaEdit = string.Empty;
    private string _centroCostoEdit = string.Empty;
    private string _presupuestoEdit = string.Empty;
    private decimal? _tipoCambioElegido;
    private bool _excluido;
    private string _cuentaParte = string.Empty;
    private string _alertaCredito = string.Empty;
    /// <summary>
    /// Rows start selected, so a new comparison carries every row unless the user clears it.
    /// </summary>
    private bool _isSelected = true;
    private decimal? _tipoCambioFecha;
    private bool _noGravadoElegido;
    private IReadOnlyList<SireColumnMove>? _movimientos;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Glosa propuesta para el asiento.</summary>
    public string Glosa
    {
        get => _glosa;
        set
        {
            // Setting the same text raises no event. HasGlosa is notified too, because it is
            // derived from the same field.
            if (_glosa == value) return;
            _glosa = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Glosa)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasGlosa)));
        }
    }

    /// <summary>De dónde salió la glosa ("IA" o "Auto").</summary>
    public string GlosaOrigen
    {
        get => _glosaOrigen;
        set
        {
            // GlosaIsAi and GlosaIsAuto compare this field with exact, case-sensitive literals, so
            // both must be refreshed with it.
            if (_glosaOrigen == value) return;
            _glosaOrigen = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GlosaOrigen)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GlosaIsAi)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GlosaIsAuto)));
        }
    }

    public bool HasGlosa => _glosa.Length > 0;

    /// <summary>Cuenta elegida para el asiento; null si aún no se definió.</summary>
    public string? CuentaElegida { get; set; }

    public string? CentroCostoElegido { get; set; }
    public string? TipoBienElegido { get; set; }

    /// <summary>Asiento de caja/banco clasificado; null si no se clasificó.</summary>
    public SirePagoCaja? PagoCaja { get; set; }

    public string? PresupuestoElegido { get; set; }

    private void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public string CuentaEdit
    {
        get => _cuentaEdit;
        set
        {
            // A null becomes empty and the text is trimmed before the equality check, so " 601 "
            // and "601" count as the same value and raise no event.
            value = (value ?? string.Empty).Trim();
            if (_cuentaEdit == value) return;
            _cuentaEdit = value;
            Notify(nameof(CuentaEdit));
        }
    }

    public string CentroCostoEdit
    {
        get => _centroCostoEdit;
        set
        {
            value = (value ?? string.Empty).Trim();
            if (_centroCostoEdit == value) return;
            _centroCostoEdit = value;
            Notify(nameof(CentroCostoEdit));
        }
    }

    /// <summary>Presupuesto propuesto para llevar al asiento.</summary>
    public string PresupuestoEdit
    {
        get => _presupuestoEdit;
        set
        {
            value = (value ?? string.Empty).Trim();
            if (_presupuestoEdit == value) return;
            _presupuestoEdit = value;
            Notify(nameof(PresupuestoEdit));
        }
    }

    /// <summary>
    /// Tipo de cambio elegido por el contador: <c>null</c> si usa el valor
    /// propuesto (fecha del comprobante o SUNAT).
    /// </summary>
    public decimal? TipoCambioElegido
    {
        get => _tipoCambioElegido;
        set
        {
            // TipoCambioText and TipoCambioIsElegido are computed from this field, so each change
            // must notify them as well.
            if (_tipoCambioElegido == value) return;
            _tipoCambioElegido = value;
            Notify(nameof(TipoCambioElegido));
            Notify(nameof(TipoCambioText));
            Notify(nameof(TipoCambioIsElegido));
        }
    }

    /// <summary>True si el usuario escogió un TC a mano.</summary>
    public bool TipoCambioIsElegido => _tipoCambioElegido is > 0;

    /// <summary>
    /// TC para la fecha del comprobante (y no para hoy como
    /// <see cref="TipoCambioSunat"/>): es un propuesto más, no una corrección.
    /// </summary>
    public decimal? TipoCambioFecha
    {
        get => _tipoCambioFecha;
        set
        {
            // TipoCambioPropuesto has no notification of its own. Bindings see the new rate
            // through TipoCambioText.
            if (_tipoCambioFecha == value) return;
            _tipoCambioFecha = value;
            Notify(nameof(TipoCambioFecha));
            Notify(nameof(TipoCambioText));
        }
    }

    /// <summary>
    /// TC que se emplearía si no se elige otro: el de la fecha del
    /// comprobante y, si no hay, el de SUNAT.
    /// </summary>
    public decimal? TipoCambioPropuesto => _tipoCambioFecha is > 0 ? _tipoCambioFecha : TipoCambioSunat;

    /// <summary>
    /// TC que se usará: el elegido por el usuario si lo hay; si no, el
    /// propuesto.
    /// </summary>
    public string TipoCambioText
    {
        // The user's rate counts only when it is positive, so 0 or a negative value falls back to
        // the proposed one, and a non-positive result shows an empty cell. For example, with no
        // user rate, a date rate of 0 and a SUNAT rate of 3.7425, the cell reads "3.743" in
        // invariant culture, whatever the UI culture.
        get => (_tipoCambioElegido is > 0 ? _tipoCambioElegido : TipoCambioPropuesto) is { } tc && tc > 0
            ? tc.ToString("0.000", CultureInfo.InvariantCulture)
            : string.Empty;
        set
        {
            // A comma is turned into a dot before parsing with the invariant culture, so "3,75"
            // and "3.75" both read as 3.75. This also means a thousands comma is read as a decimal
            // point.
            var t = (value ?? string.Empty).Trim().Replace(',', '.');
            if (t.Length == 0)
            {
                // Borrar la celda destapa el valor propuesto.
                TipoCambioElegido = null;
                return;
            }
            // Only values strictly between 0 and 100 are accepted. Anything else, or text that
            // does not parse, leaves the stored rate untouched.
            if (decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out var tc)
                && tc > 0 && tc < 100)
            {
                // Escribir el propuesto no marca nada: solo cuenta si se cambia.
                TipoCambioElegido = TipoCambioPropuesto is { } p && Math.Round(p, 3) == Math.Round(tc, 3)
                    ? null
                    : Math.Round(tc, 4);
            }
            else
            {
                // Basura: revierte a lo que hay.
                Notify(nameof(TipoCambioText));
            }
        }
    }

    public bool Excluido
    {
        get => _excluido;
        set
        {
            if (_excluido == value) return;
            _excluido = value;
            Notify(nameof(Excluido));
            // CanLlevar depends on this flag, so it is notified here. Changes to Status or Sunat
            // do not notify it.
            Notify(nameof(CanLlevar));
        }
    }

    /// <summary>Llevada por ítems: los ítems elegidos.</summary>
    public bool PorItems { get; set; }

    public IReadOnlyList<SireItemChoice>? ItemsElegidos { get; set; }

    /// <summary>Cuenta partida elegida; vacía sin decisión previa.</summary>
    public string CuentaParte
    {
        get => _cuentaParte;
        set
        {
            if (_cuentaParte == value) return;
            _cuentaParte = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CuentaParte)));
        }
    }

    /// <summary>Aviso de crédito; vacío si no aplica.</summary>
    public string AlertaCredito
    {
        get => _alertaCredito;
        set
        {
            if (_alertaCredito == value) return;
            _alertaCredito = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AlertaCredito)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasAlertaCredito)));
        }
    }

    /// <summary>True si hay un aviso de crédito que mostrar.</summary>
    public bool HasAlertaCredito => _alertaCredito.Length > 0;

    /// <summary>La fila de la propuesta se agregó a mano.</summary>
    public bool Manual => Sunat?.Manual == true;

    public bool GlosaIsAi => _glosaOrigen == "IA";
    public bool GlosaIsAuto => _glosaOrigen == "Auto";

    /// <summary>
    /// Selección para corregir/llevar: solo se llevan al FENRINO los
    /// comprobantes seleccionados.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    /// <summary>
    /// A row can be carried over only when SUNAT has it and FENRINO does not, the proposal row
    /// exists, and the user did not exclude it.
    /// </summary>
    public bool CanLlevar => Status == SireMatchStatus.SoloSunat && Sunat != null && !_excluido;

    public string Key { get; set; } = string.Empty;
    public SireMatchStatus Status { get; set; }
    public string StatusText => Status switch
    {
        SireMatchStatus.Coincide => "Coincide",
        SireMatchStatus.Diferencia => "Diferencia",
        SireMatchStatus.SoloSunat => "Falta en FENRINO",
        SireMatchStatus.SoloFenrino => "No está en SUNAT",
        SireMatchStatus.OtroMes => "En otro mes",
        _ => Status.ToString()
    };

    // SUNAT.
    public DateTime? FechaEmision { get; set; }
    public string TipoCp { get; set; } = string.Empty;
    public string Serie { get; set; } = string.Empty;
    public string Numero { get; set; } = string.Empty;
    public string DocumentoContraparte { get; set; } = string.Empty;
    public string RazonSocial { get; set; } = string.Empty;
    public string Moneda { get; set; } = string.Empty;
    public decimal? TotalSunat { get; set; }
    public decimal? TotalFenrino { get; set; }
    public string VoucherFenrino { get; set; } = string.Empty;
    public decimal? IgvSunat { get; set; }
    public decimal? IgvFenrino { get; set; }

    /// <summary>Comparación campo por campo.</summary>
    public List<SireFieldComparison> Campos { get; } = new();

    /// <summary>
    /// This is null unless both totals exist, so a row missing on one side shows no difference
    /// rather than the full amount.
    /// </summary>
    public decimal? DiferenciaTotal => TotalSunat is not null && TotalFenrino is not null
        ? TotalSunat.Value - TotalFenrino.Value
        : null;

    // Trazabilidad a los comprobantes descargados: la fila lleva la ruta de
    // cada uno. Null cuando no se descargó el tipo.
    public string? XmlPath { get; set; }
    public string? PdfPath { get; set; }
    public string? CdrPath { get; set; }
    public bool HasXml => XmlPath is not null;
    public bool HasPdf => PdfPath is not null;
    public bool HasCdr => CdrPath is not null;
    public decimal? BaseSunat { get; set; }
    public decimal? BaseFenrino { get; set; }
    /// <summary>TC de la propuesta SUNAT. FENRINO guarda el del registro y
    /// puede diferir.</summary>
    public decimal? TipoCambioSunat { get; set; }
    public decimal? TipoCambioFenrino { get; set; }
    /// <summary>
    /// This follows the same rule as DiferenciaTotal: SUNAT minus FENRINO, and null if either IGV
    /// is missing.
    /// </summary>
    public decimal? DiferenciaIgv => IgvSunat is not null && IgvFenrino is not null
        ? IgvSunat.Value - IgvFenrino.Value
        : null;
    public string Detalle { get; set; } = string.Empty;
    public string Car { get; set; } = string.Empty;
    public string RucEmisor { get; set; } = string.Empty;
    // FENRINO
    public string NumeroFenrino { get; set; } = string.Empty;
    public string MesFenrino { get; set; } = string.Empty;
    /// <summary>Cantidad de cuentas FENRINO distintas consolidadas en esta
    /// fila.</summary>
    public int CuentasFenrinoDistintas { get; set; }
    public string CuentaFenrino { get; set; } = string.Empty;
    public string CentroCostoFenrino { get; set; } = string.Empty;
    public string GlosaFenrino { get; set; } = string.Empty;
    /// <summary>Presupuesto registrado en FENRINO.</summary>
    public string PresupuestoFenrino { get; set; } = string.Empty;
    /// <summary>Referencia del comprobante que la nota modifica.</summary>
    public string RefDocumento { get; set; } = string.Empty;
    public bool HasObservaciones => Observaciones.Count > 0;
    public string ObservacionesText => string.Join(" · ", Observaciones);
    /// <summary>Sujeta a detracción.</summary>
    public bool SujetaDetraccion { get; set; }

    /// <summary>
    /// Alerta en la tabla: no coincide o lleva observación — revisar antes
    /// de llevar.
    /// </summary>
    public bool NeedsAction => Status != SireMatchStatus.Coincide || Observaciones.Count > 0;

    public string QueHacer => Status switch
    {
        SireMatchStatus.Coincide => Observaciones.Count > 0 ? "Revisar la observación" : "Nada, está bien",
        SireMatchStatus.Diferencia => "Corregir en FENRINO",
        SireMatchStatus.SoloSunat => Manual ? "Llevar a FENRINO (agregado a mano)" : "Llevar a FENRINO",
        SireMatchStatus.OtroMes => "Ver si va en este mes",
        SireMatchStatus.SoloFenrino => "Revisar en FENRINO",
        _ => string.Empty
    };

    /// <summary>Fila de la propuesta SUNAT (para ver/actualizar/exportar sin re-filtrar).</summary>
    public SireProposalRow? Sunat { get; set; }

    /// <summary>
    /// Con destinos en la propuesta se muestra la base e IGV del destino
    /// «a», y no la base total.
    /// </summary>
    bool SunatHasDestinos => Sunat is { } r
        && (r.BaseDg != 0 || r.IgvDg != 0 || r.BaseDgng != 0 || r.IgvDgng != 0
            || r.BaseDng != 0 || r.IgvDng != 0);

    public decimal? BiaSunat => Sunat is null ? null : (SunatHasDestinos ? Sunat.BaseDg : Sunat.BaseImponible);

    /// <summary>
    /// Muestra la base y el IGV como «No gravado» / «Exonerado» en la vista,
    /// sin cambiar la propuesta.
    /// </summary>
    public bool NoGravadoElegido
    {
        get => _noGravadoElegido;
        set
        {
            if (_noGravadoElegido == value) return;
            _noGravadoElegido = value;
            Notify(nameof(NoGravadoElegido));
            // Every view column is derived from this flag, so all of them are notified. Otherwise
            // the grid would keep showing stale amounts.
            Notify(nameof(BiaVista)); Notify(nameof(IgvAVista)); Notify(nameof(NoGravadoVista));
            Notify(nameof(BiGravadaVista)); Notify(nameof(IgvIpmVista)); Notify(nameof(ExoneradoVista));
        }
    }

    /// <summary>Valores de las columnas tal como se muestran en la vista.</summary>
    public decimal? BiGravadaVista => _noGravadoElegido && Sunat is not null ? 0m : BiGravadaSunat;
    public decimal? IgvIpmVista => _noGravadoElegido && Sunat is not null ? 0m : IgvIpmSunat;
    public decimal? ExoneradoVista => Sunat is null ? null
        : Sunat.Exonerado + (_noGravadoElegido ? (BiGravadaSunat ?? 0m) + (IgvIpmSunat ?? 0m) : 0m);

    /// <summary>
    /// The same move is made toward the non-taxed column. The sum of BiaVista, IgvAVista and
    /// NoGravadoVista stays equal to the unflagged sum.
    /// </summary>
    public decimal? BiaVista => _noGravadoElegido && Sunat is not null ? 0m : BiaSunat;
    public decimal? IgvAVista => _noGravadoElegido && Sunat is not null ? 0m : IgvASunat;
    public decimal? NoGravadoVista => Sunat is null ? null
        : Sunat.NoGravado + (_noGravadoElegido ? (BiaSunat ?? 0m) + (IgvASunat ?? 0m) : 0m);
    public decimal? IgvASunat => Sunat is null ? null : (SunatHasDestinos ? Sunat.IgvDg : Sunat.Igv);
    public decimal? BibSunat => Sunat?.BaseDgng;
    public decimal? IgvBSunat => Sunat?.IgvDgng;
    public decimal? BicSunat => Sunat?.BaseDng;
    public decimal? IgvCSunat => Sunat?.IgvDng;
    /// <summary>
    /// Rows added by hand take the total base and IGV, while SUNAT rows use the separate taxed-base
    /// fields.
    /// </summary>
    public decimal? BiGravadaSunat => Sunat is null ? null : (Sunat.Manual ? Sunat.BaseImponible : Sunat.BiGravada);
    public decimal? IgvIpmSunat => Sunat is null ? null : (Sunat.Manual ? Sunat.Igv : Sunat.IgvIpm);

    public string Documento => $"{Serie}-{Numero}";
    /// <summary>Snapshot de la propuesta original, preservado aunque el usuario
    /// mueva valores entre columnas.</summary>
    public SireProposalRow? SunatOriginal { get; private set; }

    /// <summary>Movimientos confirmados por el usuario.</summary>
    public IReadOnlyList<SireColumnMove>? MovimientosElegidos => _movimientos;
    /// <summary>True si el usuario aplicó al menos un movimiento.</summary>
    public bool TieneMovimientos => _movimientos is { Count: > 0 };

    /// <summary>Aplica movimientos confirmados y reconstruye la propuesta.
    /// La original queda intacta.</summary>
    public void SetMovimientos(IReadOnlyList<SireColumnMove>? moves, bool ventas)
    {
        // Moves are cleaned before anything reads them. A null list clears them, and an empty one
        // after cleaning restores the original proposal.
        _movimientos = moves is null ? null : SireColumnMoves.Clean(moves, ventas);
        if (Sunat is not null)
        {
            // The original is captured only the first time. Moves are then always applied to that
            // first snapshot, never to an already-moved proposal, so calling this again replaces
            // the moves rather than stacking them.
            SunatOriginal ??= Sunat;
            Sunat = _movimientos is { Count: > 0 }
                ? SireColumnMoves.Apply(SunatOriginal, _movimientos, ventas)
                : SunatOriginal;
        }
        // An empty property name tells bindings that every property may have changed, since Sunat
        // feeds most of the view columns.
        Notify(string.Empty);
    }
    public List<string> Observaciones { get; } = new();
}
public sealed class SireComparisonSummary
{
    public int Coinciden { get; init; }
    public int ConDiferencia { get; init; }
    public int SoloSunat { get; init; }
    public int SoloFenrino { get; init; }
    public decimal TotalSunat { get; init; }
    public decimal TotalFenrino { get; init; }
    public int OtroMes { get; init; }
    public int ConObservaciones { get; init; }
    public decimal BaseSunat { get; init; }
    public decimal BaseFenrino { get; init; }
    public decimal IgvSunat { get; init; }
    public decimal IgvFenrino { get; init; }
}
/// <summary>
/// Resumen mensual compacto para la vista Anual.
/// </summary>
public sealed class SireMonthSummary
{
    public int Mes { get; init; }
    public string PerTributario { get; init; } = string.Empty;
    public string Nombre { get; init; } = string.Empty;
    public bool HasProposal { get; init; }
    public bool FenrinoAvailable { get; init; }
    public string Estado { get; init; } = string.Empty;
    public string Mensaje { get; init; } = string.Empty;
    public int Comprobantes { get; init; }
    public int Coinciden { get; init; }
    public int ConDiferencia { get; init; }
    public int SoloSunat { get; init; }
    public int SoloFenrino { get; init; }
    public int OtroMes { get; init; }
    public int ConObservaciones { get; init; }
    public decimal TotalSunat { get; init; }
    public decimal TotalFenrino { get; init; }
    public decimal IgvSunat { get; init; }
    public decimal IgvFenrino { get; init; }
    public decimal DiferenciaTotal => TotalSunat - TotalFenrino;
    public decimal DiferenciaIgv => IgvSunat - IgvFenrino;
    /// <summary>
    /// Observations are not counted here, so a month with observations only can still be Cuadrado.
    /// </summary>
    public int Pendientes => ConDiferencia + SoloSunat + SoloFenrino + OtroMes;
    /// <summary>
    /// Both sides must be present. A month with no proposal or no FENRINO data never counts as
    /// balanced, even with zero pending rows.
    /// </summary>
    public bool Cuadrado => HasProposal && FenrinoAvailable && Pendientes == 0;
}

public sealed class SireYearSummaryResult
{
    public IReadOnlyList<SireMonthSummary> Months { get; init; } = Array.Empty<SireMonthSummary>();
    public string Message { get; init; } = string.Empty;
}

public sealed class SireMissingExportResult
{
    public int Exported { get; init; }
    public string FilePath { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
}

/// <summary>Resultado de bajar los comprobantes de un RCE.</summary>
public sealed class SireDownloadResult
{
    public bool Succeeded { get; init; }
    /// <summary>Ticket a retomar si el reparto falla a media corrida.
    /// Null al acabar bien.</summary>
    public string? Ticket { get; init; }
    public string Message { get; init; } = string.Empty;
    public IReadOnlyList<string> Files { get; init; } = Array.Empty<string>();
    /// <summary>Filas que SUNAT propone llevar.</summary>
    public IReadOnlyList<SireProposalRow> Rows { get; init; } = Array.Empty<SireProposalRow>();
    public string Timings { get; set; } = string.Empty;
}

/// <summary>Resultado de la comparación SUNAT ↔ FENRINO de un mes.</summary>
public sealed class SireComparisonResult
{
    public bool Succeeded { get; init; }
    public string Message { get; init; } = string.Empty;
    public IReadOnlyList<SireComparisonRow> Rows { get; init; } = Array.Empty<SireComparisonRow>();
    public SireComparisonSummary Summary { get; init; } = new();
    public bool FenrinoAvailable { get; init; }
    public string Timings { get; set; } = string.Empty;
}

/// <summary>
/// Resultado de la importación de comprobantes de compra (XML/PDF).
/// </summary>
public sealed class CpeImportResult
{
    /// <summary>Archivos XML/PDF leídos de la carpeta de entrada.</summary>
    public int FilesRead { get; init; }
    /// <summary>Comprobantes casados con el RCE de compras del período.</summary>
    public int Matched { get; init; }
    /// <summary>Archivos ignorados.</summary>
    public int Ignored { get; init; }
    public string Message { get; init; } = string.Empty;
}

/// <summary>Resultado de bajar los XML de las facturas recibidas.</summary>
public sealed class CpeDownloadResult
{
    public bool Succeeded { get; init; }
    public int Downloaded { get; init; }
    public int Skipped { get; init; }
    public int NotFound { get; init; }
    public int Failed { get; init; }
    public string Message { get; init; } = string.Empty;
    public bool NeedsSolLogin { get; init; }
    public string Timings { get; set; } = string.Empty;
}
