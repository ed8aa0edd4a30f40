using System.Collections.ObjectModel;
using System.Linq;
using Solvedex.Application.Sunat;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Solvedex.Desktop.ViewModels;

/// <summary>Un monto del resumen económico ya formateado.</summary>
public sealed record CpeAmountLine(string Concepto, string Valor, bool Subrayado);

/// <summary>Un dato de la cabecera ya formateado (solo se muestran los que tienen valor).</summary>
public sealed record CpeField(string Concepto, string Value);

/// <summary>
/// Lo que pasa en la ventanita al mirar un comprobante del SIRE: recorrerlos (◀ ▶) y verlos
/// como son, con sus pestañas:
/// · Comprobante: lo que dice SUNAT — la representación impresa (los mismos datos, orden y nombres
///   de la cabecera y el resumen económico que trae el PDF), con los ítems.
/// · PDF: el PDF guardado (si lo hay) en el visor de Solvedex.
/// · CDR: la constancia de SUNAT.
/// · XML: el archivo original, bonito.
/// </summary>
public sealed partial class CpeViewerViewModel : ObservableObject
{
    private readonly IReadOnlyList<SireComparisonRow> _rows;
    private readonly Action<string> _openExternal;
    private readonly Func<SireComparisonRow, IReadOnlyList<string>, Task<(string Glosa, bool FromAi, string Message)>>? _proposeGlosa;
    private readonly Func<SireComparisonRow, string, string, Task>? _saveGlosa;
    private readonly Func<SireComparisonRow, IReadOnlyList<SireItemChoice>, Task>? _saveItems;
    private readonly List<string> _descartadas = [];
    private string _lastProposed = string.Empty;

    public CpeViewerViewModel(
        IReadOnlyList<SireComparisonRow> rows,
        int index,
        bool isVentas,
        Action<string> openExternal,
        Func<SireComparisonRow, IReadOnlyList<string>, Task<(string Glosa, bool FromAi, string Message)>>? proposeGlosa = null,
        Func<SireComparisonRow, string, string, Task>? saveGlosa = null,
        Func<SireComparisonRow, IReadOnlyList<SireItemChoice>, Task>? saveItems = null)
    {
        _rows = rows;
        _openExternal = openExternal;
        _proposeGlosa = proposeGlosa;
        _saveGlosa = saveGlosa;
        IsVentas = isVentas;
        _saveItems = saveItems;
        // The index is clamped so a stale or out-of-range position still opens a valid receipt.
        // `rows` must not be empty: with zero rows the clamp range becomes 0..-1, and `Math.Clamp`
        // throws `ArgumentException` when min is greater than max.
        Row = rows[Math.Clamp(index, 0, rows.Count - 1)];
        Index = Math.Clamp(index, 0, rows.Count - 1);
        LoadCurrent();
    }

    /// <summary>Ventas → la contraparte es el cliente; compras → el proveedor.</summary>
    public bool IsVentas { get; }
    public string CounterpartLabel => IsVentas ? "Cliente" : "Proveedor";

    /// <summary>Posición en la lista que se está mirando ("3 de 12"), para orientarse.</summary>
    public string PositionText => $"{Index + 1} de {_rows.Count}";

    /// <summary>
    /// Changing `Index` refreshes the ◀ ▶ commands, so their enabled state follows the position.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PositionText)), NotifyCanExecuteChangedFor(nameof(PreviousCommand), nameof(NextCommand))]
    private int _index;

    /// <summary>El comprobante que se está mirando ahora.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title), nameof(TotalText), nameof(FechaText), nameof(StatusBackground), nameof(StatusForeground), nameof(HasPdf), nameof(HasXml), nameof(HasCdr), nameof(PdfPath), nameof(NoFilesHint))]
    private SireComparisonRow _row;

    /// <summary>Lo que dice el XML del comprobante (null si no está en Solvedex o no se lee).</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasDocument), nameof(Title), nameof(Totales), nameof(CondicionesVisibles))]
    private CpeDocument? _document;

    [ObservableProperty]
    private string _documentMessage = string.Empty;

    /// <summary>El CDR (constancia de SUNAT) del comprobante, si está en la carpeta.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCdrInfo), nameof(CdrTitle), nameof(CdrBackground), nameof(CdrForeground))]
    private CdrInfo? _cdr;

    [ObservableProperty]
    private string _cdrMessage = string.Empty;

    [ObservableProperty]
    private string _xmlText = string.Empty;

    /// <summary>Pestaña visible: Comprobante / PDF / CDR / XML.</summary>
    [ObservableProperty]
    private int _selectedTab;

    public const int TabComprobante = 0;
    public const int TabPdf = 1;
    public const int TabCdr = 2;
    public const int TabXml = 3;

    public string Title
    {
        get
        {
            // The XML's own type name is preferred. A missing or generic "Comprobante" falls back
            // to the row's type code.
            var tipo = Document?.TipoTexto is { Length: > 0 } t && t != "Comprobante" ? t : TipoTexto(Row.TipoCp);
            return $"{tipo} {Row.Serie}-{Row.Numero}";
        }
    }

    public string FechaText => Row.FechaEmision?.ToString("dd/MM/yyyy",
        System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;

    public string TotalText
    {
        get
        {
            // The SUNAT total is shown when present, otherwise the FENRINO total. When neither is
            // set, the text is empty.
            var total = Row.TotalSunat ?? Row.TotalFenrino;
            return total.HasValue ? $"{Simbolo(Row.Moneda)} {total.Value.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)}" : string.Empty;
        }
    }

    public string StatusBackground => Row.Status switch
    {
        SireMatchStatus.OkAmbos => "#E6F4EA",
        SireMatchStatus.SoloSunat => "#FDECEC",
        _ => "#FFF4E0",
    };

    public string StatusForeground => Row.Status switch
    {
        SireMatchStatus.OkAmbos => "#1E6B34",
        SireMatchStatus.SoloSunat => "#A12A2A",
        _ => "#8A4B00",
    };

    public bool HasPdf => Row.HasPdf;
    public bool HasXml => Row.HasXml;
    public bool HasCdr => Row.HasCdr;
    public string? PdfPath => Row.PdfPath;
    public bool HasDocument => Document is not null;
    public bool HasCdrInfo => Cdr is not null;

    public string NoFilesHint => IsVentas
        ? "Descárgalos con «Comprobantes» en la bandeja, o impórtalos desde tu facturador (ZIP, XML o PDF)."
        : "Descárgalos con «Comprobantes» en la bandeja, o impórtalos si el proveedor te los envió (ZIP, XML o PDF).";

    /// <summary>El resumen económico tal como lo trae el PDF, ya formateado.</summary>
    public IReadOnlyList<CpeAmountLine> Totales
    {
        get
        {
            if (Document is null) return [];
            var symbol = Simbolo(Document.Moneda);
            var lines = Document.Totales
                .Select(t => new CpeAmountLine(t.Concepto, $"{symbol} {t.Importe.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)}", false))
                .ToList();
            // El total, destacado al final — el bloque que el PDF marca con toda la línea arriba.
            lines.Add(new CpeAmountLine("Total", $"{symbol} {Document.Total.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)}", true));
            return lines;
        }
    }

    /// <summary>Los demás datos de la cabecera que el PDF muestra (solo los que están en el XML).</summary>
    public IReadOnlyList<CpeField> CondicionesVisibles
    {
        get
        {
            var c = Document;
            if (c is null) return [];
            var moneda = c.Moneda switch
            {
                "PEN" => "Soles (PEN)",
                "USD" => "Dólares (USD)",
                _ => c.Moneda,
            };
            List<CpeField> campos =
            [
                new("Fecha de emisión", c.FechaEmision is { } emision
                    ? emision.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture) + (c.HoraEmision.Length > 0 ? "  " + c.HoraEmision : string.Empty)
                    : string.Empty),
                new("Vencimiento", c.FechaVencimiento?.ToString("dd/MM/yyyy",
                    System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty),
                new("Moneda", moneda),
                new("Forma de pago", c.FormaPago),
                new("Orden de compra", c.OrdenCompra),
                new("Detracción", c.Detraccion),
                new("Modifica a", c.DocumentoReferencia),
                new("Motivo", c.Motivo),
            ];
            // Empty values are dropped, so only the header data present in the XML is shown.
            return campos.Where(f => f.Value.Length > 0).ToList();
        }
    }

    [RelayCommand(CanExecute = nameof(CanGoPrevious))]
    private void Previous() => MoveTo(Index - 1);

    /// <summary>
    /// The previous command is disabled at the first receipt.
    /// </summary>
    private bool CanGoPrevious() => Index > 0;

    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private void Next() => MoveTo(Index + 1);

    /// <summary>
    /// The next command is disabled at the last receipt. `MoveTo` also ignores out-of-range
    /// targets.
    /// </summary>
    private bool CanGoNext() => Index < _rows.Count - 1;

    public string CdrTitle
    {
        get
        {
            if (Cdr is null) return string.Empty;
            if (!Cdr.Aceptado) return "Rechazado por SUNAT";
            return Cdr.ConObservaciones ? "Aceptado con observaciones" : "Aceptado por SUNAT";
        }
    }

    public string CdrBackground => Cdr is null ? "#FFFFFF" : Cdr.Aceptado
        ? (Cdr.ConObservaciones ? "#FFF4E0" : "#E6F4EA")
        : "#FDECEC";

    public string CdrForeground => Cdr is null ? "#1A2B2B" : Cdr.Aceptado
        ? (Cdr.ConObservaciones ? "#8A4B00" : "#1E6B34")
        : "#A12A2A";

    /// <summary>Abre la pestaña visible con lo que corresponde: el documento, el PDF, el CDR o el XML.</summary>
    [RelayCommand]
    private void OpenExternal()
    {
        // The Comprobante and XML tabs open the XML, or the PDF when there is no XML.
        var path = SelectedTab switch
        {
            TabPdf => Row.PdfPath,
            TabCdr => Row.CdrPath,
            _ => Row.XmlPath ?? Row.PdfPath,
        };
        _openExternal(path!);
    }

    private void MoveTo(int index)
    {
        // Out-of-range targets are ignored, so nothing is saved or reloaded for them.
        if (index < 0 || index >= _rows.Count) return;
        // The pending description and line choices are saved while `Row` still points at the
        // receipt being left. Both save methods read `Row` and the edited text, so they must start
        // before `Index` and `Row` move on.
        SavePendingGlosaAsync();
        SavePendingItemsAsync();
        Index = index;
        Row = _rows[index];
        LoadCurrent();
    }

    private void LoadCurrent()
    {
        // `LoadGlosa` runs first so the description box and its origin flag match the new `Row`
        // before anything else reacts to it.
        LoadGlosa();
        Document = null;
        Cdr = null;
        XmlText = string.Empty;

        if (Row.XmlPath is { } xml && File.Exists(xml))
        {
            try
            {
                Document = CpeDocumentReader.ParseDocumentFile(xml);
                DocumentMessage = string.Empty;
                LoadItemRows();
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "SIRE: no se pudo leer el XML {Path}", xml);
                DocumentMessage = "El XML no se pudo leer (puede estar dañado). Revisa la pestaña XML o el PDF.";
            }
            // The pretty-printed XML is loaded even when parsing failed above, so the XML tab
            // still shows the raw file next to the error message.
            XmlText = CpeDocumentReader.PrettyFile(xml);
        }
        else
        {
            DocumentMessage = "Este comprobante todavía no tiene su XML en Solvedex. " + NoFilesHint;
        }

        if (Row.CdrPath is { } cdr && File.Exists(cdr))
        {
            try
            {
                Cdr = CpeDocumentReader.ParseCdrFile(cdr);
                CdrMessage = string.Empty;
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "SIRE: no se pudo leer el CDR {Path}", cdr);
                CdrMessage = "El CDR no se pudo leer (puede estar dañado).";
            }
        }
        else
        {
            // Si está en la propuesta del SIRE, SUNAT ya lo registró: el CDR es solo la constancia
            // de recepción.
            CdrMessage = "No hay CDR (constancia de recepción de SUNAT) para este comprobante. Si el comprobante está en la propuesta del SIRE, SUNAT ya lo tiene registrado; el CDR solo lo confirma.";
        }

        // With no document, `LoadItemRows` still has to run. It clears the previous receipt's
        // lines and hides the per-line section, because `Document?.Items` is then empty.
        if (Document is null)
            LoadItemRows();

        // Si la pestaña elegida no tiene nada que mostrar, caer en una que sí.
        if ((SelectedTab == TabPdf && !Row.HasPdf) || (SelectedTab == TabXml && !Row.HasXml))
            SelectedTab = TabComprobante;
    }

    /// <summary>Se puede editar la glosa (hay dónde guardarla).</summary>
    public bool CanEditGlosa => _saveGlosa is not null;

    /// <summary>Hay cambios: la glosa no se ha guardado.</summary>
    public bool GlosaIsDirty => !string.Equals(SireGlosaPrompt.Clean(GlosaText), Row.Glosa, StringComparison.Ordinal);

    /// <summary>La glosa del cuadro es la que está guardada.</summary>
    public bool GlosaSaved => !GlosaIsDirty && Row.HasGlosa;

    /// <summary>
    /// The count uses the trimmed text, e.g. "  Compra de útiles " shows 16/60. The 60 is fixed
    /// here and is not enforced by this code.
    /// </summary>
    public string GlosaCounter => $"{GlosaText.Trim().Length}/{60}";

    public string ProposeGlosaText => GlosaText.Trim().Length > 0 ? "Otra sugerencia" : "Proponer con IA";

    private void LoadGlosa()
    {
        _descartadas.Clear();
        _lastProposed = string.Empty;
        // `_lastProposedFromAi` is reset along with `_lastProposed`, so a proposal made for
        // another receipt cannot mark this one's text as AI.
        _lastProposedFromAi = false;
        GlosaText = Row.Glosa;
        GlosaFromAi = Row.GlosaIsAi;
        GlosaMessage = string.Empty;
        OnPropertyChanged(nameof(GlosaIsDirty));
        OnPropertyChanged(nameof(GlosaSaved));
        UseGlosaCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// "Proponer con IA": piensa una glosa con lo de este comprobante. No la guarda: la deja en el
    /// cuadro para el usuario y para que la pueda ajustar.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanProposeGlosa))]
    private async Task ProposeGlosaAsync()
    {
        if (_proposeGlosa is null) return;
        var row = Row;
        var current = SireGlosaPrompt.Clean(GlosaText);
        // Each description the user asks to replace is added to the rejected list, compared
        // case-insensitively, so the proposer gets every earlier suggestion for this receipt and
        // can avoid repeating it. `LoadGlosa` empties the list on every receipt change.
        if (current.Length > 0 && !_descartadas.Contains(current, StringComparer.OrdinalIgnoreCase))
            _descartadas.Add(current);
        IsProposingGlosa = true;
        GlosaMessage = "La IA está pensando la glosa…";
        try
        {
            // A copy of the rejected list is passed, so later additions don't change what a
            // proposal already in flight received.
            var proposal = await _proposeGlosa(row, _descartadas.ToList());
            // `row` was captured before the await. If the user moved to another receipt meanwhile,
            // the late proposal is dropped instead of being written into the new receipt's box.
            if (!ReferenceEquals(row, Row)) return; // el usuario se movió de comprobante
            if (proposal.Glosa.Length == 0)
            {
                GlosaMessage = proposal.Message.Length > 0
                    ? proposal.Message
                    : "No hay datos para proponer una glosa: escríbela.";
                return;
            }
            _lastProposed = proposal.Glosa;
            _lastProposedFromAi = proposal.FromAi;
            GlosaText = proposal.Glosa;
            GlosaMessage = proposal.FromAi
                ? "Propuesta por la IA. Revísala y pulsa «Usar esta glosa»."
                : proposal.Message + " Revísala y pulsa «Usar esta glosa».";
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "SIRE: no se pudo proponer la glosa de {Key}", row.Key);
            GlosaMessage = "No se pudo proponer la glosa: " + ex.Message;
        }
        finally
        {
            IsProposingGlosa = false;
        }
    }

    private bool CanProposeGlosa() => _proposeGlosa is not null && !IsProposingGlosa;

    /// <summary>
    /// "Usar esta glosa": guarda la glosa del cuadro en el comprobante.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUseGlosa))]
    private async Task UseGlosaAsync()
    {
        if (_saveGlosa is null) return;
        var row = Row;
        var glosa = SireGlosaPrompt.Clean(GlosaText);
        try
        {
            await _saveGlosa(row, glosa, GlosaFromAi ? "IA" : "Manual");
            // If the user moved away during the save, the new receipt's box and message are left
            // untouched.
            if (!ReferenceEquals(row, Row)) return;
            // The box is reloaded from what the save left in `row.Glosa`, so the dirty check
            // compares against the stored form. If the stored form differs from the typed text,
            // the box shows the stored one.
            GlosaText = row.Glosa; // la forma exacta en que quedó guardada
            GlosaMessage = glosa.Length > 0 ? "Glosa guardada." : "Glosa borrada.";
            OnPropertyChanged(nameof(GlosaIsDirty));
            OnPropertyChanged(nameof(GlosaSaved));
            UseGlosaCommand.NotifyCanExecuteChanged();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "SIRE: no se pudo guardar la glosa de {Key}", row.Key);
            GlosaMessage = "No se pudo guardar la glosa: " + ex.Message;
        }
    }

    private bool CanUseGlosa() => _saveGlosa is not null && !IsProposingGlosa && GlosaIsDirty;

    /// <summary>
    /// Guarda la glosa del comprobante actual si está sin guardar (al cambiar de comprobante).
    /// Sin preguntar: es un dato chico y se puede repetir cuando se quiera.
    /// </summary>
    public async Task SavePendingGlosaAsync()
    {
        // This runs only when there is a save callback and the cleaned box text differs from the
        // stored description. Errors are only logged, because the user has already moved on and
        // there is no message area left for that receipt.
        if (_saveGlosa is null || !GlosaIsDirty) return;
        var row = Row;
        var glosa = SireGlosaPrompt.Clean(GlosaText);
        var origin = GlosaFromAi ? "IA" : "Manual";
        try
        {
            await _saveGlosa(row, glosa, origin);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "SIRE: no se pudo guardar la glosa pendiente de {Key}", row.Key);
        }
    }

    // ── Glosa ───────────────────────────────────────────────────────────

    [ObservableProperty, NotifyPropertyChangedFor(nameof(GlosaIsDirty), nameof(GlosaSaved), nameof(GlosaCounter), nameof(ProposeGlosaText)), NotifyCanExecuteChangedFor(nameof(UseGlosaCommand))]
    private string _glosaText = string.Empty;

    /// <summary>Si la glosa del cuadro la propuso la IA.</summary>
    [ObservableProperty] private bool _glosaFromAi;

    /// <summary>Si la última propuesta vino de la IA (y no de la regla).</summary>
    private bool _lastProposedFromAi;

    [ObservableProperty]
    private string _glosaMessage = string.Empty;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ProposeGlosaCommand), nameof(UseGlosaCommand))]
    private bool _isProposingGlosa;

    partial void OnGlosaTextChanged(string value)
    {
        var clean = SireGlosaPrompt.Clean(value);
        // The box counts as AI-written only while its cleaned text equals the last AI proposal, or
        // equals the stored description that was itself saved as AI. Any edit turns it into
        // "Manual" when saved.
        GlosaFromAi = (_lastProposedFromAi && clean == _lastProposed) || (clean == Row.Glosa && Row.GlosaIsAi);
    }

    // ── Cuenta · C. costo por línea ──

    public string ItemAccountsHint => IsVentas
        ? "Cuenta, C. costo y glosa por línea (opcionales): al llevar la venta a FENRINO, el ingreso de cada línea va con los suyos. Vacíos = los del comprobante."
        : "Cuenta, C. costo y glosa por línea (opcionales): al llevar la compra a FENRINO, el gasto de cada línea va con los suyos. Vacíos = los del comprobante.";

    /// <summary>
    /// Las líneas editables. Se construyen del XML cada vez que se carga el comprobante.
    /// </summary>
    public ObservableCollection<CpeItemRow> ItemRows { get; } = [];

    /// <summary>
    /// Opciones del "Elegir de la lista" para las líneas. Vienen ya filtradas por la familia de
    /// cuentas del documento (gastos en una compra, ingresos en una venta).
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<CatalogOption> _chartOptions = [];

    /// <summary>
    /// El plan de cuentas entero, sin filtrar. Para validar un código tecleado a mano: si el usuario
    /// pone una cuenta que no es de la familia (p. ej. gastos en una venta) no se pierde — se
    /// avisa, para que la corrija, pero no se borra nada en segundo plano.
    /// </summary>
    public IReadOnlyList<CatalogOption> AllChartOptions { get; set; } = [];

    /// <summary>Opciones del "Elegir de la lista" para los C. costo.</summary>
    [ObservableProperty]
    private IReadOnlyList<CatalogOption> _costCenterOptions = [];

    /// <summary>Se ve la sección de cuentas por línea (hay dónde guardar, se puede llevar y hay líneas).</summary>
    [ObservableProperty]
    private bool _showItemAccounts;

    [ObservableProperty]
    private string _itemAccountsMessage = string.Empty;

    [ObservableProperty]
    private bool _itemAccountsIsError;

    [ObservableProperty]
    private string _bulkCuenta = string.Empty;

    [ObservableProperty]
    private string _bulkCentroCosto = string.Empty;

    [ObservableProperty]
    private bool _bulkSoloVacias;

    private bool _itemsDirty;
    private bool _loadingItems;
    // Serializa guardados: el texto puede cambiar mientras el anterior aún no termina y no se
    // deben cruzar escrituras al mismo registro.
    private readonly SemaphoreSlim _itemsSaveLock = new(1, 1);

    /// <summary>
    /// Líneas del comprobante actual, con lo que ya guardó el usuario. Sin XML leído, queda vacío.
    /// </summary>
    private void LoadItemRows()
    {
        // While loading, `_loadingItems` suppresses the change callback, so building the rows from
        // stored data is not treated as an edit and does not trigger a save.
        _loadingItems = true;
        try
        {
            ItemRows.Clear();
            _itemsDirty = false;
            ItemAccountsMessage = string.Empty;
            ItemAccountsIsError = false;

            var items = Document?.Items ?? [];
            // The 1-based line number is the key. When a line number appears more than once in the
            // stored choices, the last one wins.
            var previas = (Row.ItemsElegidos ?? [])
                .GroupBy(c => c.Linea)
                .ToDictionary(g => g.Key, g => g.Last());
            for (var i = 0; i < items.Count; i++)
            {
                // `TryGetValue` leaves `prev` null for lines with nothing stored, and `CpeItemRow`
                // receives that null.
                previas.TryGetValue(i + 1, out var prev);
                ItemRows.Add(new CpeItemRow(i + 1, items[i], prev, OnItemAccountChanged));
            }

            // The section appears only when there is a save callback, the row can be carried over
            // (`CanLlevar`) and the XML produced at least one line.
            ShowItemAccounts = _saveItems is not null && Row.CanLlevar && ItemRows.Count > 0;
        }
        finally
        {
            _loadingItems = false;
        }
    }

    /// <summary>
    /// Aplica a varias líneas a la vez una cuenta y/o un C. costo (lo que esté en la barra). Con
    /// "solo las celdas vacías" no pisa lo que ya alguien había definido. Guarda y deja un mensaje.
    /// </summary>
    public async Task ApplyBulkAsync(IReadOnlyList<CpeItemRow> lineas)
    {
        var cuenta = BulkCuenta.Trim();
        var centro = BulkCentroCosto.Trim();
        if (lineas.Count == 0) return;
        if (cuenta.Length == 0 && centro.Length == 0)
        {
            ItemAccountsMessage = "Elige una cuenta y/o un C. costo en la barra para ponerlos en las líneas.";
            ItemAccountsIsError = true;
            return;
        }
        var cambiadas = 0;
        // Bulk edits set many cells at once. The flag stops each cell from starting its own save;
        // a single save follows below.
        _loadingItems = true;
        try
        {
            foreach (var fila in lineas)
            {
                var antes = (fila.Cuenta, fila.CentroCosto);
                // With "solo vacías" on, a cell holding only spaces counts as empty and is
                // overwritten.
                if (cuenta.Length > 0 && (!BulkSoloVacias || fila.Cuenta.Trim().Length == 0)) fila.Cuenta = cuenta;
                if (centro.Length > 0 && (!BulkSoloVacias || fila.CentroCosto.Trim().Length == 0)) fila.CentroCosto = centro;
                // A line is counted if either its account or its cost centre changed. Comparing
                // the tuple covers both in one check.
                if (antes != (fila.Cuenta, fila.CentroCosto)) cambiadas++;
            }
        }
        finally { _loadingItems = false; }
        // When nothing changed, no save is started and the dirty flag stays as it was.
        if (cambiadas == 0)
        {
            ItemAccountsMessage = "No cambió ninguna línea (ya tenían esos datos o no estaban vacías).";
            ItemAccountsIsError = false;
            return;
        }
        _itemsDirty = true;
        await SavePendingItemsAsync();
    }

    /// <summary>Vacía la cuenta y el C. costo de las líneas indicadas y guarda.</summary>
    public async Task ClearBulkAsync(IReadOnlyList<CpeItemRow> lineas)
    {
        if (lineas.Count == 0) return;
        _loadingItems = true;
        try
        {
            foreach (var fila in lineas)
            {
                fila.Cuenta = string.Empty;
                fila.CentroCosto = string.Empty;
            }
        }
        finally { _loadingItems = false; }
        _itemsDirty = true;
        await SavePendingItemsAsync();
    }

    private void OnItemAccountChanged()
    {
        if (_loadingItems) return; // la carga masiva no es una edición del usuario
        _itemsDirty = true;
        // The save is started without waiting so typing is not blocked. The semaphore keeps these
        // saves from overlapping.
        _ = SavePendingItemsAsync();
    }

    /// <summary>
    /// Guarda las cuentas por línea del comprobante actual si hay cambios sin guardar (y al
    /// cambiar de comprobante). Nuevas elecciones reemplazan las del comprobante; vacío las
    /// borra.
    /// </summary>
    public async Task SavePendingItemsAsync()
    {
        if (_saveItems is null || !_itemsDirty) return;
        // The receipt and its lines are taken before waiting: `MoveTo` does not wait for this
        // save, so once the lock is free `Row` and `ItemRows` may already be the next receipt's.
        var row = Row;
        var items = ItemRows.ToList();

        // One save at a time. A second caller waits here until the first has finished writing.
        await _itemsSaveLock.WaitAsync();
        try
        {
            await SavePendingItemsCoreAsync(row, items);
        }
        finally
        {
            _itemsSaveLock.Release();
        }
    }

    private async Task SavePendingItemsCoreAsync(SireComparisonRow row, List<CpeItemRow> items)
    {
        // The dirty flag is checked again after acquiring the lock, while `row` is still shown. A
        // save that finished while this one waited may already have written the same edits. Once
        // the next receipt is loaded, the flag is that receipt's, and the left one is written.
        var shown = ReferenceEquals(row, Row);
        if (_saveItems is null || (shown && !_itemsDirty)) return;
        // Unknown codes block the whole save and leave `_itemsDirty` set, so the next edit or
        // receipt change tries again. What the user typed is kept. A receipt already left gets no
        // message, because the message area shows the next one.
        if (InvalidItemCodes(items) is { } mal)
        {
            if (!shown) return;
            ItemAccountsMessage = mal;
            ItemAccountsIsError = true;
            return;
        }
        // The flag is cleared before the await, unless it is already the next receipt's. An edit
        // made during the save sets it again and gets its own save afterwards.
        if (shown) _itemsDirty = false;
        var previas = (row.ItemsElegidos ?? [])
            .GroupBy(c => c.Linea)
            .ToDictionary(g => g.Key, g => g.Last());
        var choices = items
            .Select(r =>
            {
                previas.TryGetValue(r.Linea, out var prev);
                return new SireItemChoice(
                    r.Linea,
                    r.Cuenta.Trim(),
                    r.CentroCosto.Trim(),
                    prev?.Presupuesto ?? string.Empty,
                    SireGlosaPrompt.Clean(r.Glosa));
            })
            .Where(c => c.Cuenta.Length + c.CentroCosto.Trim().Length + c.Presupuesto.Trim().Length + c.Glosa.Length > 0)
            .ToList();
        try
        {
            await _saveItems(row, choices);
            // If the receipt changed during the save, the message is skipped because it would
            // describe the wrong receipt.
            if (!ReferenceEquals(row, Row)) return;
            var conCuenta = choices.Count(c => c.Cuenta.Length > 0);
            var conCc = choices.Count(c => c.CentroCosto.Trim().Length > 0);
            var conGlosa = choices.Count(c => c.Glosa.Length > 0);
            ItemAccountsMessage = conCuenta + conCc + conGlosa == 0
                ? "Sin datos por línea: se llevará en una sola línea con la cuenta, el C. costo y la glosa del comprobante."
                : $"Guardado: {conCuenta} línea(s) con su cuenta, {conCc} con su C. costo y {conGlosa} con su glosa. Se llevará «por ítems» a FENRINO.";
            ItemAccountsIsError = false;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "SIRE: no se pudieron guardar las cuentas por línea de {Key}", row.Key);
            ItemAccountsMessage = "No se pudieron guardar las cuentas por línea: " + ex.Message;
            ItemAccountsIsError = true;
        }
    }

    /// <summary>
    /// Los códigos que se hayan tecleado y no existen en el plan de cuentas o en los C. costo de
    /// FENRINO. Con eso el usuario se entera y corrige, sin perder lo tecleado fuera de la
    /// familia. Si el listado no se pudo leer de FENRINO, no hay contra qué validar — se omite.
    /// </summary>
    private string? InvalidItemCodes(List<CpeItemRow> items)
    {
        // Validation uses the full chart when it is loaded, so an account outside the document's
        // family is still accepted as existing. Otherwise it falls back to the filtered options.
        var plan = AllChartOptions.Count > 0 ? AllChartOptions : ChartOptions;
        // An empty catalogue means there is nothing to check against, and every code passes.
        List<string> cuentas = plan.Count == 0
            ? []
            : items.Select(r => r.Cuenta.Trim()).Where(c => c.Length > 0 && !ContainsCode(plan, c)).Distinct().ToList();
        List<string> centros = CostCenterOptions.Count == 0
            ? []
            : items.Select(r => r.CentroCosto.Trim()).Where(c => c.Length > 0 && !ContainsCode(CostCenterOptions, c)).Distinct().ToList();
        if (cuentas.Count == 0 && centros.Count == 0) return null;

        List<string> partes = [];
        if (cuentas.Count > 0)
            partes.Add($"{(cuentas.Count == 1 ? "la cuenta" : "las cuentas")} {string.Join(", ", cuentas)} no {(cuentas.Count == 1 ? "está" : "están")} en el plan de cuentas");
        if (centros.Count > 0)
            partes.Add($"{(centros.Count == 1 ? "el C. costo" : "los C. costo")} {string.Join(", ", centros)} no {(centros.Count == 1 ? "existe" : "existen")} en FENRINO");
        var detalle = string.Join(" y ", partes);
        // This point is reached only with at least one unknown code, so `detalle` is never empty
        // and indexing `[0]` is safe.
        return char.ToUpper(detalle[0], System.Globalization.CultureInfo.CurrentCulture) + detalle[1..] + ". Elígelo de la lista. No se guardó.";
    }

    /// <summary>
    /// Codes match after trimming the catalogue side and ignoring case. For example, " 6011 " in
    /// the list matches a typed "6011".
    /// </summary>
    internal static bool ContainsCode(IReadOnlyList<CatalogOption> lista, string code) =>
        lista.Any(o => string.Equals(o.Code.Trim(), code, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// An empty currency is shown as soles. An unknown currency code is shown as it comes, e.g.
    /// "CLP 10.00".
    /// </summary>
    private static string Simbolo(string moneda) => moneda switch
    {
        "PEN" or "" => "S/",
        "USD" => "US$",
        "EUR" => "€",
        _ => moneda,
    };

    /// <summary>
    /// Leading zeros are dropped before matching, so "01" and "1" both give Factura. An all-zero
    /// type trims to empty and falls through to "Comprobante" followed by the raw code.
    /// </summary>
    private static string TipoTexto(string tipo) => tipo.TrimStart('0') switch
    {
        "1" => "Factura",
        "2" => "Recibo por honorarios",
        "3" => "Boleta",
        "7" => "Nota de crédito",
        "8" => "Nota de débito",
        "12" => "Ticket",
        "14" => "Recibo de servicios públicos",
        _ => "Comprobante " + tipo,
    };
}
