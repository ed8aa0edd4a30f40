/*
 * Pairs one opened bank movement, or several checked ones, with the receivable or payable
 * documents the user marks, and keeps a running balance that shows whether they cancel to zero.
 * Bank accounts and pending movements come from scoped services, run on background tasks, into
 * private caches; the search filter copies them into Movements. Opening a movement, checking
 * movements or marking documents clears the cached match scores, asks the owning tab to refilter
 * through ApplyFilter, and recalculates the balance in RefreshBalance. Linking and previewing
 * share PlanMarkedAsync and BuildPlan, which split the bank amounts across the documents and
 * supply exchange rates for foreign-currency documents. The flags _suppressReload, _refreshingList
 * and _keepMarks are raised around writes made by code, so the property-change handlers do not
 * treat those writes as user actions.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Banking;
using Solvedex.Application.Reconciliation;
using Solvedex.Application.Receivables;
using Solvedex.Domain.Entities;
using Microsoft.Extensions.DependencyInjection;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Sub-pestaña "Buscar movimientos": el usuario elige el movimiento del banco y ve, en la pestaña
/// del documento (CxC o CxP), los documentos que el movimiento paga/cobra con el doble control:
/// <c>NO queda nada = diferencia 0.00</c>.
/// </summary>
public partial class DocumentMovementMatchViewModel : ObservableObject
{
    /// <summary>
    /// Lowest match score a document needs to enter _scores. A document whose best score over all
    /// queries is below 2 gets no reason text, does not count in MatchCount, and is never shown by
    /// the match-only filter.
    /// </summary>
    private const int MinMatchScore = 2;

    /// <summary>
    /// One shared message for the many-to-many case: ToggleMark, RefreshBalance and PlanMarkedAsync
    /// all reject more than one checked movement combined with more than one marked document.
    /// </summary>
    private const string ManyToManyError =
        "Con varios movimientos marcados solo se puede vincular UN documento. Para varios documentos deja un solo movimiento. " +
        "Si un pago mezcla varios de cada lado, vincúlalo por partes.";

    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Returns every document loaded in the owning tab. Scores enumerates it again each time the
    /// cache is rebuilt, so it must reflect the current load.
    /// </summary>
    private readonly System.Func<IEnumerable<ILinkableDocument>> _allDocuments;
    /// <summary>
    /// Asks the owning tab to run its document filter (ApplyFilter) again. It is called after
    /// anything that changes scores, marks, the opened movement or the active sub-tab.
    /// </summary>
    private readonly System.Action _refreshDocuments;
    /// <summary>
    /// Awaited after links are created so the owner can reload its documents. AfterPanelClosedAsync
    /// logs and ignores any failure here, then reloads movements anyway.
    /// </summary>
    private readonly System.Func<Task> _afterLinked;
    /// <summary>
    /// Match results per document id for the opened movement or checked set. Null means stale.
    /// Every change of movement, checks, documents or a completed link sets it back to null, so the
    /// next Scores call recomputes it.
    /// </summary>
    private Dictionary<Guid, MovementDocumentMatcher.Match>? _scores;
    /// <summary>
    /// Set only after a successful account load. A failed load leaves it false, so the next
    /// activation tries again.
    /// </summary>
    private bool _accountsLoaded;
    /// <summary>
    /// True while code assigns SelectedBankAccount. OnSelectedBankAccountChanged then skips its own
    /// movement load, because the caller loads movements itself right after.
    /// </summary>
    private bool _suppressReload;
    /// <summary>
    /// True while code assigns ListSelection or rebuilds Movements. OnListSelectionChanged ignores
    /// those writes instead of opening the row as if the user had clicked it.
    /// </summary>
    private bool _refreshingList;
    /// <summary>
    /// True while code changes SelectedMovement. OnSelectedMovementChanged then keeps the checked
    /// movements and the marked documents instead of dropping them.
    /// </summary>
    private bool _keepMarks;
    /// <summary>
    /// Id of the movement opened last. A real change of movement is detected against it, and only
    /// then are the marks cleared.
    /// </summary>
    private Guid? _previousMovementId;
    /// <summary>
    /// Movement ids to check and open on the next LoadMovementsAsync. That method clears it once
    /// used, so it applies a single time.
    /// </summary>
    private List<Guid>? _preselectIds;
    /// <summary>
    /// Account to select on the next EnsureBankAccountsAsync. It is cleared once applied.
    /// </summary>
    private Guid? _preselectAccountId;

    /// <summary>
    /// Holds every account the service returns, inactive ones included. The filter list only shows
    /// active accounts, but FindBankAccount can still resolve the others.
    /// </summary>
    private readonly Dictionary<Guid, BankAccountDto> _accountsById = new();
    private readonly List<TransactionCandidateDto> _allMovements = new();
    /// <summary>
    /// Official rates keyed by the date part of the movement date. A null value marks a date that
    /// was looked up without a usable rate. RateKnown treats that date as settled, so it is not
    /// fetched again.
    /// </summary>
    private readonly Dictionary<DateTime, decimal?> _officialRates = new();
    /// <summary>
    /// Dates with a rate lookup in flight. LoadRatesAsync skips them, so repeated balance refreshes
    /// do not start duplicate requests for the same date.
    /// </summary>
    private readonly HashSet<DateTime> _ratesLoading = new();

    /// <summary>
    /// True while the movements sub-tab is shown. Turning it on loads accounts and movements, and
    /// the owner's filter reads it to decide whether to narrow its documents at all.
    /// </summary>
    [ObservableProperty]
    private bool isActive;

    [ObservableProperty]
    private BankAccountFilterOption? selectedBankAccount;

    /// <summary>
    /// The movement currently opened. Setting it runs OnSelectedMovementChanged, which may drop
    /// checks and marks, clears the scores and recalculates the balance.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedMovement), nameof(SelectedMovementText))]
    private TransactionCandidateDto? selectedMovement;

    /// <summary>
    /// Row highlighted in the movement list. It is kept apart from SelectedMovement so code can
    /// sync the highlight without reopening the movement, and a filtered-out movement can stay open
    /// with no highlighted row.
    /// </summary>
    [ObservableProperty]
    private TransactionCandidateDto? listSelection;

    /// <summary>
    /// Switch for the owner's document list: when on, ApplyFilter keeps only matched or already
    /// marked documents and sorts them.
    /// </summary>
    [ObservableProperty]
    private bool matchOnly;

    /// <summary>
    /// Number of entries in _scores. Scores sets it when it rebuilds the cache, and ApplyFilter
    /// resets it to 0 when no comparison applies.
    /// </summary>
    [ObservableProperty]
    private int matchCount;

    [ObservableProperty]
    private bool isLoading;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private int markedCount;

    /// <summary>
    /// Sum of the absolute pending balances of the marked documents. RefreshBalance sets it, and
    /// AdjustmentGap and AddQuickAdjustment read it.
    /// </summary>
    [ObservableProperty]
    private decimal markedTotal;

    /// <summary>
    /// True only when at least one document is marked and the difference is under half a cent, or,
    /// for foreign documents, when the plan leaves no bank amount and no uncovered document.
    /// </summary>
    [ObservableProperty]
    private bool isBalanced;

    [ObservableProperty]
    private int checkedMovementsCount;

    [ObservableProperty]
    private bool hasMultipleMovements;

    /// <summary>
    /// User switch for foreign-currency documents. When on, the balance and the plan use the single
    /// rate from AdjustedRate in place of each movement's manual or official rate.
    /// </summary>
    [ObservableProperty]
    private bool adjustExchangeRate;

    /// <summary>
    /// RefreshBalance resets it to false on every run. Only RefreshForeignBalance sets it to true,
    /// and only after every used movement's rate is known.
    /// </summary>
    [ObservableProperty]
    private bool canAdjustExchangeRate;

    [ObservableProperty]
    private string movementSearchText = string.Empty;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    [ObservableProperty]
    private string errorMessage = string.Empty;

    [ObservableProperty]
    private string movementsInfo = string.Empty;

    [ObservableProperty]
    private string balanceText = string.Empty;

    [ObservableProperty]
    private string balanceDetailText = string.Empty;

    [ObservableProperty]
    private string checkedMovementsText = string.Empty;

    [ObservableProperty]
    private string checkedMovementsTotalText = string.Empty;

    /// <summary>
    /// Filtered view of _allMovements built by ApplyMovementFilter. It holds the same DTO
    /// instances, so check flags set on one are seen in the other.
    /// </summary>
    public ObservableCollection<TransactionCandidateDto> Movements { get; } = new();
    public ObservableCollection<BankAccountFilterOption> BankAccounts { get; } = new();
    /// <summary>
    /// Order matters: the last marked document takes the adjustments, names the banner, and is the
    /// last one filled by BuildPlan.
    /// </summary>
    public ObservableCollection<ILinkableDocument> MarkedDocuments { get; } = new();
    /// <summary>
    /// Order matters: BuildPlan takes bank money from these movements in this order, and the first
    /// one supplies the currency label of the totals line.
    /// </summary>
    public ObservableCollection<TransactionCandidateDto> CheckedMovements { get; } = new();

    public DocumentMovementMatchViewModel(
        IServiceScopeFactory scopeFactory,
        ReconciliationTargetType targetType,
        System.Func<IEnumerable<ILinkableDocument>> allDocuments,
        System.Action refreshDocuments,
        System.Func<Task> afterLinked)
    {
        _scopeFactory = scopeFactory;
        TargetType = targetType;
        _allDocuments = allDocuments;
        _refreshDocuments = refreshDocuments;
        _afterLinked = afterLinked;
        // Every add, remove or clear on the marks recalculates the balance. ToggleMark, Unmark,
        // ClearMarks and OnDocumentsReloaded rely on this instead of calling RefreshBalance
        // themselves.
        MarkedDocuments.CollectionChanged += (_, _) => RefreshBalance();
        // Adjustment rows added or removed update HasAdjustments and the balance through
        // OnAdjustmentsChanged.
        Adjustments.CollectionChanged += (_, _) => OnAdjustmentsChanged();
    }

    public IServiceScopeFactory ScopeFactory => _scopeFactory;
    public ReconciliationTargetType TargetType { get; }
    /// <summary>true en CxC (<c>Ingreso</c>): el flujo se ve desde el lado del cliente.</summary>
    private bool IsReceivable => TargetType == ReconciliationTargetType.Ingreso;

    /// <summary>
    /// Heading and verb differ by side: receivables (Ingreso) use incoming movements and the verb
    /// "cobra", payables use outgoing movements and "paga".
    /// </summary>
    public string MovementsTitle => IsReceivable ? "Ingresos del banco por vincular" : "Egresos del banco por vincular";
    public string DocumentsWord => IsReceivable ? "cobra" : "paga";

    /// <summary>Confirmación previa al vincular. La pone la ventana (CxC y CxP confirman distinto).</summary>
    public System.Func<string, bool>? ConfirmLink { get; set; }

    /// <summary>
    /// Pide a la ventana abrir el panel de vinculación con el <see cref="MovementPanelRequest"/> ya armado
    /// (el movimiento y los documentos marcados). Al cerrar el panel, la ventana llama
    /// <see cref="AfterPanelClosedAsync"/>, que recarga estado y movimientos.
    /// </summary>
    public event EventHandler<MovementPanelRequest>? OpenPanelRequested;

    /// <summary>
    /// Muestra el asiento que se crearía al vincular lo marcado o, sin documentos marcados, el asiento del movimiento.
    /// </summary>
    public event EventHandler<IReadOnlyList<JournalPreviewViewModel>>? JournalPreviewRequested;

    /// <summary>Muestra la tabla del documento (pagos/cobros) y marca sólo esa pestaña.</summary>
    [RelayCommand]
    private void ShowDocument() => IsActive = false;

    /// <summary>Muestra la tabla de movimientos del banco.</summary>
    [RelayCommand]
    private void ShowMovements() => IsActive = true;

    /// <summary>
    /// Not a stored property: the generated SelectedMovement setter raises its change, through the
    /// attribute on the field, so bindings refresh.
    /// </summary>
    public bool HasSelectedMovement => SelectedMovement is not null;

    /// <summary>
    /// Shows the movement date as dd/MM/yyyy and the account label, then " · Op. " and the
    /// reference only when the reference is not blank.
    /// </summary>
    public string SelectedMovementText => SelectedMovement is null
        ? string.Empty
        : $"{SelectedMovement.TransactionDate:dd/MM/yyyy} · {SelectedMovement.BankAccountLabel}" +
          (string.IsNullOrWhiteSpace(SelectedMovement.Reference) ? string.Empty : $" · Op. {SelectedMovement.Reference}");

    /// <summary>
    /// Manual reload that keeps the opened and checked movements, because LoadMovementsAsync
    /// restores them by id.
    /// </summary>
    [RelayCommand]
    private Task RefreshMovementsAsync() => LoadMovementsAsync();

    /// <summary>Cierra la vista del movimiento (<c>SelectedMovement</c>), quita los tildes y suelta la selección de la lista.</summary>
    [RelayCommand]
    private void ClearMovement()
    {
        // Checks are cleared first. When SelectedMovement becomes null, OnSelectedMovementChanged
        // then finds no checks and a previous id, so it also clears the marked documents, the
        // adjustments and the rate switch.
        ClearMovementChecks();
        SelectedMovement = null;
        // The null assignment is fenced like every other write made by code, so it cannot be read
        // as a user choice.
        _refreshingList = true;
        ListSelection = null;
        _refreshingList = false;
    }

    /// <summary>
    /// Accounts must come first: LoadMovementsAsync reads SelectedBankAccount to pass the account
    /// filter to the query.
    /// </summary>
    private async Task EnsureLoadedAsync()
    {
        await EnsureBankAccountsAsync();
        await LoadMovementsAsync();
    }

    /// <summary>
    /// Returns null for an unknown id. Inactive accounts are found too, because the dictionary
    /// keeps every account loaded.
    /// </summary>
    public BankAccountDto? FindBankAccount(Guid bankAccountId) =>
        _accountsById.TryGetValue(bankAccountId, out var account) ? account : null;

    private async Task EnsureBankAccountsAsync()
    {
        // Already loaded: only a pending account preselection is applied. The reload is suppressed
        // because EnsureLoadedAsync loads movements right after this returns. An id not in the
        // list falls back to the first option, "Todas las cuentas".
        if (_accountsLoaded)
        {
            if (_preselectAccountId is { } pre)
            {
                _suppressReload = true;
                SelectedBankAccount = BankAccounts.FirstOrDefault(o => o.Id == pre) ?? BankAccounts[0];
                _suppressReload = false;
                _preselectAccountId = null;
            }

            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var banking = scope.ServiceProvider.GetRequiredService<IBankingService>();
            // The query runs on a thread-pool task. The scope is disposed only after the await
            // completes, because of the using declaration.
            var accounts = await Task.Run(() => banking.ListBankAccountsAsync());

            // Raised for the whole rebuild. Clearing and refilling BankAccounts and setting the
            // selection must not each start a movement load; the finally block lowers it again
            // even on failure.
            _suppressReload = true;
            _accountsById.Clear();
            foreach (var account in accounts)
            {
                _accountsById[account.Id] = account;
            }

            BankAccounts.Clear();
            // The first option has a null id, meaning no account filter. LoadMovementsAsync passes
            // that null as the account to the service.
            BankAccounts.Add(new BankAccountFilterOption(null, "Todas las cuentas"));
            // Only active accounts are offered, ordered by bank name and then by alias.
            foreach (var account in accounts.Where(a => a.IsActive)
                                            .OrderBy(a => a.BankName)
                                            .ThenBy(a => a.Alias))
            {
                // Label symbol: "US$" when the account currency is USD in any letter case; every
                // other currency is shown as "S/".
                var simbolo = string.Equals(account.Currency, "USD", StringComparison.OrdinalIgnoreCase) ? "US$" : "S/";
                var etiqueta = string.IsNullOrWhiteSpace(account.Alias) ? account.BankName : account.Alias;
                // Label format, for example alias "Main" with number 123 in USD gives "Main · 123
                // (US$)". A blank alias falls back to the bank name.
                BankAccounts.Add(new BankAccountFilterOption(account.Id, $"{etiqueta} · {account.AccountNumber} ({simbolo})"));
            }

            var preAccount = _preselectAccountId;
            SelectedBankAccount = preAccount is { } acct
                ? BankAccounts.FirstOrDefault(o => o.Id == acct) ?? BankAccounts[0]
                : BankAccounts[0];
            // Marked only after the list is fully built, so an exception above leaves it false and
            // the next activation retries.
            _accountsLoaded = true;
            _preselectAccountId = null;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "CxC/CxP: no se pudieron cargar las cuentas bancarias");
        }
        finally
        {
            _suppressReload = false;
        }
    }

    private async Task LoadMovementsAsync()
    {
        // The error text is cleared at the start, so a failure from an earlier load does not stay
        // on screen after a successful one.
        IsLoading = true;
        ErrorMessage = string.Empty;
        // El id del movimiento abierto se toma antes de la consulta para reabrirlo después.
        var keepId = SelectedMovement?.TransactionId;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IReconciliationService>();
            var targetType = TargetType;
            var accountId = SelectedBankAccount?.Id;
            var preselect = _preselectIds;
            // Con movimientos preseleccionados la lista no se limita, para que aparezcan todos.
            var max = preselect is { Count: > 0 } ? int.MaxValue : 2000;
            var movements = await Task.Run(() => service.GetPendingMovementsAsync(targetType, accountId, max));

            // The cache is replaced with fresh DTO instances. CheckedMovements still holds
            // instances from the previous load, so checks are carried over by transaction id
            // below.
            _allMovements.Clear();
            _allMovements.AddRange(movements);

            // Se restaura lo marcado por el usuario y el movimiento abierto.
            var previous = keepId is { } id ? _allMovements.FirstOrDefault(m => m.TransactionId == id) : null;
            var keepChecked = CheckedMovements.Select(m => m.TransactionId).ToList();
            // Read again after the await, so a preselection set while the query was running is
            // still honoured in this load.
            preselect = _preselectIds;
            if (preselect is { Count: > 0 })
            {
                // A preselection replaces both the checks and the opened movement. The movement
                // opened is the first loaded one whose id is in the list, in load order and not in
                // the preselection order.
                keepChecked = preselect;
                previous = _allMovements.FirstOrDefault(m => preselect.Contains(m.TransactionId));
                _preselectIds = null;
            }

            // Checks are rebuilt on the new instances by id. Ids no longer pending, for example
            // already fully linked, are dropped without notice.
            CheckedMovements.Clear();
            foreach (var cid in keepChecked)
            {
                var checkedMovement = _allMovements.FirstOrDefault(m => m.TransactionId == cid);
                if (checkedMovement is not null)
                {
                    checkedMovement.IsCheckedForLink = true;
                    CheckedMovements.Add(checkedMovement);
                }
            }

            // Marks are kept only when something survives the reload. If neither the opened
            // movement nor any check survives, setting SelectedMovement to null goes through the
            // normal clearing path.
            _keepMarks = previous is not null || CheckedMovements.Count > 0;
            SelectedMovement = previous;
            _keepMarks = false;

            // Runs after SelectedMovement is set, so the list can highlight the reopened movement.
            ApplyMovementFilter();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "CxC/CxP: no se pudieron cargar los movimientos del banco");
            // The previous movements stay cleared only when the failure comes after the cache was
            // reset; an error in the query itself leaves the old list in place.
            ErrorMessage = "No se pudieron cargar los movimientos del banco.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void ApplyMovementFilter()
    {
        // A null search text is treated as empty, and surrounding spaces are ignored.
        var search = (MovementSearchText ?? string.Empty).Trim();
        IEnumerable<TransactionCandidateDto> filtered = _allMovements;

        if (search.Length > 0)
        {
            // Text that looks like a date filters only by date. Any other text is matched against
            // the description, the date formatted dd/MM/yyyy, the reference, the remaining amount
            // formatted N2 in the current culture, or AmountFilter's own amount rules.
            if (Solvedex.Application.Filtering.DateFilter.LooksLikeDate(search))
            {
                // Búsqueda por fecha.
                filtered = filtered.Where(m => Solvedex.Application.Filtering.DateFilter.Matches(m.TransactionDate, search));
            }
            else
            {
                // Descripción, fecha en texto, N° de operación o importe pendiente.
                filtered = filtered.Where(m =>
                    m.Description.Contains(search, StringComparison.OrdinalIgnoreCase)
                    || m.TransactionDate.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture).Contains(search, StringComparison.Ordinal)
                    || (m.Reference ?? string.Empty).Contains(search, StringComparison.OrdinalIgnoreCase)
                    || m.Remaining.ToString("N2").Contains(search, StringComparison.Ordinal)
                    || Solvedex.Application.Filtering.AmountFilter.Matches(m.Remaining, search));
            }
        }

        // The rebuild is fenced: clearing Movements and writing ListSelection would otherwise
        // reach OnListSelectionChanged as user clicks. The finally block lowers the flag even if
        // an enumeration fails.
        _refreshingList = true;
        try
        {
            Movements.Clear();
            foreach (var movement in filtered)
            {
                Movements.Add(movement);
            }

            var sel = SelectedMovement;
            // When the opened movement is filtered out, the highlight becomes null but
            // SelectedMovement stays open; OnListSelectionChanged ignores the null.
            ListSelection = sel is null ? null : Movements.FirstOrDefault(m => m.TransactionId == sel.TransactionId);
        }
        finally
        {
            _refreshingList = false;
        }

        // Summary line: a no-pending message for this side, "N de M movimientos" while a search is
        // active, or the total pending count otherwise.
        MovementsInfo = _allMovements.Count == 0
            ? (IsReceivable ? "No hay ingresos pendientes de vincular." : "No hay egresos pendientes de vincular.")
            : search.Length > 0
                ? $"{Movements.Count} de {_allMovements.Count} movimientos"
                : $"{_allMovements.Count} movimientos pendientes";
    }

    /// <summary>
    /// La pestaña filtra sus documentos con esto. Sin un movimiento que compare, o con "Solo los que
    /// correspondan" apagado, no se toca nada: se ven todos los documentos como siempre.
    /// <para>
    /// Con el interruptor encendido se muestran, y adelante, los documentos que el movimiento
    /// <see cref="MovementDocumentMatcher">corresponde</see>. Lo que ya está marcado se muestra siempre.
    /// </para>
    /// </summary>
    public IEnumerable<T> ApplyFilter<T>(IEnumerable<T> documents) where T : ILinkableDocument
    {
        // With the sub-tab hidden or no movement opened, the documents are returned untouched and
        // the match count is cleared.
        if (!IsActive || SelectedMovement is null)
        {
            MatchCount = 0;
            return documents;
        }

        // Scores is computed before the switch is checked, so MatchCount and the per-row reasons
        // stay current even when the list is not narrowed.
        var scores = Scores();
        if (!MatchOnly)
        {
            return documents;
        }

        // Marked documents always stay visible; other documents need a matching score and a
        // non-zero pending balance. Order: marked first, then higher score, then earlier due date,
        // with no due date last. ToList evaluates the query once, against the scores as they are
        // now.
        return documents
            .Where(d => d.IsMarkedForLink
                        || (scores.TryGetValue(d.Id, out var m) && m.IsMatch && Math.Abs(d.PendingBalance) > 0.0001m))
            .OrderByDescending(d => d.IsMarkedForLink)
            .ThenByDescending(d => scores.TryGetValue(d.Id, out var m) ? m.Score : 0)
            .ThenBy(d => d.DueDate ?? DateTime.MaxValue)
            .ToList();
    }

    /// <summary>La fila dice por qué corresponde: sin eso no se entiende.</summary>
    public string MatchReasonFor(Guid documentId) =>
        SelectedMovement is not null && Scores().TryGetValue(documentId, out var match) && match.IsMatch
            ? match.Reason
            : string.Empty;

    /// <summary>
    /// Puntaje de cada documento contra el movimiento elegido. Se calcula una sola vez por movimiento y se
    /// reutiliza para filtrar, ordenar y mostrar el por qué en cada fila. El cálculo es en memoria, sobre lo
    /// que ya está cargado: abrirlo no consulta al servidor.
    /// </summary>
    private Dictionary<Guid, MovementDocumentMatcher.Match> Scores()
    {
        // The cache is built once per movement or checked set; every caller shares the same
        // dictionary until something clears it.
        if (_scores is not null)
        {
            return _scores;
        }

        // The empty dictionary is cached even when no movement is open, so repeated calls do not
        // rebuild it until it is cleared.
        _scores = new Dictionary<Guid, MovementDocumentMatcher.Match>();
        var movement = SelectedMovement;
        if (movement is null)
        {
            return _scores;
        }

        // With two or more checked movements, each one is scored on its own; with one or none,
        // only the opened movement is scored.
        var movements = CheckedMovements.Count > 1 ? CheckedMovements.ToList() : [movement];
        var queries = movements.Select(u => (
                new MovementDocumentMatcher.Movement(u.Description, u.Remaining, u.BankCurrency), false))
            .ToList();
        // The combined query joins the descriptions with spaces, sums the remaining amounts and
        // uses the opened movement's currency. It is flagged true so its reason can be labelled as
        // a sum.
        if (movements.Count > 1)
        {
            // Varios movimientos del mismo pago: se suman y se comparan como uno solo, marcándolo como tal
            // para que la razón no diga “el importe cuadra con el pendiente” como si fuera un pago entero.
            queries.Add((new MovementDocumentMatcher.Movement(
                    string.Join(" ", movements.Select(u => u.Description)),
                    movements.Sum(u => u.Remaining),
                    movement.BankCurrency),
                true));
        }

        foreach (var document in _allDocuments())
        {
            // Documents with nothing pending are never scored, so they can only appear in a
            // match-only list while marked.
            if (Math.Abs(document.PendingBalance) <= 0.0001m)
            {
                continue;
            }

            // The default match has score 0, so the first positive score replaces it. Only a
            // strictly higher score wins, so on a tie an individual movement beats the combined
            // query, which is scored last.
            var best = default(MovementDocumentMatcher.Match);
            foreach (var (query, sums) in queries)
            {
                var current = MovementDocumentMatcher.Score(query,
                    document.PartyCode, document.PartyName, document.DocumentNumber,
                    document.PendingBalance, document.CurrencyCode);
                if (current.Score > best.Score)
                {
                    // The suffix is added only when the winning query is the combined one and its
                    // reason mentions the amount ("importe").
                    best = sums && current.Reason.Contains("importe", StringComparison.Ordinal)
                        ? current with { Reason = current.Reason + " (suma de los movimientos)" }
                        : current;
                }
            }

            // Example: a best score of 1 is discarded; a best score of 2 or more is stored, even
            // if the matcher does not flag it as a match.
            if (best.Score >= MinMatchScore)
            {
                _scores[document.Id] = best;
            }
        }

        // Counts every stored entry, including ones whose IsMatch is false, which ApplyFilter and
        // MatchReasonFor then skip.
        MatchCount = _scores.Count;
        return _scores;
    }

    /// <summary>
    /// Marca el documento para vincularlo con el movimiento elegido (puede marcar o desmarcar varios).
    /// <para>
    /// Es una marca, no un cobro: el doble control se recalcula con cada marca.
    /// </para>
    /// </summary>
    [RelayCommand]
    private void ToggleMark(ILinkableDocument? document)
    {
        // The document's IsMarkedForLink is read as the state the user has just set; the command
        // only reconciles MarkedDocuments and the errors with it.
        if (document is null)
        {
            return;
        }

        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;

        if (document.IsMarkedForLink)
        {
            // A document with no pending balance left cannot be marked: its flag is reset and an
            // error explains why.
            if (Math.Abs(document.PendingBalance) <= 0.0001m)
            {
                document.IsMarkedForLink = false;
                ErrorMessage = $"El documento {document.DocumentNumber} ya no tiene pendiente por vincular.";
                return;
            }

            // Con varios movimientos marcados solo se admite un documento.
            if (CheckedMovements.Count > 1 && MarkedDocuments.Count >= 1 && !MarkedDocuments.Contains(document))
            {
                document.IsMarkedForLink = false;
                ErrorMessage = ManyToManyError;
                return;
            }

            // The Contains check prevents duplicates, which would count the document twice in
            // MarkedTotal and in the plan.
            if (!MarkedDocuments.Contains(document))
            {
                MarkedDocuments.Add(document);
            }
            return;
        }

        // Removal also fires RefreshBalance through the CollectionChanged handler; removing a
        // document not in the list does nothing.
        MarkedDocuments.Remove(document);
    }

    /// <summary>Varios movimientos y varios documentos a la vez: no se admite.</summary>
    private bool IsManyToMany => CheckedMovements.Count > 1 && MarkedDocuments.Count > 1;

    [RelayCommand]
    private void Unmark(ILinkableDocument? document)
    {
        if (document is null)
        {
            return;
        }

        // Clears the flag as well as the list entry, so the row's checkbox and the marked list
        // agree.
        document.IsMarkedForLink = false;
        MarkedDocuments.Remove(document);
    }

    /// <summary>Una recarga nueva deja el estado limpio: ni marcas ni puntajes.</summary>
    public void OnDocumentsReloaded()
    {
        // Clears the marks and the scores, so nothing from the previous load carries over. Unlike
        // ClearMarks, it does not touch each document's flag, the adjustments or the rate switch.
        MarkedDocuments.Clear();
        _scores = null;
    }

    private void ClearMarks()
    {
        // Each document's flag is reset before the list is cleared, so the rows stop showing as
        // marked.
        foreach (var document in MarkedDocuments.ToList())
        {
            document.IsMarkedForLink = false;
        }

        MarkedDocuments.Clear();
        // Setting the switch to false triggers OnAdjustExchangeRateChanged, and clearing
        // Adjustments triggers OnAdjustmentsChanged; both recalculate the balance.
        AdjustExchangeRate = false;
        Adjustments.Clear();
    }

    private void RefreshBalance()
    {
        MarkedCount = MarkedDocuments.Count;
        // Absolute values, so a document whose pending balance is stored as negative still adds
        // its size to the total.
        MarkedTotal = MarkedDocuments.Sum(d => Math.Abs(d.PendingBalance));
        // Reset on every run; only the foreign-currency path turns it back on.
        CanAdjustExchangeRate = false;
        // The checked-movement texts are refreshed on every balance run, because checks and marks
        // change together.
        RefreshMovementChecks();

        var movement = SelectedMovement;
        if (movement is null)
        {
            IsBalanced = false;
            BalanceText = string.Empty;
            BalanceDetailText = string.Empty;
            return;
        }

        // Con varios movimientos marcados se compara su total; sin marcas, el movimiento abierto.
        var used = MovementsToUse();
        var multi = used.Count > 1;
        var label = movement.CurrencyLabel;
        var availableTotal = used.Sum(u => u.Remaining);
        var adjustmentsNet = AdjustmentsNet();
        // Positive gap means bank money (plus adjustments) left over; negative means the documents
        // are not fully covered. Example: movement 950.00, marked 1,000.00, no adjustments gives
        // -50.00; a normal-side adjustment of 50.00 makes the net +50.00 and the gap 0.00.
        var gap = Math.Round(availableTotal + adjustmentsNet - MarkedTotal, 2);
        // Half a cent is the tolerance, and with no marks it is never balanced, even when the
        // movement amount is zero.
        IsBalanced = MarkedCount > 0 && Math.Abs(gap) < 0.005m;

        var scope = multi ? $"estos {used.Count} movimientos" : "este movimiento";
        if (MarkedCount == 0)
        {
            BalanceText = multi
                ? $"Marca en la lista el documento que {DocumentsWord} {scope} (con varios movimientos, uno solo)."
                : $"Marca en la lista los documentos que {DocumentsWord} {scope}.";
        }
        else
        {
            // Many-to-many cannot be linked, so the balance is forced off and only the shared
            // error is shown.
            if (IsManyToMany)
            {
                IsBalanced = false;
                BalanceText = ManyToManyError;
                BalanceDetailText = string.Empty;
                return;
            }

            // Checked movements in different currencies cannot be summed. Only the banner changes
            // here; the totals line below is still written.
            if (multi && used.Any(u => !string.Equals(u.BankCurrency, movement.BankCurrency, StringComparison.OrdinalIgnoreCase)))
            {
                BalanceText = "Los movimientos marcados son de monedas distintas: marca solo movimientos de la misma moneda.";
            }
            else
            {
                // Adjustments are entered in the bank currency, so any foreign-currency document
                // blocks the balance while adjustment rows exist.
                if (HasAdjustments && MarkedDocuments.Any(d => DocumentCurrency.Differs(d.CurrencyCode, movement.BankCurrency)))
                {
                    IsBalanced = false;
                    BalanceText = ForeignAdjustmentError;
                    BalanceDetailText = string.Empty;
                    return;
                }

                // Con documentos de otra moneda el saldo se calcula con el tipo de cambio.
                if (MarkedDocuments.Any(d => DocumentCurrency.Differs(d.CurrencyCode, movement.BankCurrency)))
                {
                    // Foreign documents need a rate, so that path writes its own banner and detail
                    // and returns.
                    RefreshForeignBalance(used, scope);
                    return;
                }

                // With adjustments, the plan is built only to surface its errors, such as
                // adjustments that already cover the last document's pending balance or documents
                // left with no bank money.
                var problem = HasAdjustments
                    ? BuildPlan(used, MarkedDocuments.ToList(), null, adjustmentsNet).Error
                    : null;
                if (problem is not null)
                {
                    IsBalanced = false;
                    BalanceText = problem;
                }
                else
                {
                    // LinkOutcomeText writes the banner from the gap, currency label, last marked
                    // document, side and movement count. The hint to add an adjustment is appended
                    // only while unbalanced and with no adjustment rows.
                    BalanceText = LinkOutcomeText.Banner(
                                      gap,
                                      label,
                                      MarkedDocuments[^1].DocumentNumber,
                                      IsReceivable,
                                      used.Count)
                                  + (IsBalanced || HasAdjustments ? string.Empty : AdjustmentHint);
                }
            }
        }

        // Example detail line: "Movimiento S/ 950.00 · Ajustes +50.00 · Marcados S/ 1,000.00 ·
        // Diferencia 0.00". The adjustments part appears only when rows exist.
        var adjusted = HasAdjustments ? $" · Ajustes {(adjustmentsNet >= 0 ? "+" : "−")}{Math.Abs(adjustmentsNet):N2}" : string.Empty;
        BalanceDetailText = multi
            ? $"{used.Count} movimientos {label} {availableTotal:N2}{adjusted} · Marcados {label} {MarkedTotal:N2} · Diferencia {gap:N2}"
            : $"Movimiento {label} {movement.Remaining:N2}{adjusted} · Marcados {label} {MarkedTotal:N2} · Diferencia {gap:N2}";
    }

    /// <summary>Movimientos (y cuenta) que se marcarán y abrirán en la próxima carga.</summary>
    public void PreselectMovements(IEnumerable<Guid> transactionIds, Guid? bankAccountId = null)
    {
        // Duplicate ids are removed; both values are used up by the next account and movement
        // loads.
        _preselectIds = transactionIds.Distinct().ToList();
        _preselectAccountId = bankAccountId;
    }

    /// <summary>
    /// Movimientos que participan del vínculo: todos los marcados o, si el usuario no marcó ninguno, el abierto.
    /// </summary>
    private List<TransactionCandidateDto> MovementsToUse() =>
        CheckedMovements.Count > 0
            ? CheckedMovements.ToList()
            : SelectedMovement is { } m ? [m] : [];

    private void RefreshMovementChecks()
    {
        // The totals and the "Se usarán" text appear only with two or more checks, for example "S/
        // 300.00 + S/ 200.00 = S/ 500.00", using the first check's currency label.
        CheckedMovementsCount = CheckedMovements.Count;
        HasMultipleMovements = CheckedMovements.Count > 1;
        CheckedMovementsTotalText = CheckedMovements.Count > 1
            ? $"Total {CheckedMovements[0].CurrencyLabel} {CheckedMovements.Sum(c => c.Remaining):N2}"
            : string.Empty;
        CheckedMovementsText = CheckedMovements.Count > 1
            ? $"Se usarán {CheckedMovements.Count} movimientos: " +
              string.Join(" + ", CheckedMovements.Select(c => $"{c.CurrencyLabel} {c.Remaining:N2}")) +
              $" = {CheckedMovements[0].CurrencyLabel} {CheckedMovements.Sum(c => c.Remaining):N2}"
            : string.Empty;
    }

    /// <summary>
    /// Marca un movimiento más para usar en el vínculo (solo movimientos de la lista izquierda).
    /// El abierto también cuenta, aunque no se haya tildado.
    /// </summary>
    [RelayCommand]
    private void ToggleMovementCheck(TransactionCandidateDto? movement)
    {
        // As with ToggleMark, IsCheckedForLink already holds the new state when the command runs.
        if (movement is null)
        {
            return;
        }

        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;

        if (movement.IsCheckedForLink)
        {
            // Sin tildes previos, el movimiento abierto cuenta aunque no se haya tildado.
            var totalMovements = CheckedMovements.Count
                + (CheckedMovements.Contains(movement) ? 0 : 1)
                + (CheckedMovements.Count == 0 && SelectedMovement is not null && SelectedMovement.TransactionId != movement.TransactionId ? 1 : 0);
            if (totalMovements > 1 && MarkedDocuments.Count > 1)
            {
                movement.IsCheckedForLink = false;
                ErrorMessage = "Tienes varios documentos marcados: solo se pueden vincular con UN movimiento. Para usar varios movimientos deja marcado un solo documento. Si un pago mezcla varios de cada lado, vincúlalo por partes.";
                return;
            }
            // The opened movement is added first, so it stays first in CheckedMovements and is the
            // first movement BuildPlan draws from.
            if (CheckedMovements.Count == 0 && SelectedMovement is { } sel && sel.TransactionId != movement.TransactionId)
            {
                sel.IsCheckedForLink = true;
                CheckedMovements.Add(sel);
            }

            if (!CheckedMovements.Contains(movement))
            {
                CheckedMovements.Add(movement);
            }

            // Sin movimiento abierto, el tildado pasa a ser el abierto.
            if (SelectedMovement is null)
            {
                // The checked movement becomes the opened one without dropping the marks, and the
                // list highlight follows it without being read as a click.
                _keepMarks = true;
                SelectedMovement = movement;
                _keepMarks = false;
                _refreshingList = true;
                ListSelection = movement;
                _refreshingList = false;
            }
        }
        else
        {
            // Quitar el tilde desde su casilla es lo mismo que quitarlo desde la lista de marcados.
            UncheckMovement(movement);
            return;
        }

        // The scores are recomputed for the new set, the documents are refiltered and the balance
        // is recalculated.
        _scores = null;
        _refreshDocuments();
        RefreshBalance();
    }

    [RelayCommand]
    private void UncheckMovement(TransactionCandidateDto? movement)
    {
        if (movement is null)
        {
            return;
        }

        // Flag and list are both updated here, because this command is also called from the list
        // of checked movements, where the flag was not changed by a checkbox.
        movement.IsCheckedForLink = false;
        CheckedMovements.Remove(movement);

        // Si se quitó el movimiento abierto, pasa el foco al primero de los que siguen marcados.
        if (SelectedMovement?.TransactionId == movement.TransactionId && CheckedMovements.Count > 0)
        {
            // Focus moves to the first remaining check with _keepMarks raised, so the marks
            // survive. If no checks remain, the opened movement stays as it is.
            var next = CheckedMovements[0];
            _keepMarks = true;
            SelectedMovement = next;
            _keepMarks = false;
            _refreshingList = true;
            // The highlight may become null when that movement is filtered out of the list.
            ListSelection = Movements.FirstOrDefault(m => m.TransactionId == next.TransactionId);
            _refreshingList = false;
        }

        _scores = null;
        _refreshDocuments();
        RefreshBalance();
    }

    [RelayCommand]
    private void ClearMovementChecks()
    {
        // Every flag is reset before the list is cleared, so the rows show unchecked.
        foreach (var movement in CheckedMovements.ToList())
        {
            movement.IsCheckedForLink = false;
        }

        CheckedMovements.Clear();
        // The match scores are recomputed for the opened movement alone, the documents are
        // refiltered and the balance is recalculated.
        _scores = null;
        _refreshDocuments();
        RefreshBalance();
    }

    /// <summary>T.C. del movimiento: el manual si lo tiene; si no, el oficial ya leído para su fecha.</summary>
    private decimal? BaseRateFor(TransactionCandidateDto movement)
    {
        // A positive manual rate always wins over the official one; zero or null falls back to the
        // cached official rate.
        if (movement.ManualExchangeRate is > 0)
        {
            return movement.ManualExchangeRate;
        }

        // Null when the date was never fetched or when the fetch found no rate; RateKnown tells
        // those two cases apart.
        return _officialRates.TryGetValue(movement.TransactionDate.Date, out var rate) ? rate : null;
    }

    /// <summary>
    /// True for a positive manual rate, or for any date already fetched, even when the fetch found
    /// nothing.
    /// </summary>
    private bool RateKnown(TransactionCandidateDto movement) =>
        movement.ManualExchangeRate is > 0 || _officialRates.ContainsKey(movement.TransactionDate.Date);

    /// <summary>
    /// Lee el T.C. oficial de venta de las fechas de los movimientos que aún no lo tienen y recalcula el saldo.
    /// Una fecha sin T.C. o con error queda registrada sin valor.
    /// </summary>
    private async Task LoadRatesAsync(IEnumerable<TransactionCandidateDto> movements)
    {
        // Only dates that are not yet known and not already being fetched are requested, each date
        // once even when several movements share it.
        var dates = movements.Where(mv => !RateKnown(mv))
            .Select(mv => mv.TransactionDate.Date).Distinct()
            .Where(d => !_ratesLoading.Contains(d))
            .ToList();
        if (dates.Count == 0)
        {
            return;
        }

        foreach (var date in dates)
        {
            // The dates are reserved before the first await, so a refresh running meanwhile will
            // not request them again.
            _ratesLoading.Add(date);
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IExchangeRateService>();
            foreach (var date in dates)
            {
                try
                {
                    // The dates are fetched one after another, each on a thread-pool task.
                    var lookup = await Task.Run(() => service.GetSellRateAsync(date));
                    // A missing rate is stored as null rather than left out, so the date counts as
                    // known and BuildPlan reports "not found" instead of "still searching".
                    _officialRates[date] = lookup.Found ? lookup.Rate : null;
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex, "CxC/CxP: no se pudo leer el T.C. del {Date:dd/MM/yyyy}", date);
                    // A failed fetch is also stored as null, so it is not retried automatically;
                    // only a new instance or a manual rate supplies a value.
                    _officialRates[date] = null;
                }
            }
        }
        finally
        {
            // In-flight marks are released even if creating the scope or resolving the service
            // throws.
            foreach (var date in dates)
            {
                _ratesLoading.Remove(date);
            }
        }

        // The balance is recalculated with the new rates. All these dates now count as known, so
        // RefreshForeignBalance does not call back here for them.
        RefreshBalance();
    }

    /// <summary>
    /// T.C. que cancela los movimientos contra los documentos sin dejar diferencia. Devuelve el motivo
    /// si no se puede ajustar (documentos de la misma moneda, o un movimiento ya vinculado con otro T.C.).
    /// </summary>
    private static (decimal? Rate, string? Problem) AdjustedRate(List<TransactionCandidateDto> movements, List<ILinkableDocument> documents)
    {
        // Nothing to compute: no rate and no problem, so the caller carries on with each
        // movement's own rate.
        if (movements.Count == 0 || documents.Count == 0)
        {
            return (null, null);
        }

        var bankCurrency = movements[0].BankCurrency;
        // Every marked document must be in a currency other than the bank's; one same-currency
        // document makes a single adjusted rate meaningless.
        if (documents.Any(d => !DocumentCurrency.Differs(d.CurrencyCode, bankCurrency)))
        {
            return (null, "Para ajustar el T.C., marca solo documentos en otra moneda que la cuenta (los de la misma moneda vincúlalos aparte).");
        }

        // A movement with a manual rate that is already partly linked (Amount above Remaining)
        // cannot take a second rate, so the adjustment is refused.
        var busy = movements.FirstOrDefault(m => m.ManualExchangeRate is > 0 && m.Amount - m.Remaining > 0.0001m);
        if (busy is not null)
        {
            return (null, $"El movimiento del {busy.TransactionDate:dd/MM/yyyy} ya tiene otro vínculo con T.C. {busy.ManualExchangeRate:0.000####}: " +
                          "no se puede ajustar. Desmárcalo o vincúlalo con ese T.C.");
        }

        var bank = movements.Sum(m => m.Remaining);
        var document = documents.Sum(d => Math.Abs(d.PendingBalance));
        // With nothing left on either side there is no rate to compute.
        if (bank <= 0.0001m || document <= 0.0001m)
        {
            return (null, null);
        }

        // For dollar documents the rate is bank units per dollar, otherwise document units per
        // bank unit, rounded to 7 decimals. Example: 3,700.00 remaining against US$ 1,000.00
        // pending gives 3.7000000.
        return (DocumentCurrency.IsDollar(documents[0].CurrencyCode)
                ? Math.Round(bank / document, 7)
                : Math.Round(document / bank, 7), null);
    }

    /// <summary>Una parte del reparto: cuánto de un documento se liquida con cuánto de un movimiento.</summary>
    private sealed record LinkPiece(
        TransactionCandidateDto Movement,
        ILinkableDocument Document,
        decimal BankAmount,
        decimal DocumentAmount,
        bool Foreign);

    /// <summary>
    /// Resultado de cruzar los movimientos marcados con los documentos marcados.
    /// <para>
    /// El total se reparte de izquierda a derecha: cada documento toma de los movimientos en orden lo que
    /// necesita. Con un documento en otra moneda, el importe se convierte con el T.C. del movimiento
    /// (o con el T.C. ajustado, si se pidió).
    /// </para>
    /// </summary>
    private sealed class LinkPlan
    {
        /// <summary>
        /// The first problem found; BuildPlan returns as soon as it sets it, so the pieces may be
        /// incomplete and must not be used.
        /// </summary>
        public string? Error { get; set; }

        /// <summary>
        /// Pieces in allocation order. Link requests are created in this order, and
        /// AdjustmentPieceIndex points into it.
        /// </summary>
        public List<LinkPiece> Pieces { get; } = [];

        /// <summary>T.C. usado por cada movimiento con partes en otra moneda.</summary>
        public Dictionary<Guid, decimal> Rates { get; } = [];

        /// <summary>Lo que queda de cada movimiento después de repartirlo.</summary>
        public decimal[] LeftByMovement { get; init; } = [];

        /// <summary>Lo que ningún movimiento alcanzó a cubrir: queda pendiente en el documento.</summary>
        public List<(ILinkableDocument Document, decimal Left)> Uncovered { get; } = [];

        /// <summary>Índice (en Pieces) de la parte que lleva los ajustes; -1 si no hay.</summary>
        public int AdjustmentPieceIndex { get; set; } = -1;
    }

    /// <summary>
    /// Reparte los movimientos entre los documentos. Los ajustes los absorbe el último documento.
    /// </summary>
    private LinkPlan BuildPlan(
        List<TransactionCandidateDto> movements,
        List<ILinkableDocument> documents,
        decimal? adjustedRate = null,
        decimal adjustmentNet = 0m)
    {
        // A working copy of each movement's remaining amount; the same array is stored in the
        // plan, so every reduction below is visible as LeftByMovement.
        var left = movements.Select(mv => mv.Remaining).ToArray();
        var plan = new LinkPlan { LeftByMovement = left };
        // Cursor into movements that only moves forward: each document continues from the movement
        // where the previous one stopped.
        var index = 0;

        foreach (var document in documents)
        {
            var pending = Math.Abs(document.PendingBalance);
            // The adjustments reduce what the bank must cover for the last document. Example:
            // pending 1,000.00 with net +50.00 leaves 950.00 to take from the movements; a net of
            // 1,000.00 or more is an error.
            if (adjustmentNet != 0m && ReferenceEquals(document, documents[^1]))
            {
                pending = Math.Round(pending - adjustmentNet, 2);
                if (pending <= 0.0001m)
                {
                    plan.Error = $"Los ajustes ({adjustmentNet:N2}) ya cubren o pasan el pendiente de {document.DocumentNumber}: revisa sus montos o su lado (Debe/Haber).";
                    return plan;
                }
            }

            // No movement money is left for this document, so it is surplus; the error names it so
            // the user can unmark it.
            if (index >= movements.Count || left.Skip(index).Sum() <= 0.0001m)
            {
                plan.Error = movements.Count > 1
                    ? "Sobran documentos marcados: con los anteriores ya se usan todos los movimientos marcados. Desmarca " + document.DocumentNumber + "."
                    : "Sobran documentos marcados: con los anteriores ya se usa todo el movimiento. Desmarca " + document.DocumentNumber + ".";
                return plan;
            }

            while (pending > 0.0001m && index < movements.Count)
            {
                // Movements already used up are skipped; the while condition stops at the end of
                // the list.
                if (left[index] <= 0.0001m)
                {
                    index++;
                    continue;
                }

                var movement = movements[index];
                // Foreign is decided for each document and movement pair, because the rate is
                // applied per piece.
                var foreign = DocumentCurrency.Differs(document.CurrencyCode, movement.BankCurrency);
                decimal bankAmount;
                decimal documentAmount;
                if (!foreign)
                {
                    // Same currency: the piece is the smaller of what the document still needs and
                    // what the movement has left, rounded to cents.
                    bankAmount = Math.Round(Math.Min(pending, left[index]), 2);
                    documentAmount = bankAmount;
                }
                else if (adjustedRate is { } rate)
                {
                    // Con el T.C. ajustado, la última parte se lleva todo lo que queda del movimiento.
                    var lastPiece = ReferenceEquals(document, documents[^1]) && index == movements.Count - 1;
                    var converted = DocumentCurrency.ToBank(pending, document.CurrencyCode, movement.BankCurrency, rate);
                    if (lastPiece)
                    {
                        // The final piece takes the whole remaining bank amount, so rounding in
                        // the conversion cannot leave a few cents on the movement.
                        bankAmount = left[index];
                        documentAmount = pending;
                    }
                    else if (converted <= left[index] + 0.0001m)
                    {
                        // The converted document fits in the movement, so the document is fully
                        // settled by this piece.
                        bankAmount = Math.Min(converted, left[index]);
                        documentAmount = pending;
                    }
                    else
                    {
                        // The movement runs out first: all of it is used, and the document part is
                        // the bank amount converted back, capped at the pending amount.
                        bankAmount = left[index];
                        documentAmount = Math.Min(pending, DocumentCurrency.ToDocument(bankAmount, document.CurrencyCode, movement.BankCurrency, rate));
                    }
                }
                else
                {
                    // The rate lookup for this date has not finished, so the plan stops with a
                    // retry message instead of guessing.
                    if (!RateKnown(movement))
                    {
                        plan.Error = $"Todavía se está buscando el tipo de cambio del {movement.TransactionDate:dd/MM/yyyy}: vuelve a intentar en un momento.";
                        return plan;
                    }

                    if (BaseRateFor(movement) is not { } baseRate)
                    {
                        // The date was looked up and has no rate, so the user is told to register
                        // one or to link from the movements panel, where a rate can be typed.
                        plan.Error = $"No se encontró el tipo de cambio del {movement.TransactionDate:dd/MM/yyyy}. Regístralo en FENRINO o " +
                                     "vincúlalo desde el panel de Movimientos Bancarios (botón Vincular del movimiento), donde puedes escribir el T.C.";
                        return plan;
                    }

                    var converted = DocumentCurrency.ToBank(pending, document.CurrencyCode, movement.BankCurrency, baseRate);
                    if (converted <= left[index] + 0.0001m)
                    {
                        bankAmount = Math.Min(converted, left[index]);
                        documentAmount = pending;
                    }
                    else
                    {
                        bankAmount = left[index];
                        documentAmount = Math.Min(pending, DocumentCurrency.ToDocument(bankAmount, document.CurrencyCode, movement.BankCurrency, baseRate));
                    }
                }

                // A zero-sized piece is not recorded, and the cursor moves to the next movement.
                if (bankAmount <= 0.0001m || documentAmount <= 0.0001m)
                {
                    // Un resto del banco sin documento que cubrir se suma a la parte anterior del mismo movimiento.
                    if (adjustedRate.HasValue && bankAmount > 0.0001m && plan.Pieces.Count > 0
                        && plan.Pieces[^1].Movement.TransactionId == movement.TransactionId)
                    {
                        plan.Pieces[^1] = plan.Pieces[^1] with { BankAmount = plan.Pieces[^1].BankAmount + bankAmount };
                        left[index] -= bankAmount;
                    }

                    index++;
                }
                else
                {
                    // The piece is recorded and both sides are reduced; the cursor advances only
                    // once the movement is used up, so the next document can still draw on it.
                    plan.Pieces.Add(new LinkPiece(movement, document, bankAmount, documentAmount, foreign));
                    pending -= documentAmount;
                    left[index] -= bankAmount;
                    if (left[index] <= 0.0001m)
                    {
                        index++;
                    }
                }
            }

            if (pending > 0.0001m)
            {
                // The part no movement could cover stays pending on the document, as a partial
                // payment.
                plan.Uncovered.Add((document, pending));
            }
        }

        // The adjustments go on the last piece of the last document: its document amount grows by
        // the net. Example: a 950.00 piece with net +50.00 settles 1,000.00.
        if (adjustmentNet != 0m && documents.Count > 0)
        {
            var last = documents[^1];
            var pieceIndex = plan.Pieces.FindLastIndex(p => ReferenceEquals(p.Document, last));
            // The last document received no piece, so there is nowhere to attach the adjustments.
            if (pieceIndex < 0)
            {
                plan.Error = "No queda nada de los movimientos para " + last.DocumentNumber +
                             ", que es donde van los ajustes: desmarca un documento o marca otro movimiento.";
                return plan;
            }

            plan.AdjustmentPieceIndex = pieceIndex;
            plan.Pieces[pieceIndex] = plan.Pieces[pieceIndex] with { DocumentAmount = plan.Pieces[pieceIndex].DocumentAmount + adjustmentNet };
        }

        // One rate per movement that has foreign pieces. The base rate is not null here: without
        // an adjusted rate, foreign pieces are created only after BaseRateFor returned a value.
        foreach (var group in plan.Pieces.Where(p => p.Foreign).GroupBy(p => p.Movement.TransactionId))
        {
            var mov = group.First().Movement;
            var rate = adjustedRate ?? BaseRateFor(mov)!.Value;
            // Una sola parte de un movimiento sin otros vínculos: el T.C. sale de sus propios importes.
            var single = group.Count() == 1 && plan.Pieces.Count(p => p.Movement.TransactionId == mov.TransactionId) == 1;
            var untouched = adjustedRate.HasValue
                            || (mov.ManualExchangeRate is not > 0 && mov.Amount - mov.Remaining <= 0.0001m);
            if (single && untouched)
            {
                var piece = group.First();
                // The rate comes from the piece's own amounts, so amounts and rate agree exactly.
                // Example: 3,702.00 bank against US$ 1,000.00 gives 3.7020000.
                rate = DocumentCurrency.IsDollar(piece.Document.CurrencyCode)
                    ? Math.Round(piece.BankAmount / piece.DocumentAmount, 7)
                    : Math.Round(piece.DocumentAmount / piece.BankAmount, 7);
            }

            plan.Rates[mov.TransactionId] = rate;
        }

        return plan;
    }

    /// <summary>Saldo con documentos en otra moneda: se calcula con el plan y su tipo de cambio.</summary>
    private void RefreshForeignBalance(List<TransactionCandidateDto> used, string target)
    {
        // The currency label comes from the first used movement; PlanMarkedAsync rejects mixed
        // currencies before any link is made.
        var label = used[0].CurrencyLabel;
        // While any rate is unknown, the balance shows "searching" and starts the lookup without
        // awaiting it; when it finishes, it calls RefreshBalance, which comes back here with the
        // rates known.
        if (used.Any(u => !RateKnown(u)))
        {
            IsBalanced = false;
            BalanceText = "Buscando el tipo de cambio del día…";
            BalanceDetailText = string.Empty;
            _ = LoadRatesAsync(used);
            return;
        }

        var marked = MarkedDocuments.ToList();
        // The rate switch is offered only once rates are known for every used movement.
        CanAdjustExchangeRate = true;
        decimal? adjustedRate = null;
        if (AdjustExchangeRate)
        {
            // An AdjustedRate problem replaces the banner and keeps the balance off.
            var (rate, problem) = AdjustedRate(used, marked);
            if (problem is not null)
            {
                IsBalanced = false;
                BalanceText = problem;
                BalanceDetailText = string.Empty;
                return;
            }

            // A null rate here, from an empty bank or document total, leaves each movement on its
            // own rate.
            adjustedRate = rate;
        }

        // No adjustment net is passed: RefreshBalance already returned with an error if
        // adjustments exist alongside foreign documents.
        var plan = BuildPlan(used, marked, adjustedRate, 0m);
        if (plan.Error is not null)
        {
            IsBalanced = false;
            BalanceText = plan.Error;
            BalanceDetailText = string.Empty;
            return;
        }

        const string adjustHint = " Marca «Ajustar T.C.» para cancelar todo sin que quede diferencia.";
        // The bank amount left unused across all movements, rounded to cents; balanced only when
        // it is under half a cent and no document is left uncovered.
        var left = Math.Round(plan.LeftByMovement.Sum(), 2);
        IsBalanced = left < 0.005m && plan.Uncovered.Count == 0;
        if (IsBalanced && adjustedRate is { } applied)
        {
            BalanceText = $"Cuadra con {target} con el T.C. ajustado {applied:0.000####}.";
            var official = used
                .Select(u => _officialRates.TryGetValue(u.TransactionDate.Date, out var r) ? r : null)
                .FirstOrDefault(r => r is > 0);
            // A warning is added when the adjusted rate differs from the first positive official
            // rate found for the used movements by more than 5%. Example: official 3.700 and
            // adjusted 3.900 give a ratio of 1.054, which is over the limit.
            if (official is { } officialRate && Math.Abs(applied / officialRate - 1m) > 0.05m)
            {
                BalanceText += $" Ojo: difiere más de 5 % del T.C. oficial ({officialRate:0.000}).";
            }
        }
        else if (IsBalanced)
        {
            BalanceText = "Cuadra con " + target + " al tipo de cambio.";
        }
        else if (left >= 0.005m)
        {
            // Bank money left over means the movement or movements stay partial; the hint suggests
            // the adjusted rate to cancel everything.
            BalanceText = (used.Count > 1
                              ? $"A los movimientos les quedarán {label} {left:N2} por vincular: quedarán «Parcial» en Movimientos Bancarios."
                              : $"Al movimiento le quedarán {label} {left:N2} por vincular: quedará «Parcial» en Movimientos Bancarios.")
                          + adjustHint;
        }
        else
        {
            // Reached only when unbalanced with less than half a cent left on the bank side, so at
            // least one document is uncovered; the last one is named.
            var (document, pending) = plan.Uncovered[^1];
            BalanceText = $"{document.DocumentNumber} quedará con pendiente {DocumentCurrency.Symbol(DocumentCurrency.IsDollar(document.CurrencyCode))} {pending:N2} (pago parcial)."
                          + adjustHint;
        }

        var usedAmount = plan.Pieces.Sum(p => p.BankAmount);
        // One "rate (dd/MM)" entry per movement that has a foreign piece; duplicate strings are
        // shown once.
        var rates = used
            .Where(u => plan.Rates.ContainsKey(u.TransactionId))
            .Select(u => $"{plan.Rates[u.TransactionId]:0.000####} ({u.TransactionDate:dd/MM})")
            .Distinct();
        BalanceDetailText = $"T.C. {string.Join(", ", rates)} · Se usan {label} {usedAmount:N2} de {label} {used.Sum(u => u.Remaining):N2} · Diferencia {left:N2}";
    }

    /// <summary>
    /// Crea los vínculos del plan (movimientos marcados contra documentos marcados), completa flujo y medio
    /// de pago de los movimientos y, si está habilitado, envía los asientos.
    /// </summary>
    [RelayCommand]
    private async Task LinkMarkedAsync()
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        var movement = SelectedMovement;
        if (movement is null)
        {
            ErrorMessage = "Elige primero el movimiento del banco.";
            return;
        }

        var marked = MarkedDocuments.ToList();
        if (marked.Count == 0)
        {
            ErrorMessage = $"Marca en la lista los documentos que {DocumentsWord} este movimiento.";
            return;
        }

        // Unlike the balance banner, this path awaits any missing rates inside PlanMarkedAsync, so
        // the plan is built with fetched rates.
        var (plan, movements, calculatedRate, problem) = await PlanMarkedAsync(movement, marked);
        if (problem is not null || plan is null)
        {
            ErrorMessage = problem ?? "No se pudo armar el vínculo.";
            return;
        }

        // The adjustment requests are built once and attached only to the piece at
        // AdjustmentPieceIndex.
        var deductions = AdjustmentRequests();
        // Cada parte del plan es un vínculo: movimiento, documento, importe del banco y si usa T.C.
        var allocation = plan.Pieces.Select(p => (p.Movement, p.Document, p.BankAmount, p.Foreign)).ToList();
        if (allocation.Count == 0)
        {
            ErrorMessage = "No queda nada por vincular con los movimientos y documentos marcados.";
            return;
        }

        // Only movements that received at least one piece, kept in allocation order.
        var involved = movements.Where(m => allocation.Any(a => a.Item1.TransactionId == m.TransactionId)).ToList();
        // Aviso SUNAT (proveedores): solo egresos.
        string? taxWarning = null;
        // The tax-list warning is checked only for payables, and only when a confirmation callback
        // exists, since that callback is the only way to show it.
        if (!IsReceivable && ConfirmLink is not null)
        {
            taxWarning = await Solvedex.Desktop.Services.SunatSscoList.WarningForAsync(
                marked.Select(d => (d.PartyCode, d.PartyName)), paying: true);
        }

        var prompted = false;
        // The difference confirmation applies only when no marked document is in a foreign
        // currency.
        if (ConfirmLink is not null
            && !marked.Any(d => DocumentCurrency.Differs(d.CurrencyCode, movement.BankCurrency)))
        {
            var undershoot = Math.Round(involved.Sum(m => m.Remaining) - allocation.Sum(a => a.BankAmount), 2);
            var overshoot = Math.Round(plan.Uncovered.Sum(u => u.Left), 2);
            // Positive means bank money left unused; negative means a document left partly
            // pending. Example: 1,000.00 movement against 950.00 marked gives 50.00. A null result
            // from Confirmation means no prompt is needed.
            var gap = undershoot >= 0.005m ? undershoot : -overshoot;
            var last = plan.Uncovered.Count > 0 ? plan.Uncovered[^1].Document.DocumentNumber : marked[^1].DocumentNumber;
            var difference = LinkOutcomeText.Confirmation(
                gap, movement.CurrencyLabel, last, IsReceivable, involved.Count);
            if (difference is not null)
            {
                prompted = true;
                // When both apply, the tax warning and the difference go in a single prompt, so
                // the user is asked once.
                var full = taxWarning is null ? difference : taxWarning + Environment.NewLine + Environment.NewLine + difference;
                if (!ConfirmLink(full))
                {
                    return;
                }
            }
        }

        // ConfirmLink is not null here, because taxWarning is only set when it exists; this asks
        // about the tax warning alone when no difference prompt was shown.
        if (taxWarning is not null && !prompted
            && !ConfirmLink!(taxWarning + Environment.NewLine + Environment.NewLine + "¿Vincular el pago igual?"))
        {
            return;
        }

        IsBusy = true;
        // Counts the links created so far, so the error handlers can say how many went through
        // before the failure.
        var linked = 0;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var reconciliation = scope.ServiceProvider.GetRequiredService<IReconciliationService>();
            // Links are created one by one, each awaited before the next; a throw stops the loop
            // and the catch blocks report the count.
            for (var i = 0; i < allocation.Count; i++)
            {
                var (piece, document, bankAmount, foreign) = allocation[i];
                await reconciliation.CreateLinkAsync(new CreateReconciliationLinkRequest
                {
                    BankTransactionId = piece.TransactionId,
                    TargetType = TargetType,
                    DocumentId = document.Id,
                    Amount = bankAmount,
                    ExchangeRate = foreign ? plan!.Rates[piece.TransactionId] : null,
                    Deductions = i == plan!.AdjustmentPieceIndex ? deductions : [],
                });
                linked++;
            }

            var service = scope.ServiceProvider.GetRequiredService<IBankTransactionService>();
            foreach (var mov in involved)
            {
                // Solo a los movimientos que el pago liquida entero.
                if (allocation.Where(a => a.Item1.TransactionId == mov.TransactionId).Sum(a => a.BankAmount) + 0.005m < mov.Remaining)
                {
                    continue;
                }

                var saved = await service.GetByIdAsync(mov.TransactionId);
                if (saved is not null)
                {
                    await service.SetFlujoEfectivoAndMedioPagoAsync(
                        mov.TransactionId,
                        CatalogDefaults.FlujoEfectivoOr(saved.FlujoEfectivoCode, saved.Credit > 0m),
                        CatalogDefaults.MedioPagoOr(saved.MedioPagoCode),
                        saved.ManualExchangeRate);
                }
            }

            var movementTotal = allocation.Sum(a => a.BankAmount);
            // Distinct documents, so one document split across several movements counts once.
            var documentsCount = allocation.Select(a => a.Item2.Id).Distinct().Count();
            // Message totals every piece's bank amount in the opened movement's currency label;
            // later parts add the rate, the adjustments and any partial leftovers.
            var message = documentsCount == 1
                ? $"Vinculado {allocation[0].Item2.DocumentNumber} por {movement.CurrencyLabel} {movementTotal:N2}"
                : $"Se vincularon {documentsCount} documentos por {movement.CurrencyLabel} {movementTotal:N2}";
            message += involved.Count > 1 ? $" con {involved.Count} movimientos." : ".";
            if (calculatedRate is { } rate)
            {
                message += $" T.C. ajustado {rate:0.000####}.";
            }

            if (plan!.AdjustmentPieceIndex >= 0)
            {
                message += deductions.Count == 1 ? " Con 1 ajuste." : $" Con {deductions.Count} ajustes.";
            }

            // Each document left with a pending balance is named with what it still owes.
            foreach (var (doc, left) in plan.Uncovered)
            {
                message += $" {doc.DocumentNumber} queda con pendiente {left:N2}.";
            }

            // Each movement that still has more than half a cent left after its pieces is named as
            // partial, with its pending amount.
            foreach (var mov in involved)
            {
                var movOut = allocation.Where(a => a.Item1.TransactionId == mov.TransactionId).Sum(a => a.BankAmount);
                var partialLeft = Math.Round(mov.Remaining - movOut, 2);
                if (partialLeft >= 0.005m)
                {
                    message += $" Ojo: el movimiento del {mov.TransactionDate:dd/MM/yyyy} ({mov.CurrencyLabel} {mov.Remaining:N2}) queda «Parcial»: " +
                               $"le faltan {mov.CurrencyLabel} {partialLeft:N2} por vincular. Vincúlale otro documento aquí o usa «Completar vínculo» " +
                               "en Movimientos Bancarios.";
                }
            }

            // Envío directo a FENRINO de cada movimiento que el pago liquida entero.
            if (Solvedex.Desktop.Services.DirectFenrinoDispatch.IsEnabled)
            {
                // When direct dispatch is enabled, each fully used movement is prepared and sent;
                // the message gets the voucher, the queue error, or nothing when neither applies.
                foreach (var mov in involved)
                {
                    if (allocation.Where(a => a.Item1.TransactionId == mov.TransactionId).Sum(a => a.BankAmount) + 0.005m < mov.Remaining)
                    {
                        continue;
                    }

                    var send = await Solvedex.Desktop.Services.DirectFenrinoDispatch.PrepareAndSendAsync(scope.ServiceProvider, mov.TransactionId);
                    message += send.Sent ? $" Enviado a FENRINO (comprobante {send.Voucher})."
                        : send.Prepared ? $" Quedó en la Cola de Integración: {send.Error}"
                        : string.Empty;
                }
            }

            // Vinculado: se limpian las marcas para no vincular dos veces.
            ClearMarks();
            foreach (var m in CheckedMovements.ToList())
            {
                m.IsCheckedForLink = false;
            }

            CheckedMovements.Clear();
            // Reloads the owner's documents and the movements, recalculates the balance and shows
            // the summary message.
            await AfterPanelClosedAsync(true, message);
        }
        catch (InvalidOperationException ex)
        {
            // The message of an InvalidOperationException is shown to the user as is, prefixed
            // with the count when some links were already created.
            ErrorMessage = linked > 0 ? $"Se crearon {linked} vínculo(s) y luego falló: {ex.Message}" : ex.Message;
            if (linked > 0)
            {
                // With links already created, the marks are cleared and everything reloaded, so
                // the screen shows the new pending amounts.
                ClearMarks();
                await AfterPanelClosedAsync(true);
            }
        }
        catch (Exception ex)
        {
            // Any other failure is logged with the opened movement's id and shown only as a
            // generic message.
            Serilog.Log.Error(ex, "CxC/CxP: no se pudo vincular el movimiento {TransactionId}", movement.TransactionId);
            ErrorMessage = linked > 0
                ? $"Se crearon {linked} vínculo(s) y luego falló el resto."
                : "No se pudo crear el vínculo.";
            if (linked > 0)
            {
                ClearMarks();
                await AfterPanelClosedAsync(true);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Retorna el plan o un mensaje de lo que impide armarlo.</summary>
    private async Task<(LinkPlan? plan, List<TransactionCandidateDto> movements, decimal? calculatedRate, string? problem)> PlanMarkedAsync(
        TransactionCandidateDto movement,
        List<ILinkableDocument> marked)
    {
        // The opened movement alone, or every checked movement when there are checks.
        var movements = MovementsToUse();
        // Con varios movimientos solo se admite un documento.
        if (movements.Count > 1 && marked.Count > 1)
        {
            return (null, movements, null, ManyToManyError);
        }

        // Los movimientos deben ser de la misma moneda.
        if (movements.Any(m => !string.Equals(m.BankCurrency, movement.BankCurrency, StringComparison.OrdinalIgnoreCase)))
        {
            return (null, movements, null, "Los movimientos marcados son de monedas distintas: marca solo movimientos de la misma moneda.");
        }

        // Con documentos de otra moneda hace falta el T.C. de cada movimiento.
        if (marked.Any(d => DocumentCurrency.Differs(d.CurrencyCode, movement.BankCurrency)))
        {
            // Awaited here, unlike in RefreshForeignBalance, so BuildPlan does not stop on "still
            // searching".
            await LoadRatesAsync(movements);
        }

        // El T.C. ajustado, si el interruptor está prendido; si no, cada movimiento usa el suyo (manual u oficial).
        decimal? calculatedRate = null;
        // The adjusted rate applies only when the switch is on and at least one document is
        // foreign; otherwise each movement keeps its own rate.
        if (AdjustExchangeRate && marked.Any(d => DocumentCurrency.Differs(d.CurrencyCode, movement.BankCurrency)))
        {
            var (rate, problem) = AdjustedRate(movements, marked);
            if (problem is not null)
            {
                return (null, movements, null, problem);
            }

            calculatedRate = rate;
        }

        // Los ajustes los absorbe el último documento marcado.
        if (HasAdjustments)
        {
            // Los ajustes son en la moneda del movimiento: con un documento de otra moneda no se admiten.
            if (marked.Any(d => DocumentCurrency.Differs(d.CurrencyCode, movement.BankCurrency)))
            {
                return (null, movements, calculatedRate, ForeignAdjustmentError);
            }

            // Every adjustment row needs an account code and an amount above zero before a plan is
            // built.
            var problem = AdjustmentProblem();
            if (problem is not null)
            {
                return (null, movements, calculatedRate, problem);
            }
        }

        // Adjustments pass their net only when rows exist; a plan with an error is never returned
        // to the caller.
        var plan = BuildPlan(movements, marked, calculatedRate, HasAdjustments ? AdjustmentsNet() : 0m);
        return plan.Error is not null
            ? (null, movements, calculatedRate, plan.Error)
            : (plan, movements, calculatedRate, null);
    }

    /// <summary>Muestra el asiento que se crearía con lo marcado, uno por movimiento.</summary>
    [RelayCommand]
    private async Task PreviewJournalAsync()
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        var movement = SelectedMovement;
        if (movement is null)
        {
            ErrorMessage = "Elige primero el movimiento del banco para ver su asiento.";
            return;
        }

        var marked = MarkedDocuments.ToList();
        if (marked.Count == 0)
        {
            // With nothing marked, the preview shows the journal entry of the movement itself.
            JournalPreviewRequested?.Invoke(this, new[] { JournalPreviewViewModel.ForTransaction(_scopeFactory, movement.TransactionId) });
            return;
        }

        IsBusy = true;
        try
        {
            // Uses the same planning as LinkMarkedAsync, so the preview matches what linking would
            // create, but nothing is saved.
            var (plan, planMovements, _, problem) = await PlanMarkedAsync(movement, marked);
            if (problem is not null || plan is null)
            {
                ErrorMessage = problem ?? "No se pudo armar el asiento.";
                return;
            }

            var deductions = AdjustmentRequests();
            // Requests are built exactly as in LinkMarkedAsync: rate only on foreign pieces,
            // adjustments only on the adjustment piece.
            var requests = plan.Pieces.Select((p, i) => new CreateReconciliationLinkRequest
            {
                BankTransactionId = p.Movement.TransactionId,
                TargetType = TargetType,
                DocumentId = p.Document.Id,
                Amount = p.BankAmount,
                ExchangeRate = p.Foreign ? plan.Rates[p.Movement.TransactionId] : null,
                Deductions = i == plan.AdjustmentPieceIndex ? deductions : [],
            }).ToList();
            if (requests.Count == 0)
            {
                ErrorMessage = "No queda nada por vincular con los movimientos y documentos marcados.";
                return;
            }

            // One preview per distinct movement, in the order they first appear among the pieces.
            var movementIds = requests.Select(r => r.BankTransactionId).Distinct().ToList();
            var previews = movementIds.Select((id, i) =>
            {
                var note = movementIds.Count > 1 ? $"Movimiento {i + 1} de {movementIds.Count}." : string.Empty;
                decimal? linkedAmount = null;
                var planned = planMovements.FirstOrDefault(m => m.TransactionId == id);
                if (planned is not null)
                {
                    var used = requests.Where(r => r.BankTransactionId == id).Sum(r => r.Amount);
                    var partialLeft = Math.Round(planned.Remaining - used, 2);
                    if (partialLeft >= 0.005m)
                    {
                        // Linked amount is what was linked before plus this use. Example: amount
                        // 1,000.00, remaining 600.00, using 400.00 leaves 200.00 partial and shows
                        // 800.00 as linked.
                        linkedAmount = Math.Round(Math.Abs(planned.Amount) - planned.Remaining + used, 2);
                        note = (note + $" Queda «Parcial»: le faltan {planned.CurrencyLabel} {partialLeft:N2} por vincular. Se muestra la parte " +
                                $"vinculada ({planned.CurrencyLabel} {linkedAmount:N2}); el asiento va a FENRINO cuando el movimiento quede vinculado por completo.").Trim();
                    }
                }

                // The note is passed only when it has text; linkedAmount stays null for movements
                // this plan fully uses.
                return JournalPreviewViewModel.ForProposal(_scopeFactory, id, requests, note.Length > 0 ? note : null, linkedAmount);
            }).ToList();

            // Every preview is raised in one event, so the window receives the whole set at once.
            JournalPreviewRequested?.Invoke(this, previews);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "CxC/CxP: no se pudo armar la vista previa del asiento");
            ErrorMessage = "No se pudo armar la vista previa del asiento: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Pide a la ventana abrir el panel de vinculación con el movimiento abierto y los documentos marcados.</summary>
    [RelayCommand]
    private void OpenInPanel()
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        var movement = SelectedMovement;
        if (movement is null)
        {
            ErrorMessage = "Elige primero el movimiento del banco.";
            return;
        }

        // The panel takes a single movement, so with two or more checks the user is sent to the
        // adjustments here instead.
        if (CheckedMovements.Count > 1)
        {
            ErrorMessage = "El panel de vinculación trabaja con un solo movimiento. Con varios movimientos marcados usa «Agregar ajuste» aquí abajo (comisión, retención, otra cuenta…) y luego «Vincular».";
            return;
        }

        // Only ids and numbers are sent; the window builds the panel from these and the opened
        // movement.
        var documents = MarkedDocuments.Select(d => (d.Id, d.DocumentNumber)).ToList();
        OpenPanelRequested?.Invoke(this, new MovementPanelRequest(movement, documents));
    }

    /// <summary>Tras vincular (aquí o en el panel), recarga documentos, movimientos y saldo, y muestra el mensaje.</summary>
    public async Task AfterPanelClosedAsync(bool changed, string? message = null)
    {
        if (changed)
        {
            // The scores are cleared first, because the reloaded pending amounts change the
            // matches.
            _scores = null;
            try
            {
                await _afterLinked();
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "CxC/CxP: no se pudo refrescar tras vincular");
            }

            // Movements are reloaded after the owner's documents, and the opened and checked
            // movements are restored by id inside the load.
            await LoadMovementsAsync();
            RefreshBalance();
            // Refiltering comes last, so the owner's list uses the fresh scores and marks.
            _refreshDocuments();
        }

        if (!string.IsNullOrWhiteSpace(message))
        {
            // A blank message leaves the current status text unchanged.
            StatusMessage = message;
        }
    }

    partial void OnIsActiveChanged(bool value)
    {
        if (value)
        {
            // Activation starts loading without awaiting it; load errors surface through
            // ErrorMessage.
            _ = EnsureLoadedAsync();
        }

        // Always refilters, because ApplyFilter returns all documents while the sub-tab is off.
        _refreshDocuments();
    }

    partial void OnSelectedBankAccountChanged(BankAccountFilterOption? value)
    {
        // Only a user change on an active sub-tab reloads; changes made by code during account
        // loading are suppressed.
        if (IsActive && !_suppressReload)
        {
            _ = LoadMovementsAsync();
        }
    }

    /// <summary>
    /// Filtering is done in memory over _allMovements; no query runs when the search text changes.
    /// </summary>
    partial void OnMovementSearchTextChanged(string value) => ApplyMovementFilter();

    partial void OnSelectedMovementChanged(TransactionCandidateDto? value)
    {
        // Abrir un movimiento que no está entre los tildados suelta los tildes.
        if (!_keepMarks && value is not null && CheckedMovements.Count > 0
            && !CheckedMovements.Any(c => c.TransactionId == value.TransactionId))
        {
            foreach (var movement in CheckedMovements.ToList())
            {
                movement.IsCheckedForLink = false;
            }

            CheckedMovements.Clear();
        }

        // Cambiar de movimiento sin tildes suelta las marcas de documentos.
        if (!_keepMarks && CheckedMovements.Count == 0
            && _previousMovementId is { } previousId && value?.TransactionId != previousId)
        {
            ClearMarks();
        }

        // Remembered for the next change, so reopening the same movement does not clear the marks.
        _previousMovementId = value?.TransactionId;
        // Any change invalidates the scores and clears the messages before refiltering and
        // recalculating.
        _scores = null;
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        _refreshDocuments();
        RefreshBalance();
    }

    partial void OnListSelectionChanged(TransactionCandidateDto? value)
    {
        // Writes made by code and a cleared highlight are ignored, so emptying or filtering the
        // list never closes the opened movement.
        if (_refreshingList || value is null)
        {
            return;
        }

        // Clicking the movement that is already open does nothing, so its marks and scores are not
        // reset.
        if (SelectedMovement?.TransactionId == value.TransactionId)
        {
            return;
        }

        SelectedMovement = value;
    }

    /// <summary>
    /// Only the owner's list changes; the scores stay as they are.
    /// </summary>
    partial void OnMatchOnlyChanged(bool value) => _refreshDocuments();

    /// <summary>
    /// The switch changes how foreign documents are converted, so the balance is recalculated right
    /// away.
    /// </summary>
    partial void OnAdjustExchangeRateChanged(bool value) => RefreshBalance();
}
