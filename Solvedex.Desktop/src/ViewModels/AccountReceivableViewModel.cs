/*
 * Loads every accounts-receivable document through a service in a fresh DI scope into Documents.
 * It then filters that list on the client into DisplayedDocuments and recomputes per-currency
 * summary totals from the result. Every filter property change re-runs RefreshDisplayedDocuments.
 * File import, FENRINO import and delete-all each call the service and then reload everything
 * through LoadAsync. Amounts already linked to bank movements come from the reconciliation service
 * and are written onto each loaded document. The Overrides and MovementMatch child controllers
 * share this document list and call back into the view model to re-filter or refresh.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Receivables;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

public partial class AccountReceivableViewModel : ObservableObject
{
    /// <summary>
    /// Never used to resolve a long-lived service: each Use*ServiceAsync helper creates and
    /// disposes its own scope per call.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly Domain.Interfaces.ICompanyContext _companyContext;

    // ── Date range and pending filters (client-side) ─────────────────────────
    [ObservableProperty] private DateTime? dueDateFrom;
    [ObservableProperty] private DateTime? dueDateTo;
    [ObservableProperty] private bool onlyWithPending;

    // ── Excel-style column filters (client-side) ─────────────────────────────
    [ObservableProperty] private string customerNameFilterText = string.Empty;
    [ObservableProperty] private string customerCodeFilterText = string.Empty;
    [ObservableProperty] private string documentTypeFilterText = string.Empty;
    [ObservableProperty] private string documentNumberFilterText = string.Empty;
    [ObservableProperty] private string balanceFilterText = string.Empty;
    [ObservableProperty] private string dueDateFilterText = string.Empty;
    [ObservableProperty] private string currencyFilterText = string.Empty;
    [ObservableProperty] private string linkedFilterText = string.Empty;
    [ObservableProperty] private string pendingFilterText = string.Empty;

    /// <summary>
    /// Each change rebuilds DisplayedDocuments and the summary from scratch, so every keystroke in
    /// a column filter re-runs the whole filter chain.
    /// </summary>
    partial void OnCustomerNameFilterTextChanged(string value) => RefreshDisplayedDocuments();
    partial void OnCustomerCodeFilterTextChanged(string value) => RefreshDisplayedDocuments();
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
    /// The full loaded list. DisplayedDocuments holds the filtered subset, and both contain the
    /// same DTO instances.
    /// </summary>
    public ObservableCollection<AccountReceivableDto> Documents { get; } = new();

    public DocumentOverridesController Overrides { get; }

    /// <summary>
    /// Devuelve true si la etiqueta de la moneda del documento coincide con el filtro que el
    /// usuario escribió. Acepta tanto letras de una sola para una sola moneda ("S", "D") como
    /// los códigos completos en español ("Soles", "Dólares").
    /// </summary>
    private static bool MatchesCurrency(string label, string filter)
    {
        // An empty or whitespace-only filter matches every label. A document counts as dollars
        // when its label contains "US" in any case.
        var trimmed = filter.Trim();
        if (trimmed.Length == 0) return true;

        // Atajos de inicial única: "D" → Dólares; "S" → Soles
        var labelIsDollars = label.Contains("US", StringComparison.OrdinalIgnoreCase);

        // The dollar shortcuts are checked first, so "us", "USD", "dol" or "$" never reach the
        // soles branch. For example, filter "d" returns true only for labels containing "US".
        if (trimmed.Equals("D", StringComparison.OrdinalIgnoreCase) ||
            trimmed.StartsWith("dol", StringComparison.OrdinalIgnoreCase) ||
            trimmed.StartsWith("us", StringComparison.OrdinalIgnoreCase) ||
            trimmed == "$")
            return labelIsDollars;

        // Any soles shortcut matches every label without "US". For example, "PEN" matches a
        // "Soles" label even though that text does not appear in it.
        if (trimmed.Equals("S", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("S/", StringComparison.OrdinalIgnoreCase) ||
            trimmed.StartsWith("sol", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("PEN", StringComparison.OrdinalIgnoreCase))
            return !labelIsDollars;

        // For any other text, the match is a case-insensitive substring match. For example, "EUR"
        // matches only labels containing "eur".
        return label.Contains(trimmed, StringComparison.OrdinalIgnoreCase);
    }

    public AccountReceivableViewModel(IServiceScopeFactory scopeFactory, Domain.Interfaces.ICompanyContext companyContext)
    {
        _scopeFactory = scopeFactory;
        _companyContext = companyContext;
        // A non-error message clears ErrorMessage and is not shown anywhere else, so only errors
        // from the overrides controller reach the UI.
        Overrides = new DocumentOverridesController(scopeFactory, Domain.Entities.ReconciliationTargetType.AccountReceivable, (message, isError) =>
        {
            ErrorMessage = isError ? message : string.Empty;
        });
        // MovementMatch gets a getter for Documents so it always sees the current collection. It
        // also gets RefreshDisplayedDocuments to re-apply its own filter and
        // RefreshAfterMovementLinkAsync to reload linked amounts after a link changes.
        MovementMatch = new DocumentMovementMatchViewModel(
            scopeFactory,
            Domain.Entities.ReconciliationTargetType.AccountReceivable,
            () => Documents,
            RefreshDisplayedDocuments,
            RefreshAfterMovementLinkAsync);
    }

    // ── FENRINO sync availability ─────────────────────────────────────────────
    public bool CanSincronizar => _companyContext.HasPermission("Integraciones.Sincronizar");

    /// <summary>
    /// Marked to notify ShowSyncButton so the button's visibility updates when LoadAsync sets this
    /// flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSyncButton))]
    private bool isFenrinoEnabled;

    /// <summary>
    /// Requires both the FENRINO integration to be enabled and the current company context to hold
    /// the sync permission.
    /// </summary>
    public bool ShowSyncButton => IsFenrinoEnabled && CanSincronizar;

    public string ImportButtonLabel => $"Importar desde {AccountingSystemDisplayName}";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ImportButtonLabel))]
    private string accountingSystemDisplayName = "sistema contable";

    public ObservableCollection<AccountReceivableDto> DisplayedDocuments { get; } = new();

    [ObservableProperty] private AccountReceivableDto? selectedDocument;

    /// <summary>
    /// An editing buffer kept separate from SelectedDocument.Glosa, which is only overwritten after
    /// SaveGlosaAsync succeeds.
    /// </summary>
    [ObservableProperty] private string editingGlosa = string.Empty;
    [ObservableProperty] private string errorMessage = string.Empty;
    [ObservableProperty] private string statusMessage = string.Empty;

    // ── Summary (recomputed in RefreshDisplayedDocuments) ─────────────────────────────────
    // Total / Pendiente / Vencido se separan entre Soles (local) y Dólares (extranjera). Como la
    // escala de Soles puede ocultar los importes en USD cuando se olvida aplicar el tipo de cambio,
    // mantenemos sumas independientes e indicamos si hay documentos en dólares.
    [ObservableProperty] private int summaryDocumentCount;
    [ObservableProperty] private decimal summaryTotalBalance;
    [ObservableProperty] private decimal summaryPendingBalance;
    [ObservableProperty] private decimal summaryTotalBalanceUsd;
    [ObservableProperty] private decimal summaryPendingBalanceUsd;
    [ObservableProperty] private decimal summaryOverdueBalanceUsd; // Saldo USD vencido
    [ObservableProperty] private bool hasDollarDocuments;
    [ObservableProperty] private int summaryOverdueCount; // Cantidad vencida
    [ObservableProperty] private decimal summaryOverdueBalance; // Saldo vencido

    [ObservableProperty] private bool isBusy;

    [ObservableProperty] private bool importRequiresConfirmation;

    /// <summary>
    /// The await sits inside the using block, so the scope and the service stay alive until the
    /// action's task completes and are disposed right after.
    /// </summary>
    private async Task<T> UseServiceAsync<T>(Func<IAccountReceivableService, Task<T>> action)
    {
        using var scope = _scopeFactory.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IAccountReceivableService>();
        return await action(service);
    }

    private async Task<T> UseIntegrationServiceAsync<T>(Func<IIntegrationConfigurationService, Task<T>> action)
    {
        using var scope = _scopeFactory.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IIntegrationConfigurationService>();
        return await action(service);
    }

    private async Task<T> UseReconciliationServiceAsync<T>(Func<IReconciliationService, Task<T>> action)
    {
        using var scope = _scopeFactory.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IReconciliationService>();
        return await action(service);
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        // ErrorMessage is cleared but StatusMessage is not, so an import result message survives
        // the reload that ApplyImportResultAsync triggers.
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            var all = await UseServiceAsync(s => s.ListAsync());
            Documents.Clear();
            foreach (var doc in all)
                Documents.Add(doc);

            // Must run before RefreshDisplayedDocuments because that method ends with
            // MovementMatch.ApplyFilter.
            MovementMatch.OnDocumentsReloaded();

            RefreshDisplayedDocuments();

            // Montos ya vinculados a movimientos bancarios (no bloqueante)
            await LoadLinkedAmountsAsync();

            // Passes one tuple per document. If this throws, the catch below sets ErrorMessage
            // even though the documents are already displayed.
            await Overrides.AttachAsync(Documents.Select(d => (
                d.Override,
                d.CustomerCode,
                d.DocumentTypeCode,
                d.DocumentNumber)));
        }
        catch (Exception ex)
        {
            // IsBusy is already false when the FENRINO checks below run, and their failures fall
            // back to defaults without touching ErrorMessage.
            Log.Error(ex, "Error al cargar Cuentas por Cobrar");
            ErrorMessage = "No se pudo cargar Cuentas por Cobrar.";
        }
        finally { IsBusy = false; }

        // Determina si FENRINO está habilitado (no afecta la carga principal)
        try { IsFenrinoEnabled = await UseIntegrationServiceAsync(s => s.IsFenrinoEnabledAsync()); }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al verificar si FENRINO está habilitado");
            IsFenrinoEnabled = false;
        }

        // Same fallback text as the field's initial value.
        try { AccountingSystemDisplayName = await UseIntegrationServiceAsync(s => s.GetAccountingSystemDisplayNameAsync()); }
        catch (Exception ex)
        {
            Log.Warning(ex, "No se pudo obtener el nombre del sistema contable configurado");
            AccountingSystemDisplayName = "sistema contable";
        }
    }

    /// <summary>
    /// The Confirm flag is passed straight to the service. ImportRequiresConfirmation is reset
    /// first so the UI only shows the value from this attempt's result.
    /// </summary>
    [RelayCommand]
    private async Task ImportFileAsync((byte[] Content, string FileName, bool Confirm) file)
    {
        IsBusy = true;
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        ImportRequiresConfirmation = false;
        try
        {
            var result = await UseServiceAsync(s => s.ImportFromFileAsync(file.Content, file.FileName, file.Confirm));
            await ApplyImportResultAsync(result);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al importar archivo de Cuentas por Cobrar");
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
            Log.Error(ex, "Error al importar Cuentas por Cobrar desde FENRINO");
            ErrorMessage = "No se pudo importar desde FENRINO.";
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Shared by both import commands. On failure it shows the service message or a generic one,
    /// copies the confirmation flag, and skips the reload.
    /// </summary>
    private async Task ApplyImportResultAsync(ImportAccountsResult result)
    {
        if (!result.Succeeded)
        {
            ErrorMessage = result.ErrorMessage ?? "No se pudo importar el archivo.";
            ImportRequiresConfirmation = result.RequiresConfirmation;
            return;
        }

        // For example, 5 imported, 2 updated, 0 closed and no warnings gives "Importados: 5 ·
        // Actualizados: 2". The closed part appears only when the count is above zero, and
        // warnings are joined with single spaces.
        StatusMessage = $"Importados: {result.Imported} · Actualizados: {result.Updated}" +
            (result.Closed > 0 ? $" · Ya sin saldo en FENRINO (cerrados): {result.Closed}" : "") +
            (result.Warnings.Count > 0
                ? " · Avisos: " + string.Join(" ", result.Warnings)
                : "");

        // LoadAsync sets IsBusy to false in its own finally, so the caller's busy flag drops
        // before the import command itself finishes.
        await LoadAsync();
    }

    [RelayCommand]
    private async Task DeleteAllAsync()
    {
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // Returns a dummy true only to fit the generic Task<T> shape of UseServiceAsync.
            await UseServiceAsync(async s => { await s.DeleteAllAsync(); return true; });
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al eliminar todas las Cuentas por Cobrar");
            ErrorMessage = "No se pudo eliminar.";
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Vinculación de los documentos con movimientos bancarios.
    /// </summary>
    public DocumentMovementMatchViewModel MovementMatch { get; }

    /// <summary>
    /// The id is captured first because LoadLinkedAmountsAsync rebuilds DisplayedDocuments. Setting
    /// the selection to null and then reselecting forces change notifications even for the same
    /// instance. That also resets EditingGlosa to the stored glosa, dropping unsaved edits, and the
    /// selection ends up null if the document is now filtered out.
    /// </summary>
    private async Task RefreshAfterMovementLinkAsync()
    {
        var selectedId = SelectedDocument?.Id;
        await LoadLinkedAmountsAsync();
        if (selectedId.HasValue)
        {
            var id = selectedId.Value;
            SelectedDocument = null;
            SelectedDocument = DisplayedDocuments.FirstOrDefault(d => d.Id == id);
        }
    }

    [RelayCommand]
    private async Task SaveGlosaAsync()
    {
        // Does nothing when no document is selected.
        if (SelectedDocument is null) return;
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsBusy = true;
        try
        {
            // The service receives the raw buffer, while the local copy stores the trimmed text or
            // null. For example, "  abc " becomes "abc" and "   " becomes null.
            await UseServiceAsync(async s => { await s.UpdateGlosaAsync(SelectedDocument.Id, EditingGlosa); return true; });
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

    /// <summary>
    /// Copies the stored glosa into the buffer, or an empty string when the glosa or the selection
    /// is null.
    /// </summary>
    partial void OnSelectedDocumentChanged(AccountReceivableDto? value)
    {
        EditingGlosa = value?.Glosa ?? string.Empty;
    }

    [RelayCommand]
    private void ClearDueDateFrom() => DueDateFrom = null;

    [RelayCommand]
    private void ClearDueDateTo() => DueDateTo = null;

    /// <summary>
    /// The Where clauses are lazy and read the filter properties only when the foreach below
    /// enumerates them. Text filters are untrimmed case-insensitive substring matches, while the
    /// date, balance, linked and pending columns use the shared DateFilter and AmountFilter
    /// parsers.
    /// </summary>
    private void RefreshDisplayedDocuments()
    {
        var filtered = Documents.AsEnumerable();

        if (!string.IsNullOrWhiteSpace(CustomerNameFilterText))
            filtered = filtered.Where(d => d.CustomerName.Contains(CustomerNameFilterText, StringComparison.OrdinalIgnoreCase));

        if (!string.IsNullOrWhiteSpace(CustomerCodeFilterText))
            filtered = filtered.Where(d => d.CustomerCode.Contains(CustomerCodeFilterText, StringComparison.OrdinalIgnoreCase));

        if (!string.IsNullOrWhiteSpace(DocumentTypeFilterText))
            filtered = filtered.Where(d => d.DocumentTypeCode.Contains(DocumentTypeFilterText, StringComparison.OrdinalIgnoreCase));

        if (!string.IsNullOrWhiteSpace(DocumentNumberFilterText))
            filtered = filtered.Where(d => d.DocumentNumber.Contains(DocumentNumberFilterText, StringComparison.OrdinalIgnoreCase));

        // Compares dates only, ignoring the time of day, and documents without a due date pass
        // both range bounds. For example, with From set to 10 March, a document due 9 March at
        // 23:00 is excluded.
        if (DueDateFrom.HasValue)
            filtered = filtered.Where(d => !d.DueDate.HasValue || d.DueDate.Value.Date >= DueDateFrom.Value.Date);

        if (DueDateTo.HasValue)
            filtered = filtered.Where(d => !d.DueDate.HasValue || d.DueDate.Value.Date <= DueDateTo.Value.Date);

        if (!string.IsNullOrWhiteSpace(CurrencyFilterText))
            filtered = filtered.Where(d => MatchesCurrency(d.CurrencyLabel, CurrencyFilterText));

        if (!string.IsNullOrWhiteSpace(DueDateFilterText))
            filtered = filtered.Where(d => Solvedex.Application.Filtering.DateFilter.Matches(d.DueDate, DueDateFilterText));

        if (!string.IsNullOrWhiteSpace(BalanceFilterText))
            filtered = filtered.Where(d => Solvedex.Application.Filtering.AmountFilter.Matches(d.Balance, BalanceFilterText));

        if (!string.IsNullOrWhiteSpace(LinkedFilterText))
            filtered = filtered.Where(d => Solvedex.Application.Filtering.AmountFilter.Matches(d.LinkedAmount, LinkedFilterText));

        if (!string.IsNullOrWhiteSpace(PendingFilterText))
            filtered = filtered.Where(d => Solvedex.Application.Filtering.AmountFilter.Matches(d.PendingBalance, PendingFilterText));

        // OnlyWithPending: solo documentos con SaldoPendiente != 0 — los ya cancelados se descartan
        if (OnlyWithPending)
            filtered = filtered.Where(d => Math.Abs(d.PendingBalance) > 0.004m);

        // Applied last, so MovementMatch only narrows the documents that already passed every
        // other filter.
        filtered = MovementMatch.ApplyFilter(filtered);

        // Clearing and re-adding raises one collection notification per item instead of replacing
        // the collection instance the view is bound to.
        DisplayedDocuments.Clear();
        foreach (var doc in filtered)
            DisplayedDocuments.Add(doc);

        RecomputeSummary();
    }

    /// <summary>
    /// Works on DisplayedDocuments, so every total follows the active filters. The soles figures
    /// are all documents not flagged IsDollar.
    /// </summary>
    private void RecomputeSummary()
    {
        SummaryDocumentCount = DisplayedDocuments.Count;

        // Mantenemos sumas separadas por moneda. Como la escala de Soles puede ocultar los importes en USD
        // cuando el usuario olvida aplicar el tipo de cambio, ver tarjetas independientes da mucha más
        // visibilidad sobre qué parte de la cartera viene de cada moneda.
        SummaryTotalBalance = DisplayedDocuments.Where(d => !d.IsDollar).Sum(d => d.Balance);
        SummaryPendingBalance = DisplayedDocuments.Where(d => !d.IsDollar).Sum(d => d.PendingBalance);
        SummaryTotalBalanceUsd = DisplayedDocuments.Where(d => d.IsDollar).Sum(d => d.Balance);
        SummaryPendingBalanceUsd = DisplayedDocuments.Where(d => d.IsDollar).Sum(d => d.PendingBalance);
        HasDollarDocuments = DisplayedDocuments.Any(d => d.IsDollar);

        // A document is overdue only when its due date is strictly before today and its Balance,
        // not its PendingBalance, is exactly non-zero. For example, one due yesterday with balance
        // 100 counts, but one due today does not.
        var today = DateTime.Today;
        var overdue = DisplayedDocuments
            .Where(d => d.DueDate.HasValue && d.DueDate.Value.Date < today && d.Balance != 0m)
            .ToList();
        SummaryOverdueCount = overdue.Count;
        SummaryOverdueBalance = overdue.Where(d => !d.IsDollar).Sum(d => d.Balance);
        SummaryOverdueBalanceUsd = overdue.Where(d => d.IsDollar).Sum(d => d.Balance);
    }

    /// <summary>
    /// Writes LinkedAmount onto the shared DTOs in place. A document missing from the returned
    /// dictionary gets 0, and DisplayedDocuments is then rebuilt so the linked and pending filters
    /// see the new values.
    /// </summary>
    private async Task LoadLinkedAmountsAsync()
    {
        try
        {
            var amounts = await UseReconciliationServiceAsync(s =>
                s.GetLinkedAmountsByDocumentAsync(Domain.Entities.ReconciliationTargetType.AccountReceivable));

            foreach (var doc in Documents)
                doc.LinkedAmount = amounts.TryGetValue(doc.Id, out var v) ? v : 0m;

            RefreshDisplayedDocuments();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "No se pudo cargar el monto ya vinculado a movimientos bancarios (no bloqueante)");
        }
    }
}
