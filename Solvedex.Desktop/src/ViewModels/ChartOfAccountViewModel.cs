/*
 * Keeps the whole chart of accounts in memory, filters it by text and dropdown criteria, and
 * copies one page of the result into the collection the view binds to. Any filter or page-size
 * change resets to page one and rebuilds that page through RefreshDisplayedAccounts. Commands that
 * change data call the account service and then reload everything through LoadAsync. LoadAsync
 * also asks the integration service whether IsFenrinoEnabled should be set and which accounting
 * system name to show, which drive ShowSyncButton and ImportButtonLabel. ErrorMessage is used both
 * for failures and for success summaries.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Accounting;
using Solvedex.Desktop.Converters;
using Solvedex.Domain.Entities;
using Solvedex.Domain.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

public partial class ChartOfAccountViewModel : ObservableObject
{
    /// <summary>
    /// Each service call creates its own scope from this factory, so scoped services are resolved
    /// fresh per call and disposed when the call ends.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Used here only for the permission check in CanSincronizar.
    /// </summary>
    private readonly ICompanyContext _companyContext;

    /// <summary>
    /// Holds the complete list from the last successful load and is the single source for filtering
    /// and the KPI counts.
    /// </summary>
    public ObservableCollection<ChartOfAccountDto> Accounts { get; } = new();
    /// <summary>
    /// Holds only the current page of the filtered Accounts and is rebuilt wholesale by
    /// RefreshDisplayedAccounts.
    /// </summary>
    public ObservableCollection<ChartOfAccountDto> DisplayedAccounts { get; } = new();

    [ObservableProperty]
    private ChartOfAccountDto? selectedAccount;

    [ObservableProperty]
    private string errorMessage = string.Empty;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private bool isFenrinoEnabled;

    [ObservableProperty]
    private string accountingSystemDisplayName = "sistema contable";

    /// <summary>
    /// This is computed rather than generated, so OnAccountingSystemDisplayNameChanged raises its
    /// change notification by hand.
    /// </summary>
    public string ImportButtonLabel => "Cargar desde " + AccountingSystemDisplayName;

    [ObservableProperty]
    private string codeFilter = string.Empty;

    [ObservableProperty]
    private string nameFilter = string.Empty;

    /// <summary>
    /// The first entry has a null Value, which means no filter; the constructor selects index 0 of
    /// every option list, so all filters start switched off.
    /// </summary>
    public IReadOnlyList<FilterOption<AccountNature>> NatureFilterOptions { get; } =
        [new("Todas", null), .. Enum.GetValues<AccountNature>().Select(v => new FilterOption<AccountNature>(AccountNatureDisplay.ToSpanishLabel(v), v))];

    public IReadOnlyList<FilterOption<AccountTypeCode>> TipoCuentaFilterOptions { get; } =
        [new("Todos", null), .. Enum.GetValues<AccountTypeCode>().Select(v => new FilterOption<AccountTypeCode>(v.ToString(), v))];

    public IReadOnlyList<StringFilterOption> LevelFilterOptions { get; } =
    [
        new("Todos", null),
        new("1", "1"),
        new("2", "2"),
        new("3", "3")
    ];

    /// <summary>
    /// These values are compared with plain string equality against FenrinoTypeCode in GetFiltered.
    /// </summary>
    public IReadOnlyList<StringFilterOption> RnfFilterOptions { get; } =
    [
        new("Todas", null),
        new("A", "A"),
        new("F", "F"),
        new("N", "N"),
        new("P", "P"),
        new("R", "R"),
        new("O", "O"),
        new("M", "M")
    ];

    [ObservableProperty]
    private FilterOption<AccountNature> selectedNatureOption;

    [ObservableProperty]
    private FilterOption<AccountTypeCode> selectedTipoOption;

    [ObservableProperty]
    private StringFilterOption selectedLevelOption;

    [ObservableProperty]
    private StringFilterOption selectedRnfOption;

    /// <summary>
    /// These are null when the "all" option is selected, and GetFiltered then skips that criterion.
    /// </summary>
    public AccountNature? FilterNature => SelectedNatureOption?.Value;
    public AccountTypeCode? FilterTipoCuenta => SelectedTipoOption?.Value;
    public string? FilterLevel => SelectedLevelOption?.Value;
    public string? FilterRnf => SelectedRnfOption?.Value;

    [ObservableProperty]
    private int currentPage = 1;

    [ObservableProperty]
    private int pageSize = 100;

    /// <summary>
    /// These are set only by RefreshDisplayedAccounts, which raises their change notifications
    /// itself.
    /// </summary>
    public int TotalFilteredCount { get; private set; }
    public int TotalPages { get; private set; } = 1;

    /// <summary>
    /// These counts cover all of Accounts, not the filtered view, and nothing notifies them
    /// automatically, so NotifyKpisChanged must follow any refill of Accounts.
    /// </summary>
    public int TotalAccountsCount => Accounts.Count;
    public int ActiveAccountsCount => Accounts.Count(a => a.IsActive);
    public int AllowsMovementsCount => Accounts.Count(a => a.PermiteMovimientos);

    private void NotifyKpisChanged()
    {
        OnPropertyChanged(nameof(TotalAccountsCount));
        OnPropertyChanged(nameof(ActiveAccountsCount));
        OnPropertyChanged(nameof(AllowsMovementsCount));
    }

    partial void OnIsFenrinoEnabledChanged(bool value) => OnPropertyChanged(nameof(ShowSyncButton));
    /// <summary>
    /// The explicit refresh covers the case where CurrentPage is already 1, because assigning the
    /// same value raises no change event.
    /// </summary>
    partial void OnCodeFilterChanged(string value) { CurrentPage = 1; RefreshDisplayedAccounts(); }
    partial void OnNameFilterChanged(string value) { CurrentPage = 1; RefreshDisplayedAccounts(); }
    /// <summary>
    /// Moving to another page recomputes the filter as well as the slice, because
    /// RefreshDisplayedAccounts always starts from Accounts.
    /// </summary>
    partial void OnCurrentPageChanged(int value) => RefreshDisplayedAccounts();
    partial void OnPageSizeChanged(int value) { CurrentPage = 1; RefreshDisplayedAccounts(); }
    partial void OnSelectedNatureOptionChanged(FilterOption<AccountNature> value) { CurrentPage = 1; RefreshDisplayedAccounts(); }
    partial void OnSelectedTipoOptionChanged(FilterOption<AccountTypeCode> value) { CurrentPage = 1; RefreshDisplayedAccounts(); }
    partial void OnSelectedLevelOptionChanged(StringFilterOption value) { CurrentPage = 1; RefreshDisplayedAccounts(); }
    partial void OnSelectedRnfOptionChanged(StringFilterOption value) { CurrentPage = 1; RefreshDisplayedAccounts(); }
    partial void OnAccountingSystemDisplayNameChanged(string value) => OnPropertyChanged(nameof(ImportButtonLabel));

    /// <summary>
    /// All active criteria are combined with AND. The text filters use case-insensitive substring
    /// matching and are skipped when blank. The result is made into a list so the count and the
    /// page slice come from one pass.
    /// </summary>
    private List<ChartOfAccountDto> GetFiltered()
    {
        var filtered = Accounts.AsEnumerable();

        if (!string.IsNullOrWhiteSpace(CodeFilter))
            filtered = filtered.Where(a => a.Code.Contains(CodeFilter, StringComparison.OrdinalIgnoreCase));

        if (!string.IsNullOrWhiteSpace(NameFilter))
            filtered = filtered.Where(a => a.Name.Contains(NameFilter, StringComparison.OrdinalIgnoreCase));

        if (FilterNature is { } nature)
            filtered = filtered.Where(a => a.Nature == nature);

        if (FilterTipoCuenta is { } tipo)
            filtered = filtered.Where(a => a.TipoCuenta == tipo);

        // The match is exact, so level "2" matches only a FenrinoLevelCode of exactly "2".
        if (FilterLevel is not null)
            filtered = filtered.Where(a => a.FenrinoLevelCode == FilterLevel);

        if (FilterRnf is not null)
            filtered = filtered.Where(a => a.FenrinoTypeCode == FilterRnf);

        return filtered.ToList();
    }

    private void RefreshDisplayedAccounts()
    {
        var filtered = GetFiltered();
        TotalFilteredCount = filtered.Count;
        // For example, 250 matches with PageSize 100 gives 2.5, which rounds up to 3 pages; 0
        // matches gives 0, and Math.Max keeps it at 1 page.
        TotalPages = Math.Max(1, (int)Math.Ceiling((double)TotalFilteredCount / PageSize));

        // This case arises when a reload shrinks the list below the current page, for example
        // after deleting everything while on page 3. Setting CurrentPage re-enters through
        // OnCurrentPageChanged, which rebuilds the page, so the return stops the work from being
        // done twice.
        if (CurrentPage > TotalPages)
        {
            // OnCurrentPageChanged se disparará de nuevo pero filtered.Count ya es estable,
            // así que Math.Ceiling dará el mismo TotalPages y no entrará aquí dos veces.
            CurrentPage = TotalPages;
            return;
        }

        OnPropertyChanged(nameof(TotalFilteredCount));
        OnPropertyChanged(nameof(TotalPages));

        DisplayedAccounts.Clear();
        // On page 3 with PageSize 100, the first 200 matches are skipped and up to the next 100
        // are shown.
        foreach (var acc in filtered.Skip((CurrentPage - 1) * PageSize).Take(PageSize))
            DisplayedAccounts.Add(acc);
    }

    /// <summary>
    /// Both commands keep CurrentPage within 1..TotalPages, and the change handler then refreshes
    /// the page.
    /// </summary>
    [RelayCommand]
    private void PreviousPage()
    {
        if (CurrentPage > 1) CurrentPage--;
    }

    [RelayCommand]
    private void NextPage()
    {
        if (CurrentPage < TotalPages) CurrentPage++;
    }

    public ChartOfAccountViewModel(IServiceScopeFactory scopeFactory, ICompanyContext companyContext)
    {
        _scopeFactory = scopeFactory;
        _companyContext = companyContext;
        // Assigning the backing fields directly avoids running the generated change handlers,
        // which would refresh an empty list, while still giving the non-nullable options a value.
        selectedNatureOption = NatureFilterOptions[0];
        selectedTipoOption = TipoCuentaFilterOptions[0];
        selectedLevelOption = LevelFilterOptions[0];
        selectedRnfOption = RnfFilterOptions[0];
    }

    /// <summary>
    /// This is read again on each access, but no change event is raised for it, so the view sees it
    /// again only when ShowSyncButton is notified.
    /// </summary>
    public bool CanSincronizar => _companyContext.HasPermission("Integraciones.Sincronizar");
    public bool ShowSyncButton => IsFenrinoEnabled && CanSincronizar;

    public PresupuestoViewModel CreatePresupuestoViewModel() => new(_scopeFactory);

    /// <summary>
    /// The scope is disposed only after the awaited action completes, so the service stays valid
    /// for the whole call but must not be kept afterwards.
    /// </summary>
    private async Task<T> UseServiceAsync<T>(Func<IChartOfAccountService, Task<T>> action)
    {
        using var scope = _scopeFactory.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IChartOfAccountService>();
        return await action(service);
    }

    private async Task UseServiceAsync(Func<IChartOfAccountService, Task> action)
    {
        using var scope = _scopeFactory.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IChartOfAccountService>();
        await action(service);
    }

    private async Task<T> UseIntegrationServiceAsync<T>(Func<IIntegrationConfigurationService, Task<T>> action)
    {
        using var scope = _scopeFactory.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IIntegrationConfigurationService>();
        return await action(service);
    }

    /// <summary>
    /// Three independent steps each have their own try/catch, so a failed integration lookup does
    /// not hide the account list and a failed list load does not stop the lookups. IsBusy is
    /// cleared after the first step.
    /// </summary>
    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            var result = await UseServiceAsync(s => s.ListAsync());
            // Accounts is cleared only after ListAsync returns, so a failed load keeps the
            // previous data on screen.
            Accounts.Clear();
            foreach (var account in result)
                Accounts.Add(account);
            NotifyKpisChanged();
            RefreshDisplayedAccounts();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al cargar el plan de cuentas");
            ErrorMessage = "No se pudo cargar el plan de cuentas.";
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
            // Any failure falls back to hiding the sync button.
            IsFenrinoEnabled = false;
        }

        try
        {
            var documentName = await UseIntegrationServiceAsync(s => s.GetAccountingSystemDisplayNameAsync());
            AccountingSystemDisplayName = documentName;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "No se pudo obtener el nombre del sistema contable configurado");
            AccountingSystemDisplayName = "sistema contable";
        }
    }

    [RelayCommand]
    private async Task ImportFileAsync((Stream stream, string fileName) file)
    {
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // A name ending in .xlsx, in any case, selects the Excel import; every other name goes
            // to the CSV import.
            var isExcel = file.fileName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase);
            var result = await UseServiceAsync(s => isExcel ? s.ImportFromExcelAsync(file.stream) : s.ImportFromCsvAsync(file.stream));
            // LoadAsync resets ErrorMessage and sets it only if it fails, so the import summary is
            // shown only when the reload succeeded.
            await LoadAsync();
            if (string.IsNullOrEmpty(ErrorMessage))
                ErrorMessage = $"Importadas: {result.Imported}. Actualizadas: {result.Updated}.";
        }
        catch (ArgumentException ex)
        {
            // ArgumentException messages are shown to the user as they are and are not logged.
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al importar plan de cuentas desde {FileName}", file.fileName);
            ErrorMessage = "No se pudo importar el archivo. Verifica el formato (CUENTA;NOMBRE;BD;RNF).";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task DeleteAllAsync()
    {
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // The service returns the number of deleted accounts, which is used in the summary.
            var deleted = await UseServiceAsync(s => s.DeleteAllAsync());
            await LoadAsync();
            if (string.IsNullOrEmpty(ErrorMessage))
                ErrorMessage = $"Se eliminaron {deleted} cuentas.";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al eliminar todo el plan de cuentas");
            ErrorMessage = "No se pudo eliminar el plan de cuentas.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ToggleActiveAsync(ChartOfAccountDto? account)
    {
        if (account is null) return;
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // The direction is chosen from the DTO captured at the last load, so it reflects the
            // state as shown on screen. IsBusy is cleared by LoadAsync on success and by the catch
            // on failure, since there is no finally block.
            if (account.IsActive)
                await UseServiceAsync(s => s.DeactivateAsync(account.Id));
            else
                await UseServiceAsync(s => s.ActivateAsync(account.Id));
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al cambiar el estado activo de la cuenta {Code}", account.Code);
            ErrorMessage = "No se pudo cambiar el estado de la cuenta.";
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ToggleMovementAsync(ChartOfAccountDto? account)
    {
        if (account is null) return;
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // The new value is the negation of the flag in the DTO as it was last loaded.
            await UseServiceAsync(s => s.SetPermiteMovimientosAsync(account.Id, !account.PermiteMovimientos));
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al cambiar si la cuenta {Code} permite movimientos", account.Code);
            ErrorMessage = "No se pudo cambiar el estado de movimiento de la cuenta.";
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task LoadFromFenrinoAsync()
    {
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // This follows the same pattern as ImportFileAsync: reload first, then show the
            // summary only if ErrorMessage is still empty.
            var result = await UseServiceAsync(s => s.ImportFromFenrinoAsync());
            await LoadAsync();
            if (string.IsNullOrEmpty(ErrorMessage))
                ErrorMessage = $"Importadas desde FENRINO: {result.Imported}. Actualizadas: {result.Updated}.";
        }
        catch (ArgumentException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al importar plan de cuentas desde FENRINO");
            ErrorMessage = "No se pudo importar desde FENRINO. Verifica la conexión en Integraciones.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The struct constraint makes T? a Nullable&lt;T&gt;, so a null Value can stand for "all".
    /// </summary>
    public record FilterOption<T>(string Label, T? Value) where T : struct;
    public record StringFilterOption(string Label, string? Value);
}
