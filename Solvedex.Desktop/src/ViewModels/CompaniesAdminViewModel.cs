using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Security;
using Solvedex.Desktop.Services;
using Solvedex.Domain.Interfaces;
using Solvedex.Persistence;
using Solvedex.Persistence.Master;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

/// <summary>Una empresa en la tabla de administración, ya cruzada con el acceso del usuario.</summary>
public sealed class CompanyAdminRow(
    CompanySummary company,
    bool isCurrent,
    bool hasAccess)
{
    public CompanySummary Company { get; } = company;
    public Guid CompanyId => Company.CompanyId;
    public string RazonSocial => Company.RazonSocial;
    public string RUC => Company.RUC;

    /// <summary>Es la empresa con la que se trabaja ahora mismo.</summary>
    public bool IsCurrent { get; } = isCurrent;

    /// <summary>El usuario tiene asignada la empresa en su perfil.</summary>
    public bool HasAccess { get; } = hasAccess;

    /// <summary>Se puede abrir una sesión nueva sobre esta empresa.</summary>
    public bool CanOpenSession => HasAccess && !IsCurrent && Company.IsActive;

    /// <summary>Al usuario no se la asignaron: hay que decirlo, no ocultarla.</summary>
    public bool ShowNoAccessHint => !IsCurrent && !HasAccess;
}

/// <summary>
/// Administración de empresas: alta de una nueva y baja y reactivación de las existentes.
/// </summary>
public partial class CompaniesAdminViewModel : ObservableObject
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ICompanyContext _companyContext;

    public CompaniesAdminViewModel(IServiceScopeFactory scopeFactory, ICompanyContext companyContext)
    {
        _scopeFactory = scopeFactory;
        _companyContext = companyContext;

        // Las dos tablas comparten la misma búsqueda: filtran por RUC o razón social.
        ActiveView = CollectionViewSource.GetDefaultView(ActiveCompanies);
        // Both filters read SearchText at evaluation time; the views only re-run them when
        // OnSearchTextChanged calls Refresh.
        ActiveView.Filter = o => o is CompanyAdminRow c && Matches(c.Company);
        InactiveView = CollectionViewSource.GetDefaultView(InactiveCompanies);
        InactiveView.Filter = o => o is CompanyAdminRow c && Matches(c.Company);
    }

    /// <summary>Empresas activas, incluida la que ya se trabaja.</summary>
    public ObservableCollection<CompanyAdminRow> ActiveCompanies { get; } = [];
    public ICollectionView ActiveView { get; }

    /// <summary>Empresas dadas de baja, solo si se despliega "Ver baja".</summary>
    public ObservableCollection<CompanyAdminRow> InactiveCompanies { get; } = [];
    public ICollectionView InactiveView { get; }

    public int ActiveCount => ActiveCompanies.Count;
    public int InactiveCount => InactiveCompanies.Count;
    public int TotalCount => ActiveCount + InactiveCount;

    /// <summary>RUC o razón social contienen el texto? Vacío = todo pasa.</summary>
    private bool Matches(CompanySummary company)
    {
        // Trimmed so a search of only spaces counts as empty and lets every row through. Example:
        // "  20  " searches for "20".
        var text = SearchText.Trim();
        return text.Length == 0
            || company.RUC.Contains(text, StringComparison.OrdinalIgnoreCase)
            || company.RazonSocial.Contains(text, StringComparison.OrdinalIgnoreCase);
    }

    [ObservableProperty] private bool showInactive;
    [ObservableProperty] private CompanySummary? pendingDeactivation;

    /// <summary>El botón "Crear empresa" lo decide el permiso en el perfil del usuario.</summary>
    public bool CanCrearEmpresa => _companyContext.HasPermission("Empresas.Crear");

    /// <summary>
    /// ViewModel para la ventana de alta de una empresa nueva dentro de esta misma sesión.
    /// </summary>
    /// <returns>
    /// El ViewModel y el scope que lo aloja. El llamador abre la ventana y libera el scope cuando se
    /// cierra: el VM hace queries al maestro y debe quedar vivo mientras la ventana lo usa.
    /// </returns>
    public (CompanySelectionViewModel Vm, IServiceScope Scope) CreateNewCompanyViewModel()
    {
        // The scope is not disposed here on success: ownership passes to the caller together with
        // the VM, and it must outlive every query the window makes. Only a failure while building
        // the VM disposes it, before rethrowing.
        var scope = _scopeFactory.CreateScope();
        try
        {
            var sp = scope.ServiceProvider;
            var vm = new CompanySelectionViewModel(
                sp.GetRequiredService<ICompanyAdminService>(),
                _companyContext,
                _companyContext.CurrentUserId,
                [],
                sp.GetRequiredService<DatabaseProvider>(),
                // La licencia se vuelve a leer en un scope propio: MasterDbContext es scoped y este
                // scope se libera al cerrar la ventana, antes que una query ya en vuelo.
                async () =>
                {
                    // Disposed when this lambda finishes, so every license read gets a fresh
                    // MasterDbContext that does not depend on the window's scope still being
                    // alive.
                    using var s = _scopeFactory.CreateScope();
                    return await LicenseReuse.FindAsync(
                        s.ServiceProvider.GetRequiredService<MasterDbContext>(),
                        s.ServiceProvider.GetRequiredService<ICredentialStore>());
                });
            return (vm, scope);
        }
        catch
        {
            scope.Dispose();
            throw;
        }
    }

    /// <summary>La ventana terminó con éxito: se recarga la lista y se confirma lo ocurrido.</summary>
    public async Task OnCompanyCreatedAsync(string message)
    {
        await LoadAsync();
        // Set after the reload; LoadAsync only clears ErrorMessage, so the message survives and
        // even shows when the reload failed.
        StatusMessage = message;
    }

    [RelayCommand]
    private void RequestDeactivate(CompanySummary company) => PendingDeactivation = company;

    [RelayCommand]
    private void CancelDeactivate() => PendingDeactivation = null;

    [RelayCommand]
    private async Task ConfirmDeactivateAsync()
    {
        var company = PendingDeactivation;
        if (company is null) return;
        PendingDeactivation = null;
        // Cleared before the await so the confirmation closes at once and a second confirm during
        // the call returns at the null check instead of deactivating twice.
        await DeactivateAsync(company);
    }

    [ObservableProperty] private string searchText = string.Empty;
    [ObservableProperty] private string currentCompanyName = string.Empty;

    [ObservableProperty] private bool isSwitching;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string errorMessage = string.Empty;
    [ObservableProperty] private string statusMessage = string.Empty;

    partial void OnSearchTextChanged(string value)
    {
        // Both views are refreshed so the two tables stay filtered by the same text, including the
        // inactive one even while it is hidden.
        ActiveView.Refresh();
        InactiveView.Refresh();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // Each UseServiceAsync call makes and disposes its own scope, so the three reads here
            // do not share one context.
            var all = await UseServiceAsync(s => s.ListAllCompaniesAsync());

            IReadOnlySet<Guid> accessible;
            try
            {
                // Its own try: a failure reading access must not discard the company list already
                // loaded. Failures in the other two reads still fall to the outer catch.
                accessible = await UseServiceAsync(s => s.GetAccessibleCompanyIdsAsync(_companyContext.CurrentUserId));
            }
            catch (Exception accessEx)
            {
                // Sin el dato de acceso se registra y se sigue: al menos la lista de empresas se ve.
                Log.Warning(accessEx, "Empresas: no se pudieron leer las empresas con acceso del usuario");
                // Empty set means every row gets HasAccess false, so CanOpenSession is false
                // everywhere and each row shows the no-access hint.
                accessible = new HashSet<Guid>();
            }

            var currentId = _companyContext.CompanyId;

            ActiveCompanies.Clear();
            foreach (var c in all.Where(c => c.IsActive))
            {
                ActiveCompanies.Add(new CompanyAdminRow(c, c.CompanyId == currentId, accessible.Contains(c.CompanyId)));
                // If the current company is not among the active ones, the name keeps its previous
                // value; it is not cleared on reload.
                if (c.CompanyId == currentId) CurrentCompanyName = c.RazonSocial;
            }

            var inactive = await UseServiceAsync(s => s.ListInactiveCompaniesAsync(_companyContext.CurrentUserId));
            InactiveCompanies.Clear();
            foreach (var c in inactive)
                InactiveCompanies.Add(new CompanyAdminRow(c, c.CompanyId == currentId, hasAccess: false));

            // The counts are computed from the collections and have no change notification of
            // their own, so they are raised by hand once both lists are rebuilt.
            OnPropertyChanged(nameof(ActiveCount));
            OnPropertyChanged(nameof(InactiveCount));
            OnPropertyChanged(nameof(TotalCount));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al cargar Empresas");
            ErrorMessage = "No se pudieron cargar las empresas.";
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task DeactivateAsync(CompanySummary company)
    {
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // The bool result only satisfies UseServiceAsync's generic return; it is discarded.
            await UseServiceAsync(async s =>
            {
                await s.DeactivateCompanyAsync(company.CompanyId);
                return true;
            });
            // Set before the reload so a load failure leaves the success message beside the error
            // text.
            StatusMessage = $"{company.RazonSocial} dada de baja.";
            // The reload sets IsBusy to false in its finally before this method ends; this finally
            // sets it to false again.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al desactivar empresa {CompanyId}", company.CompanyId);
            ErrorMessage = "No se pudo desactivar la empresa.";
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task ReactivateAsync(CompanySummary company)
    {
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            await UseServiceAsync(async s =>
            {
                await s.ReactivateCompanyAsync(company.CompanyId);
                return true;
            });
            StatusMessage = $"{company.RazonSocial} reactivada.";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al reactivar empresa {CompanyId}", company.CompanyId);
            ErrorMessage = "No se pudo reactivar la empresa.";
        }
        finally { IsBusy = false; }
    }

    /// <summary>Motivo, para enseñar al usuario, por el que no se puede abrir esta empresa, o null si sí se puede.</summary>
    public string? GetOpenSessionBlocker(CompanyAdminRow row)
    {
        // Checked in this order so the first reason that applies is the one shown; a switch in
        // progress blocks every row.
        if (IsSwitching) return "Ya se está abriendo la sesión de una empresa. Espera a que termine.";
        // The current company is blocked before access is checked, so it never shows the access
        // message even without an assignment.
        if (row.IsCurrent) return $"{row.RazonSocial} ya es la empresa de la sesión actual.";
        if (!row.Company.IsActive) return $"{row.RazonSocial} está dada de baja: reactívala primero.";
        if (!row.HasAccess) return $"Tu usuario no tiene acceso a {row.RazonSocial}. Pide que te la asignen en Utilitarios → Usuarios → Empresas con acceso.";
        return null;
    }

    /// <summary>
    /// Crea un scope propio para el servicio y lo libera al terminar: si este VM vive dentro de la
    /// sesión de una empresa, su propio scope quedaría atado a esa empresa y el servicio de
    /// administración no podría leer el maestro ni tocar otras empresas.
    /// </summary>
    private async Task<T> UseServiceAsync<T>(Func<ICompanyAdminService, Task<T>> action)
    {
        using var scope = _scopeFactory.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<ICompanyAdminService>();
        return await action(service);
    }
}
