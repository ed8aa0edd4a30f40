/*
 * Backs a customer list screen. It loads customers from a customer service, keeps the full set and
 * a filtered copy for display, and lets the user rename a customer or fill in missing names by
 * looking up codes that look like DNI or RUC numbers. Each service call goes through a helper that
 * opens a new DI scope, resolves the service, awaits the action and disposes the scope. After
 * every successful write the commands call LoadAsync, so counts, the last-sync time and filters
 * are rebuilt from fresh data. Generated property-change hooks rerun the filter or raise
 * notifications for the computed labels.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Parties;
using Solvedex.Domain.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace Solvedex.Desktop.ViewModels;

public partial class CustomersViewModel : ObservableObject
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ICompanyContext _companyContext;

    /// <summary>
    /// Checked on every read, but only a change of IsFenrinoEnabled raises a notification for
    /// ShowSyncButton, which depends on this.
    /// </summary>
    public bool CanSincronizar => _companyContext.HasPermission("Integraciones.Sincronizar");

    /// <summary>
    /// Customers holds every loaded record; DisplayedCustomers is cleared and refilled from it by
    /// RefreshDisplayed, so views bind to the second one.
    /// </summary>
    public ObservableCollection<CustomerDto> Customers { get; } = new();
    public ObservableCollection<CustomerDto> DisplayedCustomers { get; } = new();

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private bool isFenrinoEnabled;

    public bool ShowSyncButton => IsFenrinoEnabled && CanSincronizar;

    [ObservableProperty]
    private string codeFilterText = string.Empty;

    [ObservableProperty]
    private string nameFilterText = string.Empty;

    [ObservableProperty]
    private string errorMessage = string.Empty;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    [ObservableProperty]
    private CustomerDto? selectedCustomer;

    [ObservableProperty]
    private string editingName = string.Empty;

    [ObservableProperty]
    private bool isDniLookupEnabled;

    /// <summary>
    /// Used until the integration service returns a name, and set again by LoadAsync if that call
    /// throws.
    /// </summary>
    [ObservableProperty]
    private string accountingSystemDisplayName = "sistema contable";

    [ObservableProperty]
    private int totalCount;

    [ObservableProperty]
    private int withRealNameCount;

    [ObservableProperty]
    private int noRealNameCount;

    [ObservableProperty]
    private DateTime? lastSyncedAt;

    [ObservableProperty]
    private bool showOnlyNoRealName;

    public CustomersViewModel(IServiceScopeFactory scopeFactory, ICompanyContext companyContext)
    {
        _scopeFactory = scopeFactory;
        _companyContext = companyContext;
    }

    /// <summary>
    /// The scope, and the service resolved from it, is disposed only after the awaited action
    /// completes, so the action must finish all its work on the service before its task ends.
    /// </summary>
    private async Task<T> UseDniLookupServiceAsync<T>(Func<IDniLookupService, Task<T>> action)
    {
        using IServiceScope scope = _scopeFactory.CreateScope();
        IDniLookupService service = scope.ServiceProvider.GetRequiredService<IDniLookupService>();
        return await action(service);
    }

    public string ImportButtonLabel => $"Sincronizar desde {AccountingSystemDisplayName}";
    public string DisabledHintLabel => $"Requiere integración {AccountingSystemDisplayName} habilitada en Integraciones.";

    private async Task<T> UseServiceAsync<T>(Func<ICustomerService, Task<T>> action)
    {
        using IServiceScope scope = _scopeFactory.CreateScope();
        ICustomerService service = scope.ServiceProvider.GetRequiredService<ICustomerService>();
        return await action(service);
    }

    private async Task<T> UseIntegrationServiceAsync<T>(Func<IIntegrationConfigurationService, Task<T>> action)
    {
        using IServiceScope scope = _scopeFactory.CreateScope();
        IIntegrationConfigurationService service = scope.ServiceProvider.GetRequiredService<IIntegrationConfigurationService>();
        return await action(service);
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        // IsBusy is cleared in the first finally, so it is already false while the three
        // integration checks below run.
        IsBusy = true;
        ErrorMessage = string.Empty;

        try
        {
            IReadOnlyList<CustomerDto> items = await UseServiceAsync(static s => s.ListAsync());
            Customers.Clear();
            foreach (CustomerDto customer in items)
            {
                Customers.Add(customer);
            }

            RefreshDisplayed();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error al cargar Clientes");
            ErrorMessage = "No se pudo cargar la lista de Clientes.";
        }
        finally
        {
            IsBusy = false;
        }

        // Each check has its own try, so one failing falls back to its default (false or "sistema
        // contable") without skipping the others or the customer list.
        try
        {
            bool enabled = await UseIntegrationServiceAsync(static s => s.IsFenrinoEnabledAsync());
            IsFenrinoEnabled = enabled;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error al verificar si FENRINO está habilitado");
            IsFenrinoEnabled = false;
        }

        try
        {
            string displayName = await UseIntegrationServiceAsync(static s => s.GetAccountingSystemDisplayNameAsync());
            AccountingSystemDisplayName = displayName;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "No se pudo obtener el nombre del sistema contable configurado");
            AccountingSystemDisplayName = "sistema contable";
        }

        try
        {
            bool enabled = await UseDniLookupServiceAsync(static s => s.IsEnabledAsync());
            IsDniLookupEnabled = enabled;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "No se pudo verificar si la consulta DNI está habilitada");
            IsDniLookupEnabled = false;
        }
    }

    [RelayCommand]
    private async Task ImportFromFenrinoAsync()
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsBusy = true;
        try
        {
            ImportPartiesResult result = await UseServiceAsync(static s => s.ImportFromFenrinoAsync());

            // A failed import result shows its own message or a default and returns without
            // reloading; the finally still clears IsBusy.
            if (!result.Succeeded)
            {
                ErrorMessage = result.ErrorMessage ?? "No se pudo importar desde FENRINO.";
                return;
            }

            StatusMessage = $"Importados: {result.Imported}, actualizados: {result.Updated}.";
            // Reloads to show the imported records. LoadAsync sets IsBusy to false in its own
            // finally before this method's finally runs.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error al importar Clientes desde FENRINO");
            ErrorMessage = "No se pudo importar desde FENRINO.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Shows "Nunca" when no customer has a sync time, which includes an empty list.
    /// </summary>
    public string LastSyncedText => LastSyncedAt?.ToString("dd/MM/yyyy HH:mm") ?? "Nunca";

    private void RefreshDisplayed()
    {
        TotalCount = Customers.Count;
        // For example, 10 customers with 3 flagged HasNoRealName give TotalCount 10,
        // NoRealNameCount 3 and WithRealNameCount 7.
        NoRealNameCount = Customers.Count(x => x.HasNoRealName);
        WithRealNameCount = TotalCount - NoRealNameCount;
        // Max over nullable values returns null for an empty list, which clears LastSyncedAt.
        LastSyncedAt = Customers.Max(x => x.LastSyncedAt);

        // Turns off the only-unnamed filter once none are left. The setter runs
        // OnShowOnlyNoRealNameChanged, which calls RefreshDisplayed again before this call
        // continues and rebuilds the list a second time with the same result.
        if (NoRealNameCount == 0 && ShowOnlyNoRealName)
        {
            ShowOnlyNoRealName = false;
        }

        // The filters stack lazily and are applied only when the foreach enumerates them. Each is
        // a case-insensitive substring match, and a blank or whitespace-only filter is ignored.
        IEnumerable<CustomerDto> source = Customers;

        if (ShowOnlyNoRealName)
        {
            source = source.Where(static x => x.HasNoRealName);
        }

        if (!string.IsNullOrWhiteSpace(CodeFilterText))
        {
            source = source.Where(c => c.Code.Contains(CodeFilterText, StringComparison.OrdinalIgnoreCase));
        }

        if (!string.IsNullOrWhiteSpace(NameFilterText))
        {
            source = source.Where(c => c.DisplayName.Contains(NameFilterText, StringComparison.OrdinalIgnoreCase));
        }

        // The existing bound collection is cleared and refilled because the property has no
        // setter.
        DisplayedCustomers.Clear();
        foreach (CustomerDto c in source)
        {
            DisplayedCustomers.Add(c);
        }
    }

    [RelayCommand]
    private async Task SaveNameAsync()
    {
        // With nothing selected the command does nothing and leaves the current messages as they
        // are.
        if (SelectedCustomer is null)
        {
            return;
        }

        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsBusy = true;
        try
        {
            // The lambda returns true only to fit the generic Task<T> helper.
            await UseServiceAsync(async s =>
            {
                await s.UpdateNameAsync(SelectedCustomer.Id, EditingName);
                return true;
            });

            StatusMessage = "Nombre guardado — ya se refleja en los documentos de CxC de este cliente.";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error al guardar el nombre del cliente {CustomerId}", SelectedCustomer.Id);
            // An ArgumentException message is shown to the user as is; any other exception gets a
            // generic message.
            ErrorMessage = ex is ArgumentException ? ex.Message : "No se pudo guardar el nombre.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Each change to either filter text reruns the full filter over Customers.
    /// </summary>
    partial void OnCodeFilterTextChanged(string value)
    {
        RefreshDisplayed();
    }

    partial void OnNameFilterTextChanged(string value)
    {
        RefreshDisplayed();
    }

    partial void OnIsFenrinoEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowSyncButton));
    }

    partial void OnSelectedCustomerChanged(CustomerDto? value)
    {
        // A customer without a real name starts with an empty editor instead of its current stored
        // name.
        EditingName = value is null || value.HasNoRealName ? string.Empty : value.Name;
    }

    partial void OnAccountingSystemDisplayNameChanged(string value)
    {
        OnPropertyChanged(nameof(ImportButtonLabel));
        OnPropertyChanged(nameof(DisabledHintLabel));
    }

    partial void OnLastSyncedAtChanged(DateTime? value)
    {
        OnPropertyChanged(nameof(LastSyncedText));
    }

    partial void OnShowOnlyNoRealNameChanged(bool value)
    {
        RefreshDisplayed();
    }

    [RelayCommand]
    private async Task ResolveNamesByDniAsync()
    {
        // A candidate must be unnamed, all digits and exactly 8 or 11 characters long. For
        // example, "12345678" qualifies and "1234567890" does not. An empty code passes All but
        // fails the length test.
        List<CustomerDto> pending = Customers
            .Where(c => c.HasNoRealName && c.Code.All(char.IsDigit) && (c.Code.Length == 8 || c.Code.Length == 11))
            .ToList();

        if (pending.Count == 0)
        {
            StatusMessage = "No hay códigos pendientes que parezcan DNI (8 dígitos) o RUC (11 dígitos) para resolver.";
            return;
        }

        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsBusy = true;
        int resolved = 0;
        int failed = 0;
        bool stoppedByRateLimit = false;

        try
        {
            // Lookups run one at a time, and each lookup and each update opens its own scope.
            foreach (CustomerDto customer in pending)
            {
                DniLookupResult result = customer.Code.Length == 11
                    ? await UseDniLookupServiceAsync(s => s.ResolveRucAsync(customer.Code))
                    : await UseDniLookupServiceAsync(s => s.ResolveAsync(customer.Code));

                // Hitting the rate limit ends the loop. Customers not yet tried are counted
                // neither as resolved nor as failed.
                if (result.RateLimitExceeded)
                {
                    stoppedByRateLimit = true;
                    break;
                }

                if (result.Succeeded && !string.IsNullOrWhiteSpace(result.FullName))
                {
                    // Each name is saved as soon as it is found. If a later step throws, earlier
                    // saves remain, and the catch skips the reload.
                    await UseServiceAsync(async s =>
                    {
                        await s.UpdateNameAsync(customer.Id, result.FullName);
                        return true;
                    });
                    resolved++;
                }
                else
                {
                    failed++;
                }
            }

            // For example, 3 saved and 1 with no name before the limit gives "Resueltos: 3 · Sin
            // resultado: 1" followed by the limit notice.
            StatusMessage = $"Resueltos: {resolved} · Sin resultado: {failed}" +
                (stoppedByRateLimit ? " · Se detuvo por límite mensual de Decolecta agotado — sigue mañana o el próximo mes." : "");

            await LoadAsync();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error al resolver nombres por DNI/RUC");
            ErrorMessage = "No se pudo completar la resolución.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ResolveRowNameAsync(CustomerDto row)
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsBusy = true;
        try
        {
            string code = row.Code;
            DniLookupResult result = code.Length == 11
                ? await UseDniLookupServiceAsync(s => s.ResolveRucAsync(code))
                : await UseDniLookupServiceAsync(s => s.ResolveAsync(code));

            if (result.Succeeded && !string.IsNullOrWhiteSpace(result.FullName))
            {
                await UseServiceAsync(async s =>
                {
                    await s.UpdateNameAsync(row.Id, result.FullName);
                    return true;
                });
                StatusMessage = $"{row.Code} → {result.FullName}";
                await LoadAsync();
            }
            else
            {
                // Any unsuccessful result lands here, including a rate-limit result, and uses the
                // result's own message when it has one.
                ErrorMessage = result.ErrorMessage ?? "No se encontró un nombre para este código.";
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error al resolver el nombre del cliente {CustomerId}", row.Id);
            ErrorMessage = "No se pudo consultar el servicio de resolución.";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
