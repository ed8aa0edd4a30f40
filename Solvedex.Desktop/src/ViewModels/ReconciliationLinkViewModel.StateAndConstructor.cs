using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Banking;
using Solvedex.Application.Reconciliation;
using Solvedex.Domain.Entities;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

public partial class ReconciliationLinkViewModel : ObservableObject
{
    /// <summary>Etiqueta del ID del tercero según el tipo de objetivo: DNI para recibos, RUC para pagos.</summary>
    public string PartyCodeLabel => RestrictedTargetType == ReconciliationTargetType.Payment ? "RUC" : "DNI";

    /// <summary>Filtro por columna (header del combo): fragmento de RUC del proveedor (filtra el código del tercero del documento; <c>Contains</c>, ignora mayúsculas); vacío = ninguno.</summary>
    [ObservableProperty]
    private string vouRucFilterText = string.Empty;

    /// <inheritdoc cref="VouRucFilterText" />
    [ObservableProperty]
    private string vouPartyFilterText = string.Empty;

    /// <inheritdoc cref="VouRucFilterText" />
    [ObservableProperty]
    private string vouMesVFilterText = string.Empty;

    /// <inheritdoc cref="VouRucFilterText" />
    [ObservableProperty]
    private string vouOrigenFilterText = string.Empty;

    /// <inheritdoc cref="VouRucFilterText" />
    [ObservableProperty]
    private string vouVoucherFilterText = string.Empty;

    /// <inheritdoc cref="VouRucFilterText" />
    [ObservableProperty]
    private string vouNumeroFilterText = string.Empty;

    /// <summary>Filtro por columna (header del combo): fecha de emisión editable con ayuda para escribir rangos; vacío = ninguno.</summary>
    [ObservableProperty]
    private string vouIssueDateFilterText = string.Empty;

    /// <inheritdoc cref="VouIssueDateFilterText" />
    [ObservableProperty]
    private string vouDueDateFilterText = string.Empty;

    /// <summary>Filtro por columna (header del combo): saldo original editable con ayuda para escribir rangos; vacío = ninguno.</summary>
    [ObservableProperty]
    private string vouBalanceFilterText = string.Empty;

    /// <summary>Filtro por columna (header del combo): Dif. editable con ayuda para escribir rangos; vacío = ninguno.</summary>
    [ObservableProperty]
    private string vouDifFilterText = string.Empty;

    /// <summary>Candidatos de comprobantes. Lo pendiente considera tanto el saldo del documento como lo ya vinculado a este movimiento.</summary>
    public ObservableCollection<OpenDocumentSearchResultDto> SearchResults { get; } = new();

    /// <summary>Filas visibles = candidatos con saldo pendiente + el filtro por cada columna.</summary>
    public ObservableCollection<OpenDocumentSearchResultDto> DisplayedVouCandidates { get; } = new();

    /// <summary>Sin jerarquía: plano.</summary>
    public ObservableCollection<ReconciliationLinkDto> Links { get; } = new();

    [ObservableProperty]
    private string? searchText = string.Empty;

    /// <summary>Motivo mostrado mientras las líneas de FENRINO todavía no están disponibles.</summary>
    public string VouLinesUnavailableReason { get; private set; } = "Todavía se están leyendo las líneas de FENRINO: espera unos segundos y vuelve a intentar.";

    public ReconciliationLinkViewModel(IServiceScopeFactory scopeFactory, BankTransactionDto transaction, Guid? preSelectedDocumentId = null, BankAccountDto? bankAccount = null)
    {
        _scopeFactory = scopeFactory;
        Transaction = transaction;
        currentStatusLabel = transaction.StatusLabel;
        PreSelectedDocumentId = preSelectedDocumentId;
        BankAccount = bankAccount;
        using IServiceScope scope = _scopeFactory.CreateScope();
        // The notifier is read from a scope that is disposed when the constructor returns, yet the
        // reference and the subscription outlive it. The instance must therefore be shared beyond
        // the scope.
        _changeNotifier = scope.ServiceProvider.GetRequiredService<IBankTransactionsChangeNotifier>();
        // Subscribing here keeps this view model reachable from the notifier until
        // UnsubscribeFromChanges runs, so the window must call it on close.
        _changeNotifier.Changed += OnExternalChange;
    }

    /// <summary>Recarga la ventana cuando otra ventana cambia este movimiento (o todos), salvo que esté ocupada.</summary>
    private void OnExternalChange(Guid? changedBankTransactionId)
    {
        // Events can fire on a background thread, so the handler re-posts itself to the UI
        // dispatcher before it touches bound state. With no Application (no dispatcher), it runs
        // inline.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.InvokeAsync(() => OnExternalChange(changedBankTransactionId));
            return;
        }

        // A null id means "everything changed" and always reloads. A specific id reloads only when
        // it is this window's movement.
        if (changedBankTransactionId is Guid changedId && changedId != Transaction.Id)
            return;
        // Skipped while busy so an external notification cannot start a second load over an
        // operation in progress; that change is not replayed later.
        if (IsBusy)
            return;
        LoadAsync();
    }

    /// <summary>Relee el estado del movimiento para actualizar el header sin cerrar la ventana.</summary>
    private async Task RefreshCurrentStatusAsync()
    {
        try
        {
            Guid id = Transaction.Id;
            // The service call runs on the thread pool with its own scope, so the UI thread is not
            // blocked. After the await, execution resumes on the caller's context, where the label
            // is set.
            BankTransactionDto? refreshed = await Task.Run(async () =>
            {
                using IServiceScope scope = _scopeFactory.CreateScope();
                return await scope.ServiceProvider.GetRequiredService<IBankTransactionService>().GetByIdAsync(id, CancellationToken.None);
            });
            // A null result (movement no longer found) leaves the previous status label in place
            // instead of clearing the header.
            if (refreshed is not null)
                CurrentStatusLabel = refreshed.StatusLabel;
        }
        catch (Exception ex)
        {
            // Failures are only logged. The header keeps the last known status, and the window
            // stays open.
            Log.Warning(ex, "No se pudo releer el estado del movimiento {TransactionId}", Transaction.Id);
        }
    }

    public void UnsubscribeFromChanges()
    {
        // Must be paired with the subscription made in the constructor. Without it, a closed
        // window keeps reloading on every change notification.
        _changeNotifier.Changed -= OnExternalChange;
    }

    /// <summary>
    /// Resuelve la etiqueta de la cuenta contable del movimiento (<c>"código - nombre"</c>, del catálogo activo).
    /// Queda <c>null</c> si la fila no tiene <see cref="BankAccountDto.ChartAccountCode"/>; si el código no figura en el
    /// catálogo (o falla la lectura), se muestra el código pelado.
    /// </summary>
    [RelayCommand]
    private async Task LoadAccountingAccountLabelAsync()
    {
        // With no bank account or no chart code, the label is cleared, and the catalog is not
        // queried.
        string? code = BankAccount?.ChartAccountCode;
        if (string.IsNullOrWhiteSpace(code))
        {
            AccountingAccountLabel = null;
            return;
        }

        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            var names = await scope.ServiceProvider.GetRequiredService<IChartOfAccountService>().ListActiveCodeNamesAsync(CancellationToken.None);
            // The match is an exact, case-sensitive code comparison against the active catalog
            // only. An inactive or differently cased code falls back to the bare code.
            ChartAccountCodeName? match = names.FirstOrDefault(a => a.Code == code);
            AccountingAccountLabel = match is null ? code : match.Code + " - " + match.Name;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "No se pudo resolver el nombre de la cuenta contable {Code} para el header de Vincular", code);
            // A catalog read failure still shows the code, so the header is never left blank when
            // a code exists.
            AccountingAccountLabel = code;
        }
    }

    /// <summary>Relanza la búsqueda usando el primer filtro de columna con texto (RUC, número o tercero).</summary>
    private async void RequeryVouCandidates()
    {
        // Priority is RUC, then document number, then party name. Only the first non-blank one
        // becomes the server query; the other column filters act only client-side in
        // RefreshDisplayedVouCandidates.
        string? query = VouRucFilterText;
        if (string.IsNullOrWhiteSpace(query))
            query = VouNumeroFilterText;
        if (string.IsNullOrWhiteSpace(query))
            query = VouPartyFilterText;
        // If all three are blank, SearchText receives that blank value, so the search runs with no
        // text.
        SearchText = query;
        // async void: an exception thrown by SearchAsync is not observed by any caller and
        // surfaces on the synchronization context.
        await SearchAsync();
    }

    /// <summary>
    /// Quita de la lista visible los candidatos ya totalmente vinculados (<c>|Balance| - AlreadyLinkedAmount</c> sin pendiente);
    /// los parcialmente vinculados se quedan (con su saldo pendiente se les puede seguir asociando).
    /// </summary>
    private static bool HasPendingToLink(OpenDocumentSearchResultDto d) =>
        Math.Abs(d.Balance) - d.AlreadyLinkedAmount > 0.004m;

    /// <summary>Recalcula la lista visible aplicando, en cascada, los filtros de cada header.</summary>
    private void RefreshDisplayedVouCandidates()
    {
        // The pending-balance filter always applies first, even when every header filter is empty.
        IEnumerable<OpenDocumentSearchResultDto> filtered = SearchResults.Where(HasPendingToLink);
        // Each non-empty header narrows the previous result (AND). Blank or whitespace-only text
        // disables that column.
        if (!string.IsNullOrWhiteSpace(VouRucFilterText))
            filtered = filtered.Where(r => r.PartyCode.Contains(VouRucFilterText, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(VouPartyFilterText))
            filtered = filtered.Where(r => r.PartyName.Contains(VouPartyFilterText, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(VouMesVFilterText))
            filtered = filtered.Where(r => (r.VouMesV ?? string.Empty).Contains(VouMesVFilterText, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(VouOrigenFilterText))
            filtered = filtered.Where(r => (r.VouOrigenT ?? string.Empty).Contains(VouOrigenFilterText, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(VouVoucherFilterText))
            filtered = filtered.Where(r => (r.VouVoucherNumber ?? string.Empty).Contains(VouVoucherFilterText, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(VouNumeroFilterText))
            filtered = filtered.Where(r => (r.VouDocumentNumero ?? string.Empty).Contains(VouNumeroFilterText, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(VouIssueDateFilterText))
            filtered = filtered.Where(r => Application.Filtering.DateFilter.Matches(r.IssueDate, VouIssueDateFilterText));
        if (!string.IsNullOrWhiteSpace(VouDueDateFilterText))
            filtered = filtered.Where(r => Application.Filtering.DateFilter.Matches(r.DueDate, VouDueDateFilterText));
        if (!string.IsNullOrWhiteSpace(VouBalanceFilterText))
            filtered = filtered.Where(r => Application.Filtering.AmountFilter.Matches(r.Balance, VouBalanceFilterText));
        if (!string.IsNullOrWhiteSpace(VouDifFilterText))
            filtered = filtered.Where(r => Application.Filtering.AmountFilter.Matches(r.Dif, VouDifFilterText));

        // The query is lazy and is enumerated only here. It reads the filter texts at this moment,
        // so the list must be rebuilt whenever a filter or SearchResults changes.
        DisplayedVouCandidates.Clear();
        foreach (OpenDocumentSearchResultDto r in filtered)
            DisplayedVouCandidates.Add(r);
    }

    [ObservableProperty]
    private string busyText = "Procesando…";

    [ObservableProperty]
    private string errorMessage = string.Empty;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    /// <summary>Opciones de flujo de efectivo.</summary>
    public ObservableCollection<CatalogOption> FlujoEfectivoOptions { get; } = new();

    /// <summary>Todas las cuentas del plan contable activas, como una sola lista.</summary>
    public BulkObservableCollection<CatalogOption> AllChartAccountOptions { get; } = new();

    /// <summary>Opciones del campo "Condición de pago" de la línea de vouchers.</summary>
    public ObservableCollection<CatalogOption> MedioPagoOptions { get; } = new();

    /// <summary>Candidatos visibles de la lista de recomendaciones.</summary>
    public ObservableCollection<OpenDocumentSearchResultDto> DisplayedRecommendations { get; } = new();

    /// <summary>
    /// Filtro de fecha del lateral derecho: día del mes editable u operador corto. Vacío = sin filtro al respecto.
    /// </summary>
    [ObservableProperty]
    private string recommendationDayFilterText = string.Empty;

    /// <summary>
    /// Fecha del comprobante que se usa para el filtro: <c>Emisión</c> o <c>Vencimiento</c>.
    /// </summary>
    public IReadOnlyList<string> RecommendationDateFieldOptions { get; } = new[] { "Emisión", "Vencimiento" };

    /// <summary>Mes del filtro lateral, o <c>"Todos"</c> para operar solo con <see cref="RecommendationDayFilterText"/>/<see cref="RecommendationYearFilterText"/>.</summary>
    public IReadOnlyList<string> RecommendationMonthFilterOptions { get; } = new[]
    {
        "Todos", "Enero", "Febrero", "Marzo", "Abril", "Mayo", "Junio", "Julio", "Agosto", "Setiembre", "Octubre", "Noviembre", "Diciembre"
    };

    [ObservableProperty]
    private string recommendationYearFilterText = string.Empty;

    /// <summary>
    /// Ventana cercana del lateral derecho (±días alrededor de la fecha del movimiento). Default 15 días.
    /// </summary>
    [ObservableProperty]
    private string recommendationNearDaysText = "15";

    [ObservableProperty]
    private string directExpenseAccountCode = string.Empty;
    [ObservableProperty]
    private string directExpensePartyCode = string.Empty;
    [ObservableProperty]
    private string directExpensePartyName = string.Empty;

    /// <summary>RUC o DNI del tercero de la línea de gasto directo.</summary>
    [ObservableProperty]
    private string directExpenseDocumentTypeCode = string.Empty;

    /// <summary>Número de documento de la línea de gasto directo.</summary>
    [ObservableProperty]
    private string directExpenseDocumentNumber = string.Empty;

    /// <summary>Líneas de gasto directo del panel (cuenta + detalle opcional de tercero/documento/importe) — una por cuenta contable del movimiento.</summary>
    public ObservableCollection<DirectExpenseLineInputRow> DirectExpenseLines { get; } = new();

    /// <summary>Comprobantes marcados en esta ventana.</summary>
    private readonly List<OpenDocumentSearchResultDto> _directMarked = new();

    /// <summary>Ids de los comprobantes marcados en esta ventana.</summary>
    [ObservableProperty]
    private IReadOnlyList<Guid> directMarkedIds = Array.Empty<Guid>();

    /// <summary>Referencia corta de cuántos comprobantes están marcados en esta ventana; vacío oculta el chip.</summary>
    [ObservableProperty]
    private string directMarkStatus = string.Empty;

    /// <summary>Ajustes de la Diferencia del movimiento: cada fila = un concepto justificado (monto / cuenta contable / tercero).</summary>
    public ObservableCollection<MatchAdjustmentRow> DirectAdjustments { get; } = new();

    /// <summary>Botones pre-configurados de ajuste de la Diferencia: usan la cuenta contable guardada del concepto.</summary>
    public IReadOnlyList<MatchQuickAdjustment> DirectQuickAdjustments { get; } = Solvedex.Application.Banking.DifferenceJustifications.Usable()
        .Select(c => new MatchQuickAdjustment(c.Name, c.Percent, c.AccountCode)).ToList();

    [ObservableProperty]
    private string directAdjustmentsCheckText = string.Empty;

    /// <summary>Comprobantes candidatos del panel.</summary>
    public ObservableCollection<PanelDocumentRow> PanelCandidates { get; } = new();

    /// <summary>Vista previa del asiento en el panel.</summary>
    public ObservableCollection<PanelPreviewLine> PanelPreviewLines { get; } = new();

    /// <summary>Las filas disponibles por ID del documento.</summary>
    private readonly Dictionary<Guid, PanelDocumentRow> _panelRows = new();

    /// <summary>Orden de chequeo de una sesión del panel.</summary>
    private readonly List<Guid> _panelCheckOrder = new();

    [ObservableProperty]
    private string panelSearchText = string.Empty;

    [ObservableProperty]
    private string panelBalanceText = string.Empty;

    [ObservableProperty]
    private string panelBestMatchHint = string.Empty;

    /// <summary>
    /// <c>true</c> mientras se cargan el saldo del movimiento y los candidatos del panel.
    /// </summary>
    [ObservableProperty]
    private bool isPanelLoading = true;

    private string _panelExpenseSearch = string.Empty;

    public ObservableCollection<QuickAdjustmentOption> PanelQuickAdjustments { get; } = new();

    public ObservableCollection<PanelSireRow> PanelSireCandidates { get; } = new();

    [ObservableProperty]
    private string sireHint = string.Empty;

    [ObservableProperty]
    private string sireSelectionText = string.Empty;

    public ObservableCollection<DeductionInputRow> VouDeductions { get; } = new();

    public ObservableCollection<JournalPreviewLineRow> VouPreviewLines { get; } = new();

    [ObservableProperty]
    private string vouPreviewError = string.Empty;

    [ObservableProperty]
    private string vouPreviewTotalDebe = "0.00";

    [ObservableProperty]
    private string vouPreviewTotalHaber = "0.00";

    /// <summary>
    /// Defaults to 1, meaning no currency conversion until a rate is set.
    /// </summary>
    [ObservableProperty]
    private decimal vouExchangeRate = 1m;

    [ObservableProperty]
    private string vouGlosa = string.Empty;

    /// <summary>TC oficial como referencia para contrastar contra <see cref="VouExchangeRate"/>; vacío hasta que se resuelve algún valor.</summary>
    [ObservableProperty]
    private string officialExchangeRateText = string.Empty;

    [ObservableProperty]
    private string manualGlosa = string.Empty;

    /// <summary>Glosa en edición de un vínculo guardado.</summary>
    [ObservableProperty]
    private string editLinkNotes = string.Empty;

    /// <summary>TC en edición de un vínculo guardado.</summary>
    [ObservableProperty]
    private decimal editLinkExchangeRate = 1m;

    /// <summary>Líneas adicionales en la edición de un vínculo guardado.</summary>
    public ObservableCollection<DeductionInputRow> EditLinkDeductions { get; } = new();

    [ObservableProperty]
    private string advancedRucFilter = string.Empty;

    [ObservableProperty]
    private string advancedPartyFilter = string.Empty;

    [ObservableProperty]
    private string advancedDocTypeFilter = string.Empty;

    [ObservableProperty]
    private string advancedDocNumberFilter = string.Empty;

    [ObservableProperty]
    private string advancedBalanceFilter = string.Empty;

    /// <summary>
    /// Documentos del buscador avanzado que pasan el filtro de las columnas.
    /// </summary>
    public ObservableCollection<OpenDocumentSearchResultDto> AdvancedFilteredResults { get; } = new();

    /// <summary>
    /// Líneas adicionales de la asignación del buscador avanzado.
    /// </summary>
    public ObservableCollection<DeductionInputRow> AdvancedDeductions { get; } = new();

    /// <summary>La glosa manual del vínculo del buscador avanzado.</summary>
    [ObservableProperty]
    private string advancedGlosa = string.Empty;

    /// <summary>
    /// Documentos recomendados para asignar uno por uno o varios de una sola vez.
    /// </summary>
    public ObservableCollection<OpenDocumentSearchResultDto> RecommendedResults { get; } = new();
}
