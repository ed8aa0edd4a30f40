/*
 * Backs the suppliers screen: it loads supplier records through scoped services, keeps a filtered
 * copy for display, and lets the user rename suppliers by hand or by looking their codes up in a
 * name-resolution service. Every service call runs in its own DI scope created from the scope
 * factory. Each command that changes data (import, save, resolve) reloads the full list through
 * LoadAsync, and that reload rebuilds the counters and DisplayedSuppliers via RefreshDisplayed.
 * Filter and selection properties react through generated change hooks.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Parties;
using Solvedex.Domain.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

public partial class SuppliersViewModel : ObservableObject
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ICompanyContext _companyContext;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private bool isFenrinoEnabled;

    [ObservableProperty]
    private SupplierDto? selectedSupplier;

    /// <summary>
    /// Evaluated on each read and never raised by a change notification here, so the view only
    /// picks up a permission change when IsFenrinoEnabled changes and ShowSyncButton is re-raised.
    /// </summary>
    public bool CanSincronizar => _companyContext.HasPermission("Integraciones.Sincronizar");
    public bool ShowSyncButton => IsFenrinoEnabled && CanSincronizar;

    /// <summary>
    /// Suppliers holds every loaded record. DisplayedSuppliers is rebuilt from it by
    /// RefreshDisplayed and is the only collection the filters affect.
    /// </summary>
    public ObservableCollection<SupplierDto> Suppliers { get; } = new();
    public ObservableCollection<SupplierDto> DisplayedSuppliers { get; } = new();

    [ObservableProperty]
    private string codeFilterText = string.Empty;

    [ObservableProperty]
    private string nameFilterText = string.Empty;

    [ObservableProperty]
    private string errorMessage = string.Empty;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    [ObservableProperty]
    private string editingName = string.Empty;

    [ObservableProperty]
    private bool isDniLookupEnabled;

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

    public SuppliersViewModel(IServiceScopeFactory scopeFactory, ICompanyContext companyContext)
    {
        _scopeFactory = scopeFactory;
        _companyContext = companyContext;
    }

    /// <summary>
    /// Each call gets a fresh scope, so scoped registrations live only for this one call. The scope
    /// is disposed once the awaited action finishes, so the action must not return anything that
    /// still uses the service afterwards.
    /// </summary>
    private async Task<T> UseDniLookupServiceAsync<T>(Func<IDniLookupService, Task<T>> action)
    {
        using var scope = _scopeFactory.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IDniLookupService>();
        return await action(service);
    }

    public string ImportButtonLabel => "Sincronizar desde " + AccountingSystemDisplayName;
    public string DisabledHintLabel => "Requiere integración " + AccountingSystemDisplayName + " habilitada en Integraciones.";

    private async Task<T> UseServiceAsync<T>(Func<ISupplierService, Task<T>> action)
    {
        using var scope = _scopeFactory.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<ISupplierService>();
        return await action(service);
    }

    private async Task<T> UseIntegrationServiceAsync<T>(Func<IIntegrationConfigurationService, Task<T>> action)
    {
        using var scope = _scopeFactory.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IIntegrationConfigurationService>();
        return await action(service);
    }

    /// <summary>
    /// Loads in four independent steps, each with its own try block: the supplier list, the
    /// integration flag, the accounting system name and the lookup flag. A failure in one step only
    /// resets that step's value to a default. IsBusy covers only the list step.
    /// </summary>
    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        ErrorMessage = string.Empty;

        try
        {
            var suppliers = await UseServiceAsync(s => s.ListAsync());
            // The collection is cleared only after the fetch succeeds, so a failed load keeps the
            // previous rows on screen.
            Suppliers.Clear();
            foreach (var supplier in suppliers)
            {
                Suppliers.Add(supplier);
            }

            RefreshDisplayed();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al cargar Proveedores");
            ErrorMessage = "No se pudo cargar la lista de Proveedores.";
        }
        finally
        {
            IsBusy = false;
        }

        try
        {
            var enabled = await UseIntegrationServiceAsync(s => s.IsFenrinoEnabledAsync());
            IsFenrinoEnabled = enabled;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al verificar si FENRINO está habilitado");
            IsFenrinoEnabled = false;
        }

        try
        {
            var displayName = await UseIntegrationServiceAsync(s => s.GetAccountingSystemDisplayNameAsync());
            AccountingSystemDisplayName = displayName;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "No se pudo obtener el nombre del sistema contable configurado");
            AccountingSystemDisplayName = "sistema contable";
        }

        try
        {
            IsDniLookupEnabled = await UseDniLookupServiceAsync(s => s.IsEnabledAsync());
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "No se pudo verificar si la consulta DNI está habilitada");
            IsDniLookupEnabled = false;
        }
    }

    /// <summary>
    /// On failure the reload is skipped, so the list stays as it was. On success LoadAsync runs
    /// nested, and its own finally clears IsBusy once the list is loaded.
    /// </summary>
    [RelayCommand]
    private async Task ImportFromFenrinoAsync()
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsBusy = true;

        try
        {
            var result = await UseServiceAsync(s => s.ImportFromFenrinoAsync());
            if (!result.Succeeded)
            {
                ErrorMessage = result.ErrorMessage ?? "No se pudo importar desde FENRINO.";
                return;
            }

            StatusMessage = $"Importados: {result.Imported}, actualizados: {result.Updated}.";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al importar Proveedores desde FENRINO");
            ErrorMessage = "No se pudo importar desde FENRINO.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    public string LastSyncedText => LastSyncedAt?.ToString("dd/MM/yyyy HH:mm") ?? "Nunca";

    /// <summary>
    /// Recomputes the counters and then applies the filters in order: the no-real-name flag first,
    /// then the code filter, then the name filter. Code and name filters are case-insensitive
    /// substring matches, and whitespace-only filter text is ignored.
    /// </summary>
    private void RefreshDisplayed()
    {
        TotalCount = Suppliers.Count;
        NoRealNameCount = Suppliers.Count(x => x.HasNoRealName);
        WithRealNameCount = TotalCount - NoRealNameCount;
        // Max over DateTime? skips nulls and returns null for an empty list, so LastSyncedText
        // then shows "Nunca".
        LastSyncedAt = Suppliers.Max(x => x.LastSyncedAt);

        // Turns off a filter that would show nothing. Setting the property fires
        // OnShowOnlyNoRealNameChanged, which runs a nested full refresh; this outer pass then
        // continues with the flag already false.
        if (NoRealNameCount == 0 && ShowOnlyNoRealName)
        {
            ShowOnlyNoRealName = false;
        }

        IEnumerable<SupplierDto> filtered = Suppliers;

        if (ShowOnlyNoRealName)
        {
            filtered = filtered.Where(x => x.HasNoRealName);
        }

        if (!string.IsNullOrWhiteSpace(CodeFilterText))
        {
            filtered = filtered.Where(s => s.Code.Contains(CodeFilterText, StringComparison.OrdinalIgnoreCase));
        }

        if (!string.IsNullOrWhiteSpace(NameFilterText))
        {
            filtered = filtered.Where(s => s.DisplayName.Contains(NameFilterText, StringComparison.OrdinalIgnoreCase));
        }

        DisplayedSuppliers.Clear();
        foreach (var supplier in filtered)
        {
            DisplayedSuppliers.Add(supplier);
        }
    }

    partial void OnCodeFilterTextChanged(string value) => RefreshDisplayed();
    partial void OnNameFilterTextChanged(string value) => RefreshDisplayed();

    partial void OnIsFenrinoEnabledChanged(bool value) => OnPropertyChanged(nameof(ShowSyncButton));

    partial void OnSelectedSupplierChanged(SupplierDto? value)
    {
        // Suppliers without a real name start with an empty edit box, so their placeholder name is
        // never offered for re-saving.
        EditingName = value is null || value.HasNoRealName ? string.Empty : value.Name;
    }

    partial void OnAccountingSystemDisplayNameChanged(string value)
    {
        OnPropertyChanged(nameof(ImportButtonLabel));
        OnPropertyChanged(nameof(DisabledHintLabel));
    }

    partial void OnLastSyncedAtChanged(DateTime? value) => OnPropertyChanged(nameof(LastSyncedText));

    partial void OnShowOnlyNoRealNameChanged(bool value) => RefreshDisplayed();

    /// <summary>
    /// Saves EditingName for the selected supplier. The lambda returns true only because
    /// UseServiceAsync needs a Task&lt;T&gt;. An ArgumentException from the service has its message
    /// shown to the user; any other error gets a generic message.
    /// </summary>
    [RelayCommand]
    private async Task SaveNameAsync()
    {
        if (SelectedSupplier is null)
        {
            return;
        }

        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsBusy = true;

        try
        {
            await UseServiceAsync(async s =>
            {
                await s.UpdateNameAsync(SelectedSupplier.Id, EditingName);
                return true;
            });

            StatusMessage = "Nombre guardado — ya se refleja en los documentos de CxP de este proveedor.";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al guardar el nombre del proveedor {SupplierId}", SelectedSupplier.Id);
            ErrorMessage = ex is ArgumentException ? ex.Message : "No se pudo guardar el nombre.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ResolveNamesByDniAsync()
    {
        // Only codes made entirely of digits with length 8 or 11 qualify. For example, "12345678"
        // goes to ResolveAsync, "20123456789" goes to ResolveRucAsync, and "1234-567" is skipped.
        // ToList takes a snapshot, so the later reload cannot change the set being walked.
        var pending = Suppliers.Where(s =>
            s.HasNoRealName &&
            s.Code.All(char.IsDigit) &&
            (s.Code.Length == 8 || s.Code.Length == 11)).ToList();

        if (pending.Count == 0)
        {
            StatusMessage = "No hay códigos pendientes que parezcan DNI (8 dígitos) o RUC (11 dígitos) para resolver.";
            return;
        }

        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsBusy = true;
        var resolved = 0;
        var failed = 0;
        var stoppedByRateLimit = false;

        try
        {
            // Lookups and saves run one supplier at a time, each in its own scope. Names saved
            // before an exception stay saved, but the catch then skips the summary and the reload.
            foreach (var supplier in pending)
            {
                var result = supplier.Code.Length == 11
                    ? await UseDniLookupServiceAsync(s => s.ResolveRucAsync(supplier.Code))
                    : await UseDniLookupServiceAsync(s => s.ResolveAsync(supplier.Code));

                // Stops the whole run at the first rate-limit reply. Suppliers not yet reached are
                // counted in neither resolved nor failed.
                if (result.RateLimitExceeded)
                {
                    stoppedByRateLimit = true;
                    break;
                }

                // A success with a blank name counts as failed, so a supplier is never renamed to
                // an empty string.
                if (result.Succeeded && !string.IsNullOrWhiteSpace(result.FullName))
                {
                    await UseServiceAsync(async s =>
                    {
                        await s.UpdateNameAsync(supplier.Id, result.FullName!);
                        return true;
                    });
                    resolved++;
                }
                else
                {
                    failed++;
                }
            }

            StatusMessage = $"Resueltos: {resolved} · Sin resultado: {failed}" +
                (stoppedByRateLimit ? " · Se detuvo por límite mensual de Decolecta agotado — sigue mañana o el próximo mes." : "");
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al resolver nombres por DNI/RUC");
            ErrorMessage = "No se pudo completar la resolución.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Resolves a single row without the digit and length checks used by the batch run: any code
    /// that is not 11 characters long goes to ResolveAsync. The list is reloaded only when a name
    /// was actually saved.
    /// </summary>
    [RelayCommand]
    private async Task ResolveRowNameAsync(SupplierDto row)
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsBusy = true;

        try
        {
            var code = row.Code;
            var result = code.Length == 11
                ? await UseDniLookupServiceAsync(s => s.ResolveRucAsync(code))
                : await UseDniLookupServiceAsync(s => s.ResolveAsync(code));

            if (result.Succeeded && !string.IsNullOrWhiteSpace(result.FullName))
            {
                await UseServiceAsync(async s =>
                {
                    await s.UpdateNameAsync(row.Id, result.FullName!);
                    return true;
                });

                StatusMessage = $"{row.Code} → {result.FullName}";
                await LoadAsync();
            }
            else
            {
                // Uses the service's own error text when it provides one; a rate-limit reply takes
                // this path too, with no special handling.
                ErrorMessage = result.ErrorMessage ?? "No se encontró un nombre para este código.";
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al resolver el nombre del proveedor {SupplierId}", row.Id);
            ErrorMessage = "No se pudo consultar el servicio de resolución.";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
