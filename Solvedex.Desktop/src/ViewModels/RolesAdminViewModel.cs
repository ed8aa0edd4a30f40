/*
 * Backs a role administration screen: it lists roles, loads the permission rows of the selected
 * role, tracks unsaved checkbox edits, and creates, deletes and saves roles through an
 * `IRoleAdminService` obtained from a new DI scope for each call. Selecting a role clears the
 * permission list and starts a background load, and that load's results are kept only if the role
 * is still selected. Row `PropertyChanged` events set `HasPendingChanges`, which a successful save
 * or a fresh load resets. The create and delete commands reload the role list afterwards.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

public partial class RolesAdminViewModel : ObservableObject
{
    private readonly IServiceScopeFactory _scopeFactory;

    public ObservableCollection<RoleSummary> Roles { get; } = new();
    public ObservableCollection<PermissionRow> Permissions { get; } = new();

    public ICollectionView RolesView { get; }
    public ICollectionView PermissionsView { get; }

    [ObservableProperty] private string roleSearch = string.Empty;
    [ObservableProperty] private string permissionSearch = string.Empty;
    [ObservableProperty] private bool hasPendingChanges;
    [ObservableProperty] private bool isConfirmingDelete;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string errorMessage = string.Empty;
    [ObservableProperty] private string statusMessage = string.Empty;
    [ObservableProperty] private RoleSummary? selectedRole;
    [ObservableProperty] private string newRoleName = string.Empty;

    public RolesAdminViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;

        // The default view is shared with any other binding to `Roles`. The filter keeps roles
        // whose name contains the trimmed search text, ignoring case, and a blank or
        // whitespace-only search shows every role.
        RolesView = CollectionViewSource.GetDefaultView(Roles);
        RolesView.Filter = o =>
            o is RoleSummary r
            && (RoleSearch.Trim().Length == 0
                || r.Name.Contains(RoleSearch.Trim(), StringComparison.OrdinalIgnoreCase));

        // A separate `ListCollectionView` lets permissions be grouped by `Group` and filtered by a
        // code substring without touching the default view of `Permissions`.
        var perms = new ListCollectionView(Permissions);
        perms.GroupDescriptions.Add(new PropertyGroupDescription(nameof(PermissionRow.Group)));
        perms.Filter = o =>
            o is PermissionRow p
            && (PermissionSearch.Trim().Length == 0
                || p.Code.Contains(PermissionSearch.Trim(), StringComparison.OrdinalIgnoreCase));
        PermissionsView = perms;
    }

    /// <summary>
    /// The totals are computed on each read, so they don't raise change notifications on their own;
    /// the code raises them by name after each change to the collections.
    /// </summary>
    public int TotalRoles => Roles.Count;
    public int TotalPermissions => Permissions.Count;
    public int AssignedPermissions => Permissions.Count(p => p.IsChecked);

    public bool HasSelection => SelectedRole is not null;

    partial void OnRoleSearchChanged(string value) => RolesView.Refresh();
    partial void OnPermissionSearchChanged(string value) => PermissionsView.Refresh();

    /// <summary>
    /// Changing the selection drops any unsaved edits and cancels a pending delete confirmation. It
    /// also empties the rows right away, so the previous role's permissions never show under the
    /// new role.
    /// </summary>
    partial void OnSelectedRoleChanged(RoleSummary? value)
    {
        IsConfirmingDelete = false;
        HasPendingChanges = false;
        OnPropertyChanged(nameof(HasSelection));

        Permissions.Clear();
        RaisePermissionTotals();

        if (value is null)
        {
            return;
        }

        // Fire-and-forget; LoadPermissionsAsync catches its own errors, so nothing escapes here. A
        // fast reselect can start two loads, but only the one for the current selection fills the list.
        _ = LoadPermissionsAsync(value.Id);
    }

    /// <summary>
    /// Only checkbox changes count as edits. This handler is attached when each row is created, so
    /// building the list does not mark anything as pending.
    /// </summary>
    private void OnPermissionRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(PermissionRow.IsChecked))
        {
            return;
        }

        HasPendingChanges = true;
        OnPropertyChanged(nameof(AssignedPermissions));
    }

    private void RaisePermissionTotals()
    {
        OnPropertyChanged(nameof(TotalPermissions));
        OnPropertyChanged(nameof(AssignedPermissions));
    }

    [RelayCommand]
    private void SetAllPermissions(string? value)
    {
        // Only "true", in any casing, checks the rows; any other value, including null, unchecks
        // them.
        var check = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        // This goes through the filtered view, so only rows that match the current permission
        // search are changed. For example, with a search of "ventas", rows whose code lacks that
        // text keep their state.
        foreach (var row in PermissionsView.Cast<PermissionRow>().ToList())
        {
            row.IsChecked = check;
        }
    }

    [RelayCommand]
    private void ToggleGroup(object? group)
    {
        var name = group?.ToString();
        var rows = Permissions.Where(p => p.Group == name).ToList();
        // If every row in the group is checked, the toggle unchecks them all; otherwise it checks
        // them all. For example, with 2 of 3 rows checked, all 3 become checked.
        var check = !rows.All(p => p.IsChecked);
        foreach (var row in rows)
        {
            row.IsChecked = check;
        }
    }

    [RelayCommand]
    private void RequestDelete()
    {
        if (SelectedRole is null)
        {
            return;
        }

        IsConfirmingDelete = true;
    }

    [RelayCommand]
    private void CancelDelete()
    {
        IsConfirmingDelete = false;
    }

    [RelayCommand]
    private async Task ConfirmDeleteAsync()
    {
        // The confirmation flag is cleared before the delete runs, so the prompt closes even if
        // the delete fails.
        IsConfirmingDelete = false;

        if (SelectedRole is { } role)
        {
            await DeleteRoleAsync(role);
        }
    }

    /// <summary>
    /// Each call gets its own scope, which is disposed only after the awaited action finishes, so
    /// the service is not used beyond its scope. Calls that return nothing wrap themselves to
    /// return a value and fit the generic signature.
    /// </summary>
    private async Task<T> UseServiceAsync<T>(Func<IRoleAdminService, Task<T>> action)
    {
        using var scope = _scopeFactory.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IRoleAdminService>();
        return await action(service);
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        ErrorMessage = string.Empty;

        try
        {
            var roles = await UseServiceAsync(s => s.ListRolesAsync());

            Roles.Clear();
            foreach (var role in roles)
            {
                Roles.Add(role);
            }

            // `TotalRoles` is derived from `Roles`, so it is raised here after the list is
            // rebuilt.
            OnPropertyChanged(nameof(TotalRoles));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al cargar Roles");
            ErrorMessage = "No se pudieron cargar los roles.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadPermissionsAsync(Guid roleId)
    {
        ErrorMessage = string.Empty;
        IsBusy = true;

        try
        {
            var dtos = await UseServiceAsync(s => s.GetPermissionsForRoleAsync(roleId));

            // This discards a result that arrives after the user has moved to another role or
            // cleared the selection.
            if (SelectedRole?.Id != roleId)
            {
                return;
            }

            Permissions.Clear();
            foreach (var dto in dtos)
            {
                var row = new PermissionRow(dto);
                row.PropertyChanged += OnPermissionRowChanged;
                Permissions.Add(row);
            }

            HasPendingChanges = false;
            RaisePermissionTotals();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al cargar permisos del rol {RoleId}", roleId);
            ErrorMessage = "No se pudieron cargar los permisos de este rol.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task CreateRoleAsync()
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsBusy = true;

        try
        {
            // The service receives the raw input. The trimmed copy below is taken before the input
            // is cleared, so the success message and the reselection use the cleaned name.
            await UseServiceAsync(s => s.CreateRoleAsync(NewRoleName));

            var created = NewRoleName.Trim();
            StatusMessage = $"Rol '{created}' creado. Marca sus permisos y guarda.";
            NewRoleName = string.Empty;

            await LoadAsync();
            // After the reload, the new role is found by a case-insensitive name match. If no role
            // matches, the selection becomes null and no permissions load.
            SelectedRole = Roles.FirstOrDefault(r =>
                string.Equals(r.Name, created, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al crear rol");
            ErrorMessage = "No se pudo crear el rol.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task DeleteRoleAsync(RoleSummary role)
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsBusy = true;

        try
        {
            // The delete returns no value, so the lambda returns true only to satisfy
            // `UseServiceAsync<T>`.
            await UseServiceAsync(async s =>
            {
                await s.DeleteRoleAsync(role.Id);
                return true;
            });

            StatusMessage = $"Rol '{role.Name}' eliminado.";

            // Clearing the selection before the reload empties the permission panel, so it doesn't
            // keep showing a role that no longer exists.
            if (SelectedRole?.Id == role.Id)
            {
                SelectedRole = null;
            }

            await LoadAsync();
        }
        catch (InvalidOperationException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al eliminar rol {RoleId}", role.Id);
            ErrorMessage = "No se pudo eliminar el rol.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SavePermissionsAsync()
    {
        if (SelectedRole is null)
        {
            return;
        }

        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsBusy = true;

        try
        {
            // The codes come from all rows, not the filtered view, so rows hidden by the search
            // are saved too.
            var codes = Permissions.Where(p => p.IsChecked).Select(p => p.Code).ToList();

            await UseServiceAsync(async s =>
            {
                await s.SavePermissionsForRoleAsync(SelectedRole.Id, codes);
                return true;
            });

            StatusMessage = $"Permisos de '{SelectedRole.Name}' guardados.";
            Solvedex.Application.Auditing.AuditTrail.Record(
                "Usuarios.Permisos",
                $"Rol «{SelectedRole.Name}»: {codes.Count} permiso(s) — {string.Join(", ", codes)}");
            // Pending changes are reset only after the save succeeds. If the save fails, the edits
            // stay marked as unsaved.
            HasPendingChanges = false;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al guardar permisos del rol {RoleId}", SelectedRole.Id);
            ErrorMessage = "No se pudieron guardar los permisos.";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
