using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Banking;
using Solvedex.Application.Parties;
using Solvedex.Application.Reconciliation;
using Solvedex.Application.Sunat;
using Solvedex.Application.Utilities;
using Solvedex.Desktop.Services;
using Solvedex.Domain.Entities;
using Microsoft.Extensions.DependencyInjection;

namespace Solvedex.Desktop.ViewModels;

public partial class ReconciliationLinkViewModel : ObservableObject
{
    // ----- Vista Banco: resumen y panel por documento ---------------------
    private void RefreshPanelTotals()
    {
        if (_suspendPanelRefresh || !_panelInitialized) return;
        var checkedRows = CheckedRows;
        var sireSelected = SireSelectedCount;
        var selectedBankTotal = sireSelected > 0 ? SireSelectedBankTotal() : 0m;
        PanelCheckedCount = checkedRows.Count + sireSelected;
        RefreshQuickAdjustmentValues();
        PanelBankAmount = BankRemainingForLink;
        PanelDocumentsTotal = checkedRows.Sum(BankRemainingOf) + selectedBankTotal;
        // Each adjustment's sign comes from SignedDeduction, while the totals add its unsigned
        // Amount to one side or the other, so Amount is expected to be non-negative.
        PanelAdjustmentsAdded = AdvancedDeductions.Where(d => SignedDeduction(d) > 0).Sum(d => d.Amount);
        PanelAdjustmentsSubtracted = AdvancedDeductions.Where(d => SignedDeduction(d) < 0).Sum(d => d.Amount);
        var totalAdjustments = PanelAdjustmentsAdded - PanelAdjustmentsSubtracted;
        // Adjustments move the bank side toward the documents: with bank 1,000.00, documents
        // 1,030.00 and a 30.00 adjustment on the adding side, the difference is 0.00. A positive
        // result means the movement still has money left to link; a negative one means the
        // documents stay partly pending.
        PanelDifference = decimal.Round(PanelBankAmount + totalAdjustments - PanelDocumentsTotal, 2);
        var allocation = AllocatePanel(out var allocationError);
        // Exact needs at least one checked document and a successful allocation; a zero difference
        // alone is not enough.
        PanelIsExact = checkedRows.Count > 0 && allocation != null && PanelDifference == 0m;
        // With only SIRE vouchers marked there is no allocation to check, so the panel counts as
        // balanced and only the difference decides whether it is exact.
        if (checkedRows.Count == 0 && sireSelected > 0)
        {
            // Solo SIRE: el estado se calcula con la diferencia entre el movimiento y lo marcado.
            PanelIsExact = PanelDifference == 0m;
            PanelIsBalanced = true;
            var estado = PanelDifference == 0m ? "Cuadra: diferencia 0.00"
                : PanelDifference < 0 ? $"Parcial: el documento queda con {-PanelDifference:N2} pendiente"
                : $"Parcial: al movimiento le quedan {PanelDifference:N2} por vincular";
            PanelBalanceText = $"{estado} · {sireSelected} de SIRE se registrarán en FENRINO al vincular";
        }
        else if (checkedRows.Count == 0)
        {
            PanelIsBalanced = false;
            PanelBalanceText = "Marca el documento que paga este movimiento.";
        }
        else if (allocation == null)
        {
            PanelIsBalanced = false;
            PanelBalanceText = allocationError ?? string.Empty;
        }
        else
        {
            PanelIsBalanced = true;
            // The banner and the confirmation name the last checked row, so the order in which
            // rows are checked decides which title is shown.
            PanelBalanceText = LinkOutcomeText.Banner(PanelDifference, BankCurrencyLabel,
                checkedRows[^1].Title, IsAbono, 1)
                + (sireSelected > 0 ? $" · {sireSelected} de SIRE se registrarán en FENRINO al vincular" : string.Empty);
        }

        PanelOutcomeConfirmation = checkedRows.Count > 0 && allocation != null
            ? LinkOutcomeText.Confirmation(PanelDifference, BankCurrencyLabel, checkedRows[^1].Title, IsAbono, 1)
            : null;
        var best = BestMatch;
        if (best != null)
        {
            // The hint compares the bank amount with the best match alone, not with everything
            // that is checked.
            var gap = decimal.Round(PanelBankAmount - BankRemainingOf(best), 2);
            PanelBestMatchHint = gap == 0m
                ? "El monto coincide exacto con el saldo."
                : gap < 0
                    ? $"El banco trae {-gap:N2} menos que el saldo: puede ser pago parcial, comisión, retención o detracción."
                    : $"El banco trae {gap:N2} más que el saldo: puede cubrir otro documento o ser un anticipo.";
        }
        else
        {
            PanelBestMatchHint = string.Empty;
        }

        // The preview is rebuilt on every refresh; a null allocation leaves it empty.
        BuildPanelPreview(allocation);
    }

    // Los asientos del panel, tal como quedarían al guardar.
    private void BuildPanelPreview(List<(PanelDocumentRow Row, decimal BankAllocated, decimal AccountingAllocated)>? allocation)
    {
        PanelPreviewLines.Clear();
        PanelPreviewDebe = 0m;
        PanelPreviewHaber = 0m;
        if (allocation == null || allocation.Count == 0) return;
        // En abono el movimiento es un cobro: el banco va al debe; en el resto, al haber.
        var bankIsCredit = !IsAbono;
        var bankAccount = string.IsNullOrWhiteSpace(BankAccount?.ChartAccountCode)
            ? "Banco" : BankAccount.ChartAccountCode;
        var bankLabel = (string.IsNullOrWhiteSpace(BankAccount?.Alias) ? "Banco" : BankAccount.Alias)
            + (string.IsNullOrWhiteSpace(Transaction.Reference) ? string.Empty : " · Op. " + Transaction.Reference);
        // The bank line carries the sum of the allocated amounts, not the full movement, so any
        // unlinked remainder is left out of the preview.
        AddPreviewLine(bankAccount, bankLabel, allocation.Sum(a => a.BankAllocated), bankIsCredit);
        foreach (var adjustment in AdvancedDeductions)
        {
            AddPreviewLine(
                string.IsNullOrWhiteSpace(adjustment.AccountCode) ? "(cuenta)" : adjustment.AccountCode,
                string.IsNullOrWhiteSpace(adjustment.Description) ? "Ajuste" : adjustment.Description,
                adjustment.Amount, adjustment.IsCredit);
        }
        foreach (var entry in allocation)
        {
            // Document lines use the AccountingAllocated amount, which can differ from BankAllocated;
            // adjustment lines cover that gap.
            AddPreviewLine(DocumentAccountFor(entry.Row.Document), entry.Row.Title + " · " + TextEncodingRepair.Repair(entry.Row.Document.PartyName),
                entry.AccountingAllocated, !bankIsCredit);
        }
    }

    /// <summary>Cuenta contable del documento para el preview, como se grabaría.</summary>
    private string DocumentAccountFor(OpenDocumentSearchResultDto document)
    {
        // The document's own account is tried first, then the search lists. A null result falls
        // back to a generic receivable or payable label, while a code that is present but blank
        // shows as unknown.
        var code = document.ChartAccountCode
            ?? SearchResults.FirstOrDefault(r => r.DocumentId == document.DocumentId)?.ChartAccountCode
            ?? RecommendedResults.FirstOrDefault(r => r.DocumentId == document.DocumentId)?.ChartAccountCode;
        if (code == null) return document.TargetType != ReconciliationTargetType.Payable ? "CxC" : "CxP";
        return string.IsNullOrWhiteSpace(code) ? "¿cuenta?" : code.Trim();
    }

    /// <summary>Marca el documento que mejor coincide con el movimiento.</summary>
    [RelayCommand]
    private void UseBestMatch()
    {
        var best = BestMatch;
        if (best != null) best.IsChecked = true;
    }

    /// <summary>Hay botones de ajuste rápido en el panel.</summary>
    public bool HasPanelQuickAdjustments => PanelQuickAdjustments.Count > 0;

    /// <summary>Arma los botones rápidos desde el catálogo configurable de justificaciones.</summary>
    private void BuildPanelQuickAdjustments()
    {
        PanelQuickAdjustments.Clear();
        foreach (var concept in DifferenceJustifications.Usable())
        {
            var item = new QuickAdjustmentOption(concept.Name, concept.Percent, concept.AccountCode);
            // While _syncingQuickAdjustments is set, a change to IsChecked made by the code itself
            // does not add or remove a row again.
            item.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(QuickAdjustmentOption.IsChecked) && !_syncingQuickAdjustments)
                    ToggleQuickAdjustment(item);
            };
            PanelQuickAdjustments.Add(item);
        }

        // Quitar un ajuste de la lista destilda su botón correspondiente.
        AdvancedDeductions.CollectionChanged += (_, _) =>
        {
            _syncingQuickAdjustments = true;
            try
            {
                // Any button whose row is no longer in the list loses the row and is unchecked,
                // whether the row was removed by hand or by toggling the button off.
                foreach (var option in PanelQuickAdjustments.Where(o => o.Row != null && !AdvancedDeductions.Contains(o.Row!)))
                {
                    option.Row = null;
                    option.IsChecked = false;
                }
            }
            finally
            {
                _syncingQuickAdjustments = false;
            }
        };
        OnPropertyChanged(nameof(HasPanelQuickAdjustments));
        RefreshQuickAdjustmentValues();
    }

    /// <summary>Recalcula el importe de cada botón (% sobre el saldo de lo marcado), redondeado a 2 decimales.</summary>
    private void RefreshQuickAdjustmentValues()
    {
        var basis = CheckedRows.Sum(BankRemainingOf);
        // Checked buttons keep the value they had when applied, so a later change in the balance
        // does not alter a row that already exists.
        foreach (var option in PanelQuickAdjustments.Where(o => !o.IsChecked))
        {
            // With a basis of 1,234.50 and 3%, the product 37.035 rounds away from zero to 37.04.
            option.Value = decimal.Round(basis * option.Percent / 100m, 2, MidpointRounding.AwayFromZero);
        }
    }

    /// <summary>
    /// Aplica o quita el ajuste del botón. Si el saldo de los documentos queda por debajo
    /// de lo que trae el banco, el ajuste va al lado contrario del habitual.
    /// </summary>
    private void ToggleQuickAdjustment(QuickAdjustmentOption option)
    {
        ErrorMessage = string.Empty;
        if (option.IsChecked)
        {
            if (CheckedRows.Count == 0)
            {
                ErrorMessage = "Primero marca el documento: el % se calcula sobre su saldo.";
                // The flag stops the uncheck below from running this method again through the
                // PropertyChanged handler.
                _syncingQuickAdjustments = true;
                option.IsChecked = false;
                _syncingQuickAdjustments = false;
                return;
            }

            RefreshQuickAdjustmentValues(); // por si cambió el saldo desde que se mostró el botón
            var currentSigned = AdvancedDeductions.Sum(SignedDeduction);
            // ledger is what is still missing after the current adjustments. A negative value
            // means the bank brings more than the documents, so the new row goes on the side
            // opposite to the usual one.
            var ledger = decimal.Round(PanelDocumentsTotal - (PanelBankAmount + currentSigned), 2);
            var row = new DeductionInputRow(AllChartAccountOptions)
            {
                AccountCode = option.AccountCode,
                Description = option.Label,
                Amount = option.Value,
                IsCredit = ledger < 0 ? !DeductionNormalIsCredit : DeductionNormalIsCredit
            };
            // Editing the row's amount, side or account recomputes the panel totals.
            row.PropertyChanged += (_, _) => RefreshPanelTotals();
            option.Row = row;
            AdvancedDeductions.Add(row);
        }
        else if (option.Row is { } row)
        {
            option.Row = null;
            AdvancedDeductions.Remove(row);
        }
    }

    /// <summary>
    /// Agrega un ajuste manual al panel, sugiriendo como importe lo que falta para cuadrar.
    /// Si sobra dinero del banco, el ajuste va al lado contrario y lleva una glosa de excedente.
    /// </summary>
    [RelayCommand]
    private void AddPanelAdjustment()
    {
        ErrorMessage = string.Empty;
        if (CheckedRows.Count == 0)
        {
            ErrorMessage = "Primero marca el documento: el ajuste es la diferencia entre el banco y ese documento.";
            return;
        }

        var row = new DeductionInputRow(AllChartAccountOptions) { IsCredit = DeductionNormalIsCredit };
        // Le sugiere lo que falta para cuadrar.
        var currentSigned = AdvancedDeductions.Sum(SignedDeduction);
        // With documents 500.00, bank 480.00 and no adjustments, ledger is 20.00 and becomes the
        // suggested amount. If ledger is zero the row starts empty, on the usual side.
        var ledger = decimal.Round(PanelDocumentsTotal - (PanelBankAmount + currentSigned), 2);
        if (ledger > 0)
        {
            row.Amount = ledger;
        }
        else if (ledger < 0)
        {
            row.IsCredit = !DeductionNormalIsCredit;
            row.Amount = -ledger;
            row.Description = IsAbono ? "Excedente cobrado al cliente" : "Excedente pagado al proveedor";
        }
        row.PropertyChanged += (_, _) => RefreshPanelTotals();
        AdvancedDeductions.Add(row);
    }

    /// <summary>
    /// Guarda el gasto directo del panel. Si el movimiento no tiene regla aceptada, antes
    /// guarda el Flujo de efectivo y el Medio de pago elegidos.
    /// </summary>
    [RelayCommand]
    private async Task PanelSaveDirectExpenseAsync()
    {
        PanelLinkSucceeded = false;
        // Flujo and Medio are saved first only when no accepted rule already supplied them. A
        // failure is only logged, so the expense is still saved.
        if (_acceptedRuleFlujoEfectivoCode == null && _acceptedRuleMedioPagoCode == null
            && (AdvancedFlujoEfectivo != null || AdvancedMedioPago != null))
        {
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var service = scope.ServiceProvider.GetRequiredService<IBankTransactionService>();
                await service.SetFlujoEfectivoAndMedioPagoAsync(
                    Transaction.Id,
                    AdvancedFlujoEfectivo?.Code,
                    AdvancedMedioPago?.Code,
                    Transaction.ManualExchangeRate,
                    default);
                Transaction.FlujoEfectivoCode = AdvancedFlujoEfectivo?.Code;
                Transaction.MedioPagoCode = AdvancedMedioPago?.Code;
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Panel: no se pudo guardar Flujo/Medio antes del gasto directo");
            }
        }
        await SaveDirectExpenseAsync();
        // Success is judged from ErrorMessage, which SaveDirectExpenseAsync is expected to set on
        // failure.
        PanelLinkSucceeded = string.IsNullOrEmpty(ErrorMessage) && HasDirectExpense;
    }

    /// <summary>Moneda del movimiento bancario como ISO para las sugerencias de cuenta.</summary>
    private string BankCurrencyIso => DocumentCurrency.IsDollarBank(BankCurrency) ? "USD" : "PEN";

    /// <summary>La contraparte tiene una cuenta de anticipo en la moneda del movimiento
    /// y todavía no es el destino del gasto directo: se ofrece con un clic.</summary>
    public bool ShowPartyAnticipoSuggestion
    {
        get
        {
            var account = PartyAnticipoAccount;
            if (account == null) return false;
            return IsDirectExpenseSplit
                ? !DirectExpenseLines.Any(l => SameAccount(l.AccountCode, account.AccountCode))
                : !SameAccount(DirectExpenseAccountCode, account.AccountCode);
        }
    }

    public string PartyAnticipoText
    {
        get
        {
            var account = PartyAnticipoAccount;
            return account == null ? string.Empty
                : account.AccountCode.Trim() + (string.IsNullOrWhiteSpace(account.AccountName) ? string.Empty : " - " + account.AccountName)
                    + " · " + account.CurrencyText;
        }
    }

    private static bool SameAccount(string? x, string? y) => string.Equals(
        (x ?? string.Empty).Trim(), (y ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Cuenta de anticipo de la contraparte del gasto, en la moneda del movimiento
    /// y preferentemente del grupo 42 (cargo) o 12 (abono). Espera entre teclazos.</summary>
    private async Task RefreshPartyAnticipoAsync(string? partyCode)
    {
        // Each new party code cancels the previous lookup. The 350 ms delay acts as a debounce, so
        // only the last keystroke reaches the service.
        _partyAnticipoCts?.Cancel();
        PartyAnticipoAccount = null;
        var code = (partyCode ?? string.Empty).Trim();
        // An empty code or the "*" code clears the suggestion without querying.
        if (code.Length == 0 || code == "*") return;
        var cts = new CancellationTokenSource();
        _partyAnticipoCts = cts;
        try
        {
            await Task.Delay(350, cts.Token);
            using var scope = _scopeFactory.CreateScope();
            var all = await scope.ServiceProvider.GetRequiredService<IPartyProfileService>()
                .ListAccountsByPartyAsync(code, cts.Token);
            // This check drops results that arrive after a newer code has cancelled this lookup.
            if (cts.IsCancellationRequested) return;
            var suggestable = all.Where(a => a.Usage == PartyAccountUsage.Anticipo).ToList();
            // A debit movement prefers group 42 and any other movement prefers group 12. If no
            // account belongs to the preferred group, every anticipo account stays eligible.
            var prefix = Transaction.Debit > 0 ? "42" : "12";
            var byGroup = suggestable.Where(a => a.AccountCode.Trim().StartsWith(prefix, StringComparison.Ordinal)).ToList();
            PartyAnticipoAccount = PartyProfileTexts.Pick(byGroup.Count > 0 ? byGroup : suggestable,
                PartyAccountUsage.Anticipo, BankCurrencyIso);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "No se pudo leer la cuenta de anticipo del tercero {PartyCode}", code);
        }
    }

    /// <summary>Aplica la cuenta de anticipo al destino vacío del gasto directo: la fila
    /// vacía, o una línea nueva por el resto si el documento ya tiene desglose.</summary>
    [RelayCommand]
    private void UsePartyAnticipoAccount()
    {
        var account = PartyAnticipoAccount;
        if (account == null) return;
        var code = account.AccountCode.Trim();
        if (IsDirectExpenseSplit)
        {
            var open = DirectExpenseLines.FirstOrDefault(l => string.IsNullOrWhiteSpace(l.AccountCode));
            if (open == null)
            {
                // The remainder is read before the new line is added, and it is copied only when
                // something is still left to assign.
                var rest = DirectExpenseLinesDifference;
                AddDirectExpenseLine();
                open = DirectExpenseLines[^1];
                if (rest > 0) open.Amount = rest;
            }
            open.AccountCode = code;
            if (string.IsNullOrWhiteSpace(open.Description)) open.Description = "Anticipo";
        }
        else
        {
            // Sin desglose: a la cuenta principal del gasto.
            DirectExpenseAccountCode = code;
        }
        // DirectExpensePartyCode is trimmed without a null check, so it is expected to be non-null
        // here.
        var party = string.IsNullOrWhiteSpace(DirectExpensePartyName) ? DirectExpensePartyCode.Trim() : DirectExpensePartyName.Trim();
        StatusMessage = $"Cuenta de anticipo de {party} ({code}). Revisa y guarda el gasto directo para registrarlo.";
        OnPropertyChanged(nameof(ShowPartyAnticipoSuggestion));
    }

    // ---------- SIRE en el panel del movimiento ----------

    /// <summary>La licencia incluye el módulo SIRE (se consulta una sola vez).</summary>
    public bool CanUseSire => _canUseSire ??= LicenseModules.Sire(_scopeFactory);

    /// <summary>El bloque de comprobantes del panel aparece solo cuando procede.</summary>
    public bool ShowSireList => IncludeSire && CanUseSire;

    /// <summary>La lista de documentos se oculta solo con «Solo SIRE» y el bloque de SIRE visible.</summary>
    public bool ShowDocumentList => !SoloSire || !ShowSireList;

    /// <summary>Con el módulo habilitado, recupera las preferencias del panel y, si
    /// corresponde, carga los comprobantes.</summary>
    public void InitializeSire()
    {
        if (!CanUseSire) return;
        var prefs = SirePanelPrefs.Load();
        // Turning _sirePrefsLoaded off while the preferences are applied lets change handlers tell
        // restored values apart from user edits.
        _sirePrefsLoaded = false;
        IncludeSire = prefs.IncludeSire;
        // SoloSire is only restored when IncludeSire is also on.
        SoloSire = prefs.IncludeSire && prefs.SoloSire;
        _sirePrefsLoaded = true;
        if (IncludeSire) _ = LoadSireCandidatesAsync();
    }

    private void RefilterSire()
    {
        if (!ShowSireList || _sireAll == null) return;
        FillSireCandidates(_sireAll);
    }

    [RelayCommand]
    private async Task LoadSireCandidatesAsync()
    {
        if (!CanUseSire) return;
        // Every load takes a new version number, and only the latest one may publish rows, the
        // hint or the loading state.
        var version = ++_sireVersion;
        IsSireLoading = true;
        SireHint = "Leyendo los comprobantes de SIRE que faltan en FENRINO…";
        try
        {
            // Se buscan los comprobantes del mes del movimiento y del anterior.
            var book = RestrictedTargetType == ReconciliationTargetType.Payable
                ? SireBook.Sire80
                : SireBook.Sire14;
            var date = Transaction.TransactionDate;
            // Distinct guards against both dates producing the same period, which keeps a month
            // from being read twice.
            var months = new[] { date, date.AddMonths(-1) }.Select(d => d.ToString("yyyyMM", System.Globalization.CultureInfo.InvariantCulture)).Distinct().ToList();
            var movement = new TransactionCandidateDto
            {
                TransactionId = Transaction.Id,
                BankAccountId = BankAccount?.Id ?? Guid.Empty,
                BankAccountLabel = BankAccount?.Alias ?? "Banco",
                BankCurrency = BankAccount?.Currency ?? "PEN",
                TransactionDate = date,
                Description = Transaction.Description ?? string.Empty,
                Reference = Transaction.Reference,
                Amount = TransactionAbsoluteAmount,
                Remaining = Math.Max(0m, TransactionAbsoluteAmount - Links.Sum(l => l.Amount))
            };
            var all = new List<PanelSireRow>();
            foreach (var period in months)
            {
                var rows = await SireCandidateCache.GetAsync(_scopeFactory, book, period);
                var display = PeriodText(period);
                // Only vouchers that can be carried over, that have SUNAT data and that have no
                // cash payment are offered.
                foreach (var row in rows.Where(r => r.CanLlevar && r.Sunat != null && r.PagoCaja == null))
                {
                    var match = SirePagoMatcher.Find(row.Sunat!, null, new[] { movement }, 1).FirstOrDefault();
                    all.Add(new PanelSireRow(row, book, period, display, match?.Reason ?? string.Empty));
                }
                // Honorarios vouchers are only added for the payables book.
                if (book == SireBook.Sire80)
                    foreach (var row in await HonorarioCandidateCache.GetAsync(_scopeFactory, period))
                    {
                        var sireRow = new PanelSireRow(row, period, display, string.Empty);
                        var match = SirePagoMatcher.Find(sireRow.Row.Sunat!, null, new[] { movement }, 1).FirstOrDefault();
                        all.Add(match == null ? sireRow : new PanelSireRow(row, period, display, match.Reason));
                    }
            }
            if (version != _sireVersion) return; // llegó una versión más nueva
            // Marcar o desmarcar un comprobante actualiza la selección del panel.
            foreach (var row in all)
                row.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(PanelSireRow.IsSelected)) UpdateSireSelection();
                };
            _sireAll = all;
            FillSireCandidates(all);
            UpdateSireSelection();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Vinculación: no se pudieron leer los comprobantes de SIRE");
            if (version == _sireVersion) SireHint = "No se pudieron leer los comprobantes de SIRE: " + ex.Message;
        }
        finally
        {
            if (version == _sireVersion) IsSireLoading = false;
        }
    }

    private void FillSireCandidates(List<PanelSireRow> all)
    {
        // Con texto se filtra; sin texto, primero los que calzan y los más recientes.
        var text = PanelSearchText.Trim();
        var query = all.AsEnumerable();
        if (text.Length > 0)
            query = query.Where(r => r.Title.Contains(text, StringComparison.OrdinalIgnoreCase)
                || r.Row.RazonSocial.Contains(text, StringComparison.OrdinalIgnoreCase)
                || r.Row.DocumentoContraparte.Contains(text, StringComparison.OrdinalIgnoreCase));
        else
            query = query.OrderByDescending(r => r.IsMatch).ThenByDescending(r => r.Row.FechaEmision);
        // At most 100 rows are shown, but the hint counts every candidate.
        var shown = query.Take(100).ToList();
        PanelSireCandidates.Clear();
        foreach (var row in shown) PanelSireCandidates.Add(row);
        var conCoincidencia = all.Count(r => r.IsMatch);
        SireHint = all.Count == 0
            ? "SIRE y Honorarios no tienen comprobantes por llevar a FENRINO en el mes del movimiento ni en el anterior (o aún no se descargaron)."
            : $"SIRE y Honorarios: {all.Count} por llevar a FENRINO ({conCoincidencia} calza{(conCoincidencia == 1 ? string.Empty : "n")} por importe). «Llevar y vincular» lo registra en FENRINO y lo vincula a este movimiento.";
    }

    /// <summary>Los comprobantes SIRE marcados, en el orden de la lista.</summary>
    public IReadOnlyList<PanelSireRow> SelectedSireRows => _sireAll?.Where(r => r.IsSelected).ToList() ?? [];

    /// <summary>Lo que todavía falta vincular del movimiento.</summary>
    public decimal MovementRemaining =>
        Math.Max(0m, TransactionAbsoluteAmount - Links.Sum(l => l.Amount));
}
