/*
 * Runs a three-step wizard that reads an Excel daily-journal file, maps each subdiario to a
 * FENRINO origin and libro, converts the entries, and then exports them to a workbook or writes
 * them into FENRINO. LoadAsync loads the saved template and the origin choices once.
 * LoadSourceAsync reads the file and builds the subdiario rows, and any edit to a row refreshes
 * the origins status. ProcessAsync saves the mapping, loads lookups and runs the conversion, and
 * every later change reruns that conversion with the excluded entries, the sent entries and the
 * names resolved so far. Sending takes two calls in order: PrepareSendAsync builds a plan and its
 * confirmation text, then SendAsync writes it and reconverts.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Utilities.FenrinoWrite;
using Solvedex.Application.Utilities.VouImport;
using Solvedex.Desktop.Services;
using Solvedex.Infrastructure.Security;
using Microsoft.Extensions.DependencyInjection;

namespace Solvedex.Desktop.ViewModels;

/// <summary>Asistente Excel VOU → FENRINO: elegir archivo, revisar orígenes, procesar y enviar.</summary>
public partial class VouImportViewModel : ObservableObject
{
    /// <summary>
    /// Filter values shown in FilterOptions and matched in RefreshDisplayed; any value other than
    /// the last three shows every voucher.
    /// </summary>
    public const string FilterAll = "Todos";
    public const string FilterOk = "Listos";
    public const string FilterWarning = "Con aviso";
    public const string FilterError = "Con error";

    /// <summary>
    /// Each service call opens its own scope from this factory and disposes it when the call ends.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Supplies the session username that SendAsync passes to the writer.
    /// </summary>
    private readonly SessionCompanyContext _session;

    /// <summary>
    /// Null until a file has been read successfully; HasSource, ProcessAsync and RunConversion all
    /// depend on it.
    /// </summary>
    private Application.Utilities.VouImport.PleDiarioSource? _source;
    /// <summary>
    /// Starts empty, is replaced by the first saved template in LoadAsync, and is rebuilt from the
    /// rows by BuildTemplate before each save or process.
    /// </summary>
    private VouImportTemplate _template = new();
    /// <summary>
    /// Set by ProcessAsync and again after SendAsync; RunConversion does nothing while this or
    /// _source is null.
    /// </summary>
    private FenrinoVouLookups? _lookups;
    private VouConversionResult? _result;
    /// <summary>
    /// Cuo keys of entries the user excluded, compared case-insensitively; passed to every
    /// conversion.
    /// </summary>
    private readonly HashSet<string> _excluded = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Cuo keys already written to FENRINO or found there, mapped to a label such as "voucher
    /// 05-03-12"; passed to the converter and checked by ToggleExclude.
    /// </summary>
    private readonly Dictionary<string, string> _sent = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set before the first await, so a second LoadAsync call returns at once even if the first one
    /// is still running or has failed.
    /// </summary>
    private bool _loaded;

    /// <summary>Pasos del asistente, en orden. Solo son navegables los ya completados.</summary>
    public ObservableCollection<WizardStepItem> Steps { get; } =
    [
        new(1, "Elegir archivo"),
        new(2, "Orígenes"),
        new(3, "Revisar y enviar"),
    ];

    /// <summary>Paso actual: 1 archivo, 2 orígenes, 3 revisar y enviar.</summary>
    [ObservableProperty]
    private int currentStep = 1;

    /// <summary>Nombre del archivo Excel elegido (la ruta no se muestra).</summary>
    [ObservableProperty]
    private string sourceFileName = string.Empty;

    /// <summary>Resumen del archivo: total de asientos y líneas.</summary>
    [ObservableProperty]
    private string sourceSummary = "Todavía no se eligió ningún archivo.";

    /// <summary>Subdiarios del archivo, cada uno con su origen y libro FENRINO.</summary>
    public ObservableCollection<VouSubdiarioRow> Subdiarios { get; } = [];

    /// <summary>Orígenes disponibles en FENRINO para los desplegables.</summary>
    public ObservableCollection<CodeOption> OriginOptions { get; } = [new(string.Empty, "(sin asignar)")];

    /// <summary>Libros FENRINO.</summary>
    public IReadOnlyList<CodeOption> LibroOptions { get; } =
    [
        new(string.Empty, "Solo asiento"),
        new("C", "Registro de compras"),
        new("V", "Registro de ventas"),
    ];

    /// <summary>Las líneas de destino (dos puntos) no se exportan; su importe pasa a la línea anterior.</summary>
    [ObservableProperty]
    private bool omitirDestinos = true;

    /// <summary>Las líneas cuya cuenta empieza por este prefijo van a la columna IGV sub-total.</summary>
    [ObservableProperty]
    private string cuentaIgvPrefijo = "4011";

    /// <summary>Resumen del mapeo de orígenes.</summary>
    [ObservableProperty]
    private string originsStatus = string.Empty;

    /// <summary>Todos los subdiarios tienen origen asignado.</summary>
    [ObservableProperty]
    private bool originsStatusIsOk;

    /// <summary>Nivel del aviso de orígenes para colorearlo: "Ok", "Warning" o "Error".</summary>
    [ObservableProperty]
    private string originsStatusLevel = "Ok";

    /// <summary>
    /// Comes from the batch writer's CanWrite in LoadAsync; CanSend combines it with CanExport.
    /// </summary>
    [ObservableProperty]
    private bool canSendToFenrino;

    /// <summary>Asientos del resultado, filtrados según el filtro seleccionado.</summary>
    public ObservableCollection<ConvertedVoucher> DisplayedVouchers { get; } = [];

    /// <summary>Opciones del filtro.</summary>
    public IReadOnlyList<string> FilterOptions { get; } =
        [FilterAll, FilterOk, FilterWarning, FilterError];

    /// <summary>
    /// Every change re-filters DisplayedVouchers through OnSelectedFilterChanged.
    /// </summary>
    [ObservableProperty]
    private string selectedFilter = FilterAll;

    /// <summary>
    /// Kept across reconversions by Cuo in RunConversion; a change updates the exclude button
    /// label.
    /// </summary>
    [ObservableProperty]
    private ConvertedVoucher? selectedVoucher;

    /// <summary>
    /// These three counts are copied from the conversion result and reset to zero by ClearResult.
    /// </summary>
    [ObservableProperty]
    private int okCount;

    [ObservableProperty]
    private int warningCount;

    [ObservableProperty]
    private int errorCount;

    /// <summary>
    /// Counts and sums only non-error vouchers, as built in RunConversion.
    /// </summary>
    [ObservableProperty]
    private string totalsSummary = string.Empty;

    /// <summary>
    /// General warnings from the conversion, one per line.
    /// </summary>
    [ObservableProperty]
    private string generalMessages = string.Empty;

    /// <summary>
    /// Blocking errors from the conversion, one per line.
    /// </summary>
    [ObservableProperty]
    private string blockingMessages = string.Empty;

    /// <summary>
    /// True only after a conversion has run; GoNextAsync advances to step 3 only when this is set.
    /// </summary>
    [ObservableProperty]
    private bool hasResult;

    /// <summary>
    /// Mirrors the result's CanExport; ExportAsync and PrepareSendAsync also check the result
    /// itself.
    /// </summary>
    [ObservableProperty]
    private bool canExport;

    /// <summary>
    /// Set for the duration of each long operation and cleared in its finally block.
    /// </summary>
    [ObservableProperty]
    private bool isBusy;

    /// <summary>
    /// Switches to "Volver a incluir" when the selected voucher's Cuo is in _excluded.
    /// </summary>
    [ObservableProperty]
    private string excludeButtonLabel = "Excluir este asiento";

    [ObservableProperty]
    private string errorMessage = string.Empty;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    /// <summary>Hay archivo cargado.</summary>
    public bool HasSource => _source is not null;

    /// <summary>Envío a FENRINO disponible (hay asientos convertidos y FENRINO configurado).</summary>
    public bool CanSend => CanExport && CanSendToFenrino;

    /// <summary>Razones sociales completadas por RUC durante esta sesión (RUC → razón social).</summary>
    private readonly Dictionary<string, string> _resolvedNames = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Hay RUC válidos sin razón social en FENRINO ni resueltos en esta sesión.</summary>
    [ObservableProperty]
    private bool hasNamesToComplete;

    /// <summary>
    /// Calls UpdateSteps so that step 1 is marked current before the view binds.
    /// </summary>
    public VouImportViewModel(IServiceScopeFactory scopeFactory, SessionCompanyContext session)
    {
        _scopeFactory = scopeFactory;
        _session = session;
        UpdateSteps();
    }

    /// <summary>
    /// These flags are computed from CurrentStep, so OnCurrentStepChanged raises change
    /// notifications for them by hand.
    /// </summary>
    public bool IsStep1 => CurrentStep == 1;
    public bool IsStep2 => CurrentStep == 2;
    public bool IsStep3 => CurrentStep == 3;
    public bool CanGoBack => CurrentStep > 1;
    public bool ShowNext => CurrentStep < 3;

    /// <summary>
    /// Step 3 hides the button through ShowNext, so only steps 1 and 2 produce a visible label.
    /// </summary>
    public string NextButtonLabel => CurrentStep switch
    {
        1 => "Siguiente: orígenes  →",
        _ => "Procesar y revisar  →",
    };

    /// <summary>
    /// The derived step properties are computed, not stored, so without these notifications the
    /// view would keep stale values.
    /// </summary>
    partial void OnCurrentStepChanged(int value)
    {
        OnPropertyChanged(nameof(IsStep1));
        OnPropertyChanged(nameof(IsStep2));
        OnPropertyChanged(nameof(IsStep3));
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(ShowNext));
        OnPropertyChanged(nameof(NextButtonLabel));
        UpdateSteps();
    }

    /// <summary>
    /// CanSend depends on both CanExport and CanSendToFenrino, so a change to either one
    /// re-notifies it.
    /// </summary>
    partial void OnCanExportChanged(bool value) => OnPropertyChanged(nameof(CanSend));

    partial void OnCanSendToFenrinoChanged(bool value) => OnPropertyChanged(nameof(CanSend));

    /// <summary>
    /// A step before the current one is marked done, which is what GoToStep lets the user click
    /// back to. From step 2, step 1 is done and step 3 is neither current nor done.
    /// </summary>
    private void UpdateSteps()
    {
        foreach (var step in Steps)
        {
            step.IsCurrent = step.Number == CurrentStep;
            step.IsDone = step.Number < CurrentStep;
        }
    }

    /// <summary>
    /// Falls back to the operating-system user name when the session has no username.
    /// </summary>
    private string CurrentUserName =>
        string.IsNullOrWhiteSpace(_session.Username) ? Environment.UserName : _session.Username;

    /// <summary>
    /// The scope is disposed after the action's task completes, so the service must not be kept or
    /// used beyond the action.
    /// </summary>
    private async Task<T> UseServiceAsync<T>(Func<IFenrinoVouImportService, Task<T>> action)
    {
        using var scope = _scopeFactory.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IFenrinoVouImportService>();
        return await action(service);
    }

    /// <summary>Carga plantilla guardada y orígenes de FENRINO. Se llama al abrir la vista.</summary>
    [RelayCommand]
    private async Task LoadAsync()
    {
        // Guards against reloading on each view open; without it OriginOptions would get duplicate
        // entries.
        if (_loaded)
        {
            return;
        }

        _loaded = true;
        try
        {
            var templates = await UseServiceAsync(s => s.ListTemplatesAsync());
            // Only the first saved template is used; with none, a new template supplies the
            // defaults.
            _template = templates.FirstOrDefault() ?? new VouImportTemplate();
            OmitirDestinos = _template.OmitirDestinos;
            CuentaIgvPrefijo = _template.CuentaIgvPrefijo;

            using var scope = _scopeFactory.CreateScope();
            // One scope serves both the writer check and the origins query.
            CanSendToFenrino = scope.ServiceProvider.GetRequiredService<IFenrinoBatchWriterService>().CanWrite;
            var integrations = scope.ServiceProvider.GetRequiredService<IIntegrationConfigurationService>();
            var rows = await integrations.FetchFenrinoOrigenesRowsAsync();
            // Codes are trimmed and left-padded to two digits before the ordinal sort, so " 5"
            // becomes "05" and sorts before "10"; codes longer than two characters are left
            // unchanged.
            foreach (var (codigo, descripcion) in rows.OrderBy(o => o.Codigo.Trim().PadLeft(2, '0'), StringComparer.Ordinal))
            {
                var code = codigo.Trim().PadLeft(2, '0');
                OriginOptions.Add(new CodeOption(code, $"{code} · {descripcion.Trim()}"));
            }

            // An empty result raises no exception, so it is reported here; OriginOptions then
            // holds only the "(sin asignar)" placeholder.
            if (rows.Count == 0)
            {
                ErrorMessage = "No se pudieron leer los orígenes de FENRINO (revisa Utilitarios → Integraciones).";
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Excel VOU: error al cargar plantilla u orígenes");
            ErrorMessage = "No se pudieron cargar los orígenes de FENRINO: " + ex.Message;
        }
    }

    /// <summary>Lee el archivo elegido y construye la revisión de subdiarios.</summary>
    public async Task LoadSourceAsync(string filePath)
    {
        // Reads a new file and resets all state tied to the previous one.
        IsBusy = true;
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        try
        {
            // If the read throws, the previous _source and its results stay untouched, because the
            // clearing happens only after a successful read.
            _source = await UseServiceAsync(s => s.ReadSourceAsync(filePath));
            _excluded.Clear();
            _sent.Clear();
            _resolvedNames.Clear();
            ClearResult();

            SourceFileName = _source.FileName;
            // Counts entries by distinct Cuo, ignoring case; lines are counted separately.
            var vouchers = _source.Lines.Select(l => l.Cuo).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            // Trimming spaces and '·' drops the leading separator when a part is empty. For
            // example, with no company name, " · P · 3 asientos · 9 líneas" becomes "P · 3
            // asientos · 9 líneas".
            SourceSummary = _source.Lines.Count == 0
                ? "El archivo no tiene líneas de asiento."
                : $"{_source.CompanyName} · {_source.PeriodLabel} · {vouchers} asientos · {_source.Lines.Count} líneas"
                    .Trim(' ', '·');
            BuildSubdiarioRows();
            OnPropertyChanged(nameof(HasSource));
            // A file without lines stays on step 1, where GoNextAsync would refuse to continue.
            if (_source.Lines.Count > 0)
            {
                // El archivo ya está elegido: avanzar sola a la revisión de orígenes.
                CurrentStep = 2;
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Excel VOU: error al leer {File}", filePath);
            // InvalidOperationException messages are shown as they are; any other exception gets a
            // generic prefix.
            ErrorMessage = ex is InvalidOperationException ? ex.Message : "No se pudo leer el archivo: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Handlers are detached before clearing, so that discarded rows stop triggering
    /// RefreshOriginsStatus.
    /// </summary>
    private void BuildSubdiarioRows()
    {
        foreach (var row in Subdiarios)
        {
            row.PropertyChanged -= SubdiarioRow_PropertyChanged;
        }

        Subdiarios.Clear();
        if (_source is null)
        {
            return;
        }

        // A blank prefix falls back to "4011", the same default that BuildTemplate stores.
        var prefijo = string.IsNullOrWhiteSpace(CuentaIgvPrefijo) ? "4011" : CuentaIgvPrefijo;
        foreach (var info in VouImportConverter.ListSubdiarios(_source, prefijo))
        {
            var row = new VouSubdiarioRow(info);
            // saved stays null when the template has no entry for this subdiario.
            _template.Origins.TryGetValue(info.Subdiario, out var saved);
            // Saved codes are normalized the same way as the FENRINO options (trimmed, left-padded
            // to two digits with '0'), so a saved "1" matches the option "01".
            var savedCode = string.IsNullOrWhiteSpace(saved?.Origen) ? string.Empty : saved!.Origen.Trim().PadLeft(2, '0');
            // The placeholder's empty code is excluded, so an empty saved origin never matches
            // "(sin asignar)" here.
            var match = OriginOptions.FirstOrDefault(o => o.Code.Length > 0 && o.Code == savedCode);
            if (match is null && savedCode.Length > 0)
            {
                // El origen guardado no está en FENRINO: se muestra igual para no perderlo.
                match = new CodeOption(savedCode, savedCode + " (guardado)");
                // The added option remains in OriginOptions, so later rebuilds match it directly
                // instead of adding it again.
                OriginOptions.Add(match);
            }

            // Falls back to the "(sin asignar)" placeholder, which is always at index 0.
            row.SelectedOrigen = match ?? OriginOptions[0];
            // Suggestions are made only when the template has no entry at all; a saved entry with
            // an empty origin is not overridden.
            if (match is null && saved is null)
            {
                // Sin plantilla guardada: sugerir un origen cuyo código coincida con el subdiario.
                var suggestion = OriginOptions.FirstOrDefault(
                    o => o.Code.Length > 0 && o.Code == info.Subdiario.Trim().PadLeft(2, '0'));
                if (suggestion is not null)
                {
                    row.Suggest(suggestion);
                }
            }

            // An unknown or missing saved libro falls back to "Solo asiento", the first option.
            row.SelectedLibro = LibroOptions.FirstOrDefault(o => o.Code == (saved?.Libro ?? string.Empty))
                ?? LibroOptions[0];
            // The handler is attached after the initial selections, so those assignments do not
            // each refresh the status; a single refresh runs after the loop.
            row.PropertyChanged += SubdiarioRow_PropertyChanged;
            Subdiarios.Add(row);
        }

        RefreshOriginsStatus();
    }

    /// <summary>
    /// Any property change on any row, including a change of selection, recomputes the whole
    /// status.
    /// </summary>
    private void SubdiarioRow_PropertyChanged(object? sender, PropertyChangedEventArgs e) => RefreshOriginsStatus();

    /// <summary>
    /// Rows whose State is "Error" are reported as missing an origin, and rows whose State is
    /// "Warning" are listed for review. For example, one error subdiario with 10 of 50 entries
    /// gives "10 de 50 ... los otros 40 sí".
    /// </summary>
    private void RefreshOriginsStatus()
    {
        var noOrigen = Subdiarios.Where(s => s.State == "Error").ToList();
        var byGlosa = Subdiarios.Where(s => s.State == "Warning").Select(s => s.Subdiario).ToList();
        var total = Subdiarios.Sum(s => s.Info.Vouchers);
        var noOrigenAsientos = noOrigen.Sum(s => s.Info.Vouchers);
        OriginsStatusIsOk = noOrigen.Count == 0;
        // Error takes precedence over Warning when choosing the color level.
        OriginsStatusLevel = noOrigen.Count > 0 ? "Error" : byGlosa.Count > 0 ? "Warning" : "Ok";
        OriginsStatus = noOrigen.Count > 0
            ? $"Falta el origen de FENRINO de {noOrigen.Count} subdiario(s): {string.Join(", ", noOrigen.Select(m => m.Subdiario))}. "
              + $"Si continúas así, {noOrigenAsientos} de {total} asientos no se exportarán ni se enviarán; "
              + $"los otros {total - noOrigenAsientos} sí."
              + (byGlosa.Count > 0 ? " Revisa también los marcados en amarillo: " + string.Join(", ", byGlosa) + "." : string.Empty)
            : byGlosa.Count > 0
                ? $"Los {total} asientos tienen origen. Revisa los marcados en amarillo (origen propuesto o registro de compras/ventas): {string.Join(", ", byGlosa)}."
                : $"Listo: los {total} asientos tienen su origen de FENRINO. Pulsa «Procesar y revisar».";
    }

    /// <summary>
    /// Starts from a case-insensitive copy of the saved mappings, so subdiarios absent from this
    /// file keep their saved entries while rows in the file overwrite theirs.
    /// </summary>
    private VouImportTemplate BuildTemplate()
    {
        var template = new VouImportTemplate
        {
            Name = _template.Name,
            Origins = new Dictionary<string, VouOriginMapping>(_template.Origins, StringComparer.OrdinalIgnoreCase),
            OmitirDestinos = OmitirDestinos,
            DestinoDesde = _template.DestinoDesde,
            CuentaIgvPrefijo = string.IsNullOrWhiteSpace(CuentaIgvPrefijo) ? "4011" : CuentaIgvPrefijo.Trim(),
            NumeroVoucherInicial = _template.NumeroVoucherInicial,
        };
        foreach (var row in Subdiarios)
        {
            // A row without a selection is stored with empty codes.
            template.Origins[row.Subdiario] = new VouOriginMapping
            {
                Origen = row.SelectedOrigen?.Code ?? string.Empty,
                Libro = row.SelectedLibro?.Code ?? string.Empty,
            };
        }

        return template;
    }

    /// <summary>
    /// Saves the mapping explicitly, whether or not FENRINO returned any origins.
    /// </summary>
    [RelayCommand]
    private async Task SaveTemplateAsync()
    {
        try
        {
            _template = BuildTemplate();
            // UseServiceAsync needs a result type, so the lambda returns a dummy true.
            await UseServiceAsync(async s =>
            {
                await s.SaveTemplateAsync(_template);
                return true;
            });
            StatusMessage = "Equivalencias de orígenes guardadas para esta empresa.";
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Excel VOU: error al guardar la plantilla");
            ErrorMessage = "No se pudieron guardar las equivalencias: " + ex.Message;
        }
    }

    /// <summary>Avanza al siguiente paso; desde el de orígenes procesa el archivo.</summary>
    [RelayCommand]
    private async Task GoNextAsync()
    {
        // Advances from step 1 without processing, and from step 2 only after a successful
        // conversion.
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        if (CurrentStep == 1)
        {
            if (_source is null || _source.Lines.Count == 0)
            {
                ErrorMessage = "Primero elige el Excel del Libro Diario (arrástralo a la zona de arriba o haz clic en ella).";
                return;
            }

            CurrentStep = 2;
            return;
        }

        if (CurrentStep == 2)
        {
            // ProcessAsync clears the result first, so HasResult stays false when processing fails
            // and the wizard remains on step 2.
            await ProcessAsync();
            if (HasResult)
            {
                CurrentStep = 3;
            }
        }
    }

    /// <summary>Vuelve al paso anterior.</summary>
    [RelayCommand]
    private void GoBack()
    {
        // Clears only the error message; results and the selection remain for when the user comes
        // back.
        if (CurrentStep > 1)
        {
            ErrorMessage = string.Empty;
            CurrentStep--;
        }
    }

    /// <summary>Vuelve a un paso ya hecho al pulsar el indicador (no deja saltar adelante).</summary>
    [RelayCommand]
    private void GoToStep(WizardStepItem? step)
    {
        // Only steps before the current one are accepted, so the indicator cannot skip forward.
        if (step is not null && step.Number < CurrentStep)
        {
            ErrorMessage = string.Empty;
            CurrentStep = step.Number;
        }
    }

    /// <summary>Empieza otra vez con un archivo nuevo.</summary>
    [RelayCommand]
    private void StartOver()
    {
        // Resets to step 1 without a file. BuildSubdiarioRows empties the rows because _source is
        // now null.
        _source = null;
        _excluded.Clear();
        _sent.Clear();
        SourceFileName = string.Empty;
        SourceSummary = "Todavía no se eligió ningún archivo.";
        BuildSubdiarioRows();
        ClearResult();
        ErrorMessage = StatusMessage = string.Empty;
        OnPropertyChanged(nameof(HasSource));
        CurrentStep = 1;
    }

    /// <summary>
    /// Rebuilds the template from the rows, saves it when real origins exist, loads lookups and
    /// converts. The same command serves GoNextAsync and any direct reprocess.
    /// </summary>
    [RelayCommand]
    private async Task ProcessAsync()
    {
        if (_source is null)
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = string.Empty;
        // Cleared before the try, so a failure leaves no stale result on screen.
        ClearResult();
        try
        {
            _template = BuildTemplate();
            // OriginOptions always holds the "(sin asignar)" entry at index 0, so a count of 1
            // means FENRINO returned no origins; saving then would store a mapping made without
            // real choices.
            if (OriginOptions.Count > 1)
            {
                // Recordar lo elegido solo si FENRINO respondió con los orígenes.
                await UseServiceAsync(async s =>
                {
                    await s.SaveTemplateAsync(_template);
                    return true;
                });
            }

            // Lookups are loaded on each run, so exchange rates and accounts reflect FENRINO at
            // processing time.
            _lookups = await LoadLookupsInBackgroundAsync();
            RunConversion();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Excel VOU: error al procesar");
            ErrorMessage = "No se pudo procesar el archivo: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Consulta el tipo de cambio y las cuentas de FENRINO en segundo plano (no bloquea la UI).</summary>
    private Task<FenrinoVouLookups> LoadLookupsInBackgroundAsync() =>
        Task.Run(() => UseServiceAsync(s => s.LoadLookupsAsync()));

    /// <summary>
    /// Reruns the whole conversion from the current state; called after processing, excluding,
    /// completing names and sending.
    /// </summary>
    private void RunConversion()
    {
        if (_source is null || _lookups is null)
        {
            return;
        }

        // Remembers the selected entry by Cuo so that it can be reselected after DisplayedVouchers
        // is rebuilt.
        var keep = SelectedVoucher?.Cuo;
        // Conserva las razones sociales completadas por RUC durante esta sesión.
        foreach (var (ruc, name) in _resolvedNames)
        {
            // Names resolved earlier overwrite the lookups' entries, so a fresh _lookups still
            // carries them.
            _lookups.ResolvedNames[ruc] = name;
        }

        // Excluded and sent keys go into the converter, which decides how those entries are
        // classified in the result.
        _result = VouImportConverter.Convert(_source, _template, _lookups, _excluded, _sent);
        OkCount = _result.OkCount;
        WarningCount = _result.WarningCount;
        ErrorCount = _result.ErrorCount;
        BlockingMessages = string.Join(Environment.NewLine, _result.BlockingErrors);
        GeneralMessages = string.Join(Environment.NewLine, _result.GeneralWarnings);
        CanExport = _result.CanExport;
        HasResult = true;
        // Pending names are computed from the new result and lookups, which is why _result is
        // assigned first.
        HasNamesToComplete = PendingNameDocuments().Count > 0;

        // Error vouchers are left out of the totals.
        var displayable = _result.Vouchers.Where(v => v.Status != VouRowStatus.Error).ToList();
        TotalsSummary = $"{displayable.Count} asientos listos · Debe S/ {displayable.Sum(v => v.TotalDebe):N2} · Haber S/ {displayable.Sum(v => v.TotalHaber):N2}";
        RefreshDisplayed();
        if (keep is not null)
        {
            // Becomes null if that entry no longer exists or is hidden by the current filter.
            SelectedVoucher = DisplayedVouchers.FirstOrDefault(v => v.Cuo == keep);
        }
    }

    /// <summary>
    /// Rebuilds the list from _result using the current filter; with no result the list stays
    /// empty.
    /// </summary>
    private void RefreshDisplayed()
    {
        DisplayedVouchers.Clear();
        if (_result is null)
        {
            return;
        }

        IEnumerable<ConvertedVoucher> items = SelectedFilter switch
        {
            FilterOk => _result.Vouchers.Where(v => v.Status == VouRowStatus.Ok),
            FilterWarning => _result.Vouchers.Where(v => v.Status == VouRowStatus.Warning),
            FilterError => _result.Vouchers.Where(v => v.Status == VouRowStatus.Error),
            _ => _result.Vouchers,
        };
        foreach (var voucher in items)
        {
            DisplayedVouchers.Add(voucher);
        }
    }

    partial void OnSelectedFilterChanged(string value) => RefreshDisplayed();

    /// <summary>
    /// Any null or included voucher shows the exclude label.
    /// </summary>
    partial void OnSelectedVoucherChanged(ConvertedVoucher? value)
    {
        ExcludeButtonLabel = value is not null && _excluded.Contains(value.Cuo)
            ? "Volver a incluir"
            : "Excluir este asiento";
    }

    /// <summary>
    /// Resets every result-bound property, so the review step shows nothing until the next
    /// conversion.
    /// </summary>
    private void ClearResult()
    {
        _result = null;
        SelectedVoucher = null;
        DisplayedVouchers.Clear();
        HasResult = false;
        CanExport = false;
        HasNamesToComplete = false;
        OkCount = WarningCount = ErrorCount = 0;
        TotalsSummary = GeneralMessages = BlockingMessages = string.Empty;
    }

    /// <summary>
    /// Documentos válidos (RUC/DNI) de los asientos convertidos que todavía no tienen razón
    /// social en FENRINO: o sin nombre, o con uno tomado de la glosa que se pueda completar.
    /// </summary>
    private List<string> PendingNameDocuments()
    {
        // Without a FENRINO connection PartyNames cannot be trusted, so nothing is reported as
        // pending.
        if (_result is null || _lookups is null || !_lookups.IsConnected)
        {
            // Also empty when no conversion has run yet.
            return [];
        }

        // Only lines of non-excluded entries count. A document qualifies if it is 8 or 11
        // characters long, is not in PartyNames, and has either no name or a name taken from the
        // glosa. Repeats collapse case-insensitively.
        return _result.Vouchers
            .Where(v => !v.IsExcluded)
            .SelectMany(v => v.Lines)
            .Where(l => l.Ruc.Length is 8 or 11
                        && (!_lookups.PartyNames.ContainsKey(l.Ruc)
                            && (l.RazonSocial.Length == 0 || l.NameFromGlosa)))
            .Select(l => l.Ruc)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Consulta en DNI Perú/SUNAT las razones sociales que FENRINO no tiene, para enviarlas
    /// con el asiento y que aparezcan en los libros electrónicos. Itera los RUC/DNI
    /// pendientes y se detiene al llegar al límite de consultas del servicio.
    /// </summary>
    [RelayCommand]
    private async Task CompleteNamesAsync()
    {
        // The pending list is taken once at the start; names resolved during this loop do not
        // change it.
        var pending = PendingNameDocuments();
        if (pending.Count == 0)
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = string.Empty;
        var resolved = 0;
        var stoppedByLimit = false;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var lookup = scope.ServiceProvider.GetRequiredService<IDniLookupService>();
            // The early return still passes through finally, which clears IsBusy.
            if (!await lookup.IsEnabledAsync())
            {
                ErrorMessage = "La consulta RUC/DNI no está configurada (Utilitarios → Integraciones).";
                return;
            }

            foreach (var document in pending)
            {
                // Documents of 11 characters go to the RUC lookup; all others, which are 8
                // characters here, go to the DNI lookup.
                var result = document.Length == 11
                    ? await lookup.ResolveRucAsync(document)
                    : await lookup.ResolveAsync(document);
                // Stops at the first rate-limit response; names resolved before that point are
                // still kept and applied.
                if (result.RateLimitExceeded)
                {
                    stoppedByLimit = true;
                    break;
                }

                // Failed lookups and blank names are skipped without an error and are not counted.
                if (result.Succeeded && !string.IsNullOrWhiteSpace(result.FullName))
                {
                    _resolvedNames[document] = result.FullName.Trim();
                    resolved++;
                }
            }

            // Reconverts even when nothing was resolved, which also refreshes HasNamesToComplete.
            // For example, 3 names resolved out of 5, then a limit hit, gives "Se completaron 3 de
            // 5" followed by the limit note.
            RunConversion();
            StatusMessage = $"Se completaron {resolved} de {pending.Count} razones sociales."
                            + (stoppedByLimit
                                ? " Se detuvo por el límite de consultas del servicio; vuelve a intentarlo más tarde."
                                : string.Empty);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Excel VOU: error al completar razones sociales");
            ErrorMessage = "No se pudieron consultar las razones sociales: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Toggles whether the selected entry is excluded, then reconverts.
    /// </summary>
    [RelayCommand]
    private void ToggleExclude()
    {
        if (SelectedVoucher is null)
        {
            return;
        }

        var cuo = SelectedVoucher.Cuo;
        // Lo ya enviado a FENRINO no se vuelve a excluir.
        if (_sent.ContainsKey(cuo))
        {
            return;
        }

        // Add returns true for a new key, meaning the entry is now excluded. If the key already
        // exists, Remove runs and returns true, so the expression is false, meaning the entry is
        // included again.
        var excluded = _excluded.Add(cuo) || !_excluded.Remove(cuo);
        RunConversion();
        StatusMessage = excluded ? "Asiento " + cuo + " excluido." : "Asiento " + cuo + " se vuelve a incluir.";
    }

    /// <summary>
    /// For example, "Diario.xlsx" gives "Diario_VOU_FENRINO.xlsx"; with no file the result is
    /// "_VOU_FENRINO.xlsx".
    /// </summary>
    public string SuggestedExportFileName =>
        Path.GetFileNameWithoutExtension(SourceFileName) + "_VOU_FENRINO.xlsx";

    /// <summary>
    /// Returns silently when there is no result or the result cannot be exported.
    /// </summary>
    public async Task ExportAsync(string filePath)
    {
        if (_result is null || !_result.CanExport)
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // Excluded entries and error entries are both left out of the workbook.
            var toExport = _result.Vouchers.Where(v => v.Status != VouRowStatus.Error && !v.IsExcluded).ToList();
            await UseServiceAsync(async s =>
            {
                await s.ExportAsync(toExport, filePath);
                return true;
            });
            // ErrorCount comes from the last conversion, so the note counts error entries, not
            // excluded ones.
            StatusMessage = $"Se exportaron {toExport.Count} asientos ({toExport.Sum(v => v.Lines.Count)} líneas) a {Path.GetFileName(filePath)}."
                            + (ErrorCount > 0 ? $" {ErrorCount} con error quedaron fuera." : string.Empty);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Excel VOU: error al exportar {File}", filePath);
            ErrorMessage = "No se pudo exportar: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Última comprobación antes de grabar en FENRINO: revalida mapeo, conexión y base de datos,
    /// prepara los asientos y resume lo que se va a hacer. Devuelve <c>null</c> (con
    /// <see cref="ErrorMessage"/>) si no procede continuar.
    /// </summary>
    public async Task<FenrinoSendPlan?> PrepareSendAsync()
    {
        // Returns null silently when there is nothing to send; the connection and preflight
        // problems below set ErrorMessage instead.
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        if (_result is null || _lookups is null || !_result.CanExport)
        {
            return null;
        }

        // Lookups loaded without a connection are refused, so the user must reprocess once FENRINO
        // is reachable.
        if (!_lookups.IsConnected)
        {
            ErrorMessage = "No hay conexión con FENRINO: vuelve a procesar el archivo cuando esté disponible.";
            return null;
        }

        IsBusy = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var writer = scope.ServiceProvider.GetRequiredService<IFenrinoBatchWriterService>();
            // Any problem reported by the preflight stops the send, and its text becomes the error
            // message.
            var preflight = await writer.PreflightAsync();
            if (preflight.Problem is not null)
            {
                ErrorMessage = preflight.Problem;
                return null;
            }

            // Converts the result into the vouchers and the new parties to write, using the
            // current lookups.
            var (vouchers, parties) = VouImportConverter.ToWrite(_result, _lookups);
            if (vouchers.Count == 0)
            {
                ErrorMessage = "No hay asientos listos para enviar.";
                return null;
            }

            // Counts vouchers per origin in ordinal order. For example, three vouchers for "01"
            // and two for "05" give "origen 01: 3, origen 05: 2".
            var perOrigen = vouchers
                .GroupBy(v => v.Origen)
                .OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => $"origen {g.Key}: {g.Count()}");
            // The confirmation text adds clauses only when they apply: new parties, a backup,
            // error entries, and new parties whose name came from a glosa.
            var message = $"Se van a grabar en FENRINO {vouchers.Count} asientos ({vouchers.Sum(v => v.Lines.Count)} líneas) — {string.Join(", ", perOrigen)}."
                          + Environment.NewLine + Environment.NewLine
                          + "FENRINO les asigna el número de voucher siguiente de cada origen y mes. Los asientos que ya estén en FENRINO no se vuelven a grabar."
                          + (parties.Count > 0 ? $" Se crean {parties.Count} clientes/proveedores nuevos." : string.Empty)
                          + (preflight.WillBackup ? " Antes se hace una copia de la base de FENRINO." : string.Empty)
                          + (ErrorCount > 0 ? $" {ErrorCount} asientos con error no se envían." : string.Empty)
                          + (parties.Count(p => _result.Vouchers
                              .SelectMany(v => v.Lines)
                              .Any(l => l.Ruc == p.Rut && l.NameFromGlosa)) is var fromGlosa and > 0
                              ? $" {fromGlosa} de los clientes/proveedores nuevos tienen el nombre tomado de la glosa (usa «Completar razones sociales» antes)."
                              : string.Empty)
                          + Environment.NewLine + Environment.NewLine
                          + "Después, en FENRINO, actualiza los saldos (reproceso) y genera los asientos de destino: Solvedex graba los asientos, no los saldos acumulados."
                          + Environment.NewLine + Environment.NewLine
                          + "¿Continuar?";
            // Existing vouchers are skipped, and OpenElsewhere is carried in the plan so the
            // caller can ask the user before SendAsync.
            return new FenrinoSendPlan(new FenrinoWriteRequest
            {
                Description = "Excel VOU: " + SourceFileName,
                Vouchers = vouchers,
                Parties = parties,
                DuplicateRule = FenrinoDuplicateRule.SkipExisting,
            }, message, preflight.OpenElsewhere);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Excel VOU: error al preparar el envío");
            ErrorMessage = "No se pudo preparar el envío: " + ex.Message;
            return null;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Expects a plan from PrepareSendAsync; the acknowledgement is applied to that plan's request
    /// before writing.
    /// </summary>
    public async Task SendAsync(FenrinoSendPlan plan, bool acknowledgedOpenElsewhere)
    {
        IsBusy = true;
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var writer = scope.ServiceProvider.GetRequiredService<IFenrinoBatchWriterService>();
            var request = plan.WithAcknowledgement(acknowledgedOpenElsewhere);
            var user = CurrentUserName;
            // Runs the write under a progress display labeled with the number of vouchers.
            var result = await FenrinoProgress.RunAsync(
                $"Grabando {request.Vouchers.Count} asiento(s) en FENRINO…",
                () => writer.WriteAsync(request, user));

            // Each written key gets its origin, month and invariant-culture voucher number, so the
            // label does not depend on the current culture.
            foreach (var w in result.Written)
            {
                _sent[w.Key] = $"voucher {w.Origen}-{w.Mes}-{w.Vou.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
            }

            // TryAdd keeps an existing label, so a key already recorded as written is not
            // relabeled as a duplicate.
            foreach (var key in result.SkippedDuplicates)
            {
                _sent.TryAdd(key, "ya estaba registrado");
            }

            // Refrescar catálogos y volver a clasificar lo ya enviado.
            _lookups = await LoadLookupsInBackgroundAsync();
            // The new lookups and _sent let the converter classify what was just written.
            RunConversion();

            // Groups written vouchers by origin and month and shows their number range. For
            // example, vouchers 12, 13 and 14 for origin 05 and month 03 give "05-03: 12 al 14".
            var perOrigen = result.Written.Count == 0
                ? string.Empty
                : " (" + string.Join(", ", result.Written
                    .GroupBy(w => (w.Origen, w.Mes))
                    .Select(g => $"{g.Key.Origen}-{g.Key.Mes}: {g.Min(w => w.Vou)} al {g.Max(w => w.Vou)}")) + ")";
            // At most ten skipped keys are listed, with an ellipsis when there are more.
            StatusMessage = $"Se grabaron en FENRINO {result.Written.Count} asientos ({result.LinesWritten} líneas){perOrigen}."
                            + (result.SkippedDuplicates.Count > 0
                                ? $" {result.SkippedDuplicates.Count} ya estaban en FENRINO y no se repitieron: {string.Join(", ", result.SkippedDuplicates.Take(10))}{(result.SkippedDuplicates.Count > 10 ? "…" : string.Empty)}."
                                : string.Empty)
                            + (result.PartiesCreated > 0 ? $" {result.PartiesCreated} clientes/proveedores nuevos." : string.Empty)
                            + (result.BackupPath is not null ? " Copia previa: " + Path.GetFileName(result.BackupPath) + "." : string.Empty);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Excel VOU: error al enviar a FENRINO");
            // These two exception types show their own message; any other exception gets the fixed
            // prefix.
            ErrorMessage = ex is InvalidOperationException or UnauthorizedAccessException
                ? ex.Message
                : "No se pudo grabar en FENRINO (no se grabó nada): " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
