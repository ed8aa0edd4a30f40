/*
 * Backs a query-building screen. The user picks a main table, chains joins onto it, ticks columns
 * and adds filters and sort orders. Every change funnels into UpdatePreview, which turns the
 * builder state into a QueryDefinition through BuildDefinition and renders the SQL text. A saved
 * query or an AI-generated definition is loaded into the same collections by ApplyDefinition, so
 * both paths end in the same editable builder. Execution and export go through a query service
 * taken from a fresh dependency-injection scope. When a comparison with an attached file is
 * pending, the executed rows are matched against the file, and that matched table replaces the
 * normal result until the query changes. The _loadingDefinition and _suppressSavedApply flags keep
 * the property-change hooks from resetting or reloading the builder while code repopulates it.
 */
using System.Collections.ObjectModel;
using System.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Utilities.Queries;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Estado de la pantalla «Consultas con IA»: el constructor visual paso a paso (tabla
/// principal, relaciones en cascada, columnas, filtros, orden), la vista previa del SQL,
/// la ejecución de solo lectura, el cruce con un archivo adjunto y la exportación a Excel.
/// </summary>
public partial class QueryBuilderViewModel : ObservableObject
{
    /// <summary>
    /// Row cap passed to the query service on a normal run; when the result is truncated, the
    /// summary says the export brings every row.
    /// </summary>
    public const int PreviewMaxRows = 5000;

    /// <summary>
    /// Each service operation creates its own scope from this factory and disposes it when the
    /// method ends, so scoped services live for one operation only.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Stays null until ReloadSchemaAsync succeeds; asking the AI, executing, exporting and
    /// ApplyDefinition all check it first, and every table or column lookup goes through its Find.
    /// </summary>
    private FenrinoSchema? _schema;
    /// <summary>
    /// Makes LoadAsync do its work once per instance; it is set before the first await, so a second
    /// call made while loading is still running also returns at once.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// It also stops OnSelectedTableChanged from clearing joins, filters and sorts when
    /// ApplyDefinition or ReloadSchemaAsync set SelectedTable themselves.
    /// </summary>
    private bool _loadingDefinition; // evita actualizar la vista previa mientras se recargan filtros/orden
    /// <summary>
    /// Raised around assignments to SelectedSaved that code makes, so that only a selection made by
    /// the user runs ApplyDefinition.
    /// </summary>
    private bool _suppressSavedApply;
    /// <summary>
    /// Numeric suffix for the next join alias; the main table is always "t0", so joins get t1, t2
    /// and so on. It is reset to 1 when the main table changes and recomputed in ApplyDefinition so
    /// that new joins never reuse a loaded alias.
    /// </summary>
    private int _nextAlias = 1;

    public QueryBuilderViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    // ---------- lienzo ----------
    public ObservableCollection<QueryJoinRowViewModel> Joins { get; } = new();
    /// <summary>
    /// Rebuilt by RebuildStructure from the catalog relations of every table currently in the
    /// query; relations already joined from the same alias and column are left out.
    /// </summary>
    public ObservableCollection<QueryJoinSuggestion> JoinSuggestions { get; } = new();
    /// <summary>
    /// Column names of the table chosen for a custom join, in schema ordinal order;
    /// OnCustomJoinTableChanged fills it.
    /// </summary>
    public ObservableCollection<string> CustomToColumns { get; } = new();
    /// <summary>
    /// One group per table in the query, main table first and then the joins in order; each
    /// column's IsSelected and aggregate are what BuildDefinition reads.
    /// </summary>
    public ObservableCollection<QueryColumnGroupViewModel> ColumnGroups { get; } = new();
    /// <summary>
    /// Only toggles visibility through ApplyColumnSearch; columns hidden by the search keep their
    /// selection.
    /// </summary>
    [ObservableProperty] private string columnSearch = string.Empty;
    /// <summary>
    /// Every column of every current table, offered to the filter and sort rows; RebuildStructure
    /// updates it in place instead of replacing it.
    /// </summary>
    public ObservableCollection<QueryFieldOption> FieldOptions { get; } = new();
    public ObservableCollection<QueryFilterRowViewModel> Filters { get; } = new();
    public ObservableCollection<QuerySortRowViewModel> Sorts { get; } = new();
    /// <summary>
    /// Copied into the definition's MatchAll; defaults to true, and NewQuery restores that default.
    /// </summary>
    [ObservableProperty] private bool matchAll = true;
    /// <summary>
    /// Parsed in BuildDefinition: text that is not a number, zero or a negative value all mean no
    /// limit, so "abc", "0" and "-5" all behave like an empty box.
    /// </summary>
    [ObservableProperty] private string limitText = string.Empty;

    // ---------- vista previa y resultado ----------
    [ObservableProperty] private string sqlPreview = string.Empty;
    /// <summary>
    /// Holds the validation message from the SQL builder; it is cleared whenever a preview builds
    /// without error.
    /// </summary>
    [ObservableProperty] private string previewError = string.Empty;
    [ObservableProperty] private string resultSummary = string.Empty;
    /// <summary>
    /// Left empty while a file comparison is on screen, because totals are only computed for normal
    /// results.
    /// </summary>
    [ObservableProperty] private string resultTotals = string.Empty;

    // ---------- IA ----------
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BuilderStepsVisible), nameof(ModeTitle), nameof(ModeSubtitle))]
    private bool isAiMode;
    [ObservableProperty] private string aiPrompt = string.Empty;
    [ObservableProperty] private string aiExplanation = string.Empty;
    /// <summary>
    /// True while an AI request or an attachment read is in progress.
    /// </summary>
    [ObservableProperty] private bool isAiWorking;
    /// <summary>
    /// Refreshed by RefreshAiStateAsync; AskAiAsync checks it again on demand while it is false.
    /// </summary>
    [ObservableProperty] private bool hasAiKey;
    [ObservableProperty] private string aiStatusText = string.Empty;

    /// <summary>Ejemplos que el usuario puede tomar como plantilla.</summary>
    public IReadOnlyList<string> AiExamples { get; } =
    [
        "Comprobantes de venta de marzo con RUC y razón social",
        "Asientos de cuentas que empiezan con 42 y haber mayor a 1000",
        "Líneas cuya glosa contenga «alquiler», ordenadas por fecha",
        "Compras sin fecha de vencimiento"
    ];

    // ---------- pasos del constructor ----------
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BuilderStepsVisible), nameof(ToggleStepsText))]
    private bool showStepsInAiMode;

    /// <summary>
    /// Label for the steps toggle; the attribute on showStepsInAiMode raises its change
    /// notification.
    /// </summary>
    public string ToggleStepsText => ShowStepsInAiMode ? "Ocultar los pasos" : "Ajustar la consulta paso a paso";

    [RelayCommand]
    private void ToggleSteps()
    {
        // Flipping the flag also refreshes BuilderStepsVisible and ToggleStepsText through the
        // NotifyPropertyChangedFor attribute.
        ShowStepsInAiMode = !ShowStepsInAiMode;
    }

    /// <summary>Los 4 pasos se muestran siempre en «por selección»; en IA solo si los abren.</summary>
    public bool BuilderStepsVisible => !IsAiMode || ShowStepsInAiMode;

    /// <summary>
    /// This title and ModeSubtitle are recomputed whenever IsAiMode changes, through the attribute
    /// on isAiMode.
    /// </summary>
    public string ModeTitle => IsAiMode ? "Consultas con IA" : "Consultas por selección";
    public string ModeSubtitle => IsAiMode ? "Describe lo que quieres ver" : "Consultas a FENRINO sin SQL";

    // ---------- API para la vista ----------
    [ObservableProperty] private string queryName = "Nueva consulta";
    /// <summary>
    /// True during schema loading, execution and export.
    /// </summary>
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string errorMessage = string.Empty;
    [ObservableProperty] private string statusMessage = string.Empty;
    /// <summary>
    /// False again when a schema reload fails, and ConnectionInfo is then emptied.
    /// </summary>
    [ObservableProperty] private bool isSchemaLoaded;
    [ObservableProperty] private string connectionInfo = string.Empty;

    /// <summary>
    /// ReloadSavedAsync replaces its whole content after every load, save and delete.
    /// </summary>
    public ObservableCollection<QueryDefinition> SavedQueries { get; } = new();
    /// <summary>
    /// Filled by ReloadSchemaAsync: catalog tables present in the schema come first in catalog
    /// order, then the remaining schema tables in alphabetical order.
    /// </summary>
    public ObservableCollection<QueryTableOption> TableOptions { get; } = new();

    [ObservableProperty] private QueryDefinition? selectedSaved;

    /// <summary>
    /// A saved query chosen by the user is loaded into the builder. A null selection, or a change
    /// made under _suppressSavedApply, leaves the builder as it is.
    /// </summary>
    partial void OnSelectedSavedChanged(QueryDefinition? value)
    {
        if (value is null || _suppressSavedApply) return;
        ActiveComparison = null; // al cambiar de consulta se retira el cruce con el archivo
        ApplyDefinition(value);
    }

    [ObservableProperty] private QueryTableOption? selectedTable;

    /// <summary>
    /// Changing the main table resets the whole builder and preselects the catalog's default
    /// columns for the new table. The reset is skipped while a definition is loading, because
    /// ApplyDefinition sets the table and rebuilds everything itself.
    /// </summary>
    partial void OnSelectedTableChanged(QueryTableOption? value)
    {
        if (_loadingDefinition) return;
        Joins.Clear();
        Filters.Clear();
        Sorts.Clear();
        _nextAlias = 1;
        ClearResult();

        // A null table gives an empty selection, and CurrentTables then yields nothing, so every
        // group disappears. Otherwise each default column is paired with alias t0.
        var selected = value is null
            ? new HashSet<(string, string)>()
            : FenrinoCatalog.DefaultColumns(value.Name).Select(c => ("t0", c)).ToHashSet();
        // The old selection is dropped, because it belongs to the previous table's columns.
        RebuildStructure(selected, keepCurrentSelection: false);
    }

    // ---------- relaciones en cascada ----------
    [ObservableProperty] private QueryTableOption? customJoinTable;

    /// <summary>
    /// The list is cleared first, so a table that the schema cannot find leaves no target columns
    /// to choose from.
    /// </summary>
    partial void OnCustomJoinTableChanged(QueryTableOption? value)
    {
        CustomToColumns.Clear();
        var table = value is null ? null : _schema?.Find(value.Name);
        if (table is null) return;
        foreach (var column in table.Columns.OrderBy(c => c.Ordinal)) CustomToColumns.Add(column.Name);
    }

    [ObservableProperty] private QueryFieldOption? customFromField;
    [ObservableProperty] private string? customToColumn;

    // ---------- resultado ----------
    [ObservableProperty] private DataView? resultView;
    [ObservableProperty] private bool hasResult;

    /// <summary>
    /// Callers dispose the scope with using as soon as their single operation is done.
    /// </summary>
    private IServiceScope CreateScope() => _scopeFactory.CreateScope();

    [RelayCommand]
    private async Task LoadAsync()
    {
        // If the schema load fails, the flag stays set and this command does nothing more; only
        // the ReloadSchemaAsync command retries.
        if (_loaded) return;
        _loaded = true;
        await ReloadSchemaAsync();
        // A null name fills the saved list without selecting any entry, so nothing is applied to
        // the builder during the first load.
        await ReloadSavedAsync(null);
    }

    /// <summary>Consulta si la IA está configurada y prepara el texto de estado.</summary>
    public async Task RefreshAiStateAsync()
    {
        // A failure here is only logged, and HasAiKey and AiStatusText keep their previous values.
        try
        {
            using var scope = CreateScope();
            var ai = scope.ServiceProvider.GetRequiredService<IFenrinoAiQueryService>();
            var settings = await ai.GetSettingsAsync();
            // The provider settings are read before the check, so that the status text can name
            // the provider and the effective model.
            HasAiKey = await ai.IsConfiguredAsync();
            AiStatusText = HasAiKey
                ? $"Usa {AiQuerySettings.ProviderName(settings.Provider)} · modelo {settings.EffectiveModel}. Se configura en Utilitarios → Integraciones."
                : "La IA no está configurada para esta empresa: configúrala en Utilitarios → Integraciones → «Inteligencia artificial».";
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Consultas IA: no se pudo revisar la configuración");
        }
    }

    [RelayCommand]
    private void UseAiExample(string? example)
    {
        // A null or blank example leaves the current prompt untouched.
        if (!string.IsNullOrWhiteSpace(example)) AiPrompt = example;
    }

    // ---------- archivo adjunto ----------
    [ObservableProperty] private AttachedTable? attachedFile;

    /// <summary>
    /// Raises change notifications for every property derived from the attachment, including
    /// HasComparison and ComparisonLabel, which depend on both the file and ActiveComparison.
    /// </summary>
    partial void OnAttachedFileChanged(AttachedTable? value)
    {
        OnPropertyChanged(nameof(HasAttachment));
        OnPropertyChanged(nameof(AttachmentLabel));
        OnPropertyChanged(nameof(AttachmentNotes));
        OnPropertyChanged(nameof(HasComparison));
        OnPropertyChanged(nameof(ComparisonLabel));
    }

    public bool HasAttachment => AttachedFile is not null;

    /// <summary>
    /// Shows at most eight headers; with ten headers the first eight are listed, followed by "…".
    /// </summary>
    public string AttachmentLabel => AttachedFile is null
        ? string.Empty
        : $"{AttachedFile.FileName} · {AttachedFile.SourceKind} · {AttachedFile.Rows.Count:N0} filas · columnas: {string.Join(", ", AttachedFile.Headers.Take(8))}"
          + (AttachedFile.Headers.Count > 8 ? "…" : string.Empty);

    /// <summary>
    /// The reader's notes are joined with single spaces into one line.
    /// </summary>
    public string AttachmentNotes => AttachedFile is null ? string.Empty : string.Join(" ", AttachedFile.Notes);

    /// <summary>Cruce pendiente con el archivo (columna clave y, si lo hay, columna de monto).</summary>
    [ObservableProperty] private AiFileUse? activeComparison;

    /// <summary>
    /// Mirrors OnAttachedFileChanged for the two properties that also depend on the pending
    /// comparison.
    /// </summary>
    partial void OnActiveComparisonChanged(AiFileUse? value)
    {
        OnPropertyChanged(nameof(HasComparison));
        OnPropertyChanged(nameof(ComparisonLabel));
    }

    /// <summary>
    /// Both parts are needed: ExecuteAsync only runs a comparison when a pending use and a file are
    /// both present.
    /// </summary>
    public bool HasComparison => ActiveComparison is not null && AttachedFile is not null;

    /// <summary>
    /// The amounts part is appended only when the use carries amount columns.
    /// </summary>
    public string ComparisonLabel => ActiveComparison is { } c
        ? $"Cruce con «{AttachedFile?.FileName}»: {c.FileColumn} del archivo ↔ {c.Alias}.{c.Column}"
          + (c.HasAmounts ? $"; montos {c.FileAmountColumn} ↔ {c.AmountAlias}.{c.AmountColumn}" : string.Empty)
          + ". Se aplica al pulsar «Ejecutar»."
        : string.Empty;

    [RelayCommand]
    private void RemoveAttachment()
    {
        AttachedFile = null;
        ActiveComparison = null;
        // Only a result that is a comparison is cleared here; a plain query result stays on
        // screen.
        if (_comparisonTable is not null) ClearResult(); // el cruce ya no corresponde a lo que se ve
    }

    [RelayCommand]
    private void ClearComparison()
    {
        ActiveComparison = null;
        // Same rule as RemoveAttachment: the result is cleared only when a comparison is what is
        // shown.
        if (_comparisonTable is not null) ClearResult();
    }

    /// <summary>Cruce del último resultado con el archivo (exportable aparte del SQL).</summary>
    private DataTable? _comparisonTable;

    /// <summary>Filas máximas al ejecutar con cruce (la ejecución normal usa <see cref="PreviewMaxRows"/>).</summary>
    public const int CompareMaxRows = 50_000;

    /// <summary>
    /// Reads the file through the attachment reader. An InvalidOperationException shows its message
    /// as is, while any other failure is logged and shown with a prefix. Loading a new file drops
    /// any pending comparison.
    /// </summary>
    public async Task AttachFileAsync(string filePath)
    {
        IsAiWorking = true;
        ErrorMessage = string.Empty;
        try
        {
            using var scope = CreateScope();
            var reader = scope.ServiceProvider.GetRequiredService<IAttachmentReader>();
            // If ReadAsync throws, AttachedFile keeps the previous file, and the comparison state
            // is not touched.
            AttachedFile = await reader.ReadAsync(filePath);
            ActiveComparison = null;
            if (_comparisonTable is not null) ClearResult(); // el cruce ya no corresponde al archivo nuevo
            StatusMessage = $"Archivo adjunto: {AttachedFile.FileName} ({AttachedFile.Rows.Count:N0} filas). Pide a la IA qué hacer con él, ej. «trae de FENRINO solo estos RUC» o «cruza este archivo con las ventas de marzo».";
        }
        catch (InvalidOperationException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Consultas IA: no se pudo leer el archivo adjunto {File}", filePath);
            ErrorMessage = "No se pudo leer el archivo: " + ex.Message;
        }
        finally
        {
            IsAiWorking = false;
        }
    }

    [RelayCommand]
    private async Task AskAiAsync()
    {
        // Sin tabla principal se arma desde cero; si ya hay una, se ajusta.
        if (_schema is null) { ErrorMessage = "No hay conexión con FENRINO."; return; }
        // The configuration is checked again only when the flag is false, so a key set up after
        // the screen opened is picked up on the next request.
        if (!HasAiKey) await RefreshAiStateAsync();
        if (!HasAiKey)
        {
            ErrorMessage = "La IA no está configurada para esta empresa. Configúrala en Utilitarios → Integraciones → «Inteligencia artificial» (requiere permiso de Integraciones → Configurar).";
            return;
        }
        if (string.IsNullOrWhiteSpace(AiPrompt)) { ErrorMessage = "Escribe qué quieres consultar."; return; }

        IsAiWorking = true;
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        AiExplanation = string.Empty;
        try
        {
            // With no main table the service receives null and builds from nothing; otherwise it
            // receives the builder's current definition to adjust.
            var current = SelectedTable is null ? null : BuildDefinition();
            using var scope = CreateScope();
            var ai = scope.ServiceProvider.GetRequiredService<IFenrinoAiQueryService>();
            // Sends the prompt, the schema, the current definition and the attached file, or null
            // for any that is missing.
            var answer = await ai.BuildQueryAsync(AiPrompt, _schema, current, AttachedFile);

            // A refusal, or an answer with no definition, shows only the explanation and leaves
            // the builder unchanged.
            if (!answer.CanAnswer || answer.Definition is null)
            {
                AiExplanation = answer.Explanation;
                return;
            }

            // si se estaba arreglando una consulta guardada, conservarle su nombre
            if (current is not null && !string.IsNullOrWhiteSpace(QueryName) && QueryName != "Nueva consulta")
                answer.Definition.Name = QueryName;

            // Changes answer.Definition before it is loaded, so that an added InList filter or the
            // extra columns reach the builder. It also sets or clears ActiveComparison.
            var fileNote = ApplyFileUse(answer.Definition, answer.FileUse);

            // La consulta generada es nueva: se desvincula de la guardada seleccionada
            // para no confundirla con esta.
            _suppressSavedApply = true;
            SelectedSaved = null;
            _suppressSavedApply = false;

            // ApplyDefinition may set ErrorMessage for filters it could not load, and the success
            // status below is shown only when it did not.
            ApplyDefinition(answer.Definition);
            AiExplanation = answer.Explanation + (fileNote.Length > 0 ? " " + fileNote : string.Empty);
            if (string.IsNullOrEmpty(ErrorMessage))
                StatusMessage = "La IA armó la consulta: revísala abajo y pulsa «Ejecutar».";
        }
        catch (Exception ex) when (ex is AiQueryException or UnauthorizedAccessException)
        {
            // AI and permission errors are shown as is and not logged; any other exception is
            // logged and shown with a prefix.
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Consultas IA: error inesperado");
            ErrorMessage = "No se pudo usar la IA: " + ex.Message;
        }
        finally
        {
            IsAiWorking = false;
        }
    }

    /// <summary>
    /// Aplica al constructor lo que la IA pidió hacer con el archivo:
    /// Valores → filtro «en lista» con esa columna del archivo; Cruzar → al ejecutar.
    /// Devuelve una nota breve para mostrar bajo la explicación.
    /// </summary>
    private string ApplyFileUse(QueryDefinition definition, AiFileUse? use)
    {
        // Any previous comparison is dropped first, so an answer without a file use never leaves a
        // stale comparison behind.
        ActiveComparison = null;
        // With no use, or no attachment, the definition stays as the AI returned it and no note is
        // added.
        if (use is null || AttachedFile is null) return string.Empty;

        // The column index is resolved once and used by the values filter; compare mode resolves
        // its own indexes again at execution.
        var idx = AttachedFile.ColumnIndex(use.FileColumn);
        if (use.Mode == AiFileUseMode.ValuesFilter)
        {
            // Semicolons and line breaks become spaces, because the semicolon is the list
            // separator, so a value "A;B" turns into the single item "A B". Blank values are
            // dropped, and duplicates that differ only in case collapse into one.
            var values = AttachedFile.DistinctValues(idx)
                .Select(v => v.Replace(';', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim())
                .Where(v => v.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Above MaxListValues no filter is added at all, and the note suggests a comparison
            // instead.
            if (values.Count > QueryFilter.MaxListValues)
                return $"El archivo tiene {values.Count:N0} valores distintos en «{use.FileColumn}» y el filtro admite {QueryFilter.MaxListValues:N0}: pide mejor un cruce.";

            // Any InList filter the AI already put on the same alias and column is replaced by the
            // file's list, so there are never two competing lists on one column.
            definition.Filters.RemoveAll(f => f.Operator == FilterOperator.InList
                && string.Equals(f.Alias, use.Alias, StringComparison.OrdinalIgnoreCase)
                && string.Equals(f.Column, use.Column, StringComparison.OrdinalIgnoreCase));
            // «en lista» separa por comas o punto y coma; enviamos con punto y coma (evita comas decimales).
            definition.Filters.Add(new QueryFilter
            {
                Alias = use.Alias,
                Column = use.Column,
                Operator = FilterOperator.InList,
                Value = string.Join("; ", values)
            });
            // For example, a file with three distinct values in its column produces one filter
            // whose value is "v1; v2; v3", and a note that counts 3 values.
            return $"Se agregó el filtro «{use.Column} está en la lista» con los {values.Count:N0} valores de «{use.FileColumn}» del archivo.";
        }

        // Compare mode only stages the comparison here; ExecuteAsync carries it out once the query
        // has run.
        if (use.Mode == AiFileUseMode.Compare)
        {
            // el cruce necesita la columna clave y (si la hay) la de monto TAMBIÉN en el resultado
            static void EnsureColumn(QueryDefinition d, string @alias, string column)
            {
                // An empty column name adds nothing.
                if (column.Length == 0) return;
                if (!d.Columns.Any(c => string.Equals(c.Alias, @alias, StringComparison.OrdinalIgnoreCase)
                                        && string.Equals(c.Column, column, StringComparison.OrdinalIgnoreCase)))
                    d.Columns.Add(new QuerySelect { Alias = @alias, Column = column });
            }

            // With an empty column list, ResultIndexOf finds the key among the base table's
            // columns; adding one column here would reduce the selection to that single column.
            if (definition.Columns.Count > 0) // si va a mostrar todo, no hace falta
            {
                EnsureColumn(definition, use.Alias, use.Column);
                if (use.HasAmounts) EnsureColumn(definition, use.AmountAlias, use.AmountColumn);
            }

            // Staging the use raises HasComparison and ComparisonLabel through
            // OnActiveComparisonChanged.
            ActiveComparison = use;
            return "Al pulsar «Ejecutar» se cruzará el resultado con el archivo.";
        }

        // Any other mode leaves the definition unchanged and adds no note.
        return string.Empty;
    }

    /// <summary>Índice de una columna en el resultado de la consulta (-1 si no está seleccionada).</summary>
    private static int ResultIndexOf(QueryDefinition definition, FenrinoSchema schema, string alias, string column)
    {
        // With no explicit columns, the position follows the base table's column ordinal order; if
        // that order is A, B, C, then "b" on alias t0 gives 1, while any other alias gives -1.
        if (definition.Columns.Count == 0)
        {
            // sin lista explícita: SELECT t0.* → las columnas de la tabla base
            if (!string.Equals(alias, "t0", StringComparison.OrdinalIgnoreCase)) return -1;
            var table = schema.Find(definition.BaseTable);
            return table is null
                ? -1
                : table.Columns.OrderBy(c => c.Ordinal).ToList().FindIndex(c => string.Equals(c.Name, column, StringComparison.OrdinalIgnoreCase));
        }
        // With explicit columns, the position is the index in the definition's Columns list,
        // matched by alias and column name without regard to case.
        return definition.Columns.FindIndex(c => string.Equals(c.Alias, alias, StringComparison.OrdinalIgnoreCase)
                                                 && string.Equals(c.Column, column, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Lee el esquema de FENRINO y arma la lista de tablas disponibles.</summary>
    [RelayCommand]
    private async Task ReloadSchemaAsync()
    {
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            using var scope = CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IFenrinoQueryService>();
            // If loading throws, this assignment never happens, so the previous schema stays in
            // use.
            _schema = await service.LoadSchemaAsync();

            // The current table is kept by name, because the option objects are replaced below and
            // the old instance would no longer match any entry.
            var current = SelectedTable?.Name;
            TableOptions.Clear();
            // Catalog tables missing from the live schema are skipped, so only tables that exist
            // are offered.
            foreach (var entry in FenrinoCatalog.Tables)
            {
                var table = _schema.Find(entry.Name);
                if (table is not null)
                    TableOptions.Add(new QueryTableOption(table.Name, $"{entry.FriendlyName} ({table.Name})"));
            }
            // tablas extra del sistema que no están en el catálogo, para que igual se puedan usar
            foreach (var table in _schema.Tables.Values.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
            {
                // Schema tables the catalog does not know are offered under their raw name.
                if (FenrinoCatalog.FindTable(table.Name) is null)
                    TableOptions.Add(new QueryTableOption(table.Name, table.Name));
            }

            IsSchemaLoaded = true;
            ConnectionInfo = $"Conectado a FENRINO ({_schema.Dialect}) · {_schema.Tables.Count} tablas";

            if (current is not null)
            {
                // Reselecting under the flag keeps the joins, filters and sorts; if the table no
                // longer exists, SelectedTable becomes null without the usual reset.
                _loadingDefinition = true;
                SelectedTable = TableOptions.FirstOrDefault(t => string.Equals(t.Name, current, StringComparison.OrdinalIgnoreCase));
                _loadingDefinition = false;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Consultas con IA: no se pudo leer el esquema de FENRINO");
            IsSchemaLoaded = false;
            ConnectionInfo = string.Empty;
            ErrorMessage = "No se pudo leer la base de FENRINO: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Reloads the saved list and optionally reselects one entry by name, without regard to case.
    /// The flag keeps that reselection from loading the definition into the builder again, and the
    /// finally block lowers it even when the read fails.
    /// </summary>
    private async Task ReloadSavedAsync(string? selectName)
    {
        try
        {
            using var scope = CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IFenrinoQueryService>();
            var saved = await service.ListSavedAsync();

            _suppressSavedApply = true;
            SavedQueries.Clear();
            foreach (var definition in saved) SavedQueries.Add(definition);
            // A name that no longer matches any entry leaves the selection null.
            SelectedSaved = selectName is null
                ? null
                : SavedQueries.FirstOrDefault(q => string.Equals(q.Name, selectName, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Consultas con IA: no se pudieron leer las consultas guardadas");
        }
        finally
        {
            _suppressSavedApply = false;
        }
    }

    // ---------- lienzo: construcción ----------
    [RelayCommand]
    private void AddSuggestedJoin(QueryJoinSuggestion? suggestion)
    {
        if (suggestion is null) return;
        // Suggested relations are always added as left joins.
        AddJoin(suggestion.FromAlias, suggestion.FromColumn, suggestion.Table, suggestion.ToColumn, JoinKind.LeftJoin);
    }

    [RelayCommand]
    private void AddCustomJoin()
    {
        // All three pickers are required; the error is cleared once they are all filled.
        if (CustomJoinTable is null || CustomFromField is null || string.IsNullOrWhiteSpace(CustomToColumn))
        {
            ErrorMessage = "Para una relación personalizada elige la tabla, la columna de origen y la columna de la tabla nueva.";
            return;
        }
        ErrorMessage = string.Empty;
        AddJoin(CustomFromField.Alias, CustomFromField.Column, CustomJoinTable.Name, CustomToColumn, JoinKind.LeftJoin);
        // The pickers are emptied after adding, ready for the next custom relation.
        CustomJoinTable = null;
        CustomFromField = null;
        CustomToColumn = null;
    }

    /// <summary>
    /// Silently ignores a table the schema cannot find. The join stores the schema's spelling of
    /// the table name and takes the next free alias.
    /// </summary>
    private void AddJoin(string fromAlias, string fromColumn, string table, string toColumn, JoinKind kind)
    {
        var schemaTable = _schema?.Find(table);
        if (schemaTable is null) return;

        var join = new QueryJoin
        {
            Alias = "t" + _nextAlias++,
            Table = schemaTable.Name,
            Kind = kind,
            FromAlias = fromAlias,
            FromColumn = fromColumn,
            ToColumn = toColumn
        };
        AddJoinRow(join);

        // al unir una tabla se agrega solo su columna de «nombre», para enlazar y leer el dato legible
        var description = FenrinoCatalog.DescriptionColumn(schemaTable.Name);
        // If the catalog names a description column and the table has it, that column is
        // preselected under the new alias using the schema's spelling; otherwise the join adds no
        // column.
        var selected = description is not null && schemaTable.Find(description) is not null
            ? new HashSet<(string, string)> { (join.Alias, schemaTable.Find(description)!.Name) }
            : new HashSet<(string, string)>();

        // The existing column selection is kept, and only the description column is added to it.
        RebuildStructure(keepCurrentSelection: true, alsoSelect: selected);
    }

    /// <summary>
    /// The origin label uses the table name behind the origin alias and falls back to the alias
    /// text when the alias is not known. Any change to the row refreshes the preview.
    /// </summary>
    private void AddJoinRow(QueryJoin join)
    {
        var originTable = AliasTableName(join.FromAlias) ?? join.FromAlias;
        var row = new QueryJoinRowViewModel(
            join,
            $"{FenrinoCatalog.FriendlyTableName(join.Table)} ({join.Table})",
            $"{originTable}.{join.FromColumn} = {join.Table}.{join.ToColumn}",
            RemoveJoin);
        row.PropertyChanged += (_, _) => UpdatePreview();
        Joins.Add(row);
    }

    /// <summary>
    /// Removes a join together with every join chained from it. For example, with t1 from t0, t2
    /// from t1 and t3 from t0, removing t1 removes t1 and t2 while t3 stays.
    /// </summary>
    private void RemoveJoin(QueryJoinRowViewModel row)
    {
        // las relaciones encadenadas desde esta también se van (no quedan tablas colgando)
        var removed = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { row.Join.Alias };
        bool grew;
        do
        {
            grew = false;
            // Each pass works on a snapshot and adds joins whose origin is already removed; the
            // loop ends after a pass that adds nothing, which covers chains of any depth.
            foreach (var r in Joins.Where(j => removed.Contains(j.Join.FromAlias) && !removed.Contains(j.Join.Alias)).ToList())
            {
                removed.Add(r.Join.Alias);
                grew = true;
            }
        } while (grew);

        foreach (var r in Joins.Where(j => removed.Contains(j.Join.Alias)).ToList()) Joins.Remove(r);
        // Filters and sorts on removed aliases go too; rows that have no field yet are kept.
        foreach (var f in Filters.Where(f => f.Field is not null && removed.Contains(f.Field.Alias)).ToList()) Filters.Remove(f);
        foreach (var s in Sorts.Where(s => s.Field is not null && removed.Contains(s.Field.Alias)).ToList()) Sorts.Remove(s);

        // Nothing extra is selected, and the selections on removed tables vanish because their
        // groups are not rebuilt.
        RebuildStructure(new HashSet<(string, string)>(), keepCurrentSelection: true);
    }

    /// <summary>
    /// Alias t0 maps to the main table; any other alias is matched exactly, with case, against the
    /// join rows.
    /// </summary>
    private string? AliasTableName(string alias)
        => alias == "t0" ? SelectedTable?.Name : Joins.FirstOrDefault(j => j.Join.Alias == alias)?.Join.Table;

    /// <summary>
    /// Yields the main table as t0 first and then the joins in order, skipping any table the schema
    /// cannot find; it yields nothing without a schema or a main table.
    /// </summary>
    private IEnumerable<(string Alias, SchemaTable Table)> CurrentTables()
    {
        if (_schema is null || SelectedTable is null) yield break;
        var main = _schema.Find(SelectedTable.Name);
        if (main is not null) yield return ("t0", main);
        foreach (var j in Joins)
        {
            var table = _schema.Find(j.Join.Table);
            if (table is not null) yield return (j.Join.Alias, table);
        }
    }

    /// <summary>
    /// Reconstruye los grupos de columnas, los campos disponibles y las sugerencias de unión.
    /// Las columnas que ya estaban seleccionadas se conservan por nombre.
    /// </summary>
    private void RebuildStructure(HashSet<(string Alias, string Column)> alsoSelect, bool keepCurrentSelection)
    {
        // The selection is read from the groups before they are cleared, so it can be restored by
        // alias and name.
        var selected = keepCurrentSelection
            ? ColumnGroups.SelectMany(g => g.Columns).Where(c => c.IsSelected).Select(c => (c.Alias, c.Column)).ToHashSet()
            : new HashSet<(string, string)>();
        // Aggregates are keyed by alias and the upper-cased column name, so that a column whose
        // name differs only in case keeps its aggregate.
        var aggregates = keepCurrentSelection
            ? ColumnGroups.SelectMany(g => g.Columns).Where(c => c.IsSelected && c.Aggregate != AggregateFunction.None)
                .ToDictionary(c => (c.Alias, c.Column.ToUpperInvariant()), c => c.Aggregate)
            : new Dictionary<(string, string), AggregateFunction>();
        // Extra selections are merged into the kept ones, so nothing is removed here.
        selected.UnionWith(alsoSelect);

        ColumnGroups.Clear();
        var newFieldOptions = new List<QueryFieldOption>();
        var tables = CurrentTables().ToList();

        foreach (var (alias, schemaTable) in tables)
        {
            var join = Joins.FirstOrDefault(j => j.Join.Alias == alias)?.Join;
            var title = join is null
                ? $"{FenrinoCatalog.FriendlyTableName(schemaTable.Name)} ({schemaTable.Name}) · principal"
                : $"{FenrinoCatalog.FriendlyTableName(schemaTable.Name)} ({schemaTable.Name}) · por {join.FromColumn}";
            var group = new QueryColumnGroupViewModel(alias, title);

            // prefijo del campo según cómo se llegó a la tabla, para poder elegir la columna correcta en filtros y orden
            var fieldPrefix = alias == "t0" ? schemaTable.Name : schemaTable.Name + "·" + join!.FromColumn;

            foreach (var column in schemaTable.Columns.OrderBy(c => c.Ordinal))
            {
                // Selection is set in the initializer, before the handler is attached, so building
                // the groups triggers no preview per column.
                var columnModel = new QueryColumnViewModel(alias, schemaTable, column)
                {
                    IsSelected = selected.Any(s => s.Item1 == alias && string.Equals(s.Item2, column.Name, StringComparison.OrdinalIgnoreCase))
                };
                // A kept aggregate is restored by selecting the matching entry from AllAggregates.
                if (aggregates.TryGetValue((alias, column.Name.ToUpperInvariant()), out var kept))
                    columnModel.SelectedAggregate = QueryColumnViewModel.AllAggregates.First(a => a.Function == kept);
                // Only changes to selection or aggregate refresh the preview; other column
                // properties, such as visibility from the search, do not.
                columnModel.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName is nameof(QueryColumnViewModel.IsSelected) or nameof(QueryColumnViewModel.SelectedAggregate))
                        UpdatePreview();
                };
                group.Columns.Add(columnModel);
                // The label shows how the table was reached, for example "table › column" for the
                // main table and "table·FromColumn › column" for a join.
                newFieldOptions.Add(new QueryFieldOption(alias, schemaTable.Name, column.Name, column.Kind, $"{fieldPrefix} › {column.Name}"));
            }
            ColumnGroups.Add(group);
        }

        // filtros y orden que seguían apuntando a campos válidos se conservan
        foreach (var removed in FieldOptions.Where(o => !newFieldOptions.Contains(o)).ToList())
            FieldOptions.Remove(removed);
        // The list is diffed using QueryFieldOption's equality, so options equal to new ones stay
        // in place, and filter and sort rows bound to them keep their field.
        foreach (var added in newFieldOptions.Where(o => !FieldOptions.Contains(o)))
            FieldOptions.Add(added);

        // sugerencias: relaciones naturales de cada tabla que todavía se puede unir
        JoinSuggestions.Clear();
        // A relation is suggested only when its target table and both of its columns exist in the
        // schema.
        foreach (var (alias, schemaTable) in tables)
        {
            foreach (var relation in FenrinoCatalog.RelationsFrom(schemaTable.Name))
            {
                var target = _schema?.Find(relation.ToTable);
                if (target is null) continue;
                var fromColumn = schemaTable.Find(relation.FromColumn);
                if (fromColumn is null) continue;
                var toColumn = target.Find(relation.ToColumn);
                if (toColumn is null) continue;

                // A relation counts as already joined when a join starts from the same alias and
                // column and goes to the same table.
                var alreadyJoined = Joins.Any(j => j.Join.FromAlias == alias
                                                   && string.Equals(j.Join.FromColumn, fromColumn.Name, StringComparison.OrdinalIgnoreCase)
                                                   && string.Equals(j.Join.Table, target.Name, StringComparison.OrdinalIgnoreCase));
                if (alreadyJoined) continue;

                // Relations of joined tables name the table they start from, so that identical
                // labels can be told apart.
                var from = alias == "t0" ? relation.Label : $"{relation.Label} (desde {FenrinoCatalog.FriendlyTableName(schemaTable.Name)})";
                JoinSuggestions.Add(new QueryJoinSuggestion(alias, fromColumn.Name, target.Name, toColumn.Name, "+ " + from));
            }
        }

        // The search is applied again, because the column models were just recreated with
        // IsVisible at its default.
        ApplyColumnSearch();
        UpdatePreview();
    }

    /// <summary>
    /// A column is shown when the trimmed term appears in its name or description, without regard
    /// to case; an empty term shows every column.
    /// </summary>
    private void ApplyColumnSearch()
    {
        var term = ColumnSearch.Trim();
        foreach (var group in ColumnGroups)
            foreach (var column in group.Columns)
                column.IsVisible = term.Length == 0
                                   || column.Column.Contains(term, StringComparison.OrdinalIgnoreCase)
                                   || column.Description.Contains(term, StringComparison.OrdinalIgnoreCase);
    }

    partial void OnColumnSearchChanged(string value) => ApplyColumnSearch();

    [RelayCommand]
    private void AddFilter()
    {
        AddFilterRow();
    }

    /// <summary>
    /// Each row removes itself through the callback and then refreshes the preview. The row is
    /// returned so that ApplyDefinition can fill it.
    /// </summary>
    private QueryFilterRowViewModel AddFilterRow()
    {
        var row = new QueryFilterRowViewModel(r => { Filters.Remove(r); UpdatePreview(); });
        row.PropertyChanged += (_, _) => UpdatePreview();
        Filters.Add(row);
        return row;
    }

    [RelayCommand]
    private void AddSort()
    {
        AddSortRow();
    }

    /// <summary>
    /// Sort rows follow the same pattern as filter rows.
    /// </summary>
    private QuerySortRowViewModel AddSortRow()
    {
        var row = new QuerySortRowViewModel(r => { Sorts.Remove(r); UpdatePreview(); });
        row.PropertyChanged += (_, _) => UpdatePreview();
        Sorts.Add(row);
        return row;
    }

    partial void OnMatchAllChanged(bool value) => UpdatePreview();
    partial void OnLimitTextChanged(string value) => UpdatePreview();

    // ---------- vista previa ----------
    private QueryDefinition? BuildDefinition() => new()
    {
        Name = string.IsNullOrWhiteSpace(QueryName) ? "Consulta" : QueryName.Trim(),
        BaseTable = SelectedTable?.Name ?? string.Empty,
        Joins = Joins.Select(j => new QueryJoin
        {
            Alias = j.Join.Alias,
            Table = j.Join.Table,
            Kind = j.Join.Kind,
            FromAlias = j.Join.FromAlias,
            FromColumn = j.Join.FromColumn,
            ToColumn = j.Join.ToColumn
        }).ToList(),
        Columns = ColumnGroups.SelectMany(g => g.Columns)
            .Where(c => c.IsSelected)
            .Select(c => new QuerySelect { Alias = c.Alias, Column = c.Column, Aggregate = c.Aggregate })
            .ToList(),
        Filters = Filters.Where(f => f.Field is not null && f.SelectedOperator is not null)
            .Select(f => new QueryFilter
            {
                Alias = f.Field!.Alias,
                Column = f.Field.Column,
                Operator = f.SelectedOperator!.Operator,
                Value = f.FilterValue,
                Value2 = f.FilterValue2
            }).ToList(),
        MatchAll = MatchAll,
        Sorts = Sorts.Where(s => s.Field is not null)
            .Select(s => new QuerySort { Alias = s.Field!.Alias, Column = s.Field.Column, Descending = s.Descending })
            .ToList(),
        Limit = int.TryParse(LimitText, out var limit) && limit > 0 ? limit : null
    };

    /// <summary>
    /// Any change to the query clears a comparison on screen. While a definition is loading,
    /// nothing is done here; ApplyDefinition calls this once at its end.
    /// </summary>
    private void UpdatePreview()
    {
        if (_loadingDefinition) return;
        if (_comparisonTable is not null) ClearResult(); // la consulta cambió: el cruce ya no corresponde
        // Without a schema or a main table, both the preview and its error are emptied.
        if (_schema is null || SelectedTable is null)
        {
            SqlPreview = string.Empty;
            PreviewError = string.Empty;
            return;
        }
        try
        {
            // BuildDefinition leaves out filters with no field or operator and sorts with no
            // field. A validation error leaves the previous SQL text in place and shows the
            // message instead.
            SqlPreview = FenrinoSqlBuilder.Build(BuildDefinition()!, _schema).DisplaySql;
            PreviewError = string.Empty;
        }
        catch (QueryValidationException ex)
        {
            PreviewError = ex.Message;
        }
    }

    // ---------- ejecutar y exportar ----------
    [RelayCommand]
    private async Task ExecuteAsync()
    {
        if (_schema is null || SelectedTable is null)
        {
            ErrorMessage = "Elige primero la tabla principal.";
            return;
        }
        IsBusy = true;
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        try
        {
            using var scope = CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IFenrinoQueryService>();
            var definition = BuildDefinition()!;
            // A pending comparison raises the row cap to CompareMaxRows, so that more rows can be
            // matched against the file.
            var comparing = ActiveComparison is not null && AttachedFile is not null;
            var result = await service.ExecuteAsync(definition, _schema, comparing ? CompareMaxRows : PreviewMaxRows);

            // Si hay cruce pendiente con el archivo, la pantalla muestra ya el resultado cruzado.
            if (ActiveComparison is { } use && AttachedFile is not null)
            {
                // Both the key and the optional amount column must be present in the result; -1
                // from either stops the run with a message that names the missing columns.
                var resultIndex = ResultIndexOf(definition, _schema, use.Alias, use.Column);
                var resultAmount = use.HasAmounts ? ResultIndexOf(definition, _schema, use.AmountAlias, use.AmountColumn) : -1;
                if (resultIndex < 0 || (use.HasAmounts && resultAmount < 0))
                {
                    ErrorMessage = "Para cruzar con el archivo, la consulta debe incluir la columna «"
                                   + use.Column + "»" + (use.HasAmounts ? " y «" + use.AmountColumn + "»" : string.Empty)
                                   + ". Márcala(s) en el paso 3 o quita el cruce.";
                    return;
                }

                // The file side is indexed by the columns the AI named, and the amount indexes are
                // passed only when the use has amounts.
                var comparison = FileComparison.Compare(result.Table, resultIndex,
                    resultAmount < 0 ? (int?)null : resultAmount,
                    AttachedFile, AttachedFile.ColumnIndex(use.FileColumn),
                    use.HasAmounts ? AttachedFile.ColumnIndex(use.FileAmountColumn) : (int?)null);

                // Keeping the matched table lets ExportAsync write it, and lets UpdatePreview
                // detect that a later change makes it stale.
                _comparisonTable = comparison.Table;
                ResultView = comparison.Table.DefaultView;
                HasResult = true;
                ResultTotals = string.Empty;
                // When the query hit CompareMaxRows, the summary warns that some database rows
                // were never matched.
                ResultSummary = comparison.Summary
                                + (result.Truncated ? $" · ATENCIÓN: FENRINO tenía más de {CompareMaxRows:N0} filas; agrega filtros (ej. el mes) para que el cruce sea completo." : string.Empty);
                return;
            }

            // A normal run clears any earlier comparison, so export goes back to the definition.
            _comparisonTable = null;
            ResultView = result.Table.DefaultView;
            HasResult = true;
            ResultSummary = $"{result.Table.Rows.Count:N0} filas · {result.Elapsed.TotalSeconds:0.0} s"
                            + (result.Truncated ? $" · se muestran las primeras {PreviewMaxRows:N0}; «Exportar a Excel» trae todas." : string.Empty);
            // Totals are computed over the rows received, and the text says so when the result was
            // truncated.
            var totals = QueryResultTotals.Describe(QueryResultTotals.Compute(result.Table));
            ResultTotals = totals.Length > 0 && result.Truncated
                ? totals + $" (solo de las {PreviewMaxRows:N0} filas mostradas)"
                : totals;
        }
        catch (QueryValidationException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Consultas con IA: error al ejecutar");
            ErrorMessage = "FENRINO devolvió un error al ejecutar la consulta: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Invalid file-name characters are removed by splitting on them and joining the pieces, so
    /// "Ventas/Marzo" becomes "VentasMarzo" followed by a "_yyyyMMdd_HHmm" stamp and the .xlsx
    /// extension.
    /// </summary>
    public string SuggestedExportFileName
        => $"{string.Concat((string.IsNullOrWhiteSpace(QueryName) ? "Consulta" : QueryName).Split(Path.GetInvalidFileNameChars()))}_{DateTime.Now:yyyyMMdd_HHmm}.xlsx";

    /// <summary>
    /// When a comparison is on screen, that table is written as is; otherwise the current
    /// definition goes to the service's export. Either call returns the row count shown in the
    /// status.
    /// </summary>
    public async Task ExportAsync(string filePath)
    {
        if (_schema is null || SelectedTable is null)
        {
            ErrorMessage = "Elige primero la tabla principal.";
            return;
        }
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            using var scope = CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IFenrinoQueryService>();
            // si se está viendo un cruce con el archivo, se exporta ese resultado cruzado
            var rows = _comparisonTable is not null
                ? await service.ExportTableAsync(_comparisonTable, string.IsNullOrWhiteSpace(QueryName) ? "Cruce" : QueryName, filePath)
                : await service.ExportAsync(BuildDefinition()!, _schema, filePath);
            StatusMessage = $"Se exportaron {rows:N0} filas a {Path.GetFileName(filePath)}.";
        }
        catch (QueryValidationException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Consultas con IA: error al exportar {File}", filePath);
            ErrorMessage = "No se pudo exportar: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Drops every trace of the last result, including the comparison table that ExportAsync would
    /// otherwise prefer.
    /// </summary>
    private void ClearResult()
    {
        _comparisonTable = null;
        ResultView = null;
        HasResult = false;
        ResultSummary = string.Empty;
        ResultTotals = string.Empty;
    }

    /// <summary>
    /// Loads a definition into the builder in three stages: main table and joins under the flag,
    /// then a rebuild of the structure with the stored columns, then filters and sorts under the
    /// flag again. A single preview runs at the end.
    /// </summary>
    private void ApplyDefinition(QueryDefinition definition)
    {
        if (_schema is null)
        {
            ErrorMessage = "No hay conexión con FENRINO para abrir la consulta.";
            return;
        }

        // The base table must be among the current options; otherwise the builder is left
        // untouched and only an error is shown.
        var table = TableOptions.FirstOrDefault(t => string.Equals(t.Name, definition.BaseTable, StringComparison.OrdinalIgnoreCase));
        if (table is null)
        {
            ErrorMessage = $"La tabla «{definition.BaseTable}» de esta consulta no existe en la base de FENRINO actual.";
            return;
        }

        ErrorMessage = string.Empty;
        // The flag stops OnSelectedTableChanged from resetting the builder and keeps each join,
        // MatchAll and LimitText change from producing a preview.
        _loadingDefinition = true;
        try
        {
            QueryName = definition.Name;
            SelectedTable = table;
            Joins.Clear();
            Filters.Clear();
            Sorts.Clear();
            ClearResult();

            // Joins to tables missing from the schema are skipped, and the kept joins retain their
            // stored aliases.
            foreach (var join in definition.Joins.Where(j => _schema.Find(j.Table) is not null))
            {
                AddJoinRow(new QueryJoin
                {
                    Alias = join.Alias, Table = join.Table, Kind = join.Kind,
                    FromAlias = join.FromAlias, FromColumn = join.FromColumn, ToColumn = join.ToColumn
                });
            }
            // With aliases t1 and t3 the next one is t4. An alias whose suffix is not a number
            // counts as 0, and with no joins the next alias is t1.
            _nextAlias = Joins.Select(j => int.TryParse(j.Join.Alias.AsSpan(1), out var n) ? n : 0).DefaultIfEmpty(0).Max() + 1;

            MatchAll = definition.MatchAll;
            LimitText = definition.Limit?.ToString() ?? string.Empty;
        }
        finally
        {
            _loadingDefinition = false;
        }

        // The rebuild runs after the flag is lowered, so its preview and field options reflect the
        // loaded joins.
        RebuildStructure(definition.Columns.Select(c => (c.Alias, c.Column)).ToHashSet(), keepCurrentSelection: false);

        // Aggregates are restored after the rebuild, because the rebuild only reads aggregates
        // from the groups it replaces; each assignment refreshes the preview.
        foreach (var select in definition.Columns.Where(c => c.Aggregate != AggregateFunction.None))
        {
            var column = ColumnGroups.SelectMany(g => g.Columns)
                .FirstOrDefault(c => string.Equals(c.Alias, select.Alias, StringComparison.OrdinalIgnoreCase)
                                     && string.Equals(c.Column, select.Column, StringComparison.OrdinalIgnoreCase));
            if (column is not null)
                column.SelectedAggregate = QueryColumnViewModel.AllAggregates.First(a => a.Function == select.Aggregate);
        }

        var dropped = new List<string>();
        // Raised again so that filling each row's properties does not refresh the preview after
        // every assignment.
        _loadingDefinition = true;
        try
        {
            foreach (var filter in definition.Filters)
            {
                var row = AddFilterRow();
                row.Field = FieldOptions.FirstOrDefault(f => string.Equals(f.Alias, filter.Alias, StringComparison.OrdinalIgnoreCase)
                                                             && string.Equals(f.Column, filter.Column, StringComparison.OrdinalIgnoreCase));
                var op = row.Operators.FirstOrDefault(o => o.Operator == filter.Operator);
                // A filter whose column is no longer offered, or whose operator the row does not
                // support, is still added but listed as dropped, and it falls back to the row's
                // first operator.
                if (row.Field is null || op is null)
                {
                    // Long values are shortened for the message: a 100-character value keeps its
                    // first 57 characters followed by "…".
                    var valueHint = filter.Value.Length > 60 ? filter.Value[..57] + "…" : filter.Value;
                    dropped.Add($"{filter.Column} {filter.Operator} {valueHint}".Trim());
                }
                row.SelectedOperator = op ?? row.Operators.FirstOrDefault();
                row.FilterValue = filter.Value;
                row.FilterValue2 = filter.Value2;
            }

            foreach (var sort in definition.Sorts)
            {
                var row = AddSortRow();
                // A sort whose field is not found keeps a null field, and BuildDefinition leaves
                // it out.
                row.Field = FieldOptions.FirstOrDefault(f => f.Alias == sort.Alias
                                                              && string.Equals(f.Column, sort.Column, StringComparison.OrdinalIgnoreCase));
                row.Descending = sort.Descending;
            }
        }
        finally
        {
            _loadingDefinition = false;
        }

        UpdatePreview();
        // Problems with loading filters take precedence: the success status is shown only when
        // every filter loaded as stored.
        if (dropped.Count > 0)
            ErrorMessage = "Revisa los filtros: no se pudieron cargar tal cual (" + string.Join("; ", dropped) + "). Corrígelos antes de ejecutar.";
        else
            StatusMessage = $"Consulta «{definition.Name}» abierta.";
    }

    // ---------- guardar / eliminar ----------
    [RelayCommand]
    private void NewQuery()
    {
        // The selection is cleared under the flag, and clearing the main table triggers the full
        // builder reset in OnSelectedTableChanged.
        ActiveComparison = null; // cada consulta nueva arranca SIN cruces del archivo anterior
        _suppressSavedApply = true;
        SelectedSaved = null;
        _suppressSavedApply = false;
        QueryName = "Nueva consulta";
        SelectedTable = null; // OnSelectedTableChanged limpia todo lo demás
        // Emptying the search makes every column visible again.
        ColumnSearch = string.Empty;
        LimitText = string.Empty;
        MatchAll = true;
        StatusMessage = string.Empty;
    }

    [RelayCommand]
    private async Task SaveQueryAsync()
    {
        // The definition is taken from the builder as it is, and a blank name is saved under the
        // default name.
        if (SelectedTable is null)
        {
            ErrorMessage = "Elige primero la tabla principal.";
            return;
        }
        try
        {
            var definition = BuildDefinition()!;
            using var scope = CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IFenrinoQueryService>();
            await service.SaveAsync(definition);
            // Reselecting the saved entry by name happens under _suppressSavedApply, so the
            // builder is not reloaded from what was just saved.
            await ReloadSavedAsync(definition.Name);
            StatusMessage = $"Consulta «{definition.Name}» guardada.";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Consultas con IA: error al guardar");
            ErrorMessage = "No se pudo guardar la consulta: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task DeleteQueryAsync()
    {
        // Deletion works on the selected saved query; the builder keeps its content, because the
        // reload clears the selection under the flag.
        if (SelectedSaved is null) return;
        var name = SelectedSaved.Name;
        try
        {
            using var scope = CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IFenrinoQueryService>();
            await service.DeleteAsync(name);
            await ReloadSavedAsync(null);
            StatusMessage = $"Consulta «{name}» eliminada.";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Consultas con IA: error al eliminar");
            ErrorMessage = "No se pudo eliminar la consulta: " + ex.Message;
        }
    }
}
