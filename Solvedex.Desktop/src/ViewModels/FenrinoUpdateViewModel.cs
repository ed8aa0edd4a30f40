using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Utilities.Queries;
using Solvedex.Application.Utilities.Updates;
using Solvedex.Infrastructure.Security;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
///   Constructor de actualizaciones masivas de FENRINO. Mismo patrón que el constructor de
///   consultas, pero aquí no hay un panel de SQL a mano: toda escritura se arma con columnas del
///   esquema (<see cref="FenrinoUpdateBuilder"/>) y pasa por la política de actualización.
///
///   La vista previa calcula las filas afectadas y el botón de confirmación exige teclear el número
///   exacto de filas. Al ejecutar se usa la definición que se previsualizó, no la que haya en pantalla.
/// </summary>
public partial class FenrinoUpdateViewModel : ObservableObject
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly SessionCompanyContext _session;
    private FenrinoSchema? _schema;
    private bool _loaded;
    /// <summary>
    /// This counter is compared after each await to detect edits made while a preview was being
    /// calculated.
    /// </summary>
    private int _definitionVersion;

    /// <summary>
    ///   Definición aprobada por la última vista previa: es la que se ejecuta, para que lo
    ///   previsualizado sea exactamente lo que se escribe.
    /// </summary>
    private UpdateDefinition? _previewedDefinition;

    /// <summary>La última vista previa es la de la corrección de fechas, no la de un UPDATE armado.</summary>
    private bool _repairDatesPreviewed;

    public ObservableCollection<QueryTableOption> TableOptions { get; } = new();
    public ObservableCollection<UpdateColumnOption> ColumnOptions { get; } = new();
    public ObservableCollection<UpdateAssignmentRowViewModel> Assignments { get; } = new();
    public ObservableCollection<QueryFieldOption> FieldOptions { get; } = new();
    public ObservableCollection<QueryFilterRowViewModel> Filters { get; } = new();
    public ObservableCollection<string> PreviewWarnings { get; } = new();
    public ObservableCollection<string> PreviewBlockers { get; } = new();
    public ObservableCollection<UpdateBatchSummary> History { get; } = new();

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _busyText = "Trabajando…";

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private string _connectionInfo = string.Empty;

    [ObservableProperty]
    private QueryTableOption? _selectedTable;

    [ObservableProperty]
    private bool _canUpdate = true;

    [ObservableProperty]
    private string _auditDirectory = string.Empty;

    [ObservableProperty]
    private string _blockedColumnsText = string.Empty;

    [ObservableProperty]
    private bool _matchAll = true;

    [ObservableProperty]
    private string _sqlPreview = string.Empty;

    [ObservableProperty]
    private string _definitionError = string.Empty;

    [ObservableProperty]
    private bool _hasPreview;

    [ObservableProperty]
    private DataView? _previewView;

    [ObservableProperty]
    private string _previewSummary = string.Empty;

    [ObservableProperty]
    private int _affectedRows;

    [ObservableProperty]
    private bool _previewCanExecute;

    [ObservableProperty]
    private bool _needsSensitiveAck;

    [ObservableProperty]
    private bool _needsOpenElsewhereAck;

    [ObservableProperty]
    private bool _ackSensitive;

    [ObservableProperty]
    private bool _ackOpenElsewhere;

    [ObservableProperty]
    private string _confirmText = string.Empty;

    public FenrinoUpdateViewModel(IServiceScopeFactory scopeFactory, SessionCompanyContext session)
    {
        _scopeFactory = scopeFactory;
        _session = session;

        // Cualquier cambio de las filas de cambio o de los criterios invalida la vista previa: ésta
        // sólo es válida para la definición exacta con la que se generó.
        Assignments.CollectionChanged += (_, _) => DefinitionChanged();
        Filters.CollectionChanged += (_, _) => DefinitionChanged();
    }

    /// <summary>Texto del botón de confirmación: pide teclear la cantidad exacta de filas.</summary>
    public string ConfirmPrompt => $"Para confirmar, escribe la cantidad de filas que se van a actualizar ({AffectedRows:N0}):";

    /// <summary>
    ///   El botón de confirmación se habilita sólo con todas las condiciones cumplidas: vista previa
    ///   hecha, sin bloqueos, con el número de filas tecleado correctamente y, si hace falta, los dos
    ///   reconocimientos marcados.
    /// </summary>
    public bool CanExecuteUpdate =>
        CanUpdate
        && HasPreview
        && PreviewCanExecute
        && !IsBusy
        && Digits(ConfirmText) == AffectedRows.ToString(CultureInfo.InvariantCulture)
        && (!NeedsSensitiveAck || AckSensitive)
        && (!NeedsOpenElsewhereAck || AckOpenElsewhere);

    /// <summary>Extrae sólo los dígitos del texto tecleado (limpia separadores de miles y espacios).</summary>
    private static string Digits(string text) => new(text.Where(char.IsDigit).ToArray());

    /// <summary>
    /// CanExecuteUpdate is computed, so every property it reads must raise its change notification,
    /// or the button would keep a stale enabled state.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(CanExecuteUpdate));
    partial void OnHasPreviewChanged(bool value) => OnPropertyChanged(nameof(CanExecuteUpdate));

    partial void OnAffectedRowsChanged(int value)
    {
        OnPropertyChanged(nameof(ConfirmPrompt));
        OnPropertyChanged(nameof(CanExecuteUpdate));
    }

    partial void OnPreviewCanExecuteChanged(bool value) => OnPropertyChanged(nameof(CanExecuteUpdate));
    partial void OnAckSensitiveChanged(bool value) => OnPropertyChanged(nameof(CanExecuteUpdate));
    partial void OnAckOpenElsewhereChanged(bool value) => OnPropertyChanged(nameof(CanExecuteUpdate));
    partial void OnConfirmTextChanged(string value) => OnPropertyChanged(nameof(CanExecuteUpdate));
    /// <summary>
    /// MatchAll changes how the filters combine, so it invalidates the preview like any row edit.
    /// </summary>
    partial void OnMatchAllChanged(bool value) => DefinitionChanged();

    /// <summary>
    ///   Al elegir la tabla se rehacen las columnas: las bloqueadas no se ofrecen y se listan aparte,
    ///   las sensibles llevan un aviso. Se deja una fila de cambio y una de filtro vacías.
    /// </summary>
    partial void OnSelectedTableChanged(QueryTableOption? value)
    {
        // Handlers are detached before Clear. Otherwise the removed rows would stay subscribed and
        // keep invalidating the preview from outside the editor.
        foreach (var row in Assignments)
            row.PropertyChanged -= RowChanged;

        foreach (var row in Filters)
            row.PropertyChanged -= RowChanged;

        // Each Clear raises CollectionChanged and so calls DefinitionChanged. The explicit call at
        // the end still covers a null table, where nothing else rebuilds the SQL text.
        Assignments.Clear();
        Filters.Clear();
        ColumnOptions.Clear();
        FieldOptions.Clear();
        BlockedColumnsText = string.Empty;

        // If the schema is not loaded yet, or the table is no longer in it, the editor stays empty
        // with no rows.
        var table = value is null ? null : _schema?.Find(value.Name);

        if (table is not null)
        {
            var blocked = new List<string>();

            foreach (var column in table.Columns.OrderBy(c => c.Ordinal))
            {
                var description = FenrinoCatalog.ColumnDescription(table.Name, column.Name);
                var label = description is null ? column.Name : column.Name + " — " + description;

                // Filters refer to the columns with alias "t0", and BuildDefinition uses the same
                // alias, so the two must stay equal.
                FieldOptions.Add(new QueryFieldOption("t0", table.Name, column.Name, column.Kind, label));

                var protection = FenrinoUpdatePolicy.Classify(table.Name, column.Name);

                // Blocked columns can still be used in filters through FieldOptions, but they are
                // never offered as change targets.
                if (protection == ColumnProtection.Blocked)
                    blocked.Add(column.Name);
                else
                    ColumnOptions.Add(new UpdateColumnOption(
                        column.Name,
                        column.Kind,
                        protection,
                        FenrinoUpdatePolicy.Reason(table.Name, column.Name),
                        (protection == ColumnProtection.Sensitive ? "⚠ " : string.Empty) + label));
            }

            BlockedColumnsText = blocked.Count == 0 ? string.Empty : "Bloqueadas (no se pueden cambiar): " + string.Join(", ", blocked);

            AddAssignment();
            AddFilter();
        }

        DefinitionChanged();
    }

    /// <summary>Crea el scope del servicio de FENRINO para una operación acotada.</summary>
    private IServiceScope CreateScope() => _scopeFactory.CreateScope();

    /// <summary>
    ///   Carga la pantalla: comprueba permiso, ruta de la bitácora y lee el esquema de FENRINO (se hace
    ///   al abrir la pantalla para no leer el esquema si el usuario no tiene permiso de todos modos).
    /// </summary>
    [RelayCommand]
    private async Task LoadAsync()
    {
        // The flag is set before any await, so a second load request during or after the first
        // does nothing, even if the first one failed.
        if (_loaded) return;

        _loaded = true;

        using (var scope = CreateScope())
        {
            var service = scope.ServiceProvider.GetRequiredService<IFenrinoUpdateService>();

            CanUpdate = service.CanUpdate;
            AuditDirectory = service.AuditDirectory;
        }

        if (!CanUpdate)
        {
            ErrorMessage = "Tu usuario no tiene permiso para actualizar FENRINO. Pide a un administrador el permiso «Integraciones → Configurar».";
            return;
        }

        await ReloadSchemaAsync();
        await ReloadHistoryAsync();
    }

    [RelayCommand]
    private async Task ReloadSchemaAsync()
    {
        IsBusy = true;
        BusyText = "Leyendo FENRINO…";
        ErrorMessage = string.Empty;

        try
        {
            using var scope = CreateScope();
            var schemaService = scope.ServiceProvider.GetRequiredService<IFenrinoQueryService>();

            var schema = await schemaService.LoadSchemaAsync();
            _schema = schema;

            // Primero las tablas del catálogo y después el resto, sin las que la política bloquea.
            var current = SelectedTable?.Name;

            TableOptions.Clear();

            // Catalog tables are added first, in catalog order. The loop below skips them so that
            // no table appears twice.
            foreach (var catalogTable in FenrinoCatalog.Tables)
            {
                var table = schema.Find(catalogTable.Name);

                if (table is not null && FenrinoUpdatePolicy.TableBlockReason(table.Name) is null)
                    TableOptions.Add(new QueryTableOption(table.Name, $"{catalogTable.FriendlyName} ({table.Name})"));
            }

            foreach (var table in schema.Tables.Values.OrderBy(t => t.Name, System.StringComparer.OrdinalIgnoreCase))
            {
                if (FenrinoCatalog.FindTable(table.Name) is null && FenrinoUpdatePolicy.TableBlockReason(table.Name) is null)
                    TableOptions.Add(new QueryTableOption(table.Name, table.Name));
            }

            ConnectionInfo = $"Conectado a FENRINO ({schema.Dialect}) · {schema.Tables.Count} tablas";

            // If the table is no longer offered, FirstOrDefault returns null, and the editor is
            // cleared through OnSelectedTableChanged.
            if (current is not null)
                SelectedTable = TableOptions.FirstOrDefault(t => string.Equals(t.Name, current, System.StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Actualizar FENRINO: no se pudo leer el esquema");
            ConnectionInfo = string.Empty;
            ErrorMessage = "No se pudo leer la base de FENRINO: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ReloadHistoryAsync()
    {
        try
        {
            using var scope = CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IFenrinoUpdateService>();
            // Only up to 50 batches are requested for the history list.
            var batches = await service.ListHistoryAsync(50);

            History.Clear();

            foreach (var batch in batches)
                History.Add(batch);
        }
        catch (Exception ex)
        {
            // El historial es informativo: si falla, el módulo sigue usable.
            Log.Warning(ex, "Actualizar FENRINO: no se pudo leer el historial");
        }
    }

    /// <summary>Añade una fila de cambio (campo + valor).</summary>
    [RelayCommand]
    private void AddAssignment()
    {
        // The removal callback detaches the handler before removing the row, matching the cleanup
        // done when the table changes.
        var row = new UpdateAssignmentRowViewModel(r =>
        {
            r.PropertyChanged -= RowChanged;
            Assignments.Remove(r);
        });

        row.PropertyChanged += RowChanged;
        Assignments.Add(row);
    }

    [RelayCommand]
    private void AddFilter()
    {
        var row = new QueryFilterRowViewModel(r =>
        {
            r.PropertyChanged -= RowChanged;
            Filters.Remove(r);
        });

        row.PropertyChanged += RowChanged;
        Filters.Add(row);
    }

    private void RowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => DefinitionChanged();

    /// <summary>Definición de la actualización armada desde la interfaz.</summary>
    private UpdateDefinition BuildDefinition() => new()
    {
        Table = SelectedTable?.Name ?? string.Empty,
        Assignments = Assignments
            .Where(a => a.Column is not null)
            .Select(a => new UpdateAssignment { Column = a.Column!.Column, Mode = a.SelectedMode.Mode, Value = a.NewValue })
            .ToList(),
        Filters = Filters
            .Where(f => f.Field is not null && f.SelectedOperator is not null)
            .Select(f => new QueryFilter
            {
                Alias = "t0",
                Column = f.Field!.Column,
                Operator = f.SelectedOperator!.Operator,
                Value = f.FilterValue,
                Value2 = f.FilterValue2
            })
            .ToList(),
        MatchAll = MatchAll
    };

    /// <summary>
    ///   Comprueba que las filas de cambio y de criterios estén completas: una fila a medio llenar
    ///   se quedaría fuera de la definición sin que el usuario lo note.
    /// </summary>
    private string? IncompleteRowsMessage()
    {
        // BuildDefinition silently drops rows with no column. This check makes such rows block the
        // preview instead.
        if (Assignments.Any(a => a.Column is null))
            return "Hay un cambio sin columna elegida: complétalo o quítalo.";

        if (Filters.Any(f => f.Field is null || f.SelectedOperator is null))
            return "Hay un filtro sin columna elegida: complétalo o quítalo.";

        return null;
    }

    /// <summary>
    ///   Cualquier cambio en la definición descarta la vista previa y rehace el SQL mostrado.
    /// </summary>
    private void DefinitionChanged()
    {
        // Each change raises the counter that PreviewAsync compares after its await.
        _definitionVersion++;
        ClearPreview();

        if (_schema is null || SelectedTable is null)
        {
            SqlPreview = string.Empty;
            DefinitionError = string.Empty;
            return;
        }

        try
        {
            // The SQL text is still shown for an incomplete definition. The incomplete-rows
            // message only fills DefinitionError. The builder reports invalid definitions through
            // QueryValidationException.
            SqlPreview = FenrinoUpdateBuilder.Build(BuildDefinition(), _schema).DisplaySql;
            DefinitionError = IncompleteRowsMessage() ?? string.Empty;
        }
        catch (QueryValidationException ex)
        {
            SqlPreview = string.Empty;
            DefinitionError = ex.Message;
        }
    }

    private void ClearPreview()
    {
        _previewedDefinition = null;
        _repairDatesPreviewed = false;
        HasPreview = false;
        PreviewView = null;
        PreviewSummary = string.Empty;
        AffectedRows = 0;
        PreviewCanExecute = false;
        PreviewWarnings.Clear();
        PreviewBlockers.Clear();
        NeedsSensitiveAck = false;
        NeedsOpenElsewhereAck = false;
        AckSensitive = false;
        AckOpenElsewhere = false;
        ConfirmText = string.Empty;
    }

    /// <summary>
    ///   Empieza una actualización nueva a partir de otra: se queda la tabla y se limpia todo lo
    ///   demás. Volver a elegir la tabla (aunque ya estuviera seleccionada) dispara la recarga completa
    ///   del editor.
    /// </summary>
    [RelayCommand]
    private void NewUpdate()
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;

        var table = SelectedTable;
        // SelectedTable is set to null and then back to the same table. The generated setter
        // ignores an equal value, so assigning the table directly would not run
        // OnSelectedTableChanged and the editor would not be rebuilt.
        SelectedTable = null;
        // This assignment runs OnSelectedTableChanged, which clears the rows, rebuilds the column
        // lists and adds one empty change row and one empty filter row.
        SelectedTable = table;
    }

    /// <summary>
    ///   Calcula la vista previa: cuenta de filas afectadas, una muestra de las filas actuales, avisos
    ///   y bloqueos.
    /// </summary>
    [RelayCommand]
    private async Task PreviewAsync()
    {
        if (_schema is null || SelectedTable is null)
        {
            ErrorMessage = "Elige primero la tabla.";
            return;
        }

        var pendiente = IncompleteRowsMessage();

        if (pendiente is not null)
        {
            ErrorMessage = pendiente;
            return;
        }

        IsBusy = true;
        BusyText = "Calculando la vista previa…";
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;

        // Se captura la versión y la definición: al volver del await se comprueba que la interfaz no
        // cambió mientras se calculaba.
        var version = _definitionVersion;
        var definition = BuildDefinition();

        try
        {
            using var scope = CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IFenrinoUpdateService>();
            var preview = await service.PreviewAsync(definition, _schema);

            // The definition was built before the await. If the user edited anything in the
            // meantime, DefinitionChanged raised the counter, so this preview no longer matches
            // the screen and is thrown away.
            if (version != _definitionVersion)
            {
                ErrorMessage = "Cambiaste algo mientras se calculaba la vista previa: vuelve a pulsar «Previsualizar».";
                return;
            }

            // The preview is cleared again here because the warning and blocker lists are appended
            // to below. This also resets the acknowledgements and the typed count, so a previous
            // confirmation cannot carry over to the new preview.
            ClearPreview();
            SqlPreview = FenrinoUpdateBuilder.Build(definition, _schema).DisplaySql;

            // This is the exact object that was sent to PreviewAsync. ExecuteUpdateAsync runs this
            // object, not a rebuilt one.
            _previewedDefinition = definition;
            AffectedRows = preview.AffectedRows;
            PreviewView = preview.Sample.DefaultView;
            // Example: with 1234 affected rows out of 5000 and a sample of 200, the summary reads
            // "1.234 de 5.000 filas · … · se muestran las primeras 200", using the current
            // culture's separators.
            PreviewSummary = $"{preview.AffectedRows:N0} de {preview.TotalRows:N0} filas · {preview.Description}"
                             + (preview.AffectedRows > preview.Sample.Rows.Count ? $" · se muestran las primeras {preview.Sample.Rows.Count:N0}" : string.Empty);

            foreach (var aviso in preview.Warnings)
                PreviewWarnings.Add(aviso);

            foreach (var bloqueo in preview.Blockers)
                PreviewBlockers.Add(bloqueo);

            NeedsSensitiveAck = preview.HasSensitiveColumns;
            NeedsOpenElsewhereAck = preview.OpenElsewhere.Count > 0;
            PreviewCanExecute = preview.CanExecute;
            HasPreview = true;
        }
        catch (QueryValidationException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Actualizar FENRINO: error en la vista previa");
            ErrorMessage = "No se pudo calcular la vista previa: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    ///   Vista previa de la corrección de fechas: busca las líneas de Solvedex cuyas fechas no coinciden
    ///   con FENRINO y muestra el SQL que se ejecutaría.
    /// </summary>
    [RelayCommand]
    private async Task PreviewRepairSolvedexDatesAsync()
    {
        if (_schema is null)
        {
            ErrorMessage = "No hay conexión con FENRINO: vuelve a abrir la pantalla.";
            return;
        }

        IsBusy = true;
        BusyText = "Buscando asientos de Solvedex con fechas distintas a FENRINO…";
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;

        try
        {
            using var scope = CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IFenrinoUpdateService>();
            var preview = await service.PreviewSolvedexDocumentDatesAsync(_schema);

            ClearPreview();

            // This flag is what sends the next execution to the date repair instead of a built
            // update.
            _repairDatesPreviewed = true;
            // The repair has no UpdateDefinition, so its SQL is placed directly in SqlPreview.
            // That text is what the confirmation dialog shows.
            SqlPreview = preview.DisplaySql;
            AffectedRows = preview.AffectedRows;
            PreviewView = preview.Sample.DefaultView;
            PreviewSummary = $"{preview.AffectedRows:N0} líneas de Solvedex · {preview.Description}"
                             + (preview.AffectedRows > preview.Sample.Rows.Count ? $" · se muestran las primeras {preview.Sample.Rows.Count:N0}" : string.Empty);

            foreach (var aviso in preview.Warnings)
                PreviewWarnings.Add(aviso);

            foreach (var bloqueo in preview.Blockers)
                PreviewBlockers.Add(bloqueo);

            // The date repair never asks for the sensitive-column acknowledgement. Only an
            // open-elsewhere acknowledgement can be required.
            NeedsSensitiveAck = false;
            NeedsOpenElsewhereAck = preview.OpenElsewhere.Count > 0;
            PreviewCanExecute = preview.CanExecute;
            HasPreview = true;
        }
        catch (QueryValidationException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Actualizar FENRINO: error al revisar las fechas de los asientos de Solvedex");
            ErrorMessage = "No se pudo revisar: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Texto del diálogo final, con el SQL y la cantidad de filas.</summary>
    public string ExecuteConfirmationMessage =>
        $"Se van a actualizar {AffectedRows:N0} filas de FENRINO:\n\n{SqlPreview}\n\n"
        + "Se guardará una bitácora con los valores anteriores para poder deshacer. ¿Continuar?";

    /// <summary>
    ///   Ejecuta lo aprobado por la vista previa: la definición previsualizada, o la corrección de
    ///   fechas si fue ésa la que se previsualizó. Tras ejecutar se limpia la vista previa y se
    ///   recarga el historial.
    /// </summary>
    public async Task ExecuteUpdateAsync()
    {
        // This is a public method, so the same gate as the button is checked again in case it is
        // called directly.
        if (!CanExecuteUpdate || _schema is null) return;

        // This check comes before the _previewedDefinition check. A date-repair preview leaves
        // _previewedDefinition null, so the order decides which operation runs.
        if (_repairDatesPreviewed)
        {
            await ExecuteRepairSolvedexDatesAsync();
            return;
        }

        if (_previewedDefinition is null) return;

        // Se ejecuta la definición ya previsualizada, no la que haya ahora en pantalla.
        var preview = _previewedDefinition;

        IsBusy = true;
        BusyText = "Actualizando FENRINO…";
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;

        try
        {
            using var scope = CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IFenrinoUpdateService>();

            var result = await service.ExecuteAsync(new UpdateExecutionRequest
            {
                Definition = preview,
                ExpectedRows = AffectedRows,
                AcknowledgedSensitive = AckSensitive,
                AcknowledgedOpenElsewhere = AckOpenElsewhere
            }, _schema, CurrentUserName);

            // NeedsSensitiveAck is read before ClearPreview resets it. Moving ClearPreview above
            // this line would drop the reminder about balances.
            StatusMessage = $"Listo: se actualizaron {result.Rows:N0} filas."
                            + (result.BackupPath is null ? string.Empty : " Copia de la base: " + result.BackupPath)
                            + (NeedsSensitiveAck ? " Recuerda reprocesar los saldos en FENRINO." : string.Empty);

            // After a run the preview is discarded, so a second run needs a new preview and a
            // newly typed count.
            ClearPreview();
            await ReloadHistoryAsync();
        }
        catch (QueryValidationException ex)
        {
            // The preview is also cleared on failure, so a stale row count cannot be confirmed
            // again without recalculating.
            ClearPreview();
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Actualizar FENRINO: error al ejecutar");
            ClearPreview();
            ErrorMessage = "La actualización no se completó: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    ///   Corrige en FENRINO las fechas de las líneas de Solvedex previsualizadas. La cuenta de filas
    ///   impide aplicar un lote distinto al aprobado.
    /// </summary>
    private async Task ExecuteRepairSolvedexDatesAsync()
    {
        IsBusy = true;
        BusyText = "Corrigiendo las fechas en FENRINO…";
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;

        try
        {
            using var scope = CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IFenrinoUpdateService>();

            // AffectedRows is the count from the date preview. It is passed as the expected number
            // so a different batch is not applied.
            var result = await service.RepairSolvedexDocumentDatesAsync(
                _schema!, AffectedRows, AckOpenElsewhere, CurrentUserName);

            StatusMessage = $"Listo: se corrigieron las fechas de {result.Rows:N0} líneas de Solvedex."
                            + (result.BackupPath is null ? string.Empty : " Copia de la base: " + result.BackupPath);

            ClearPreview();
            await ReloadHistoryAsync();
        }
        catch (QueryValidationException ex)
        {
            ClearPreview();
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Actualizar FENRINO: error al corregir las fechas de los asientos de Solvedex");
            ClearPreview();
            ErrorMessage = "La corrección no se completó: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    ///   Deshace un lote desde la bitácora: vuelve a poner los valores anteriores en las filas que no
    ///   cambiaron después. Restaura el valor anterior, no un backup entero.
    /// </summary>
    public async Task UndoAsync(UpdateBatchSummary batch)
    {
        if (_schema is null)
        {
            ErrorMessage = "No hay conexión con FENRINO: vuelve a abrir la pantalla.";
            return;
        }

        IsBusy = true;
        BusyText = "Deshaciendo…";
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;

        try
        {
            using var scope = CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IFenrinoUpdateService>();

            // The undo is carried out by batch Id. Rows changed after the batch are counted as
            // Skipped and left as they are.
            var result = await service.UndoAsync(batch.Id, _schema, CurrentUserName);

            StatusMessage = $"Se deshizo la actualización: {result.Reverted:N0} filas volvieron a su valor anterior."
                            + (result.Skipped > 0 ? $" {result.Skipped:N0} no se tocaron porque cambiaron después." : string.Empty);

            ClearPreview();
            await ReloadHistoryAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Actualizar FENRINO: error al deshacer {BatchId}", batch.Id);
            ErrorMessage = "No se pudo deshacer: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Usuario para la bitácora: el de la sesión de la app o, si no hay, el de Windows.</summary>
    private string CurrentUserName
    {
        get
        {
            // A blank or whitespace session name falls back to the Windows account, so the log
            // always records some user.
            if (!string.IsNullOrWhiteSpace(_session.Username))
                return _session.Username;

            return System.Environment.UserName;
        }
    }
}
