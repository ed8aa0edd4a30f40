using System.Diagnostics;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using Solvedex.Application.Accounting;
using Solvedex.Application.Banking;
using Solvedex.Application.Reconciliation;
using Solvedex.Desktop.Services;
using Serilog;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Todo el flujo de "vincular el documento / crear el gasto del movimiento de banco"
/// vive ahora en UN solo panel con el detalle del movimiento (que ya enseña bien lo que es):
/// a la izquierda sigue la ficha; a la derecha este panel — o busca y marca uno o varios
/// documentos (sus vouchers y los datos extra, PDT/SIRE) o, si no hay ninguno, marca
/// gasto directo y registra la cuenta + su fila auxiliar.
/// </summary>
public partial class ReconciliationLinkViewModel : ObservableObject
{
    // ——— documentos (panel del detalle) ———

    /// <summary>El panel ya tiene ajustes (líneas de desglose) agregados.</summary>
    public bool PanelHasAdjustments => AdvancedDeductions.Count > 0;

    /// <summary>El movimiento ya tiene vínculos guardados.</summary>
    public bool PanelHasLinks => Links.Count > 0;

    /// <summary>Lo que al movimiento le falta vincular, en su moneda.</summary>
    public string PanelRemainingText => $"{BankCurrencyLabel} {BankRemainingForLink:N2} por vincular";

    /// <summary>La pregunta a confirmar antes de vincular lo marcado en el panel; null si no hay nada que advertir.</summary>
    public string? PanelOutcomeConfirmation { get; private set; }

    /// <summary>Flujo de efectivo y medio de pago con que irá el asiento.</summary>
    public string PanelEntrySummary => string.Join(" · ", new[]
    {
        AdvancedFlujoEfectivo is { } flujo ? "Flujo " + flujo.Label : null,
        AdvancedMedioPago is { } medio ? "Medio de pago " + medio.Label : null,
    }.Where(t => t is not null));

    /// <summary>Hay documentos marcados para vincular directo.</summary>
    public bool HasDirectMarks => DirectMarkedCount > 0;

    /// <summary>
    /// Inicialización del panel derecho en paralelo donde se puede, con el perfil medido en un
    /// DataMaster grande cuando tarda: en el reporte del 25/07 la búsqueda trajo vouchers y
    /// complementos completos por cada documento (~3,4 s) aunque el panel solo enseña si traen
    /// XML SUNAT o PDT; la cuenta del movimiento (~5 s)
    /// no hacía falta para armar documentos y se carga aparte, al pie.
    /// </summary>
    public Task InitializePanelAsync() => InitializePanelCoreAsync();

    private async Task InitializePanelCoreAsync()
    {
        InitializeManualGlosa();
        AdvancedDeductions.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(PanelHasAdjustments));
            RefreshPanelTotals();
        };
        Links.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(PanelHasLinks));
            OnPropertyChanged(nameof(PanelRemainingText));
        };

        var watch = Stopwatch.StartNew();
        PrefetchDirectExpense();

        // Carga inicial en tres tiempos (0.9.28. Medido en un DataMaster grande: 31 s
        // cada uno con el lote en curso y 3 s un rato después; los catálogos sueltos cuestan 1,5–2 s,
        // la búsqueda de documentos 2–6 s porque enriquece cada uno con sus líneas de voucher):
        // 1) primero lo que CADA apertura necesita y nadie más tiene (el movimiento + el documento
        //    marcado) — el «Soles seleccionados» pintaba 31 s detrás de los catálogos; 2) en paralelo
        //    lo que el panel derecho trae para armar documentos, sin las líneas de voucher de cada
        //    uno; 3) al pie, la cuenta del movimiento y el gasto directo — nadie lo
        //    espera para elegir el documento.
        var label = LoadAccountingAccountLabelCommand.ExecuteAsync(null);
        // «Cargando movimiento…» aparece con lo POR-APERTURA; los catálogos siguen aparte a drenar.
        await LoadCommand.ExecuteAsync(null);
        var tLoadMs = watch.ElapsedMilliseconds;
        // Set before the parallel search so it skips per-document voucher lines, which are the
        // slow part of the search.
        _deferVouEnrichment = true;
        var catalogs = LoadCatalogsCommand.ExecuteAsync(null);
        var documents = SearchCommand.ExecuteAsync(null);
        // Catalogs and the document search run at the same time; both must finish before
        // candidates are ranked.
        await Task.WhenAll(catalogs, documents);
        var tParallel = watch.ElapsedMilliseconds;
        await LoadDirectExpenseCommand.ExecuteAsync(null);

        // Awaited last: the account label was started first but nothing before this point needs
        // it.
        await label;                                                    // la cuenta del movimiento, lanzada al principio
        Log.Information("Panel de vinculación: movimiento {Load} ms · catálogos + documentos {Parallel} ms · gasto directo y cuenta {Rest} ms · total {Total} ms",
            tLoadMs, tParallel - tLoadMs, watch.ElapsedMilliseconds - tParallel, watch.ElapsedMilliseconds);

        // Set only after loading; until then RebuildPanelCandidates returns early, so partial
        // results never build the list.
        _panelInitialized = true;
        // A manual rate above zero wins; otherwise the official rate, or 0 when there is none.
        PanelExchangeRate = Transaction.ManualExchangeRate is > 0 ? Transaction.ManualExchangeRate.Value : OfficialExchangeRate ?? 0;
        LoadOfficialExchangeRateAsync();
        BuildPanelQuickAdjustments();
        RebuildPanelCandidates();                                       // re-rankea con lo que ya cargó
        InitializeSire();
        // Opens in expense mode when a direct expense already exists and is identified, or when a
        // rule suggests one and there is neither a preselection nor a best match.
        if ((HasDirectExpense && !IsUnidentifiedDirectExpense)
            || (PreSelectedList.Count == 0 && SuggestedRule is not null && BestMatch is null))
            IsPanelExpenseMode = true;                                  // abrir en modo gasto: lo correcto es crear el gasto, un clic
        if (PreSelectedList.Count > 0) await CheckPreSelectedDocumentsAsync();
        else if (BestMatch is { Document.Confidence: SuggestionConfidence.High or SuggestionConfidence.Medium } b && Links.Count == 0)
            b.IsChecked = true;                                         // que el botón diga "Vincular" (igual se puede quitar)
        RefreshPanelTotals();
    }

    /// <summary>
    /// El documento setizado (host de documento único): la lista arranca SOLO con él, sin huérfanos
    /// de búsquedas anteriores, y el candidato sugerido por monto no se muestra (los que pagan este
    /// documento son los vouchers del panel de arriba).
    /// </summary>
    public bool IsSingleDocumentHost { get; init; }
    /// <summary>Texto de búsqueda con el que se abre el documento del host de documento único.</summary>
    public string PreSelectedDocumentSearch { get; init; }

    public bool PanelShowBestMatch => BestMatch is not null
        && (!IsSingleDocumentHost || PreSelectedList.Any(p => p.Item1 == BestMatch.Document.DocumentId));

    /// <summary>
    /// Documento(s) del movimiento ya marcado(s) al abrir el panel (comprobante → movimiento desde Gestión
    /// y Pago, o clic en una tarjeta): se cargan con su búsqueda y quedan marcados antes de la búsqueda
    /// general. Varios = un movimiento que pagó varias obligaciones.
    /// </summary>
    public IReadOnlyList<(Guid DocumentId, string SearchText)> PreSelectedDocuments { get; init; }

    /// <summary>Los documentos preseleccionados: la lista nueva o, de respaldo, el par de un solo controlador viejo.</summary>
    private IReadOnlyList<(Guid DocumentId, string SearchText)> PreSelectedList =>
        PreSelectedDocuments is { Count: > 0 } ? PreSelectedDocuments
        : PreSelectedDocumentId is { } p ? [(p, PreSelectedDocumentSearch ?? string.Empty)]
        : [];

    public string PanelLinkButtonText => IsSingleDocumentHost ? "Vincular" : "Vincular y siguiente";
    public string PanelSaveExpenseButtonText => IsSingleDocumentHost ? "Vincular" : "Vincular y siguiente";

    /// <summary>
    /// Gasto directo posible: gasto dividido o cuenta imputable (al menos tres dígitos y sin empezar
    /// en cero). El botón se activa ANTES de cargar la cuenta.
    /// </summary>
    public bool PanelCanSaveExpense => !IsBusy && (IsDirectExpenseSplit || IsImputableAccount(DirectExpenseAccountCode));

    public static bool IsImputableAccount(string code)
    {
        var t = code?.Trim() ?? string.Empty;
        // Rule: at least three characters after trimming and not starting with '0'; null counts as
        // empty and fails.
        return t.Length >= 3 && t[0] != '0';
    }

    /// <summary>Catálogo derecho del movimiento: todas las cuentas imputables; la actual siempre visible al pie.</summary>
    public System.ComponentModel.ICollectionView PanelExpenseAccountOptions
    {
        get
        {
            // Built once on first access; later calls reuse the same view and only refresh its
            // filter.
            _panelExpenseAccounts ??= new ListCollectionView(AllChartAccountOptions)
            {
                Filter = FilterPanelExpenseAccount,
            };
            return _panelExpenseAccounts;
        }
    }

    /// <summary>El TextBox manda el texto y la vista se filtra al momento.</summary>
    public void UpdatePanelExpenseAccountSearch(string text)
    {
        _panelExpenseSearch = (text ?? string.Empty).Trim();
        // The match counter must reset before each refresh, since the filter counts matches to cap
        // the list.
        _panelExpenseMatches = 0;
        _panelExpenseAccounts?.Refresh();
    }

    /// <summary>El label de la cuenta al pie del catálogo (la actual también viaja arriba, fijada).</summary>
    public string PanelExpenseAccountLabel =>
        AllChartAccountOptions.FirstOrDefault(a => a.Code == DirectExpenseAccountCode)?.Label;

    /// <summary>Se avisa al botón aquí; el Refresh de la vista va aparte, con el árbol de binding ya cerrado.</summary>
    private void RefreshPanelExpenseAccountsDeferred()
    {
        OnPropertyChanged(nameof(PanelCanSaveExpense));
        // Without a built view there is nothing to refresh; the button notice above still goes
        // out.
        if (_panelExpenseAccounts is null) return;
        // El PropertyChanged corre DENTRO de la transaccion de binding, y ahi el Refresh sobre ese MISMO
        // ComboBox abre una seccion re-entrante: WPF aborta la app (0xc000041d, reporte tecnico del 13/08).
        // Por eso el Refresh se encola en segundo plano.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            _panelExpenseMatches = 0;
            _panelExpenseAccounts?.Refresh();
        }));
    }

    private bool FilterPanelExpenseAccount(object item)
    {
        if (item is not CatalogOption option) return false;
        // La actual siempre aparece al pie (fijada en la tabla); el resto respeta el imputable y el filtro.
        if (!string.IsNullOrEmpty(DirectExpenseAccountCode) && option.Code == DirectExpenseAccountCode) return true;
        if (!IsImputableAccount(option.Code)) return false;
        // Fewer than two search characters shows nothing but the current account, so the full
        // chart is never listed.
        if (_panelExpenseSearch.Length < 2) return false;
        // Caps the list at 50 matches; this counter only works because a refresh resets it first.
        if (_panelExpenseMatches >= 50) return false;
        var ok = option.Code.Contains(_panelExpenseSearch, StringComparison.OrdinalIgnoreCase)
            || option.Description.Contains(_panelExpenseSearch, StringComparison.OrdinalIgnoreCase);
        if (ok) _panelExpenseMatches++;
        return ok;
    }

    public string PanelSkipButtonText => IsSingleDocumentHost ? "Volver" : "Omitir";
    public string PanelSkipToolTip => IsSingleDocumentHost
        ? "Vuelve al detalle del documento sin vincular"
        : "Pasa al siguiente movimiento pendiente sin vincular este";

    /// <summary>
    /// Levanta los documentos preseleccionados aunque no caigan entre los cargados: cada uno entra como
    /// candidato top y queda marcado. En el host de documento único se borra al final el texto de
    /// búsqueda para que no estorbe. Un documento que no se encuentra en la vista queda sin marcar.
    /// </summary>
    private async Task CheckPreSelectedDocumentsAsync()
    {
        var wanted = PreSelectedList.Select(p => p.DocumentId).ToHashSet();
        // Lo que un PreSelectedDocumentId dejó pre-marcado pero no es de este movimiento, no paga nada.
        foreach (var row in _panelRows.Values.Where(r => r.IsChecked && !wanted.Contains(r.Document.DocumentId)).ToList())
            row.IsChecked = false;
        foreach (var (documentId, search) in PreSelectedList)
        {
            // A document already linked is not checked again, so it is never paid twice.
            if (Links.Any(l => l.DocumentId == documentId)) continue;   // ya quedó vinculado en una carga anterior
            if (!_panelRows.TryGetValue(documentId, out var row) && !string.IsNullOrWhiteSpace(search))
            {
                var text = search.Trim();
                // The flag is dropped around the text change so setting the search box does not
                // trigger a rebuild while the search runs.
                _panelInitialized = false;
                PanelSearchText = text;
                _panelInitialized = true;
                SearchText = text;
                await SearchAsync();
                // The row may still be missing after the search; the balance check below then
                // skips it.
                _panelRows.TryGetValue(documentId, out row);
            }
            // Sobre el saldo pendiente de verdad: ignorar igual a vincular, lo que el backend rechaza como zero-balance.
            if (row is not null && row.Remaining > 0.004m)
            {
                // A row not yet in the list is put first so the preselected document is visible at
                // the top.
                if (!ReferenceEquals(BestMatch, row) && !PanelCandidates.Contains(row))
                    PanelCandidates.Insert(0, row);
                row.IsChecked = true;
            }
        }
        if (IsSingleDocumentHost && !string.IsNullOrWhiteSpace(PanelSearchText))
        {
            // Same guard as above: clearing the text must not rebuild mid-change; the explicit
            // rebuild follows.
            _panelInitialized = false;
            PanelSearchText = string.Empty;                             // el texto de esta apertura viaja en PreSelectedDocuments
            _panelInitialized = true;
            SearchText = string.Empty;
            RebuildPanelCandidates();
            OnPropertyChanged(nameof(CandidatesHint));
        }
    }

    /// <summary>
    /// A la pestaña le va el MÍNIMO viable tras un cambio de documentos desde otra parte — la
    /// vinculación en bloque en 0.9.9 solo recargaba el movimiento y le clavaba el aviso «ya está una
    /// o más veces vinculado» hasta que se cerrara y se reabriera. Los totales recalculan al pie.
    /// </summary>
    public async Task RefreshAfterExternalEditAsync()
    {
        await LoadAsync();
        await LoadDirectExpenseAsync();
        // Rows and check order are dropped so the forced search rebuilds every balance from
        // scratch instead of keeping stale amounts.
        _panelRows.Clear();
        _panelCheckOrder.Clear();
        await RunSearchAsync(keepVouEnrichment: false);
        RefreshPanelTotals();
    }

    // ——— documentos (panel del detalle) ———

    /// <summary>
    /// Arma ESTE panel (el de la derecha del host del detalle) desde los resultados de la búsqueda:
    /// primero lo ya marcado, en el orden en que se marcó; el mejor cruce del motor va aparte como
    /// «mejor coincidencia». Sale lo que a 2 decimales ya no tiene saldo (~0): pagar el mismo monto
    /// de cientos de filas sin saldo no sirve para marcar nada.
    /// </summary>
    private void RebuildPanelCandidates()
    {
        // Does nothing until initialization has finished.
        if (!_panelInitialized) return;
        var rank = new Dictionary<Guid, int>();
        // TryAdd keeps the first, best position when a document appears more than once.
        for (var i = 0; i < RecommendedResults.Count; i++) rank.TryAdd(RecommendedResults[i].DocumentId, i);
        // Una fila por documento: la que ya existe se reusa (conserva su marca); al marcarla se
        // recalcula el panel.
        PanelDocumentRow PanelRow(OpenDocumentSearchResultDto document)
        {
            if (!_panelRows.TryGetValue(document.DocumentId, out var row))
            {
                row = new PanelDocumentRow(document, rank.TryGetValue(document.DocumentId, out var position) ? position : int.MaxValue,
                    () => OnPanelRowChecked(document.DocumentId));
                _panelRows[document.DocumentId] = row;
            }
            return row;
        }
        // Prefers the search result object for the same document so its fields (account, currency)
        // win over the recommendation's.
        var bestById = SearchResults.GroupBy(r => r.DocumentId).ToDictionary(g => g.Key, g => g.First());
        PanelDocumentRow best = null;
        if (RecommendedResults.Count > 0)
        {
            var first = RecommendedResults[0];
            best = PanelRow(bestById.TryGetValue(first.DocumentId, out var same) ? same : first);
            if (best.Remaining <= 0.004m) best = null;                  // el que el motor "mejor" calzó ya está vinculado: no se promete en el botón grande
        }
        // Adds notify the panel one by one; suspending them avoids recalculating after each Add.
        // The finally block ensures the flag is cleared even if something fails.
        _suspendPanelRefresh = true;                                    // muchos Adds seguidos: una sola recalidad al final
        try
        {
            PanelCandidates.Clear();
            // Lo que ya se marcó está arriba, en el orden en que se marcó (el 0.9.28 preservaba el orden de
            // la lista y, al marcar uno, se movía hasta abajo sobre todos los cargados; medido en 0.9.29).
            foreach (var id in _panelCheckOrder)
                if (_panelRows.TryGetValue(id, out var checkedRow)) PanelCandidates.Add(checkedRow);
            var alreadyIn = PanelCandidates.Select(r => r.Document.DocumentId).ToHashSet();
            // The best match is excluded from the list because it is shown separately.
            if (best is not null) alreadyIn.Add(best.Document.DocumentId);
            // Solo en el host de documento único, sin texto escrito y sin «Ver todos los pendientes»:
            // se suman los resultados filtrados que aún tienen saldo.
            if (IsSingleDocumentHost && string.IsNullOrWhiteSpace(PanelSearchText) && !ShowAllPending)
                foreach (var r in AdvancedFilteredResults)
                    if (alreadyIn.Add(r.DocumentId))
                    {
                        var row = PanelRow(r);
                        if (row.Remaining > 0.004m) PanelCandidates.Add(row);
                    }
        }
        finally
        {
            _suspendPanelRefresh = false;
        }
        // Assigned after the list is built so observers of BestMatch see the finished candidates.
        BestMatch = best;
        RefreshPanelTotals();
    }

    /// <summary>
    /// Mismo documento con la confianza del resultado que si trae cruce: DocumentToRecord y la ficha lo
    /// necesitan como llega del motor (diferencia exacta/casi exacta, comparación con el banco)
    /// y, en segunda búsqueda, va en el mismo registro.
    /// </summary>
    private static OpenDocumentSearchResultDto CopyWithConfidence(OpenDocumentSearchResultDto d, OpenDocumentSearchResultDto rec) => new()
    {
        // No se pisa con null lo que ya viene del documento (ChartAccountCode/CurrencyCode): pisarlos
        // rompía el ResolveChartAccount del detalle — el documento quedaba como "(no se pudo calcular)" o
        // como no-compra (cambió el saldo del movimiento, 0.9.26).
        DocumentId = d.DocumentId, TargetType = d.TargetType, PartyName = d.PartyName,
        PartyCode = d.PartyCode,
        DocumentTypeCode = d.DocumentTypeCode, DocumentNumber = d.DocumentNumber,
        DueDate = d.DueDate, Balance = d.Balance, Glosa = d.Glosa,
        ChartAccountCode = d.ChartAccountCode ?? rec.ChartAccountCode,
        CurrencyCode = d.CurrencyCode ?? rec.CurrencyCode,
        AlreadyLinkedAmount = d.AlreadyLinkedAmount,
        Confidence = rec.Confidence, MatchReason = rec.MatchReason,                     // categoría del cruce del motor
        VouMesV = d.VouMesV, VouOrigenT = d.VouOrigenT, VouVoucherNumber = d.VouVoucherNumber,
        VouDocumentNumero = d.VouDocumentNumero, VouRelatedLines = d.VouRelatedLines, Dif = d.Dif,
    };

    /// <summary>Lo que falta del documento, llevado a la moneda del banco al tipo de cambio que se esté
    /// escribiendo ahora mismo en el panel.</summary>
    private decimal BankRemainingOf(PanelDocumentRow row) =>
        DocumentCurrency.ToBank(row.Remaining, row.Document.CurrencyCode, BankCurrency, PanelExchangeRate);

    /// <summary>Hay algún documento marcado en otra moneda que la del banco.</summary>
    public bool PanelHasCurrencyDiff => CheckedRows.Any(r => DocumentCurrency.Differs(r.Document.CurrencyCode, BankCurrency));

    /// <summary>Una línea por documento marcado en otra moneda: su saldo al T.C. del panel, en la moneda del banco.</summary>
    public string PanelConversionText => PanelHasCurrencyDiff && PanelExchangeRate > 0
        ? string.Join("\n", CheckedRows
            .Where(r => DocumentCurrency.Differs(r.Document.CurrencyCode, BankCurrency))
            .Select(r =>
            {
                var isDollar = DocumentCurrency.IsDollar(r.Document.CurrencyCode);
                return $"{r.Title}: {DocumentCurrency.Symbol(isDollar)} {r.Remaining:N2} al T.C. {PanelExchangeRate:0.000####} = {DocumentCurrency.Symbol(!isDollar)} {BankRemainingOf(r):N2}";
            }))
        : string.Empty;

    /// <summary>T.C. por defecto cuando el movimiento no tiene ninguno escrito y aún no hay documento marcado.</summary>
    private void OnPanelExchangeRateDefault(decimal official)
    {
        // Applies the official rate only when neither the panel nor the transaction already has a
        // positive rate.
        if (PanelExchangeRate <= 0 && Transaction.ManualExchangeRate is not > 0) PanelExchangeRate = official;
    }

    /// <summary>La división: el T.C. que hace exacto lo que falta del movimiento con el saldo de esta moneda.</summary>
    private void ApplyPanelDivisionRate(PanelDocumentRow row)
    {
        var bankLeft = BankRemainingForLink;
        if (bankLeft <= 0 || row.Remaining <= 0) return;
        // A dollar document yields bank per document unit (soles over dollars); otherwise document
        // over bank. Example: 3,750 left in soles against 1,000 dollars gives 3.75.
        var divided = DocumentCurrency.IsDollar(row.Document.CurrencyCode)
            ? Math.Round(bankLeft / row.Remaining, 7)
            : Math.Round(row.Remaining / bankLeft, 7);

        // Se prefiere el T.C. con el que el movimiento se contabilizó solo si la división cae lejos de
        // él (más de un 10 %).
        var fromTransaction = Transaction.ManualExchangeRate is > 0 ? Transaction.ManualExchangeRate : OfficialExchangeRate;
        // Keeps the transaction's rate (manual, else official) when the division drifts over 10 %
        // from it, e.g. partial payments; otherwise the division wins so the amounts match
        // exactly.
        PanelExchangeRate = fromTransaction is > 0 && Math.Abs(divided / fromTransaction.Value - 1m) > 0.10m
            ? fromTransaction.Value
            : divided;
    }

    /// <summary>Un solo documento en otra moneda: el "A" ajusta el T.C. del link para que pague TODO lo que falta del movimiento.</summary>
    [RelayCommand]
    private void UsePanelExactExchangeRate()
    {
        var others = CheckedRows.Where(r => DocumentCurrency.Differs(r.Document.CurrencyCode, BankCurrency)).ToList();
        // Solves for a single rate only; with two or more foreign rows there is no single answer.
        if (others.Count != 1) return;
        var row = others[0];
        // The other checked rows take their balance at the current rate first; only what is left
        // is used to solve the rate for the foreign row.
        var sameMoney = CheckedRows.Where(r => r != row).Sum(BankRemainingOf);
        var forThis = BankRemainingForLink - sameMoney;
        // Zero or negative room means the other rows already cover the bank amount, so the rate is
        // left untouched.
        if (forThis <= 0 || row.Remaining <= 0) return;
        PanelExchangeRate = DocumentCurrency.IsDollar(row.Document.CurrencyCode)
            ? Math.Round(forThis / row.Remaining, 7)
            : Math.Round(row.Remaining / forThis, 7);
    }

    /// <summary>Marcar/desmarcar: la división va con el documento cruzado y el orden de marcado queda anotado para el reordenamiento.</summary>
    private void OnPanelRowChecked(Guid documentId)
    {
        if (!_panelRows.TryGetValue(documentId, out var row)) return;
        // Removing first and re-adding moves a re-checked row to the end, so the order follows the
        // latest check.
        _panelCheckOrder.Remove(documentId);
        if (row.IsChecked) _panelCheckOrder.Add(documentId);
        // The division rate is applied only while exactly one foreign row is checked; once more
        // are checked the user's rate is kept.
        if (CheckedRows.Count == 1 && CheckedRows[0] is { } only
            && DocumentCurrency.Differs(only.Document.CurrencyCode, BankCurrency))
            ApplyPanelDivisionRate(only);
        OnPropertyChanged(nameof(PanelHasCurrencyDiff));
        OnPropertyChanged(nameof(PanelConversionText));
        RefreshPanelTotals();
    }

    /// <summary>
    /// Compra SUNAT pagada a proveedor no domiciliado y no exceptuado: avisar antes de vincular. No bloquea.
    /// </summary>
    public async Task<string> PanelSscoWarningAsync() =>
        IsAbono
            ? null
            : await SunatSscoList.WarningForAsync(CheckedRows.Select(r => (r.Document.PartyCode, r.Document.PartyName)), paying: true);

    private IReadOnlyList<PanelDocumentRow> CheckedRows =>
        _panelCheckOrder.Where(_panelRows.ContainsKey).Select(id => _panelRows[id]).Where(r => r.IsChecked).ToList();

    /// <summary>
    /// El monto que llega del banco se reparte en orden: todos salvo el último al TOTAL de su documento
    /// (sin pasar lo que queda del banco); el último se lleva lo que queda, ajustado por las
    /// deducciones si las hay. Devuelve (documento, lo que trae el banco, lo que dice el voucher)
    /// o, si no cuadra, null + error.
    /// </summary>
    private List<(PanelDocumentRow Row, decimal BankAllocated, decimal AccountingAllocated)> AllocatePanel(out string error)
    {
        error = null;
        var rows = CheckedRows;
        if (rows.Count == 0) { error = "Marca el documento (o los documentos) que paga este movimiento."; return null; }
        var remainingBank = BankRemainingForLink;
        // Con ajustes, el extracto los trae y se LLEVAN con su signo.
        var signedDeductions = AdvancedDeductions.Sum(SignedDeduction);
        var result = new List<(PanelDocumentRow, decimal, decimal)>();
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            var isLast = i == rows.Count - 1;
            if (!isLast)
            {
                // Non-last rows take their whole bank-currency balance but never more than what is
                // left of the bank amount, so later rows see what remains.
                var give = Math.Min(BankRemainingOf(row), remainingBank);
                // A non-last row that gets nothing means earlier rows already used up the bank
                // amount; linking zero to it is refused rather than skipped.
                if (give <= 0) { error = $"Lo que trae el banco no alcanza para {row.Title}: desmárcalo o cambia el orden."; return null; }
                result.Add((row, give, give));
                remainingBank -= give;
            }
            else if (AdvancedDeductions.Count > 0)
            {
                if (remainingBank <= 0) { error = $"Lo que trae el banco no alcanza para {row.Title}."; return null; }
                // El banco cubre este documento y la deducción: se aplica lo que realmente se lleva.
                var give = remainingBank;
                // When bank plus signed adjustments would exceed the row's balance, the bank part
                // is cut so bank plus adjustments equals the balance exactly. Example: balance
                // 1,000, bank 980, adjustments +50: 1,030 > 1,000, so bank gives 950 and the
                // voucher books 1,000.
                if (remainingBank + signedDeductions > BankRemainingOf(row) + 0.004m)
                    give = Math.Round(BankRemainingOf(row) - signedDeductions, 2);
                // Adjustments that alone reach or pass the balance leave nothing for the bank to
                // pay, so the link is refused.
                if (give <= 0)
                {
                    error = $"Los ajustes ({signedDeductions:N2}) ya cubren o pasan el saldo de {row.Title}: revisa sus montos o su lado (Debe/Haber).";
                    return null;
                }
                // El documento recibe banco + ajustes netos = el documento completo cuando el banco
                // lo trae a saldo.
                result.Add((row, give, give + signedDeductions));
            }
            else
            {
                // Sin ajustes, el banco trae MÁS de lo que quedó para este documento: ese "más" no tiene
                // a dónde ir. Marcar otro documento o pulsar "Agregar ajuste" (anticipo, otros ingresos…).
                if (remainingBank > BankRemainingOf(row) + 0.004m)
                {
                    error =
                        $"El banco trae {remainingBank - BankRemainingOf(row):N2} más que los documentos marcados. "
                        + "Marca otro documento o pulsa «Agregar ajuste» (anticipo, otros ingresos…).";
                    return null;
                }
                var give = Math.Min(BankRemainingOf(row), remainingBank);
                if (give <= 0) { error = $"Lo que trae el banco no alcanza para {row.Title}."; return null; }
                result.Add((row, give, give));
            }
        }
        return result;
    }
}
