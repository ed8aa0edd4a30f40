/*
 * Backs an admin screen that lists users and roles, filters them by search text, creates users,
 * switches them between active and inactive, resets passwords and edits which companies the
 * selected user may enter. Each service call opens its own dependency-injection scope from the
 * scope factory and disposes it when the call ends. LoadAsync refills Users and AvailableRoles
 * with fresh items, so commands that reload afterwards look up the selected user again by Id or
 * username. Changing the selection clears CompanyAccess and starts a background load of that
 * user's rows. All commands share IsBusy, ErrorMessage and StatusMessage.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Security;
using Solvedex.Domain.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

public partial class UsersAdminViewModel : ObservableObject
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ICompanyContext _companyContext;

    /// <summary>
    /// Reads the permission on each get; this class raises no change notification for CanCrear or
    /// CanEditar.
    /// </summary>
    public bool CanCrear => _companyContext.HasPermission("Usuarios.Crear");
    public IServiceScopeFactory ScopeFactory => _scopeFactory;

    public bool CanEditar => _companyContext.HasPermission("Usuarios.Editar");
    public ObservableCollection<UserSummary> Users { get; } = new();
    /// <summary>
    /// The generated SearchText setter calls OnSearchTextChanged, which refreshes UsersView so the
    /// filter runs again.
    /// </summary>
    [ObservableProperty] private string searchText = string.Empty;
    public ObservableCollection<RoleSummary> AvailableRoles { get; } = new();
    [ObservableProperty] private bool isCreating;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string errorMessage = string.Empty;
    [ObservableProperty] private string statusMessage = string.Empty;
    [ObservableProperty] private string newUsername = string.Empty;
    [ObservableProperty] private RoleSummary? newUserRole;
    [ObservableProperty] private UserSummary? selectedUser;

    /// <summary>
    /// Todas las empresas del sistema con su estado de acceso para el usuario
    /// seleccionado. Se recarga cada vez que cambia el usuario seleccionado
    /// (ver <see cref="OnSelectedUserChanged"/>).
    /// </summary>
    public ObservableCollection<CompanyAccessRow> CompanyAccess { get; } = new();

    public UsersAdminViewModel(IServiceScopeFactory scopeFactory, ICompanyContext companyContext)
    {
        _scopeFactory = scopeFactory;
        _companyContext = companyContext;
        // GetDefaultView returns the collection's default view, so the filter set here applies
        // wherever Users is bound through that view.
        UsersView = CollectionViewSource.GetDefaultView(Users);
        // The filter reads SearchText when it is evaluated, so a new search text takes effect only
        // after UsersView.Refresh.
        UsersView.Filter = o => o is UserSummary u && MatchesSearch(u);
    }

    public ICollectionView UsersView { get; }
    /// <summary>
    /// These counts raise no notifications of their own: RaiseTotals raises the first four after a
    /// successful load, and AssignedCompanies is raised by row handlers and on load or clear.
    /// </summary>
    public int TotalUsers => Users.Count;
    public int ActiveUsers => Users.Count(u => u.IsActive);
    public int InactiveUsers => Users.Count(u => !u.IsActive);
    public int TotalRoles => AvailableRoles.Count;
    public int AssignedCompanies => CompanyAccess.Count(c => c.HasAccess);
    /// <summary>
    /// Both flags are false while creating, and OnIsCreatingChanged and OnSelectedUserChanged raise
    /// them.
    /// </summary>
    public bool HasSelection => SelectedUser is not null && !IsCreating;
    public bool ShowEmptyDetail => SelectedUser is null && !IsCreating;

    private bool MatchesSearch(UserSummary user)
    {
        // Trimming makes a whitespace-only search match every user. Example: "  ana " becomes
        // "ana" and matches the username "Mariana" without regard to case.
        var q = SearchText.Trim();
        return q.Length == 0
               || user.Username.Contains(q, StringComparison.OrdinalIgnoreCase)
               || user.RoleName.Contains(q, StringComparison.OrdinalIgnoreCase);
    }

    private void RaiseTotals()
    {
        // AssignedCompanies is left out here because it depends on CompanyAccess, not on the user
        // list.
        OnPropertyChanged(nameof(TotalUsers));
        OnPropertyChanged(nameof(ActiveUsers));
        OnPropertyChanged(nameof(InactiveUsers));
        OnPropertyChanged(nameof(TotalRoles));
    }

    [RelayCommand]
    private void StartCreate()
    {
        // Clears earlier results so an old message does not show on the new form.
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsCreating = true;
    }

    [RelayCommand]
    private void CancelCreate() => IsCreating = false;

    /// <summary>
    /// Marca/desmarca todas las casillas de empresa a la vez.
    /// <paramref name="value"/> llega como texto plano del CommandParameter ("true"/"false").
    /// </summary>
    [RelayCommand]
    private void SetAllCompanies(string? value)
    {
        // Only "true" in any letter case checks the boxes; null or any other text unchecks all.
        // Nothing is stored until SaveCompanyAccessAsync runs.
        var target = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        foreach (var row in CompanyAccess)
        {
            row.HasAccess = target;
        }
    }

    /// <summary>
    /// Activa/desactiva al usuario seleccionado, según su estado actual.
    /// Como LoadAsync recrea los elementos de Users, después se vuelve a
    /// seleccionar el usuario buscándolo por su Id.
    /// </summary>
    [RelayCommand]
    private async Task ToggleSelectedActiveAsync()
    {
        // The selection is captured before any await, so the branch below and the later lookup use
        // the user chosen at click time.
        var user = SelectedUser;
        if (user is null) return;
        var targetId = user.Id;

        if (user.IsActive)
        {
            await DeactivateAsync(user);
        }
        else
        {
            await ReactivateAsync(user);
        }

        // LoadAsync replaced the items, so the user is found again by Id; if no item matches,
        // FirstOrDefault gives null and the selection is cleared.
        SelectedUser = Users.FirstOrDefault(u => u.Id == targetId);
    }

    /// <summary>
    /// Carga el mapa de acceso a empresas del usuario seleccionado: trae la
    /// lista completa de empresas y, para cada una, si este usuario
    /// tiene acceso ya concedido (un solo viaje para el mapa de acceso, no uno
    /// por empresa).
    /// </summary>
    private async Task LoadCompanyAccessAsync(Guid userId)
    {
        ErrorMessage = string.Empty;
        IsBusy = true;
        try
        {
            // The scope, and the service resolved from it, are disposed when the method returns.
            using var scope = _scopeFactory.CreateScope();
            var companyService = scope.ServiceProvider.GetRequiredService<ICompanyAdminService>();

            var allCompanies = await companyService.ListAllCompaniesAsync();
            // Two calls cover the whole map, and each company is then checked for membership in
            // the returned ids.
            var accessible = await companyService.GetAccessibleCompanyIdsAsync(userId);
            // A newer selection owns the rows, so a load for a user no longer selected is dropped.
            if (SelectedUser?.Id != userId) return;

            // Rows are rebuilt from scratch only after the selection check, so a dropped load
            // leaves the newer rows untouched.
            CompanyAccess.Clear();
            foreach (var company in allCompanies)
            {
                var row = new CompanyAccessRow(company.CompanyId, company.RazonSocial, accessible.Contains(company.CompanyId));
                // Any property change on a row, such as ticking its checkbox, re-raises the
                // assigned-companies count.
                row.PropertyChanged += (_, _) => OnPropertyChanged(nameof(AssignedCompanies));
                CompanyAccess.Add(row);
            }

            OnPropertyChanged(nameof(AssignedCompanies));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al cargar el acceso a empresas del usuario {UserId}", userId);
            // On failure CompanyAccess stays empty, because OnSelectedUserChanged cleared it
            // before starting this load.
            ErrorMessage = "No se pudo cargar el acceso a empresas de este usuario.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SaveCompanyAccessAsync()
    {
        if (SelectedUser is null) return;
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsBusy = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var companyService = scope.ServiceProvider.GetRequiredService<ICompanyAdminService>();

            // Every row sends one grant or revoke call in turn, whether or not it changed. If a
            // call throws, earlier rows stay applied and later rows are not sent.
            foreach (var row in CompanyAccess)
            {
                if (row.HasAccess)
                    await companyService.GrantAccessAsync(SelectedUser.Id, row.CompanyId);
                else
                    await companyService.RevokeAccessAsync(SelectedUser.Id, row.CompanyId);
            }

            StatusMessage = $"Acceso a empresas de {SelectedUser.Username} actualizado.";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al guardar el acceso a empresas del usuario {UserId}", SelectedUser.Id);
            ErrorMessage = "No se pudo guardar el acceso a empresas.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The action is awaited inside the using block, so the scope is disposed only after the
    /// service task completes. Commands with no result return a dummy true to fit the generic
    /// signature.
    /// </summary>
    private async Task<T> UseServiceAsync<T>(Func<IUserAdminService, Task<T>> action)
    {
        using var scope = _scopeFactory.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IUserAdminService>();
        return await action(service);
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            var users = await UseServiceAsync(s => s.ListUsersAsync());
            // Users gets new items, so any SelectedUser still points to an item from the previous
            // load.
            Users.Clear();
            foreach (var u in users)
            {
                Users.Add(u);
            }

            using var scope = _scopeFactory.CreateScope();
            var roleService = scope.ServiceProvider.GetRequiredService<IRoleAdminService>();
            var roles = await roleService.ListRolesAsync();
            AvailableRoles.Clear();
            foreach (var r in roles)
            {
                AvailableRoles.Add(r);
            }

            // ??= keeps a role the user already chose across reloads and picks the first role only
            // when none is set; it stays null when there are no roles.
            NewUserRole ??= AvailableRoles.FirstOrDefault();
            // Totals are raised only on success, because an exception skips this line.
            RaiseTotals();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al cargar Usuarios");
            ErrorMessage = "No se pudieron cargar los usuarios.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task CreateUserAsync(string? password)
    {
        // The role is checked first because its Name goes into the request.
        if (NewUserRole is null)
        {
            ErrorMessage = "Elige un rol antes de crear el usuario.";
            return;
        }

        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsBusy = true;
        try
        {
            await UseServiceAsync(s => s.CreateUserAsync(new CreateUserRequest
            {
                Username = NewUsername,
                Password = password!,
                RoleName = NewUserRole.Name,
            }));
            // The username is copied before the field is cleared, for both the message and the
            // lookup after the reload.
            var created = NewUsername;
            StatusMessage = $"Usuario {created} creado. Ahora asígnale las empresas a las que puede entrar.";
            NewUsername = string.Empty;
            IsCreating = false;
            // LoadAsync catches its own errors, so the lookup below still runs if the reload
            // fails.
            await LoadAsync();
            // Tras crear, posiciona el editor de empresas sobre el usuario nuevo
            // para que el flujo natural continúe (crear -> asignar empresas) en
            // vez de quedarse vacío. LoadAsync hace Users.Clear()/Add por su
            // cuenta, así que buscamos el elemento vigente por nombre (LoadAsync
            // no toca SelectedUser) en vez de guardar la referencia antes.
            SelectedUser = Users.FirstOrDefault(u => string.Equals(u.Username, created, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al crear usuario");
            ErrorMessage = "No se pudo crear el usuario — revisa que el usuario no exista ya y que la contraseña sea válida.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task DeactivateAsync(UserSummary user)
    {
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            await UseServiceAsync(async s =>
            {
                // The true result only satisfies UseServiceAsync's generic return type.
                await s.DeactivateUserAsync(user.Id);
                return true;
            });
            StatusMessage = $"{user.Username} desactivado.";
            // Reloading refreshes IsActive in the list. LoadAsync clears IsBusy itself, before
            // this method's finally runs.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al desactivar usuario {UserId}", user.Id);
            ErrorMessage = "No se pudo desactivar el usuario.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ReactivateAsync(UserSummary user)
    {
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            await UseServiceAsync(async s =>
            {
                await s.ReactivateUserAsync(user.Id);
                return true;
            });
            StatusMessage = $"{user.Username} reactivado.";
            // Same reload as deactivation, so the list shows the restored state.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al reactivar usuario {UserId}", user.Id);
            ErrorMessage = "No se pudo reactivar el usuario.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ResetPasswordAsync(string? password)
    {
        // Without a selected user there is no Id to reset, so the command does nothing.
        if (SelectedUser is null) return;
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsBusy = true;
        try
        {
            await UseServiceAsync(async s =>
            {
                await s.ResetPasswordAsync(SelectedUser.Id, password!);
                return true;
            });
            StatusMessage = $"Contraseña de {SelectedUser.Username} actualizada.";
        }
        catch (ArgumentException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al resetear contraseña de {UserId}", SelectedUser.Id);
            ErrorMessage = "No se pudo actualizar la contraseña.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    partial void OnSearchTextChanged(string value) => UsersView.Refresh();

    partial void OnIsCreatingChanged(bool value)
    {
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(ShowEmptyDetail));
    }

    partial void OnSelectedUserChanged(UserSummary? value)
    {
        // Choosing a user leaves create mode. The resulting IsCreating change also raises the two
        // flags below.
        if (value is not null) IsCreating = false;
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(ShowEmptyDetail));

        // Cleared at once so the previous user's rows never show while the new load runs.
        CompanyAccess.Clear();
        OnPropertyChanged(nameof(AssignedCompanies));
        if (value is not null)
        {
            // Fire-and-forget: LoadCompanyAccessAsync catches its own exceptions and drops its
            // result if the selection has changed by the time the data arrives.
            _ = LoadCompanyAccessAsync(value.Id);
        }
    }
}
