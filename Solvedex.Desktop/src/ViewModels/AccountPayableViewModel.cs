/*
 * Backs the accounts payable screen. It loads documents through scoped services into Documents,
 * then builds DisplayedDocuments from them by applying the column filters, the due-date range, the
 * pending-only toggle and the movement match filter, and recomputes the summary totals from that
 * view. Each service call opens its own dependency injection scope and disposes it once the
 * awaited call finishes. Filter changes, reloads, linked-amount loads and movement-match callbacks
 * all end in RefreshDisplayedDocuments, so the grid and the summary follow the source list.
 * Imports and delete-all finish by calling LoadAsync.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Filtering;
using Solvedex.Application.Receivables;
using Solvedex.Application.Reconciliation;
using Solvedex.Domain.Entities;
using Solvedex.Domain.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

public partial class AccountPayableViewModel : ObservableObject
{
    /// <summary>
    /// Services are resolved per call from a fresh scope, so no service instance outlives a single
    /// operation.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ICompanyContext _companyContext;

    public AccountPayableViewModel(IServiceScopeFactory scopeFactory, ICompanyContext companyContext)
    {
        _scopeFactory = scopeFactory;
        _companyContext = companyContext;

        // Overrides reports through this callback: error messages go to ErrorMessage, and any
        // non-error message clears it.
        Overrides = new DocumentOverridesController(
            scopeFactory,
            ReconciliationTargetType.AccountPayable,
            (message, isError) => ErrorMessage = isError ? message : string.Empty);

        // MovementMatch reads Documents through the getter, so it sees the current contents after
        // each reload. It calls back RefreshDisplayedDocuments to re-filter and
        // RefreshAfterMovementLinkAsync after a link changes.
        MovementMatch = new DocumentMovementMatchViewModel(
            scopeFactory,
            ReconciliationTargetType.AccountPayable,
            () => Documents,
            RefreshDisplayedDocuments,
            RefreshAfterMovementLinkAsync);
    }

    /// <summary>
    /// Evaluated on every read and not notified by itself; ShowSyncButton is re-announced only when
    /// IsFenrinoEnabled changes.
    /// </summary>
    public bool CanSincronizar => _companyContext.HasPermission("Integraciones.Sincronizar");
    public bool ShowSyncButton => IsFenrinoEnabled && CanSincronizar;

    /// <summary>
    /// Full source list, cleared and refilled by each LoadAsync; nothing is added to it elsewhere
    /// here.
    /// </summary>
    public ObservableCollection<AccountPayableDto> Documents { get; } = [];

    // Lo que la grilla pinta: el subconjunto de Documents que pasa el filtro por columna
    public ObservableCollection<AccountPayableDto> DisplayedDocuments { get; } = [];

    public DocumentOverridesController Overrides { get; }

    // Filtros por columna (texto; los vacíos no filtran).
    [ObservableProperty] public partial string SupplierNameFilterText { get; set; } = string.Empty;
    [ObservableProperty] public partial string SupplierCodeFilterText { get; set; } = string.Empty;
    [ObservableProperty] public partial string DocumentTypeFilterText { get; set; } = string.Empty;
    [ObservableProperty] public partial string DocumentNumberFilterText { get; set; } = string.Empty;
    [ObservableProperty] public partial string BalanceFilterText { get; set; } = string.Empty;
    [ObservableProperty] public partial string DueDateFilterText { get; set; } = string.Empty;
    [ObservableProperty] public partial string CurrencyFilterText { get; set; } = string.Empty;
    [ObservableProperty] public partial string LinkedFilterText { get; set; } = string.Empty;
    [ObservableProperty] public partial string PendingFilterText { get; set; } = string.Empty;
    /// <summary>
    /// Inclusive bounds compared by calendar date only; null means no bound.
    /// </summary>
    [ObservableProperty] public partial DateTime? DueDateFrom { get; set; }
    [ObservableProperty] public partial DateTime? DueDateTo { get; set; }
    [ObservableProperty] public partial bool OnlyWithPending { get; set; }

    /// <summary>
    /// Every filter change reruns the whole filter, so each keystroke rebuilds DisplayedDocuments
    /// and the summary.
    /// </summary>
    partial void OnSupplierNameFilterTextChanged(string value) => RefreshDisplayedDocuments();
    partial void OnSupplierCodeFilterTextChanged(string value) => RefreshDisplayedDocuments();
    partial void OnDocumentTypeFilterTextChanged(string value) => RefreshDisplayedDocuments();
    partial void OnDocumentNumberFilterTextChanged(string value) => RefreshDisplayedDocuments();
    partial void OnBalanceFilterTextChanged(string value) => RefreshDisplayedDocuments();
    partial void OnDueDateFilterTextChanged(string value) => RefreshDisplayedDocuments();
    partial void OnCurrencyFilterTextChanged(string value) => RefreshDisplayedDocuments();
    partial void OnLinkedFilterTextChanged(string value) => RefreshDisplayedDocuments();
    partial void OnPendingFilterTextChanged(string value) => RefreshDisplayedDocuments();
    partial void OnDueDateFromChanged(DateTime? value) => RefreshDisplayedDocuments();
    partial void OnDueDateToChanged(DateTime? value) => RefreshDisplayedDocuments();
    partial void OnOnlyWithPendingChanged(bool value) => RefreshDisplayedDocuments();

    /// <summary>
    /// Blank or whitespace filters match everything. Dollar aliases are tested first: "usd" starts
    /// with "us" and matches only labels containing "US". "S/", "sol" or "PEN" match only labels
    /// without "US". Any other text, such as "EUR", falls back to a case-insensitive substring test
    /// on the label.
    /// </summary>
    private static bool MatchesCurrency(string label, string filter)
    {
        var f = filter.Trim();
        if (f.Length == 0) return true;
        var isDollar = label.Contains("US", StringComparison.OrdinalIgnoreCase);
        if (f.Equals("D", StringComparison.OrdinalIgnoreCase) || f.StartsWith("dol", StringComparison.OrdinalIgnoreCase)
            || f.StartsWith("us", StringComparison.OrdinalIgnoreCase) || f == "$")
            return isDollar;
        if (f.Equals("S", StringComparison.OrdinalIgnoreCase) || f.Equals("S/", StringComparison.OrdinalIgnoreCase)
            || f.StartsWith("sol", StringComparison.OrdinalIgnoreCase) || f.Equals("PEN", StringComparison.OrdinalIgnoreCase))
            return !isDollar;
        return label.Contains(f, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Changing the selection copies the row's Glosa into EditingGlosa through
    /// OnSelectedDocumentChanged.
    /// </summary>
    [ObservableProperty] public partial AccountPayableDto? SelectedDocument { get; set; }
    [ObservableProperty] public partial string EditingGlosa { get; set; } = string.Empty;
    /// <summary>
    /// Set by LoadAsync, and forced to false when the check throws.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSyncButton))]
    public partial bool IsFenrinoEnabled { get; set; }

    // Nombre del sistema contable configurado. Se usa para etiquetar el botón de importar genérico.
    // Arranca con "sistema contable" mientras se carga, y queda así si la integración no responde.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ImportButtonLabel))]
    public partial string AccountingSystemDisplayName { get; set; } = "sistema contable";
    public string ImportButtonLabel => $"Importar desde {AccountingSystemDisplayName}";

    /// <summary>
    /// The action is awaited inside the using block, so the scope is disposed only after the
    /// returned task completes. A missing registration throws from GetRequiredService and lands in
    /// the caller's catch.
    /// </summary>
    private async Task<T> UseServiceAsync<T>(Func<IAccountPayableService, Task<T>> action)
    {
        using var scope = _scopeFactory.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IAccountPayableService>();
        return await action(service);
    }

    /// <summary>
    /// Same per-call scope pattern as UseServiceAsync, for the integration configuration service.
    /// </summary>
    private async Task<T> UseIntegrationServiceAsync<T>(Func<IIntegrationConfigurationService, Task<T>> action)
    {
        using var scope = _scopeFactory.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IIntegrationConfigurationService>();
        return await action(service);
    }

    /// <summary>
    /// Same per-call scope pattern, for the reconciliation service.
    /// </summary>
    private async Task<T> UseReconciliationServiceAsync<T>(Func<IReconciliationService, Task<T>> action)
    {
        using var scope = _scopeFactory.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IReconciliationService>();
        return await action(service);
    }

    /// <summary>
    /// Reloads in a fixed order: documents, match reset, filtered view, linked amounts, overrides.
    /// Then it reads the integration flag and the system name in separate try blocks, so those
    /// still run when the document load fails.
    /// </summary>
    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            var list = await UseServiceAsync(s => s.ListAsync());
            Documents.Clear();
            foreach (var d in list) Documents.Add(d);
            MovementMatch.OnDocumentsReloaded(); // la lista fuente nueva → grupos de match viejos ya no válidos
            RefreshDisplayedDocuments();
            // Catches its own errors, so a failure here is only logged and never reaches
            // ErrorMessage.
            await LoadLinkedAmountsAsync();
            // Overrides are attached keyed by supplier code, document type and document number for
            // each loaded row.
            await Overrides.AttachAsync(Documents.Select(d => (d.Override, d.SupplierCode, d.DocumentTypeCode, d.DocumentNumber)));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al cargar Cuentas por Pagar");
            ErrorMessage = "No se pudo cargar Cuentas por Pagar.";
        }
        finally { IsBusy = false; }

        // Runs after IsBusy has already been reset, outside the busy window.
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

        // Nombre del sistema contable para etiquetar el botón. Se intenta también con la integración deshabilitada:
        // la importación de comprobantes se hace por archivo y no requiere conector habilitado. Si falla, queda el
        // valor por defecto del campo.
        try
        {
            var displayName = await UseIntegrationServiceAsync(s => s.GetAccountingSystemDisplayNameAsync());
            AccountingSystemDisplayName = displayName;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "No se pudo obtener el nombre del sistema contable configurado");
            // Restores the default label, replacing any name obtained by an earlier load.
            AccountingSystemDisplayName = "sistema contable";
        }
    }

    /// <summary>
    /// Replace is passed straight to the service. The confirmation flag is cleared before each
    /// attempt and set again only by a failed result.
    /// </summary>
    [RelayCommand]
    private async Task ImportFileAsync((byte[] Bytes, string FileName, bool Replace) file)
    {
        IsBusy = true;
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        ImportRequiresConfirmation = false;
        try
        {
            var result = await UseServiceAsync(s => s.ImportFromFileAsync(file.Bytes, file.FileName, file.Replace));
            await ApplyImportResultAsync(result);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al importar archivo de Cuentas por Pagar");
            ErrorMessage = "No se pudo importar el archivo.";
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task ImportFromFenrinoAsync()
    {
        IsBusy = true;
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        try
        {
            var result = await UseServiceAsync(s => s.ImportFromFenrinoAsync());
            await ApplyImportResultAsync(result);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al importar Cuentas por Pagar desde FENRINO");
            ErrorMessage = "No se pudo importar desde FENRINO.";
        }
        finally { IsBusy = false; }
    }

    // Procesa el resultado de una importación (archivo o FENRINO): refleja el mensaje y recarga la grilla, o avisa que se requiere confirmar.
    private async Task ApplyImportResultAsync(ImportAccountsResult result)
    {
        // On failure the grid is not reloaded; RequiresConfirmation from the result decides
        // whether the view asks to confirm.
        if (!result.Succeeded)
        {
            ErrorMessage = result.ErrorMessage ?? "No se pudo importar el archivo.";
            ImportRequiresConfirmation = result.RequiresConfirmation;
            return;
        }

        // Example: Imported 3, Updated 2, Closed 0 and no warnings gives "Importados: 3 ·
        // Actualizados: 2". The closed and warnings parts appear only when non-empty.
        StatusMessage = $"Importados: {result.Imported} · Actualizados: {result.Updated}"
            + (result.Closed > 0 ? $" · Ya sin saldo en FENRINO (cerrados): {result.Closed}" : "")
            + (result.Warnings.Count > 0 ? " · Avisos: " + string.Join(" ", result.Warnings) : "");
        // LoadAsync clears ErrorMessage but not StatusMessage, so the import summary stays visible
        // after the reload.
        await LoadAsync();
    }

    [RelayCommand]
    private async Task DeleteAllAsync()
    {
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // Returning true only satisfies the generic Task<T> helper; the value is discarded.
            await UseServiceAsync(async s => { await s.DeleteAllAsync(); return true; });
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al eliminar todas las Cuentas por Pagar");
            ErrorMessage = "No se pudo eliminar.";
        }
        finally { IsBusy = false; }
    }

    public DocumentMovementMatchViewModel MovementMatch { get; }

    // Recarga los montos vinculados a movimientos bancarios y, si la fila todavía está en pantalla, refresca la selección.
    private async Task RefreshAfterMovementLinkAsync()
    {
        // The Id is captured first, because the reload refreshes DisplayedDocuments and the
        // selected row is looked up again by Id.
        var selectedId = SelectedDocument?.Id;

        await LoadLinkedAmountsAsync();
        if (selectedId is { } docId)
        {
            // Setting null first forces a change notification even when the same instance is found
            // again. It also reloads EditingGlosa from that row. If the row is no longer
            // displayed, the selection stays null.
            SelectedDocument = null;
            SelectedDocument = DisplayedDocuments.FirstOrDefault(d => d.Id == docId);
        }
    }

    [RelayCommand]
    private async Task SaveGlosaAsync()
    {
        // Nothing happens without a selection.
        if (SelectedDocument is null) return;
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsBusy = true;
        try
        {
            await UseServiceAsync(async s => { await s.UpdateGlosaAsync(SelectedDocument.Id, EditingGlosa); return true; });
            // Updates the in-memory row without a reload: whitespace-only text becomes null, and
            // other text is trimmed.
            SelectedDocument.Glosa = string.IsNullOrWhiteSpace(EditingGlosa) ? null : EditingGlosa.Trim();
            StatusMessage = "Glosa guardada.";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al guardar la Glosa del documento {DocumentId}", SelectedDocument.Id);
            ErrorMessage = "No se pudo guardar la Glosa.";
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void ClearDueDateFrom() => DueDateFrom = null;

    [RelayCommand]
    private void ClearDueDateTo() => DueDateTo = null;

    /// <summary>
    /// Builds a lazy LINQ chain in which each non-blank filter narrows the view; it is enumerated
    /// once when DisplayedDocuments is refilled. Documents without a due date pass both range
    /// bounds. Example: with From set to 10 March, a row due 10 March at 18:00 passes, because only
    /// dates are compared.
    /// </summary>
    private void RefreshDisplayedDocuments()
    {
        IEnumerable<AccountPayableDto> view = Documents;

        if (!string.IsNullOrWhiteSpace(SupplierNameFilterText))
            view = view.Where(d => d.SupplierName.Contains(SupplierNameFilterText, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(SupplierCodeFilterText))
            view = view.Where(d => d.SupplierCode.Contains(SupplierCodeFilterText, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(DocumentTypeFilterText))
            view = view.Where(d => d.DocumentTypeCode.Contains(DocumentTypeFilterText, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(DocumentNumberFilterText))
            view = view.Where(d => d.DocumentNumber.Contains(DocumentNumberFilterText, StringComparison.OrdinalIgnoreCase));

        if (DueDateFrom is { } from)
            view = view.Where(d => !d.DueDate.HasValue || d.DueDate.Value.Date >= from.Date);
        if (DueDateTo is { } to)
            view = view.Where(d => !d.DueDate.HasValue || d.DueDate.Value.Date <= to.Date);

        if (!string.IsNullOrWhiteSpace(CurrencyFilterText))
            view = view.Where(d => MatchesCurrency(d.CurrencyLabel, CurrencyFilterText));

        // DateFilter and AmountFilter interpret the free text for their columns; LinkedAmount and
        // PendingBalance depend on LoadLinkedAmountsAsync having run.
        if (!string.IsNullOrWhiteSpace(DueDateFilterText))
            view = view.Where(d => DateFilter.Matches(d.DueDate, DueDateFilterText));
        if (!string.IsNullOrWhiteSpace(BalanceFilterText))
            view = view.Where(d => AmountFilter.Matches(d.Balance, BalanceFilterText));
        if (!string.IsNullOrWhiteSpace(LinkedFilterText))
            view = view.Where(d => AmountFilter.Matches(d.LinkedAmount, LinkedFilterText));
        if (!string.IsNullOrWhiteSpace(PendingFilterText))
            view = view.Where(d => AmountFilter.Matches(d.PendingBalance, PendingFilterText));
        if (OnlyWithPending)
            view = view.Where(d => Math.Abs(d.PendingBalance) > 0.004m);

        // The movement match filter is applied last, over the already narrowed sequence.
        view = MovementMatch.ApplyFilter(view);

        // The collection is refilled in place, so the bound grid keeps the same instance.
        DisplayedDocuments.Clear();
        foreach (var d in view) DisplayedDocuments.Add(d);
        RecomputeSummary();
    }

    /// <summary>
    /// Sums are split by IsDollar into local-currency and dollar totals. Overdue means the due date
    /// is strictly before today and the balance is non-zero. Example: a row due yesterday with
    /// balance 50 counts; a row without a due date never does.
    /// </summary>
    private void RecomputeSummary()
    {
        SummaryDocumentCount = DisplayedDocuments.Count;
        SummaryTotalBalance = DisplayedDocuments.Where(d => !d.IsDollar).Sum(d => d.Balance);
        SummaryPendingBalance = DisplayedDocuments.Where(d => !d.IsDollar).Sum(d => d.PendingBalance);
        // Saldo total/pendiente en dólares (facturas en dólares)
        SummaryTotalBalanceUsd = DisplayedDocuments.Where(d => d.IsDollar).Sum(d => d.Balance);
        SummaryPendingBalanceUsd = DisplayedDocuments.Where(d => d.IsDollar).Sum(d => d.PendingBalance);
        HasDollarDocuments = DisplayedDocuments.Any(d => d.IsDollar);
        // Vencido = ya caducó y sigue teniendo saldo
        var today = DateTime.Today;
        // ToList evaluates the overdue filter once for the count and both sums.
        var overdue = DisplayedDocuments.Where(d => d.DueDate is { } due && due.Date < today && d.Balance != 0).ToList();
        SummaryOverdueCount = overdue.Count;
        SummaryOverdueBalance = overdue.Where(d => !d.IsDollar).Sum(d => d.Balance);
        SummaryOverdueBalanceUsd = overdue.Where(d => d.IsDollar).Sum(d => d.Balance);
    }

    [ObservableProperty] public partial int SummaryDocumentCount { get; set; }
    [ObservableProperty] public partial decimal SummaryTotalBalance { get; set; }
    [ObservableProperty] public partial decimal SummaryPendingBalance { get; set; }
    [ObservableProperty] public partial decimal SummaryTotalBalanceUsd { get; set; }
    [ObservableProperty] public partial decimal SummaryPendingBalanceUsd { get; set; }
    [ObservableProperty] public partial decimal SummaryOverdueBalanceUsd { get; set; }
    [ObservableProperty] public partial bool HasDollarDocuments { get; set; }
    [ObservableProperty] public partial int SummaryOverdueCount { get; set; }
    [ObservableProperty] public partial decimal SummaryOverdueBalance { get; set; }

    partial void OnSelectedDocumentChanged(AccountPayableDto? value)
        => EditingGlosa = value?.Glosa ?? string.Empty;

    // Monto ya vinculado a movimientos bancarios, por documento.
    private async Task LoadLinkedAmountsAsync()
    {
        try
        {
            var linked = await UseReconciliationServiceAsync(
                s => s.GetLinkedAmountsByDocumentAsync(ReconciliationTargetType.AccountPayable));
            foreach (var d in Documents)
            {
                d.LinkedAmount = linked.TryGetValue(d.Id, out var amount) ? amount : 0;
            }

            RefreshDisplayedDocuments();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "No se pudo cargar el monto ya vinculado a movimientos bancarios (no bloqueante)");
        }
    }

    /// <summary>
    /// Set by each command and cleared in its finally block; a nested LoadAsync also clears it on
    /// exit.
    /// </summary>
    [ObservableProperty] public partial bool IsBusy { get; set; }
    [ObservableProperty] public partial string ErrorMessage { get; set; } = string.Empty;
    [ObservableProperty] public partial string StatusMessage { get; set; } = string.Empty;
    /// <summary>
    /// Raised only by a failed import result that asks for confirmation, and reset at the start of
    /// each file import.
    /// </summary>
    [ObservableProperty] public partial bool ImportRequiresConfirmation { get; set; }
}
