/*
 * Runs a four-step wizard that reads a sales spreadsheet, maps its columns to catalog fields,
 * converts the rows into sales, and then either exports them to an .xlsx file or writes them into
 * FENRINO. A loaded file goes into _source. Each field row gets a header, from a matching saved
 * template or from the auto-mapper, and the account fields come from the selected template.
 * ProcessAsync loads lookups and calls RunConversion, which rebuilds _result from _source, the
 * template built from the screen, _lastLookups and the per-row _overrides, so every edit,
 * exclusion or name lookup reruns it. Each service call uses a fresh DI scope. Sending takes two
 * calls: PrepareSendAsync builds a plan and its confirmation text, then SendAsync writes the plan
 * and reprocesses the file.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Utilities.SalesImport;
using Solvedex.Application.Utilities.FenrinoWrite;
using Solvedex.Desktop.Services;
using Solvedex.Infrastructure.Security;
using Microsoft.Extensions.DependencyInjection;
using Solvedex.Application.Parties;

namespace Solvedex.Desktop.ViewModels;

public partial class SalesImportViewModel : ObservableObject
{
    /// <summary>
    /// Filter labels. SelectedFilter holds one of them and RefreshDisplayed switches on them; any
    /// other value is handled like FilterAll and shows every sale.
    /// </summary>
    public const string FilterAll = "Todas";
    public const string FilterOk = "Listas";
    public const string FilterWarning = "Con aviso";
    public const string FilterError = "Con error";
    /// <summary>
    /// Sentinel kept first in HeaderOptions. ApplyMappings assigns it to a row when neither a
    /// template nor the auto-mapper supplies a header for that field.
    /// </summary>
    private const string NoneHeader = "(no usar)";

    /// <summary>
    /// Each operation creates its own scope from this factory and disposes it when the operation
    /// ends, so scoped services live for only one call.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Read only to get the user name that is passed to the FENRINO writer.
    /// </summary>
    private readonly SessionCompanyContext _session;
    /// <summary>
    /// Table read by LoadSourceAsync. It is null until a file loads and is set back to null by
    /// StartOver; most steps return early or report an error while it is null.
    /// </summary>
    private SalesSourceTable? _source;
    /// <summary>
    /// Lookups fetched by ProcessAsync for the template's origin. Later edits, name lookups and
    /// PrepareSendAsync reuse them, and RunConversion writes resolved names into their
    /// ResolvedNames dictionary.
    /// </summary>
    private FenrinoSalesLookups? _lastLookups;
    /// <summary>
    /// Latest conversion output. ClearResult sets it to null whenever the template, mappings or
    /// source change, so a result built with other settings is dropped rather than shown.
    /// </summary>
    private SalesConversionResult? _result;
    /// <summary>
    /// Set while ReloadTemplatesAsync reselects a template by name, so OnSelectedTemplateChanged
    /// does not overwrite the on-screen fields with the saved copy.
    /// </summary>
    private bool _suppressTemplateApply;
    /// <summary>
    /// Makes LoadAsync do its work only once per instance, even if the command fires again.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Names found by CompleteNamesAsync, keyed case-insensitively by document number. They survive
    /// reprocessing because RunConversion copies them into each new lookups object; only StartOver
    /// clears them.
    /// </summary>
    private readonly Dictionary<string, string> _resolvedNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Manual corrections and exclusions keyed by source row number and handed to the converter on
    /// every run. They are dropped when a new file loads or on StartOver, because row numbers only
    /// make sense for one file.
    /// </summary>
    private readonly Dictionary<int, SaleOverride> _overrides = new();
    /// <summary>
    /// Values of the selected sale as the editor first showed them. ApplyEdit compares the edited
    /// text against this so that only fields the user really changed become overrides.
    /// </summary>
    private Dictionary<SalesField, string> _editorOriginal = new();

    /// <summary>
    /// Creates one mapping row per catalog field. Each row is wired so that picking a header
    /// refreshes its sample and the column status. The constructor then applies default template
    /// settings and marks step 1 as current.
    /// </summary>
    public SalesImportViewModel(IServiceScopeFactory scopeFactory, SessionCompanyContext session)
    {
        _scopeFactory = scopeFactory;
        _session = session;
        foreach (var info in SalesFieldCatalog.All)
        {
            var row = new SalesFieldMappingRow(info);
            // The lambda captures this iteration's row, so each handler updates the sample of its
            // own field.
            row.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(SalesFieldMappingRow.SelectedHeader))
                {
                    UpdateSample(row);
                    RefreshColumnsStatus();
                }
            };
            Mappings.Add(row);
        }
        // Only names and accounts are applied here; no mapping is applied because no file has been
        // read yet.
        ApplyTemplateSettings(new SalesImportTemplate());
        UpdateSteps();
    }

    // ----- Les passos -----
    public ObservableCollection<WizardStepItem> Steps { get; } = new()
    {
        new WizardStepItem(1, "Elegir archivo"),
        new WizardStepItem(2, "Revisar columnas"),
        new WizardStepItem(3, "Cuentas"),
        new WizardStepItem(4, "Revisar y exportar")
    };

    /// <summary>
    /// Wizard position from 1 to 4. GoNextAsync, GoBack and GoToStep keep it within that range, and
    /// its change handler refreshes every derived step flag.
    /// </summary>
    [ObservableProperty]
    private int currentStep = 1;

    [ObservableProperty]
    private string columnsStatus = string.Empty;

    [ObservableProperty]
    private bool columnsStatusIsOk;

    [ObservableProperty]
    private string sourceFileName = string.Empty;

    [ObservableProperty]
    private string sourceSummary = "Todavía no se eligió ningún archivo.";

    public ObservableCollection<SalesFieldMappingRow> Mappings { get; } = new();

    /// <summary>
    /// Header choices for every mapping row: the sentinel followed by the loaded file's headers in
    /// file order.
    /// </summary>
    public ObservableCollection<string> HeaderOptions { get; } = new() { NoneHeader };

    public ObservableCollection<SalesImportTemplate> Templates { get; } = new();

    [ObservableProperty]
    private SalesImportTemplate? selectedTemplate;

    [ObservableProperty]
    private string templateName = "Nueva plantilla";

    /// <summary>
    /// Default origin code until a template is applied. LoadAsync lists the origins read from
    /// FENRINO in OrigenesHint so the user can pick one.
    /// </summary>
    [ObservableProperty]
    private string origen = "02";

    [ObservableProperty]
    private string cuentaIngreso = string.Empty;

    [ObservableProperty]
    private string cuentaIngresoExportacion = string.Empty;

    [ObservableProperty]
    private string cuentaIgv = string.Empty;

    [ObservableProperty]
    private string cuentaOtrosTributos = string.Empty;

    [ObservableProperty]
    private string cuentaPorCobrarSoles = string.Empty;

    [ObservableProperty]
    private string cuentaPorCobrarDolares = string.Empty;

    [ObservableProperty]
    private string glosaPorDefecto = string.Empty;

    /// <summary>
    /// Kept as text for the input box. BuildTemplate parses it and uses 1 for non-numeric, zero or
    /// negative text; for example "0" or "abc" give 1, and "15" gives 15.
    /// </summary>
    [ObservableProperty]
    private string numeroVoucherInicial = "1";

    [ObservableProperty]
    private string origenesHint = string.Empty;

    public ObservableCollection<ConvertedSale> DisplayedSales { get; } = new();

    public IReadOnlyList<string> FilterOptions { get; } = new[] { FilterAll, FilterOk, FilterWarning, FilterError };

    [ObservableProperty]
    private string selectedFilter = FilterAll;

    [ObservableProperty]
    private int okCount;

    [ObservableProperty]
    private int warningCount;

    [ObservableProperty]
    private int errorCount;

    [ObservableProperty]
    private string totalsSummary = string.Empty;

    [ObservableProperty]
    private string generalMessages = string.Empty;

    [ObservableProperty]
    private string blockingMessages = string.Empty;

    [ObservableProperty]
    private bool hasResult;

    [ObservableProperty]
    private bool canExport;

    /// <summary>
    /// True when some exportable, non-annulled sale has an empty name but an 8- or 11-character
    /// document. Together with IsDniLookupEnabled it decides whether the complete-names action is
    /// shown.
    /// </summary>
    [ObservableProperty]
    private bool hasMissingNames;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string errorMessage = string.Empty;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    /// <summary>
    /// Read once in LoadAsync from the document lookup service.
    /// </summary>
    [ObservableProperty]
    private bool isDniLookupEnabled;

    [ObservableProperty]
    private string editorTitle = string.Empty;

    [ObservableProperty]
    private string editorMessages = string.Empty;

    /// <summary>
    /// LoadEditor switches this label according to whether the selected sale is excluded.
    /// </summary>
    [ObservableProperty]
    private string excludeButtonLabel = "Excluir de la exportación";

    /// <summary>
    /// When true, a corrected razón social is written as an override for every sale with the same
    /// RUC, not only for the selected row.
    /// </summary>
    [ObservableProperty]
    private bool editApplyNameToAll = true;

    /// <summary>
    /// The Edit* fields are the editor's text boxes. LoadEditor fills them from Snapshot, and
    /// ApplyEdit reads them back through CurrentEditValues.
    /// </summary>
    [ObservableProperty]
    private string editRazonSocial = string.Empty;

    [ObservableProperty]
    private string editRuc = string.Empty;

    [ObservableProperty]
    private string editTipoDoc = string.Empty;

    [ObservableProperty]
    private string editNumero = string.Empty;

    [ObservableProperty]
    private string editFecha = string.Empty;

    [ObservableProperty]
    private string editMoneda = string.Empty;

    [ObservableProperty]
    private string editTipoCambio = string.Empty;

    [ObservableProperty]
    private string editGlosa = string.Empty;

    [ObservableProperty]
    private string editGravada = string.Empty;

    [ObservableProperty]
    private string editIgv = string.Empty;

    [ObservableProperty]
    private string editRefTipoDoc = string.Empty;

    [ObservableProperty]
    private string editRefNumero = string.Empty;

    [ObservableProperty]
    private string editRefFecha = string.Empty;

    /// <summary>
    /// These are computed from CurrentStep and have no backing field, so OnCurrentStepChanged
    /// raises their change notifications by hand.
    /// </summary>
    public bool IsStep1 => CurrentStep == 1;
    public bool IsStep2 => CurrentStep == 2;
    public bool IsStep3 => CurrentStep == 3;
    public bool IsStep4 => CurrentStep == 4;
    public bool CanGoBack => CurrentStep > 1;
    public bool ShowNext => CurrentStep < 4;
    /// <summary>
    /// Step 4 has no Next button, so its label is empty.
    /// </summary>
    public string NextButtonLabel => CurrentStep switch
    {
        1 => "Siguiente: revisar columnas  →",
        2 => "Siguiente: cuentas  →",
        3 => "Procesar y revisar  →",
        _ => string.Empty
    };

    /// <summary>
    /// Every property derived from CurrentStep must be listed here, or the view would keep showing
    /// the previous step's state.
    /// </summary>
    partial void OnCurrentStepChanged(int value)
    {
        OnPropertyChanged(nameof(IsStep1));
        OnPropertyChanged(nameof(IsStep2));
        OnPropertyChanged(nameof(IsStep3));
        OnPropertyChanged(nameof(IsStep4));
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(ShowNext));
        OnPropertyChanged(nameof(NextButtonLabel));
        UpdateSteps();
    }

    /// <summary>
    /// A new template replaces the account fields and the column mapping, and the old result is
    /// discarded because it was built with other settings. A null selection (from NewTemplate or
    /// after a delete) is ignored, and so is an internal reselection.
    /// </summary>
    partial void OnSelectedTemplateChanged(SalesImportTemplate? value)
    {
        if (value is null || _suppressTemplateApply)
            return;
        ApplyTemplateSettings(value);
        ApplyMappings(value);
        ClearResult();
    }

    partial void OnSelectedFilterChanged(string value) => RefreshDisplayed();

    /// <summary>
    /// ShowCompleteNames depends on both of these flags, so a change to either one raises its
    /// notification.
    /// </summary>
    partial void OnHasMissingNamesChanged(bool value) => OnPropertyChanged(nameof(ShowCompleteNames));

    partial void OnIsDniLookupEnabledChanged(bool value) => OnPropertyChanged(nameof(ShowCompleteNames));

    /// <summary>
    /// IsEditingNote is derived from the edited document type, so it must be re-raised when that
    /// type changes.
    /// </summary>
    partial void OnEditTipoDocChanged(string value) => OnPropertyChanged(nameof(IsEditingNote));

    /// <summary>
    /// Marks earlier steps as done and the current one as current. For example, at step 3, steps 1
    /// and 2 are done, step 3 is current, and step 4 is neither.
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
    /// Labels of the required catalog fields that still have no header. An empty list means step 2
    /// can be left.
    /// </summary>
    private List<string> MissingRequiredColumns() =>
        Mappings.Where(m => m.Info.Required && m.MappedHeader is null)
                .Select(m => m.Info.Label)
                .ToList();

    /// <summary>
    /// Labels of settings that must be filled before processing. The export income account, the
    /// other-taxes account, the default glosa and the starting voucher number are not checked here.
    /// </summary>
    private List<string> MissingAccounts()
    {
        var missing = new List<string>();
        if (string.IsNullOrWhiteSpace(Origen)) missing.Add("Origen de ventas");
        if (string.IsNullOrWhiteSpace(CuentaIngreso)) missing.Add("Cuenta de ingreso");
        if (string.IsNullOrWhiteSpace(CuentaIgv)) missing.Add("Cuenta de IGV");
        if (string.IsNullOrWhiteSpace(CuentaPorCobrarSoles)) missing.Add("Cuenta por cobrar en soles");
        if (string.IsNullOrWhiteSpace(CuentaPorCobrarDolares)) missing.Add("Cuenta por cobrar en dólares");
        return missing;
    }

    /// <summary>
    /// With no file there is nothing to validate, so the status is cleared instead of being
    /// reported as incomplete.
    /// </summary>
    private void RefreshColumnsStatus()
    {
        if (_source is null)
        {
            ColumnsStatus = string.Empty;
            ColumnsStatusIsOk = false;
            return;
        }
        var missing = MissingRequiredColumns();
        ColumnsStatusIsOk = missing.Count == 0;
        ColumnsStatus = missing.Count == 0
            ? "Listo: reconocimos todas las columnas obligatorias. Revisa que sean las correctas (mira el ejemplo de cada una) y pulsa «Siguiente»."
            : "Falta indicar la columna de: " + string.Join(", ", missing) + ". Elígela en la lista de cada campo marcado con *.";
    }

    /// <summary>
    /// Checks the current step before moving on. Step 1 needs a file with rows, step 2 needs every
    /// required column, and step 3 needs the required accounts plus a successful processing run.
    /// Step 4 has no case, so the command does nothing there.
    /// </summary>
    [RelayCommand]
    private async Task GoNextAsync()
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;

        switch (CurrentStep)
        {
            case 1:
                if (_source is null || _source.Rows.Count == 0)
                {
                    ErrorMessage = "Primero elige el Excel de ventas (arrástralo a la zona de arriba o haz clic en ella para buscarlo).";
                    return;
                }
                CurrentStep = 2;
                break;
            case 2:
                var missingColumns = MissingRequiredColumns();
                if (missingColumns.Count > 0)
                {
                    ErrorMessage = "Falta indicar la columna de: " + string.Join(", ", missingColumns) + ".";
                    return;
                }
                CurrentStep = 3;
                break;
            case 3:
                var missingAccounts = MissingAccounts();
                if (missingAccounts.Count > 0)
                {
                    ErrorMessage = "Completa estos datos para continuar: " + string.Join(", ", missingAccounts) + ".";
                    return;
                }
                // ProcessAsync reports its own failures through ErrorMessage. On failure HasResult
                // stays false, which keeps the wizard on step 3.
                await ProcessAsync();
                if (HasResult)
                    CurrentStep = 4;
                break;
        }
    }

    [RelayCommand]
    private void GoBack()
    {
        if (CurrentStep <= 1)
            return;
        ErrorMessage = string.Empty;
        CurrentStep--;
    }

    [RelayCommand]
    private void GoToStep(WizardStepItem? step)
    {
        // Solo se puede volver a pasos ya completados.
        if (step is null || step.Number >= CurrentStep)
            return;
        ErrorMessage = string.Empty;
        CurrentStep = step.Number;
    }

    /// <summary>
    /// Returns the wizard to an empty state. It drops the file, the corrections and the looked-up
    /// names, resets the header list, and reapplies mappings with no source and no template, so
    /// every row gets the sentinel. The selected template and the account fields are kept.
    /// </summary>
    [RelayCommand]
    private void StartOver()
    {
        _source = null;
        _overrides.Clear();
        _resolvedNames.Clear();
        SourceFileName = string.Empty;
        SourceSummary = "Todavía no se eligió ningún archivo.";
        HeaderOptions.Clear();
        HeaderOptions.Add(NoneHeader);
        ApplyMappings(null);
        ClearResult();
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        // HasSource has no backing field, so its change has to be raised by hand.
        OnPropertyChanged(nameof(HasSource));
        RefreshColumnsStatus();
        CurrentStep = 1;
    }

    public bool HasSource => _source is not null;
    public bool ShowCompleteNames => HasMissingNames && IsDniLookupEnabled;

    /// <summary>
    /// Runs one import-service call inside its own scope. The scope is disposed once the awaited
    /// call completes.
    /// </summary>
    private async Task<T> UseServiceAsync<T>(Func<IFenrinoSalesImportService, Task<T>> action)
    {
        using var scope = _scopeFactory.CreateScope();
        return await action(scope.ServiceProvider.GetRequiredService<IFenrinoSalesImportService>());
    }

    private async Task UseServiceAsync(Func<IFenrinoSalesImportService, Task> action)
    {
        using var scope = _scopeFactory.CreateScope();
        await action(scope.ServiceProvider.GetRequiredService<IFenrinoSalesImportService>());
    }

    // ----- Cargue inicial -----

    [RelayCommand]
    private async Task LoadAsync()
    {
        // Loads templates, the lookup flag, the writer's permission and the FENRINO origins. The
        // two try blocks are separate, so a template failure still lets the flags and hint load,
        // and a FENRINO failure only clears the hint.
        if (_loaded)
            return;
        // Set before the first await, so a second call made while loading also returns at once.
        _loaded = true;
        ErrorMessage = string.Empty;
        try
        {
            // With no name given, the first template is selected, and its change handler applies
            // that template's settings.
            await ReloadTemplatesAsync();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Excel de Ventas: error al cargar plantillas");
            ErrorMessage = "No se pudieron cargar las plantillas guardadas.";
        }
        try
        {
            using var scope = _scopeFactory.CreateScope();
            IsDniLookupEnabled = await scope.ServiceProvider.GetRequiredService<IDniLookupService>().IsEnabledAsync();
            CanSendToFenrino = scope.ServiceProvider.GetRequiredService<IFenrinoBatchWriterService>().CanWrite;
            var orígenes = await scope.ServiceProvider.GetRequiredService<IIntegrationConfigurationService>().FetchFenrinoOrigenesRowsAsync();
            // Each origin row is shown as its two trimmed values joined by a space, with the rows
            // separated by a middle dot. An empty list is taken as a failed read and shows the
            // pointer to the integrations screen.
            OrigenesHint = orígenes.Count == 0
                ? "No se pudieron leer los orígenes de FENRINO (revisa Utilitarios → Integraciones)."
                : "Orígenes en FENRINO: " + string.Join(" · ", orígenes.Select(o => $"{o.Item1.Trim()} {o.Item2.Trim()}"));
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Excel de Ventas: no se pudieron leer los orígenes de FENRINO");
            OrigenesHint = string.Empty;
        }
    }

    /// <summary>
    /// Refills Templates from the service. With no name, it selects the first template and lets the
    /// change handler apply it. With a name, it selects the case-insensitive match quietly, so the
    /// values the user just saved stay on screen. If no template matches, SelectedTemplate ends up
    /// null.
    /// </summary>
    private async Task ReloadTemplatesAsync(string? selectName = null)
    {
        var templates = await UseServiceAsync(service => service.ListTemplatesAsync());
        Templates.Clear();
        foreach (var template in templates)
            Templates.Add(template);
        if (selectName is null)
            SelectedTemplate = Templates.FirstOrDefault();
        else
        {
            _suppressTemplateApply = true;
            try
            {
                SelectedTemplate = Templates.FirstOrDefault(t => string.Equals(t.Name, selectName, StringComparison.OrdinalIgnoreCase));
            }
            finally
            {
                // Reset in finally, so an exception from the setter cannot leave template
                // application switched off for good.
                _suppressTemplateApply = false;
            }
        }
    }

    // ----- Archivos -----
    public async Task LoadSourceAsync(string filePath)
    {
        // Reads the file, drops old corrections, rebuilds the header list, chooses mappings,
        // clears any result, and moves to step 2 or 3. Any exception is logged and shown, and the
        // busy flag is always released.
        IsBusy = true;
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        try
        {
            _source = await UseServiceAsync(service => service.ReadSourceAsync(filePath));
            // Overrides are keyed by row numbers of the previous file, so they no longer apply.
            _overrides.Clear();
            SourceFileName = _source.FileName;
            SourceSummary = _source.Rows.Count == 0
                ? "El archivo no tiene filas con datos."
                : $"{_source.Rows.Count} filas · {_source.Headers.Count} columnas · hoja «{_source.SheetName}»";

            HeaderOptions.Clear();
            HeaderOptions.Add(NoneHeader);
            foreach (var header in _source.Headers)
                HeaderOptions.Add(header);

            // Si alguna plantilla guardada reconoce todas sus columnas en este archivo, se usa.
            var matching = Templates
                .Select(t => (Template: t, Hits: t.Mappings.Values.Count(h => _source.Headers.Contains(h)), t.Mappings.Count))
                .Where(x => x.Count > 0 && x.Hits == x.Count)
                .OrderByDescending(x => x.Hits)
                .Select(x => x.Template)
                .FirstOrDefault();
            // A template qualifies only if it maps at least one field and every header it maps
            // exists in this file. Among those, the one with the most mapped headers wins. For
            // example, a template with 5 of 5 headers found beats one with 3 of 3, and one with 5
            // of 6 found is skipped.
            if (matching is not null)
            {
                // Setting the same object again would not raise a change, so the mappings are
                // applied directly. A different template goes through the change handler, which
                // applies its settings and mappings and clears the result.
                if (SelectedTemplate == matching)
                    ApplyMappings(matching);
                else
                    SelectedTemplate = matching;
                StatusMessage = $"Se aplicó la plantilla «{matching.Name}» (sus columnas coinciden con este archivo).";
            }
            else
            {
                // No saved template fits, so the auto-mapper's suggestions are used, or the
                // sentinel where it has none.
                ApplyMappings(null);
                StatusMessage = "Revisa las columnas propuestas y las cuentas, y pulsa «Procesar».";
            }

            OnPropertyChanged(nameof(HasSource));
            ClearResult();
            RefreshColumnsStatus();
            // A file matched by a template, with all required columns and accounts filled, jumps
            // straight to step 3; otherwise the user reviews columns in step 2. A file with no
            // rows leaves the step unchanged.
            if (_source.Rows.Count > 0)
                CurrentStep = matching is not null && MissingRequiredColumns().Count == 0 && MissingAccounts().Count == 0
                    ? 3
                    : 2;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Excel de Ventas: error al leer {File}", filePath);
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
    /// Sets each row's header. Without a source, the template's saved header or the sentinel is
    /// taken as is. With a source, a template header is used only if this file contains it, then
    /// the auto-mapper's suggestion, then the sentinel. For example, a template that maps Fecha to
    /// a column this file lacks falls back to the suggested column.
    /// </summary>
    private void ApplyMappings(SalesImportTemplate? template)
    {
        if (_source is null)
        {
            foreach (var row in Mappings)
                row.SelectedHeader = template is not null && template.Mappings.TryGetValue(row.Field, out var header) ? header : NoneHeader;
            return;
        }

        var suggestions = SalesColumnAutoMapper.Suggest(_source.Headers);
        foreach (var row in Mappings)
        {
            if (template is not null && template.Mappings.TryGetValue(row.Field, out var fromTemplate) && _source.Headers.Contains(fromTemplate))
                row.SelectedHeader = fromTemplate;
            else if (suggestions.TryGetValue(row.Field, out var guessed))
                row.SelectedHeader = guessed;
            else
                row.SelectedHeader = NoneHeader;
            UpdateSample(row);
        }
    }

    /// <summary>
    /// Shows the first non-null value found in the mapped column. Dates are shown as dd/MM/yyyy and
    /// everything else goes through SalesValueParser.Text. Rows without that header key are skipped
    /// like empty cells.
    /// </summary>
    private void UpdateSample(SalesFieldMappingRow row)
    {
        if (_source is null || row.MappedHeader is null)
        {
            row.SampleValue = string.Empty;
            return;
        }
        var raw = _source.Rows.Select(r => r.TryGetValue(row.MappedHeader, out var v) ? v : null)
                         .FirstOrDefault(v => v is not null);
        row.SampleValue = raw is DateTime date ? date.ToString("dd/MM/yyyy") : SalesValueParser.Text(raw);
    }

    /// <summary>
    /// Copies only the name and account settings. Mappings are applied separately by ApplyMappings
    /// because they depend on the loaded file.
    /// </summary>
    private void ApplyTemplateSettings(SalesImportTemplate template)
    {
        TemplateName = template.Name;
        Origen = template.Origen;
        CuentaIngreso = template.CuentaIngreso;
        CuentaIngresoExportacion = template.CuentaIngresoExportacion;
        CuentaIgv = template.CuentaIgv;
        CuentaOtrosTributos = template.CuentaOtrosTributos;
        CuentaPorCobrarSoles = template.CuentaPorCobrarSoles;
        CuentaPorCobrarDolares = template.CuentaPorCobrarDolares;
        GlosaPorDefecto = template.GlosaPorDefecto;
        NumeroVoucherInicial = template.NumeroVoucherInicial.ToString();
    }

    /// <summary>
    /// Builds a template from the current screen state. It is the input to every conversion and
    /// every save, so account edits take effect on the next RunConversion without saving. Unmapped
    /// rows are left out of Mappings, all text is trimmed, and a blank name becomes the default
    /// name.
    /// </summary>
    private SalesImportTemplate BuildTemplate() => new()
    {
        Name = string.IsNullOrWhiteSpace(TemplateName) ? "Nueva plantilla" : TemplateName.Trim(),
        Mappings = Mappings.Where(m => m.MappedHeader is not null)
                           .ToDictionary(m => m.Field, m => m.MappedHeader!),
        Origen = Origen.Trim(),
        CuentaIngreso = CuentaIngreso.Trim(),
        CuentaIngresoExportacion = CuentaIngresoExportacion.Trim(),
        CuentaIgv = CuentaIgv.Trim(),
        CuentaOtrosTributos = CuentaOtrosTributos.Trim(),
        CuentaPorCobrarSoles = CuentaPorCobrarSoles.Trim(),
        CuentaPorCobrarDolares = CuentaPorCobrarDolares.Trim(),
        GlosaPorDefecto = GlosaPorDefecto.Trim(),
        NumeroVoucherInicial = int.TryParse(NumeroVoucherInicial, out var number) && number > 0 ? number : 1
    };

    // ----- Plantillas -----
    [RelayCommand]
    private void NewTemplate()
    {
        // Clearing the selection first makes the change handler ignore the null; then default
        // settings and auto-mapped columns are applied.
        SelectedTemplate = null;
        ApplyTemplateSettings(new SalesImportTemplate());
        ApplyMappings(null);
        ClearResult();
    }

    [RelayCommand]
    private async Task SaveTemplateAsync()
    {
        ErrorMessage = string.Empty;
        try
        {
            var template = BuildTemplate();
            await UseServiceAsync(service => service.SaveTemplateAsync(template));
            // Reloading with the saved name reselects it quietly, so the screen is not reset from
            // the stored copy.
            await ReloadTemplatesAsync(template.Name);
            StatusMessage = $"Plantilla «{template.Name}» guardada.";
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Excel de Ventas: error al guardar plantilla");
            ErrorMessage = "No se pudo guardar la plantilla: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task DeleteTemplateAsync()
    {
        if (SelectedTemplate is null)
            return;
        // The name is captured before SelectedTemplate is cleared below.
        var name = SelectedTemplate.Name;
        try
        {
            await UseServiceAsync(service => service.DeleteTemplateAsync(name));
            // Cleared before the reload, so afterwards nothing is selected and the account fields
            // keep their current values.
            SelectedTemplate = null;
            await ReloadTemplatesAsync(string.Empty);
            StatusMessage = $"Plantilla «{name}» eliminada.";
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Excel de Ventas: error al eliminar plantilla");
            ErrorMessage = "No se pudo eliminar la plantilla: " + ex.Message;
        }
    }

    // ----- Procesar -----
    [RelayCommand]
    private async Task ProcessAsync()
    {
        if (_source is null)
        {
            ErrorMessage = "Primero elige el Excel de ventas.";
            return;
        }
        IsBusy = true;
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        // The previous result is dropped before the lookup call, so a failure leaves no result and
        // the wizard cannot reach step 4.
        ClearResult();
        try
        {
            var template = BuildTemplate();
            // Lookups depend on the template's origin, so they are fetched again on every
            // processing run.
            _lastLookups = await UseServiceAsync(service => service.LoadLookupsAsync(template.Origen));
            RunConversion(template);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Excel de Ventas: error al procesar");
            ErrorMessage = "No se pudo procesar el archivo: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Shared by processing, edits, exclusions and name lookups. It remembers the selected sale,
    /// converts again, publishes counts, messages and totals, then restores the selection by source
    /// row, or by list position if that row is no longer visible.
    /// </summary>
    private void RunConversion(SalesImportTemplate template)
    {
        if (_source is null || _lastLookups is null)
            return;

        // Captured before the list is rebuilt by RefreshDisplayed.
        var keepRow = SelectedSale?.SourceRowNumber;
        var keepIndex = SelectedSale is null ? -1 : DisplayedSales.IndexOf(SelectedSale);

        // Los nombres que se acaban de consultar completan el diccionario que usa la conversión.
        foreach (var (rut, nombre) in _resolvedNames)
            _lastLookups.ResolvedNames[rut] = nombre;

        _result = FenrinoSalesConverter.Convert(_source, template, _lastLookups, _overrides);

        OkCount = _result.OkCount;
        WarningCount = _result.WarningCount;
        ErrorCount = _result.ErrorCount;
        BlockingMessages = string.Join(Environment.NewLine, _result.BlockingErrors);
        GeneralMessages = string.Join(Environment.NewLine, _result.GeneralWarnings);
        CanExport = _result.CanExport;
        HasResult = true;
        // Uses the same test as CompleteNamesAsync, so the action is offered only when it has
        // something to query.
        HasMissingNames = _result.Sales.Any(NeedsName);

        // Totals include only sales that are neither errors nor annulled. Moneda "S" goes to the
        // soles total and "D" to the dollar total; any other code is in neither. For example, S
        // 100, S 50 annulled and D 20 with an error give S/ 100.00 and US$ 0.00. The annulled
        // count also leaves out error rows.
        var exportable = _result.Sales.Where(s => s.Status != SaleRowStatus.Error && !s.IsAnulado).ToList();
        var pen = exportable.Sum(s => s.Moneda == "S" ? s.Total : 0m);
        var usd = exportable.Sum(s => s.Moneda == "D" ? s.Total : 0m);
        TotalsSummary = $"Total a exportar: S/ {pen:N2} · US$ {usd:N2} · {_result.Sales.Count(s => s.IsAnulado && s.Status != SaleRowStatus.Error)} anulados";

        RefreshDisplayed();
        // If the row is gone from the filtered list, the old index is clamped into the new list;
        // for example, index 7 in a list that now has 5 items selects the item at index 4.
        if (keepRow is not null)
            SelectedSale = DisplayedSales.FirstOrDefault(s => s.SourceRowNumber == keepRow) ??
                           (DisplayedSales.Count == 0 ? null : DisplayedSales[Math.Clamp(keepIndex, 0, DisplayedSales.Count - 1)]);
    }

    /// <summary>
    /// A sale needs a name when it would be exported, its razón social is empty, and its document
    /// has 8 or 11 characters, the two lengths CompleteNamesAsync knows how to query.
    /// </summary>
    private static bool NeedsName(ConvertedSale sale) =>
        !sale.IsAnulado && sale.Status != SaleRowStatus.Error && sale.RazonSocial.Length == 0 && sale.Ruc.Length is 8 or 11;

    /// <summary>
    /// Rebuilds the visible list from _result using the chosen filter. With no result the list is
    /// left empty.
    /// </summary>
    private void RefreshDisplayed()
    {
        DisplayedSales.Clear();
        if (_result is null)
            return;
        var sales = SelectedFilter switch
        {
            FilterOk => _result.Sales.Where(s => s.Status == SaleRowStatus.Ok),
            FilterWarning => _result.Sales.Where(s => s.Status == SaleRowStatus.Warning),
            FilterError => _result.Sales.Where(s => s.Status == SaleRowStatus.Error),
            _ => _result.Sales
        };
        foreach (var sale in sales)
            DisplayedSales.Add(sale);
    }

    /// <summary>
    /// Resets every result-derived property. _lastLookups is kept, so later conversions after edits
    /// can still run.
    /// </summary>
    private void ClearResult()
    {
        _result = null;
        SelectedSale = null;
        DisplayedSales.Clear();
        HasResult = false;
        CanExport = false;
        HasMissingNames = false;
        OkCount = WarningCount = ErrorCount = 0;
        BlockingMessages = GeneralMessages = TotalsSummary = string.Empty;
    }

    // ----- Razones sociales -----
    [RelayCommand]
    private async Task CompleteNamesAsync()
    {
        // Looks up each distinct pending document once: 11-character ones as RUC, the rest through
        // the general lookup. Found names go into _resolvedNames and the sales are converted
        // again. A rate-limit answer stops the loop, but names already found are still kept and
        // applied.
        if (_result is null)
            return;
        // Duplicates are removed case-insensitively, so a RUC that appears on 30 sales is queried
        // only once.
        var pending = _result.Sales.Where(NeedsName).Select(s => s.Ruc).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (pending.Count == 0)
            return;

        IsBusy = true;
        ErrorMessage = string.Empty;
        var resolved = 0;
        var stoppedByLimit = false;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var lookup = scope.ServiceProvider.GetRequiredService<IDniLookupService>();
            foreach (var document in pending)
            {
                var result = document.Length == 11
                    ? await lookup.ResolveRucAsync(document)
                    : await lookup.ResolveAsync(document);
                if (result.RateLimitExceeded)
                {
                    stoppedByLimit = true;
                    break;
                }
                // Failed or blank answers are skipped; they show up as the difference between
                // resolved and pending in the message.
                if (result.Succeeded && !string.IsNullOrWhiteSpace(result.FullName))
                {
                    _resolvedNames[document] = result.FullName!.Trim();
                    resolved++;
                }
            }

            // Reconverting applies the new names through RunConversion's copy into the lookups.
            RunConversion(BuildTemplate());
            StatusMessage = $"Se completaron {resolved} de {pending.Count} razones sociales." +
                            (stoppedByLimit ? " Se detuvo por el límite de consultas del servicio; vuelve a intentarlo más tarde." : string.Empty);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Excel de Ventas: error al completar razones sociales");
            ErrorMessage = "No se pudieron consultar las razones sociales: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ----- Fila seleccionada -----
    public bool IsEditingNote => SalesValueParser.DocumentType(EditTipoDoc) is "07" or "08";

    /// <summary>
    /// Formats a sale the way the editor shows it: invariant dates as dd/MM/yyyy, the exchange rate
    /// with three decimals and amounts with two. For example, 3.7 becomes 3.700 and 118 becomes
    /// 118.00. Missing dates become empty text.
    /// </summary>
    private static Dictionary<SalesField, string> Snapshot(ConvertedSale sale) => new()
    {
        [SalesField.RazonSocial] = sale.RazonSocial,
        [SalesField.Ruc] = sale.Ruc,
        [SalesField.TipoDoc] = sale.TipoDoc,
        [SalesField.Numero] = sale.Numero,
        [SalesField.Fecha] = sale.Fecha?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? string.Empty,
        [SalesField.Moneda] = sale.Moneda,
        [SalesField.TipoCambio] = sale.TipoCambio.ToString("0.000", CultureInfo.InvariantCulture),
        [SalesField.Glosa] = sale.Glosa,
        [SalesField.Gravada] = sale.Gravada.ToString("0.00", CultureInfo.InvariantCulture),
        [SalesField.Igv] = sale.Igv.ToString("0.00", CultureInfo.InvariantCulture),
        [SalesField.RefTipoDoc] = sale.RefTipoDoc,
        [SalesField.RefNumero] = sale.RefNumero,
        [SalesField.RefFecha] = sale.RefFecha?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? string.Empty
    };

    /// <summary>
    /// Uses the same keys as Snapshot, so ApplyEdit can pair each edited value with its original.
    /// </summary>
    private Dictionary<SalesField, string> CurrentEditValues() => new()
    {
        [SalesField.RazonSocial] = EditRazonSocial,
        [SalesField.Ruc] = EditRuc,
        [SalesField.TipoDoc] = EditTipoDoc,
        [SalesField.Numero] = EditNumero,
        [SalesField.Fecha] = EditFecha,
        [SalesField.Moneda] = EditMoneda,
        [SalesField.TipoCambio] = EditTipoCambio,
        [SalesField.Glosa] = EditGlosa,
        [SalesField.Gravada] = EditGravada,
        [SalesField.Igv] = EditIgv,
        [SalesField.RefTipoDoc] = EditRefTipoDoc,
        [SalesField.RefNumero] = EditRefNumero,
        [SalesField.RefFecha] = EditRefFecha
    };

    /// <summary>
    /// Setting it reloads the editor through OnSelectedSaleChanged; null closes the editor.
    /// </summary>
    [ObservableProperty]
    private ConvertedSale? selectedSale;

    /// <summary>
    /// With null, the snapshot and titles are emptied. The Edit* fields keep their last text, but
    /// ApplyEdit does nothing without a selection.
    /// </summary>
    private void LoadEditor(ConvertedSale? sale)
    {
        if (sale is null)
        {
            _editorOriginal = new Dictionary<SalesField, string>();
            EditorTitle = EditorMessages = string.Empty;
            return;
        }

        _editorOriginal = Snapshot(sale);
        EditorTitle = $"Fila {sale.SourceRowNumber} · {sale.Numero}";
        EditorMessages = sale.Messages.Count == 0
            ? "Sin observaciones: esta fila está lista."
            : "• " + string.Join(Environment.NewLine + "• ", sale.Messages);
        ExcludeButtonLabel = sale.IsExcluded ? "Volver a incluir" : "Excluir de la exportación";

        EditRazonSocial = _editorOriginal[SalesField.RazonSocial];
        EditRuc = _editorOriginal[SalesField.Ruc];
        EditTipoDoc = _editorOriginal[SalesField.TipoDoc];
        EditNumero = _editorOriginal[SalesField.Numero];
        EditFecha = _editorOriginal[SalesField.Fecha];
        EditMoneda = _editorOriginal[SalesField.Moneda];
        EditTipoCambio = _editorOriginal[SalesField.TipoCambio];
        EditGlosa = _editorOriginal[SalesField.Glosa];
        EditGravada = _editorOriginal[SalesField.Gravada];
        EditIgv = _editorOriginal[SalesField.Igv];
        EditRefTipoDoc = _editorOriginal[SalesField.RefTipoDoc];
        EditRefNumero = _editorOriginal[SalesField.RefNumero];
        EditRefFecha = _editorOriginal[SalesField.RefFecha];
    }

    partial void OnSelectedSaleChanged(ConvertedSale? value) => LoadEditor(value);

    /// <summary>
    /// Returns the row's override, creating and storing an empty one on first use, so callers can
    /// set values on it directly.
    /// </summary>
    private SaleOverride OverrideFor(int sourceRow)
    {
        if (!_overrides.TryGetValue(sourceRow, out var changes))
        {
            changes = new SaleOverride();
            _overrides[sourceRow] = changes;
        }
        return changes;
    }

    [RelayCommand]
    private void ApplyEdit()
    {
        // Compares each trimmed edited value with the trimmed original and records only the
        // differences as overrides, then converts again. A changed razón social with apply-to-all
        // on, for a non-annulled sale with a RUC, is written to every sale with that RUC; for
        // example, renaming on one of four invoices overrides all four.
        if (SelectedSale is null || _result is null)
            return;
        var sale = SelectedSale;
        var edited = CurrentEditValues();
        var changed = 0;
        // Used only to choose the final message. It repeats the loop's conditions for the name and
        // adds the check that the name really changed.
        var applyNameToAll = EditApplyNameToAll && !sale.IsAnulado && sale.Ruc.Length > 0 &&
                             _editorOriginal.TryGetValue(SalesField.RazonSocial, out var originalName) &&
                             !string.Equals(originalName.Trim(), EditRazonSocial.Trim(), StringComparison.Ordinal);

        foreach (var (field, raw) in edited)
        {
            var value = raw.Trim();
            // A field with no original value counts as changed.
            if (_editorOriginal.TryGetValue(field, out var original) && value == original.Trim())
                continue;
            changed++;

            if (field == SalesField.RazonSocial && EditApplyNameToAll && sale.Ruc.Length > 0 && !sale.IsAnulado)
            {
                // Corrección de la razón social: se aplica a todas las ventas del mismo RUC.
                foreach (var other in _result.Sales.Where(s => string.Equals(s.Ruc, sale.Ruc, StringComparison.OrdinalIgnoreCase)))
                    OverrideFor(other.SourceRowNumber).Values[SalesField.RazonSocial] = value;
            }
            else
            {
                OverrideFor(sale.SourceRowNumber).Values[field] = value;
            }
        }

        // With no differences, nothing is reconverted, so the current result and selection stay as
        // they are.
        if (changed == 0)
        {
            StatusMessage = "No cambiaste ningún dato de esta fila.";
            return;
        }

        RunConversion(BuildTemplate());
        StatusMessage = applyNameToAll
            ? $"Fila {sale.SourceRowNumber} corregida (la razón social se aplicó a todas las ventas del RUC {sale.Ruc})."
            : $"Fila {sale.SourceRowNumber} corregida.";
    }

    [RelayCommand]
    private void RestoreRow()
    {
        if (SelectedSale is null)
            return;
        var row = SelectedSale.SourceRowNumber;
        // Removes every correction and the exclusion of this row in one step. Name overrides
        // written to other rows of the same RUC stay in place.
        if (!_overrides.Remove(row))
        {
            StatusMessage = "Esta fila no tiene correcciones.";
            return;
        }
        RunConversion(BuildTemplate());
        StatusMessage = $"Fila {row}: se restauraron los datos del Excel.";
    }

    [RelayCommand]
    private void ToggleExclude()
    {
        if (SelectedSale is null)
            return;
        var row = SelectedSale.SourceRowNumber;
        // Flips the exclusion flag. If the override then reports IsEmpty, it is removed, so
        // RestoreRow no longer treats the row as corrected.
        var changes = OverrideFor(row);
        changes.Excluded = !changes.Excluded;
        if (changes.IsEmpty)
            _overrides.Remove(row);
        RunConversion(BuildTemplate());
        StatusMessage = changes.Excluded
            ? $"Fila {row} excluida de la exportación."
            : $"Fila {row} se vuelve a incluir.";
    }

    [RelayCommand]
    private void NextPending()
    {
        // Searches forward from the selection, wrapping around, for a row whose status is not Ok;
        // with no selection it starts at index 0. For example, with 5 rows and index 3 selected,
        // it checks 4, 0, 1, 2 and finally 3 itself.
        if (DisplayedSales.Count == 0)
            return;
        var start = SelectedSale is null ? -1 : DisplayedSales.IndexOf(SelectedSale);
        for (var step = 1; step <= DisplayedSales.Count; step++)
        {
            var sale = DisplayedSales[(start + step) % DisplayedSales.Count];
            if (sale.Status != SaleRowStatus.Ok)
            {
                SelectedSale = sale;
                return;
            }
        }
        StatusMessage = "No quedan filas con aviso ni error en esta vista.";
    }

    [RelayCommand]
    private void CloseEditor() => SelectedSale = null;

    // ----- Exportación -----
    public string SuggestedExportFileName
    {
        get
        {
            // For example, a source named ventas.xlsx suggests ventas_FORMATO_FENRINO.xlsx.
            var baseName = Path.GetFileNameWithoutExtension(SourceFileName);
            return $"{baseName}_FORMATO_FENRINO.xlsx";
        }
    }

    public async Task ExportAsync(string filePath)
    {
        // Does nothing without an exportable result. After writing the file, the template is saved
        // and reselected so the next import can match it.
        if (_result is null || !_result.CanExport)
            return;
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // Only rows with Error status are filtered out here; every other row goes to the
            // exporter.
            var toExport = _result.Sales.Where(s => s.Status != SaleRowStatus.Error).ToList();
            await UseServiceAsync(service => service.ExportAsync(toExport, filePath));

            // Se guarda la plantilla usada, para la próxima importación.
            var template = BuildTemplate();
            await UseServiceAsync(service => service.SaveTemplateAsync(template));
            await ReloadTemplatesAsync(template.Name);

            // ErrorCount still holds the count from the last conversion, which matches the rows
            // left out above.
            StatusMessage = $"Se exportaron {toExport.Count} comprobantes a {Path.GetFileName(filePath)}" +
                            (ErrorCount > 0 ? $" ({ErrorCount} con error quedaron fuera)." : ".") +
                            $" Plantilla «{template.Name}» guardada. Ya puedes importar el archivo en FENRINO.";
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Excel de Ventas: error al exportar {File}", filePath);
            ErrorMessage = "No se pudo exportar: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
    /// <summary>Puede grabarse en FENRINO: hay resultado exportable y se puede escribir en la base.</summary>
    [ObservableProperty]
    private bool canSendToFenrino;

    /// <summary>
    /// Needs both an exportable result and write permission. The two change handlers below raise
    /// its notification.
    /// </summary>
    public bool CanSend => CanExport && CanSendToFenrino;

    partial void OnCanExportChanged(bool value) => OnPropertyChanged(nameof(CanSend));
    partial void OnCanSendToFenrinoChanged(bool value) => OnPropertyChanged(nameof(CanSend));

    /// <summary>
    /// Falls back to the operating-system user name when the session has none.
    /// </summary>
    private string CurrentUserName =>
        !string.IsNullOrWhiteSpace(_session.Username) ? _session.Username! : Environment.UserName;

    /// <summary>
    /// Prepara el envío a FENRINO: comprueba que la base se puede grabar y en qué mes va
    /// cada venta, y arma el resumen para confirmar. Devuelve null si no se puede enviar.
    /// </summary>
    public async Task<FenrinoSendPlan?> PrepareSendAsync()
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        // Returns null without a message when there is no exportable result or no lookups.
        if (_result is null || _lastLookups is null || !_result.CanExport)
            return null;
        // The connection state is the one captured when the lookups were loaded, so the file must
        // be reprocessed to refresh it.
        if (!_lastLookups.IsConnected)
        {
            ErrorMessage = "No hay conexión con FENRINO: vuelve a procesar el archivo cuando esté disponible.";
            return null;
        }

        IsBusy = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var writer = scope.ServiceProvider.GetRequiredService<IFenrinoBatchWriterService>();

            // A preflight problem is shown as is and stops the preparation before any layout
            // check.
            var preflight = await writer.PreflightAsync();
            if (preflight.Problem is not null)
            {
                ErrorMessage = preflight.Problem;
                return null;
            }

            // Comprueba la estructura de la base.
            var layout = await writer.DetectSalesLayoutAsync();
            if (layout.Mismatch)
            {
                ErrorMessage = layout.Message;
                return null;
            }

            // Builds vouchers from all converted sales using the detected layout and the lookup
            // exchange rates. Sales that cannot become vouchers are returned in Problems.
            var built = SalesVoucherBuilder.Build(_result.Sales, layout.Layout, _lastLookups.ExchangeRates);
            if (built.Vouchers.Count == 0)
            {
                ErrorMessage = built.Problems.Count > 0
                    ? "No hay ventas que se puedan enviar: " + string.Join(" ", built.Problems.Take(3))
                    : "No hay ventas listas para enviar.";
                return null;
            }

            // Months are ordered by ordinal string comparison; for example, keys 10, 02 and 03 are
            // listed as 02, 03, 10.
            var byMonth = built.Vouchers.GroupBy(v => v.Mes).OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => $"mes {g.Key}: {g.Count()}");
            // A party counts as new when its RUT is not among the party names loaded from FENRINO.
            var newParties = built.Parties.Count(p => !_lastLookups.PartyNames.ContainsKey(p.Rut));

            // Only the first three problems are quoted, but the count covers all of them.
            var confirmation = $"Se van a grabar en FENRINO {built.Vouchers.Count} ventas en el origen {Origen.Trim()} ({string.Join(", ", byMonth)}), {built.Vouchers.Sum(v => v.Lines.Count)} líneas de asiento.{Environment.NewLine}{Environment.NewLine}" +
                $"FENRINO les asigna el número de voucher siguiente del mes. Los comprobantes que ya estén en el registro de ventas no se vuelven a grabar." +
                (newParties > 0 ? $" Se crean {newParties} clientes nuevos." : string.Empty) +
                (preflight.WillBackup ? " Antes se hace una copia de la base de FENRINO." : string.Empty) +
                (ErrorCount > 0 ? $" {ErrorCount} ventas con error no se envían." : string.Empty) +
                (built.Problems.Count > 0 ? $"{Environment.NewLine}{Environment.NewLine}Tampoco se envían {built.Problems.Count}: {string.Join(" ", built.Problems.Take(3))}" : string.Empty) +
                $"{Environment.NewLine}{Environment.NewLine}{layout.Message}" +
                $"{Environment.NewLine}{Environment.NewLine}Después, en FENRINO, actualiza los saldos (reproceso): Solvedex graba los asientos, no los saldos acumulados." +
                $"{Environment.NewLine}{Environment.NewLine}¿Continuar?";

            // Duplicates are set to be skipped and counted. The open-elsewhere flag from preflight
            // travels with the plan, so the caller can ask for the acknowledgement that SendAsync
            // then passes on.
            return new FenrinoSendPlan(
                new FenrinoWriteRequest
                {
                    Description = "Excel de Ventas: " + SourceFileName,
                    Vouchers = built.Vouchers,
                    Parties = built.Parties,
                    DuplicateRule = FenrinoDuplicateRule.SkipAndCount
                },
                confirmation,
                preflight.OpenElsewhere);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Excel de Ventas: error al preparar el envío a FENRINO");
            ErrorMessage = "No se pudo preparar el envío: " + ex.Message;
            return null;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Escribe en FENRINO y reprocesa el archivo para que las ventas enviadas queden marcadas.</summary>
    public async Task SendAsync(FenrinoSendPlan plan, bool acknowledgedOpenElsewhere)
    {
        IsBusy = true;
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        try
        {
            FenrinoWriteResult result;
            // The writer's scope is disposed before the template is saved and the file
            // reprocessed.
            using (var scope = _scopeFactory.CreateScope())
            {
                var writer = scope.ServiceProvider.GetRequiredService<IFenrinoBatchWriterService>();
                var request = plan.WithAcknowledgement(acknowledgedOpenElsewhere);
                var user = CurrentUserName;
                // FenrinoProgress runs the write while showing the given progress text.
                result = await FenrinoProgress.RunAsync(
                    $"Grabando {request.Vouchers.Count} venta(s) en FENRINO…",
                    () => writer.WriteAsync(request, user));
            }

            // La plantilla usada queda guardada, para la próxima vez.
            await UseServiceAsync(service => service.SaveTemplateAsync(BuildTemplate()));

            // Written vouchers are grouped by origin and month, and each group is summarised from
            // its lowest to its highest voucher number; for example, 7, 8 and 12 in one month give
            // vouchers 7 al 12.
            var ranges = result.Written.GroupBy(w => (w.Origen, w.Mes)).Select(
                g => $"{g.Key.Origen}-{g.Key.Mes}: vouchers {g.Min(w => w.Vou)} al {g.Max(w => w.Vou)}");
            var message = $"Se grabaron en FENRINO {result.Written.Count} ventas ({result.LinesWritten} líneas)" +
                $"{(result.Written.Count == 0 ? string.Empty : " (" + string.Join(", ", ranges) + ")")}." +
                (result.SkippedDuplicates.Count > 0 ? $" {result.SkippedDuplicates.Count} ya estaban registradas y no se repitieron." : string.Empty) +
                (result.PartiesCreated > 0 ? $" {result.PartiesCreated} clientes nuevos." : string.Empty) +
                (result.BackupPath is null ? string.Empty : " Copia previa: " + Path.GetFileName(result.BackupPath) + ".");

            // Reprocesa el archivo, para que las ventas enviadas aparezcan como ya enviadas y no se repitan.
            await ProcessAsync();
            // Set after ProcessAsync, which clears StatusMessage at its start, so the write
            // summary is what remains on screen.
            StatusMessage = message;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Excel de Ventas: error al enviar a FENRINO");
            // InvalidOperationException and UnauthorizedAccessException messages are shown as they
            // are; any other failure gets the prefix stating that nothing was written.
            ErrorMessage = ex is InvalidOperationException || ex is UnauthorizedAccessException
                ? ex.Message
                : "No se pudo grabar en FENRINO (no se grabó nada): " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
