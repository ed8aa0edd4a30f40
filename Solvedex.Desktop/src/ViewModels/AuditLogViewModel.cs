/*
 * Backs an audit log screen. It builds a query from date, action, user and text filters, runs it
 * through IAuditLogService in its own DI scope on a worker thread, refills Entries, and works out
 * the summary counts from the rows it loaded. A second part loads which audit actions are enabled
 * and shows them grouped by category. It tracks unsaved edits against a snapshot of the loaded
 * states and saves them. The constructor only seeds filters and defaults, so LoadAsync must run
 * before either part shows data.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Auditing;
using Solvedex.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Visor de la bitácora de auditoría. Permite acotar por fechas, acción, usuario
/// y texto. Carga bajo demanda para no ralentizar la apertura de la pantalla.
/// </summary>
public partial class AuditLogViewModel : ObservableObject
{
    /// <summary>
    /// Each service call opens and disposes its own scope from this factory, then resolves
    /// IAuditLogService inside it.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    public ObservableCollection<AuditEntryDto> Entries { get; } = [];
    public ObservableCollection<AuditActionFilterOption> ActionFilters { get; } = [];

    [ObservableProperty] private DateTime? dateFrom;
    [ObservableProperty] private DateTime? dateTo;
    [ObservableProperty] private AuditActionFilterOption selectedActionFilter;
    [ObservableProperty] private string userFilter = string.Empty;
    [ObservableProperty] private string textFilter = string.Empty;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string errorMessage = string.Empty;
    [ObservableProperty] private string statusMessage = string.Empty;
    [ObservableProperty] private string resultInfo = string.Empty;
    [ObservableProperty] private int entryCount;
    [ObservableProperty] private int userCount;
    [ObservableProperty] private int machineCount;
    [ObservableProperty] private string lastEntryText = "—";
    [ObservableProperty] private bool hasActionChanges;

    /// <summary>Catálogo de acciones: con o sin auditar, agrupado por categoría.</summary>
    public ObservableCollection<AuditActionRow> Actions { get; } = [];

    /// <summary>Vista agrupada por categoría (para mostrarlas plegables).</summary>
    public ICollectionView ActionsView { get; }

    /// <summary>Estados al cargar, para saber si el usuario cambió algo.</summary>
    private Dictionary<string, bool> _savedStates = [];

    public AuditLogViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;

        // This option has a null code, which SearchAsync passes as ActionCode to mean no action
        // filter; ClearFiltersAsync resets to index 0, so it must stay first.
        ActionFilters.Add(new AuditActionFilterOption(null, "Todas las acciones"));
        foreach (var def in AuditActions.All)
        {
            ActionFilters.Add(new AuditActionFilterOption(def.Code, $"{def.Group} · {def.Description}"));
        }

        // The backing fields are set directly, so no change notifications or generated
        // On...Changed hooks run during construction.
        selectedActionFilter = ActionFilters[0];
        dateFrom = DateTime.Today.AddDays(-30);
        dateTo = DateTime.Today;

        // GetDefaultView returns the view shared by this collection, so grouping by Group applies
        // wherever Actions is bound through its default view.
        ActionsView = CollectionViewSource.GetDefaultView(Actions);
        ActionsView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(AuditActionRow.Group)));
    }

    public bool HasEntries => EntryCount > 0;

    /// <summary>
    /// HasEntries is computed from EntryCount, so its notification has to be raised by hand here.
    /// </summary>
    partial void OnEntryCountChanged(int value) => OnPropertyChanged(nameof(HasEntries));

    [RelayCommand]
    private async Task QuickRangeAsync(string range)
    {
        // Every range ends today and counts today as a day. "7" starts six days back, giving 7
        // days. Any unrecognised key gives today minus 29, which is 30 days.
        var today = DateTime.Today;
        (DateTime? from, DateTime? to) = range switch
        {
            "hoy" => (today, today),
            "7" => (today.AddDays(-6), today),
            "mes" => (new DateTime(today.Year, today.Month, 1), today),
            _ => (today.AddDays(-29), today),
        };
        DateFrom = from;
        DateTo = to;
        await SearchAsync();
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        // The search finishes before the action catalogue loads; both catch their own errors, so a
        // failed search does not stop the actions loading.
        await SearchAsync();
        await LoadActionsAsync();
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // A blank user becomes null and others are trimmed, while TextFilter is passed
            // unchanged. Max caps the result at 2000 rows.
            var query = new AuditQuery
            {
                From = DateFrom,
                To = DateTo,
                ActionCode = SelectedActionFilter?.Code,
                UserName = string.IsNullOrWhiteSpace(UserFilter) ? null : UserFilter.Trim(),
                Text = TextFilter,
                Max = 2000,
            };

            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IAuditLogService>();
            // Task.Run keeps the query off the UI thread, and the await resumes on the captured
            // context before Entries is changed.
            var rows = await Task.Run(() => service.QueryAsync(query));

            // Entries is cleared only after the query succeeds, so on error the previous results
            // stay visible.
            Entries.Clear();
            foreach (var entry in rows)
            {
                Entries.Add(entry);
            }

            // El resumen se arma de lo ya cargado (sin ir a la base de nuevo).
            EntryCount = rows.Count;
            // Blank names are skipped and case is ignored, so "ADMIN" and "admin" count as one
            // user; machines are counted the same way.
            UserCount = rows.Select(e => e.UserName).Where(u => u.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).Count();
            MachineCount = rows.Select(e => e.MachineName).Where(m => m.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).Count();
            // Treats rows[0] as the latest entry, in line with the "2000 most recent" message
            // below, so this depends on the query's ordering.
            LastEntryText = rows.Count > 0 ? rows[0].OccurredAt.ToString("dd/MM/yyyy HH:mm") : "—";

            // A count of 2000 means the cap was reached and older rows may be missing; 1999 rows
            // shows "1999 registro(s)".
            ResultInfo = rows.Count == 0
                ? "No hay registros con esos filtros."
                : rows.Count >= 2000
                    ? "Se muestran los 2000 registros más recientes: acota las fechas para ver otros."
                    : $"{rows.Count} registro(s)";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Auditoría: no se pudo leer la bitácora");
            // GetBaseException surfaces the innermost cause's message rather than that of a
            // wrapping exception.
            ErrorMessage = "No se pudo leer la bitácora de auditoría: " + ex.GetBaseException().Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        // These reset values match the constructor's defaults, and the search then runs with them.
        DateFrom = DateTime.Today.AddDays(-30);
        DateTo = DateTime.Today;
        SelectedActionFilter = ActionFilters[0];
        UserFilter = string.Empty;
        TextFilter = string.Empty;
        await SearchAsync();
    }

    // ── Qué se audita (configuración por empresa) ────────────────────────────

    /// <summary>Acciones que se están registrando en este momento (para el resumen).</summary>
    public int EnabledCount => Actions.Count(a => a.IsEnabled);

    /// <summary>
    /// Both this and EnabledCount are computed, which is why OnActionChanged raises their
    /// notifications.
    /// </summary>
    public string ActionsSummary => $"{EnabledCount} de {Actions.Count} acciones se registran";

    private async Task LoadActionsAsync()
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IAuditLogService>();
            // With states {X: false} and a catalogue of X and Y, the snapshot becomes X off and Y
            // on.
            var states = await Task.Run(() => service.GetActionStatesAsync());

            // Las nuevas (aún no se configuraron) arrancan registrándose.
            _savedStates = AuditActions.All.ToDictionary(
                a => a.Code,
                a => !states.TryGetValue(a.Code, out var enabled) || enabled);

            // Each row gets OnActionChanged as its callback. The call after the loop refreshes the
            // change flag and counts once the list has been rebuilt.
            Actions.Clear();
            foreach (var def in AuditActions.All)
            {
                Actions.Add(new AuditActionRow(def, _savedStates[def.Code], OnActionChanged));
            }

            OnActionChanged();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Auditoría: no se pudieron leer las acciones auditables");
            // No exception detail is shown here. Because LoadAsync runs the search first, this
            // message replaces any search error set just before.
            ErrorMessage = "No se pudieron leer las acciones auditables.";
        }
    }

    private void OnActionChanged()
    {
        // Codes missing from the snapshot never count as changes.
        HasActionChanges = Actions.Any(a => _savedStates.TryGetValue(a.Code, out var saved) && saved != a.IsEnabled);
        OnPropertyChanged(nameof(EnabledCount));
        OnPropertyChanged(nameof(ActionsSummary));
    }

    [RelayCommand]
    private void CheckAllActions()
    {
        // This marks every row, whatever its group; ToggleGroup does the same for a single group.
        foreach (var action in Actions)
        {
            action.IsEnabled = true;
        }
    }

    [RelayCommand]
    private void UncheckAllActions()
    {
        foreach (var action in Actions)
        {
            action.IsEnabled = false;
        }
    }

    [RelayCommand]
    private void ToggleGroup(object? groupName)
    {
        // A null parameter becomes an empty name, and a name with no matching rows returns without
        // changes.
        var name = groupName?.ToString() ?? string.Empty;
        var inGroup = Actions.Where(a => a.Group == name).ToList();
        if (inGroup.Count == 0)
        {
            return;
        }

        // Si todas ya están tildadas, desmarca el grupo; si no, las tilda.
        var enable = inGroup.Any(a => !a.IsEnabled);
        // For a group of 3 with 1 unchecked, enable is true and all 3 get checked; a second press
        // finds none unchecked and clears all 3.
        foreach (var action in inGroup)
        {
            action.IsEnabled = enable;
        }
    }

    [RelayCommand]
    private async Task SaveActionsAsync()
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;

        try
        {
            // The full state of every row is sent, not only the changes; the change list only
            // feeds the audit record. Duplicate codes would make ToDictionary throw, which lands
            // in the catch.
            var states = Actions.ToDictionary(a => a.Code, a => a.IsEnabled);
            var changes = Actions
                .Where(a => _savedStates.TryGetValue(a.Code, out var saved) && saved != a.IsEnabled)
                .Select(a => $"{a.Description}: {(a.IsEnabled ? "se registra" : "no se registra")}")
                .ToList();

            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IAuditLogService>();
            await Task.Run(() => service.SaveActionStatesAsync(states));

            // The snapshot is replaced only after the save succeeds, so a failed save leaves the
            // edits flagged as unsaved.
            _savedStates = new Dictionary<string, bool>(states);
            // AuditSink is told the states changed, then the edit itself is recorded under
            // Configuracion.Auditoria with the changed actions joined by " · ".
            AuditSink.InvalidateStates();
            AuditTrail.Record("Configuracion.Auditoria", string.Join(" · ", changes));
            OnActionChanged();

            // The time shown comes from the local clock.
            StatusMessage = $"Guardado ({DateTime.Now:HH:mm}). Vale para todas las PCs de esta empresa.";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Auditoría: no se pudieron guardar las acciones auditables");
            ErrorMessage = "No se pudieron guardar las acciones auditables: " + ex.GetBaseException().Message;
        }
    }
}
