/*
 * Filters, ranks and splits candidate documents for linking a bank movement, builds the
 * date-filtered recommendation list, and loads and saves the movement's direct expense.
 * Recommendations are read through the service into RecommendedResults, then cut by the date
 * filters into DisplayedRecommendations; their order also ranks the advanced search results.
 * Deduction rows feed a chain of computed properties that RefreshAdvancedComputedProperties
 * re-announces whenever a row changes. For the direct expense, PrefetchDirectExpense may start the
 * read early, LoadDirectExpenseAsync consumes that task once, and SaveDirectExpenseAsync
 * validates, writes in its own DI scope and then reloads.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Accounting;
using Solvedex.Application.Filtering;
using Solvedex.Application.Reconciliation;
using Solvedex.Desktop.Services;
using Solvedex.Application.Banking;
using Solvedex.Domain.Entities;
using Microsoft.Extensions.DependencyInjection;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Dialogo "Vincular a doc/pago": vincula un movimiento del extracto a documentos
/// abiertos. Las "Recomendaciones" salen de
/// <see cref="IReconciliationService.GetSuggestionsForTransactionAsync"/>; la pestaña
/// "Desglosar" separa el movimiento en varias cuentas contables.
/// </summary>
public partial class ReconciliationLinkViewModel : ObservableObject
{
    /// <summary>
    /// Rebuilds the advanced list from SearchResults: every non-blank filter is ANDed as a
    /// case-insensitive substring match, then recommended documents are moved to the front.
    /// </summary>
    private void RefreshAdvancedFilteredResults()
    {
        var filtered = SearchResults.Where(HasPendingToLink);
        if (!string.IsNullOrWhiteSpace(AdvancedRucFilter))
        {
            // The RUC filter accepts a hit in either the party code or the party name, so typing
            // part of a name here also works.
            filtered = filtered.Where(x =>
                x.PartyCode.Contains(AdvancedRucFilter, StringComparison.OrdinalIgnoreCase)
                || x.PartyName.Contains(AdvancedRucFilter, StringComparison.OrdinalIgnoreCase));
        }
        if (!string.IsNullOrWhiteSpace(AdvancedPartyFilter))
        {
            filtered = filtered.Where(x => x.PartyName.Contains(
                AdvancedPartyFilter, StringComparison.OrdinalIgnoreCase));
        }
        if (!string.IsNullOrWhiteSpace(AdvancedDocTypeFilter))
        {
            filtered = filtered.Where(x => x.DocumentTypeCode.Contains(
                AdvancedDocTypeFilter, StringComparison.OrdinalIgnoreCase));
        }
        if (!string.IsNullOrWhiteSpace(AdvancedDocNumberFilter))
        {
            filtered = filtered.Where(x => x.DocumentNumber.Contains(
                AdvancedDocNumberFilter, StringComparison.OrdinalIgnoreCase));
        }
        if (!string.IsNullOrWhiteSpace(AdvancedBalanceFilter))
        {
            filtered = filtered.Where(x => AmountFilter.Matches(x.Balance, AdvancedBalanceFilter));
        }

        // Maps each recommended document to its position in RecommendedResults; TryAdd keeps the
        // first position if an id appears twice.
        var rank = new Dictionary<Guid, int>();
        for (var i = 0; i < RecommendedResults.Count; i++)
        {
            rank.TryAdd(RecommendedResults[i].DocumentId, i);
        }

        // OrderBy is stable, so recommended rows come first in recommendation order and the rest
        // keep their original order. Example: recommendations [B, A] and filtered [A, C, B] give B
        // (0), A (1), C (MaxValue).
        filtered = filtered.OrderBy(x => rank.TryGetValue(x.DocumentId, out var r) ? r : int.MaxValue);

        // The query is deferred and reads SearchResults, not this collection, so clearing first
        // and enumerating after is fine.
        AdvancedFilteredResults.Clear();
        foreach (var document in filtered)
        {
            AdvancedFilteredResults.Add(document);
        }

        RebuildPanelCandidates();
    }

    /// <summary>
    /// True cuando las deducciones del documento elegido van normalmente al Haber
    /// (cuentas por pagar).
    /// </summary>
    public bool DeductionNormalIsCredit =>
        (SelectedSearchResult?.TargetType ?? RestrictedTargetType) == ReconciliationTargetType.PayableSupplier;

    /// <summary>
    /// Sign is positive when the row sits on the normal side. For a payable (normal Haber), 10 on
    /// Haber gives +10 and 10 on Debe gives -10.
    /// </summary>
    private decimal SignedDeduction(DeductionInputRow d) =>
        d.IsCredit == DeductionNormalIsCredit ? d.Amount : -d.Amount;

    /// <summary>
    /// Net of all rows; positive rows add to what the link covers of the document, negative rows
    /// take away from it.
    /// </summary>
    public decimal AdvancedDeductionsTotal => AdvancedDeductions.Sum(SignedDeduction);

    /// <summary>Deducciones que suman al documento.</summary>
    public decimal AdvancedDeductionsAdded => AdvancedDeductions.Where(d => SignedDeduction(d) > 0).Sum(d => d.Amount);

    /// <summary>Deducciones que restan del documento.</summary>
    public decimal AdvancedDeductionsSubtracted => AdvancedDeductions.Where(d => SignedDeduction(d) < 0).Sum(d => d.Amount);

    /// <summary>
    /// Example: LinkAmount 950 plus a +50 commission row covers 1000 of the document.
    /// </summary>
    public decimal AdvancedDocumentCoverage => LinkAmount + AdvancedDeductionsTotal;

    /// <summary>
    /// Explicación única de la brecha entre el banco y el documento y de cómo se cierra
    /// con deducciones en los dos sentidos.
    /// </summary>
    public string AdvancedDesgloseHint
    {
        // Compares the bank amount still free against the document balance, with a 0.004 tolerance
        // so rounding noise counts as equal.
        get
        {
            if (AdvancedDocumentRemaining is not { } remaining)
            {
                return string.Empty;
            }

            var bankRemaining = BankRemainingForLink;
            // These labels name the side AddDeductionRow will propose: a shortfall row goes on the
            // deduction-normal side (oppositeSide here), a surplus row on the other one
            // (normalSide here).
            var oppositeSide = DeductionNormalIsCredit ? "Haber" : "Debe";
            var normalSide = DeductionNormalIsCredit ? "Debe" : "Haber";

            // Example: bank 1050, balance 1000, so a surplus of 50 is reported.
            if (bankRemaining > remaining + 0.004m)
            {
                return $"El banco trae {bankRemaining:N2} y el saldo es {remaining:N2}: hay un excedente de {bankRemaining - remaining:N2}. "
                     + $"«Agregar línea» lo propone al {normalSide} para que elijas la cuenta (anticipo, otros ingresos, etc.).";
            }

            if (bankRemaining < remaining - 0.004m)
            {
                return $"El banco trae {bankRemaining:N2} y el saldo es {remaining:N2}: faltan {remaining - bankRemaining:N2}. "
                     + $"«Agregar línea» lo propone al {oppositeSide} (comisión, retención, detracción, etc.).";
            }

            // Equal amounts still allow a split as long as the opposite-side and normal-side rows
            // cancel out.
            return $"El banco y el saldo coinciden ({remaining:N2}). Puedes desglosar igual: las líneas al {oppositeSide} suman y las del {normalSide} restan; el neto debe quedar en 0.";
        }
    }

    /// <summary>
    /// Absolute movement amount minus links already made, floored at zero. Example: 1000 with 400
    /// linked gives 600; with 1200 linked, 0.
    /// </summary>
    private decimal BankRemainingForLink =>
        Math.Max(0m, TransactionAbsoluteAmount - Links.Sum(l => l.Amount));

    /// <summary>null si no hay documento elegido en el autocomplete aún.</summary>
    public decimal? AdvancedDocumentRemaining => SelectedSearchResult is { } result
        ? Math.Abs(result.Balance) - result.AlreadyLinkedAmount
        : null;

    /// <summary>
    /// Coverage minus balance: positive means over-covered, negative means short. Example: coverage
    /// 1050, balance 1000 gives 50. Null while no document is selected.
    /// </summary>
    public decimal? AdvancedDifference
    {
        get
        {
            if (AdvancedDocumentRemaining is not { } remaining)
            {
                return null;
            }

            return AdvancedDocumentCoverage - remaining;
        }
    }

    public bool AdvancedHasDeductions => AdvancedDeductions.Count > 0;

    /// <summary>
    /// Exposed under its own name so the deduction refresh can notify it along with the other
    /// advanced properties.
    /// </summary>
    public bool CanCreateAdvancedLink => CanCreateLink;

    /// <summary>
    /// Monto real que se aplica en Vinculaciones: sin líneas en desglose es
    /// <see cref="LinkAmount"/>; con líneas y una cobertura mayor que el saldo del
    /// documento, aplica ese saldo menos las deducciones, de modo que el documento
    /// queda cancelado exactamente ahí.
    /// </summary>
    public decimal AdvancedEffectiveLinkAmount
    {
        // With rows and a selected document, the amount is trimmed only when coverage exceeds the
        // balance. Example: LinkAmount 1050 with a +30 row gives coverage 1080 > 1000, so 1000 -
        // 30 = 970 is applied.
        get
        {
            if (!AdvancedHasDeductions)
            {
                return LinkAmount;
            }

            if (AdvancedDocumentRemaining is not { } remaining)
            {
                return LinkAmount;
            }

            // Solo se recorta cuando la cobertura supera el saldo del documento; si es
            // menor o igual, aplica el monto vinculado tal cual.
            if (AdvancedDocumentCoverage <= remaining + 0.004m)
            {
                return LinkAmount;
            }

            // Rounded to cents, so linked amount plus net deductions equals the balance exactly.
            return Math.Round(remaining - AdvancedDeductionsTotal, 2);
        }
    }

    /// <summary>
    /// Resultado en dos partes: si el documento queda cancelado o pendiente, y si el
    /// movimiento queda completo o le falta por vincular.
    /// </summary>
    public string AdvancedResultText
    {
        // Works out what remains on both sides after applying the effective amount. Example:
        // balance 1000, bank 1000, effective 970, +30 row gives docLeft 0 (cancelled) and bankLeft
        // 30 still to link.
        get
        {
            if (AdvancedDocumentRemaining is not { } remaining)
            {
                return string.Empty;
            }

            var linked = AdvancedEffectiveLinkAmount;
            var docLeft = Math.Round(remaining - (linked + AdvancedDeductionsTotal), 2);
            var bankLeft = Math.Round(BankRemainingForLink - linked, 2);

            // Zero or negative both read as cancelled, so an over-covered document shows no
            // negative pending amount.
            var docPart = docLeft <= 0m
                ? "el documento queda cancelado"
                : $"el documento queda con {docLeft:N2} pendiente";

            var bankPart = bankLeft <= 0m
                ? "el movimiento queda completo"
                : $"al movimiento le quedan {bankLeft:N2} por vincular";

            return $"Resultado: se vinculan {linked:N2} del banco · {docPart} · {bankPart}.";
        }
    }

    /// <summary>
    /// New rows default to the deduction-normal side with no amount; a selected document lets the
    /// row propose the amount that closes the gap.
    /// </summary>
    [RelayCommand]
    private void AddDeductionRow()
    {
        ErrorMessage = string.Empty;
        var newRow = new DeductionInputRow(AllChartAccountOptions)
            {
                IsCredit = DeductionNormalIsCredit,
            };

        if (AdvancedDocumentRemaining is { } remaining)
        {
            // Si el banco trae más que el saldo y el operador no armó nada todavía,
            // el monto vinculado pasa a ser el banco íntegro.
            var bankRemaining = BankRemainingForLink;
            // Applies only to the first row, when the bank brings more than the balance and
            // LinkAmount still equals the balance to within half a cent. Example: bank 1050,
            // balance 1000, link 1000 makes the link 1050.
            if (!AdvancedHasDeductions
                && bankRemaining > remaining + 0.004m
                && Math.Abs(LinkAmount - remaining) < 0.005m)
            {
                LinkAmount = bankRemaining;
            }

            // Computed after the possible LinkAmount change. In the example above, coverage is
            // 1050 and the difference is -50, so the row becomes a 50 surplus on the opposite side
            // and coverage drops back to 1000.
            var difference = Math.Round(remaining - AdvancedDocumentCoverage, 2);
            // A zero difference leaves the amount at the row's default.
            if (difference > 0)
            {
                // Falta cubrir saldo: se propone en el sentido normal del documento.
                newRow.Amount = difference;
            }
            else if (difference < 0)
            {
                // Sobra cobertura: se propone en el sentido contrario.
                newRow.IsCredit = !DeductionNormalIsCredit;
                newRow.Amount = -difference;
                // IsAbono only selects which surplus wording is pre-filled; the operator can still
                // edit it.
                newRow.Description = IsAbono
                    ? "Excedente cobrado al cliente"
                    : "Excedente pagado al proveedor";
            }
        }

        // Any property change on the row, such as amount, side or account, recomputes every
        // advanced total.
        newRow.PropertyChanged += (_, _) => RefreshAdvancedComputedProperties();
        AdvancedDeductions.Add(newRow);
        // Needed because adding a row changes the count and totals without any row property
        // firing.
        RefreshAdvancedComputedProperties();
    }

    [RelayCommand]
    private void RemoveDeductionRow(DeductionInputRow row)
    {
        AdvancedDeductions.Remove(row);
        RefreshAdvancedComputedProperties();
    }

    /// <summary>
    /// The advanced values are computed on read with no backing fields, so each one must be
    /// announced here; a new derived advanced property has to be added to this list or the view
    /// will not update.
    /// </summary>
    private void RefreshAdvancedComputedProperties()
    {
        OnPropertyChanged(nameof(AdvancedDeductionsTotal));
        OnPropertyChanged(nameof(AdvancedDeductionsAdded));
        OnPropertyChanged(nameof(AdvancedDeductionsSubtracted));
        OnPropertyChanged(nameof(AdvancedDesgloseHint));
        OnPropertyChanged(nameof(AdvancedDocumentCoverage));
        OnPropertyChanged(nameof(AdvancedDifference));
        OnPropertyChanged(nameof(AdvancedHasDeductions));
        OnPropertyChanged(nameof(CanCreateAdvancedLink));
        OnPropertyChanged(nameof(AdvancedEffectiveLinkAmount));
        OnPropertyChanged(nameof(AdvancedResultText));
    }

    /// <summary>
    /// Reads suggestions, then in a nested try the account and currency codes of the suggested
    /// documents, so a failed lookup only leaves those two columns empty.
    /// </summary>
    private async Task RefreshRecommendedResultsAsync()
    {
        try
        {
            // Captured into a local before being passed to the background reader.
            var transactionId = Transaction.Id;
            var suggestions = await ReadInBackgroundAsync(service =>
                service.GetSuggestionsForTransactionAsync(transactionId));

            // Empty defaults keep the TryGetValue lookups below valid, giving null codes if the
            // inner reads fail.
            IReadOnlyDictionary<Guid, string> accounts = new Dictionary<Guid, string>();
            IReadOnlyDictionary<Guid, string> currencies = new Dictionary<Guid, string>();
            try
            {
                // Ids are split by target type and de-duplicated because the lookups take
                // receivable and payable documents separately.
                var receivableIds = suggestions
                    .Where(x => x.TargetType == ReconciliationTargetType.ReceivableCustomer)
                    .Select(x => x.DocumentId).Distinct().ToList();
                var payableIds = suggestions
                    .Where(x => x.TargetType == ReconciliationTargetType.PayableSupplier)
                    .Select(x => x.DocumentId).Distinct().ToList();
                accounts = await ReadInBackgroundAsync(service =>
                    service.GetDocumentAccountCodesAsync(receivableIds, payableIds));
                currencies = await ReadInBackgroundAsync(service =>
                    service.GetDocumentCurrencyCodesAsync(receivableIds, payableIds));
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Vincular: no se pudo leer la cuenta de los documentos recomendados");
            }

            // Cleared only after the suggestions arrive; if that read throws, the outer catch
            // keeps the previous list.
            RecommendedResults.Clear();

            foreach (var suggestion in suggestions)
            {
                // Suggestions are reshaped into search-result rows so the same row type serves
                // recommendations, quick link and the advanced ranking; nothing is counted as
                // already linked.
                RecommendedResults.Add(new OpenDocumentSearchResultDto
                {
                    DocumentId = suggestion.DocumentId,
                    TargetType = suggestion.TargetType,
                    PartyName = suggestion.PartyName,
                    PartyCode = suggestion.PartyCode,
                    DocumentNumber = suggestion.DocumentNumber,
                    DueDate = suggestion.DueDate,
                    IssueDate = suggestion.IssueDate,
                    DateDistanceDays = suggestion.DateDistanceDays,
                    DaysFromIssue = suggestion.DaysFromIssue,
                    Balance = suggestion.DocumentBalance,
                    AlreadyLinkedAmount = 0m,
                    Confidence = suggestion.Confidence,
                    MatchReason = suggestion.MatchReason,
                    ChartAccountCode = accounts.TryGetValue(suggestion.DocumentId, out var acc) ? acc : null,
                    CurrencyCode = currencies.TryGetValue(suggestion.DocumentId, out var cur) ? cur : null,
                });
            }

            RefreshDisplayedRecommendations();
        }
        catch (Exception ex)
        {
            // Re-applies the filters even on failure, so the displayed list and empty-state
            // message stay in sync with RecommendedResults.
            RefreshDisplayedRecommendations();
            Serilog.Log.Error(ex, "Error al calcular recomendaciones para el movimiento {TransactionId}", Transaction.Id);
        }
    }

    /// <summary>
    /// True when any recommendation date filter is active.
    /// </summary>
    public bool HasRecommendationDateFilter =>
        RecommendationDayFilterText.Trim().Length > 0
        || RecommendationMonthFilterIndex > 0
        || RecommendationYearFilterText.Trim().Length > 0
        || RecommendationNearOnly;

    /// <summary>
    /// Honest empty-state message: distinguishes "the scan found nothing at all" from
    /// "the scan found this many but the current filter cut them all off".
    /// </summary>
    public string RecommendationsEmptyMessage => RecommendedResults.Count > 0
        ? $"Ninguna de las {RecommendedResults.Count} recomendaciones cumple el filtro de fecha."
        : "Sin recomendaciones — ningún documento abierto matchea por RUC/DNI, nombre o monto parecido.";

    /// <summary>
    /// Puts each date filter back to its inactive value; the near-days text is kept since it
    /// matters only when RecommendationNearOnly is on.
    /// </summary>
    [RelayCommand]
    private void ClearRecommendationDateFilter()
    {
        RecommendationDayFilterText = string.Empty;
        RecommendationMonthFilterIndex = 0;
        RecommendationYearFilterText = string.Empty;
        RecommendationNearOnly = false;
    }

    /// <summary>
    /// NumberStyles.None accepts digits only after trimming, so "-3", "1.5" or an overflowing value
    /// yield null and that filter is ignored.
    /// </summary>
    private static int? ParseRecommendationNumber(string text) =>
        int.TryParse(text.Trim(), System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? value
            : null;

    private void RefreshDisplayedRecommendations()
    {
        IEnumerable<OpenDocumentSearchResultDto> filtered = RecommendedResults;

        // Index 1 filters on due date, anything else on issue date; a row with no such date drops
        // out as soon as a day, month or year filter is active.
        Func<OpenDocumentSearchResultDto, DateTime?> dateOf = RecommendationDateFieldIndex == 1
            ? r => r.DueDate
            : r => r.IssueDate;

        // The day is not range-checked, so a day of 40 simply matches nothing.
        if (ParseRecommendationNumber(RecommendationDayFilterText) is { } day)
        {
            filtered = filtered.Where(r => dateOf(r) is { } d && d.Day == day);
        }

        // Index 0 means all months; indexes 1 to 12 are the month numbers themselves.
        if (RecommendationMonthFilterIndex is >= 1 and <= 12)
        {
            var month = RecommendationMonthFilterIndex;
            filtered = filtered.Where(r => dateOf(r) is { } d && d.Month == month);
        }

        if (ParseRecommendationNumber(RecommendationYearFilterText) is { } rawYear)
        {
            // Two-digit years are taken as 2000-based: "26" becomes 2026, "0" becomes 2000.
            var year = rawYear < 100 ? 2000 + rawYear : rawYear; // accepts both "26" and "2026"
            filtered = filtered.Where(r => dateOf(r) is { } d && d.Year == year);
        }

        if (RecommendationNearOnly)
        {
            // A blank or unparsable window falls back to 15 days; both dates are passed to
            // SuggestionDateMatch whatever date field is chosen for the other filters.
            var nearDays = ParseRecommendationNumber(RecommendationNearDaysText) ?? 15;
            var movementDate = Transaction.TransactionDate;
            filtered = filtered.Where(r =>
                SuggestionDateMatch.Evaluate(movementDate, r.IssueDate, r.DueDate, nearDays).IsNear);
        }

        DisplayedRecommendations.Clear();
        foreach (var recommendation in filtered)
        {
            DisplayedRecommendations.Add(recommendation);
        }

        // Both values depend on the filter fields and on RecommendedResults, so they are raised
        // after every rebuild.
        OnPropertyChanged(nameof(HasRecommendationDateFilter));
        OnPropertyChanged(nameof(RecommendationsEmptyMessage));
    }

    /// <summary>
    /// Assigns the row as the selected result before awaiting CreateLinkAsync, so it is the current
    /// selection when link creation runs.
    /// </summary>
    [RelayCommand]
    private async Task QuickLinkAsync(OpenDocumentSearchResultDto result)
    {
        SelectedSearchResult = result;
        await CreateLinkAsync();
    }

    /// <summary>
    /// Sum of the split lines.
    /// </summary>
    public decimal DirectExpenseLinesTotal => DirectExpenseLines.Sum(l => l.Amount);

    /// <summary>
    /// The full movement amount the split lines need to reach.
    /// </summary>
    public decimal DirectExpenseTargetAmount =>
        Transaction.Debit > 0 ? Transaction.Debit : Transaction.Credit;

    /// <summary>
    /// Difference between the full movement amount and the lines' own total (0 when
    /// the lines already reach it).
    /// </summary>
    public decimal DirectExpenseLinesDifference =>
        Math.Round(DirectExpenseTargetAmount - DirectExpenseLinesTotal, 2);

    public bool DirectExpenseLinesMatch => DirectExpenseLinesDifference == 0m && DirectExpenseLines.Count > 0;

    /// <summary>
    /// Also refreshes the summary text and ShowPartyAnticipoSuggestion, which depend on line count
    /// or total.
    /// </summary>
    private void RaiseDirectExpenseLinesTotals()
    {
        OnPropertyChanged(nameof(DirectExpenseLinesTotal));
        OnPropertyChanged(nameof(DirectExpenseLinesDifference));
        OnPropertyChanged(nameof(DirectExpenseLinesMatch));
        OnPropertyChanged(nameof(DirectExpenseSummaryText));
        OnPropertyChanged(nameof(ShowPartyAnticipoSuggestion));
    }

    /// <summary>
    /// Only Amount changes re-raise totals, since editing account or description does not change
    /// any sum.
    /// </summary>
    [RelayCommand]
    private void AddDirectExpenseLine()
    {
        var newLine = new DirectExpenseLineInputRow(AllChartAccountOptions);
        newLine.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(DirectExpenseLineInputRow.Amount))
            {
                RaiseDirectExpenseLinesTotals();
            }
        };
        DirectExpenseLines.Add(newLine);
        RaiseDirectExpenseLinesTotals();
    }

    [RelayCommand]
    private void RemoveDirectExpenseLine(DirectExpenseLineInputRow row)
    {
        DirectExpenseLines.Remove(row);
        RaiseDirectExpenseLinesTotals();
    }

    /// <summary>
    /// Does nothing when there is no suggested rule.
    /// </summary>
    [RelayCommand]
    private void AcceptSuggestedRule()
    {
        if (SuggestedRule is not { } rule)
        {
            return;
        }

        // The flag is true only while the rule's account code is being assigned, and finally
        // clears it even if that assignment throws.
        _isApplyingRuleSuggestion = true;
        try
        {
            DirectExpenseAccountCode = rule.AccountCode;
        }
        finally
        {
            _isApplyingRuleSuggestion = false;
        }

        // The remembered rule id and name are sent with the next SaveDirectExpenseAsync request.
        _acceptedRuleId = rule.Id;
        _acceptedRuleName = rule.Name;
        _acceptedRuleFlujoEfectivoCode = rule.FlujoEfectivoCode;
        _acceptedRuleMedioPagoCode = rule.MedioPagoCode;
    }

    /// <summary>
    /// True with a loaded account name or with at least one split line.
    /// </summary>
    public bool HasDirectExpense =>
        !string.IsNullOrWhiteSpace(DirectExpenseAccountName) || DirectExpenseLines.Count > 0;

    /// <summary>
    /// An exact, case-sensitive comparison against the stored rule name.
    /// </summary>
    public bool IsUnidentifiedDirectExpense =>
        HasDirectExpense && string.Equals(DirectExpenseAppliedRuleName, "No identificado", StringComparison.Ordinal);

    /// <summary>
    /// One-line summary of the account or split lines that will get written.
    /// </summary>
    public string DirectExpenseSummaryText => DirectExpenseLines.Count > 0
        ? $"Desglosado en {DirectExpenseLines.Count} cuenta(s) por {DirectExpenseLinesTotal:N2}"
        : $"{DirectExpenseAccountCode} - {DirectExpenseAccountName}";

    public bool ShowNoLinksMessage => Links.Count == 0 && !HasDirectExpense;

    /// <summary>
    /// Un scope de DI propio por operacion background: el DbContext es scoped, nunca
    /// se comparte con la operacion del UI thread ni con otra consulta concurrente
    /// (EF Core no permite operaciones concurrentes sobre un mismo DbContext).
    /// </summary>
    private async Task<T> UseReconciliationServiceAsync<T>(Func<IReconciliationService, Task<T>> action)
    {
        // The using declaration spans the await, so the scope and its DbContext are disposed only
        // after the action completes.
        using var scope = _scopeFactory.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IReconciliationService>();
        return await action(service);
    }

    /// <summary>
    /// Reads the current direct expense and, when there is none, the matching accounting
    /// rule, on the thread pool with its own scope/DbContext.
    /// </summary>
    private Task<(DirectExpenseDto? Current, AccountingRuleDto? Suggested)> FetchDirectExpenseDataAsync() =>
        Task.Run(async () =>
        {
            // Runs on the thread pool with its own scope; the rule match is queried only when no
            // direct expense is saved yet.
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IReconciliationService>();
            var current = await service.GetDirectExpenseAsync(Transaction.Id);
            var suggested = current is null
                ? await scope.ServiceProvider.GetRequiredService<IAccountingRuleService>()
                    .MatchRuleForTransactionAsync(Transaction.Id)
                : null;
            return (Current: current, Suggested: suggested);
        });

    /// <summary>
    /// Starts the direct-expense fetch once; later calls reuse the same task.
    /// </summary>
    public void PrefetchDirectExpense()
    {
        // The ??= makes only the first call start a fetch; later calls keep the existing task.
        _directExpensePrefetch ??= FetchDirectExpenseDataAsync();
    }

    /// <summary>
    /// Carga el gasto directo guardado del movimiento (cuenta, tercero, documento y líneas) o, si
    /// no hay, la regla que lo sugiere. La lectura adelantada del panel se usa una sola vez.
    /// </summary>
    [RelayCommand]
    private async Task LoadDirectExpenseAsync()
    {
        try
        {
            // The field is cleared right after being taken, so later loads, such as the one after
            // a save, read fresh data instead of the old prefetch.
            var fetch = _directExpensePrefetch ?? FetchDirectExpenseDataAsync();
            _directExpensePrefetch = null;
            var (current, suggested) = await fetch;

            // With nothing saved, every field is reset to empty or null so values from a previous
            // load do not linger.
            DirectExpenseAccountCode = current?.AccountCode ?? string.Empty;
            DirectExpenseAccountName = current?.AccountName;
            DirectExpensePartyCode = current?.PartyCode ?? string.Empty;
            DirectExpensePartyName = current?.PartyName ?? string.Empty;
            DirectExpenseDocumentTypeCode = current?.DocumentTypeCode ?? string.Empty;
            DirectExpenseDocumentNumber = current?.DocumentNumber ?? string.Empty;
            DirectExpenseAppliedRuleName = current?.RuleName;
            DirectExpenseLines.Clear();
            foreach (var line in current?.Lines ?? [])
            {
                // Rows are created through AddDirectExpenseLine so each gets the Amount
                // subscription; [^1] is the row just added.
                AddDirectExpenseLine();
                var row = DirectExpenseLines[^1];
                row.AccountCode = line.AccountCode;
                row.Description = line.Description ?? string.Empty;
                row.Amount = line.Amount;
            }

            // Split mode follows whether the saved expense had lines.
            IsDirectExpenseSplit = DirectExpenseLines.Count > 0;
            SuggestedRule = suggested;
            // Raised once after all rows are filled, because the per-row handlers also fire while
            // amounts are set.
            RaiseDirectExpenseLinesTotals();
            OnPropertyChanged(nameof(HasDirectExpense));
            OnPropertyChanged(nameof(IsUnidentifiedDirectExpense));
            OnPropertyChanged(nameof(ShowNoLinksMessage));
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error al cargar el gasto directo del movimiento {TransactionId}", Transaction.Id);
            ErrorMessage = "No se pudo cargar el gasto directo.";
        }
    }

    /// <summary>
    /// Guarda el gasto directo del movimiento: una cuenta o, desglosado, sus líneas, que deben
    /// sumar el monto del movimiento. Los errores quedan en <see cref="ErrorMessage"/>.
    /// </summary>
    [RelayCommand]
    private async Task SaveDirectExpenseAsync()
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        // In split mode, rows with a blank account are dropped from the request.
        var lines = IsDirectExpenseSplit
            ? DirectExpenseLines
                .Where(l => !string.IsNullOrWhiteSpace(l.AccountCode))
                .Select(l => new DirectExpenseLineRequestDto
                {
                    AccountCode = l.AccountCode.Trim(),
                    Description = string.IsNullOrWhiteSpace(l.Description) ? null : l.Description.Trim(),
                    Amount = l.Amount,
                })
                .ToList()
            : null;
        // In split mode the first line's account becomes the header account; if every row was
        // dropped, the single-account field is used and an empty line list is sent.
        var account = lines is { Count: > 0 } ? lines[0].AccountCode : DirectExpenseAccountCode.Trim();
        if (account.Length == 0)
        {
            ErrorMessage = "Elige la cuenta contable del gasto.";
            return;
        }
        // The total check runs over every row in DirectExpenseLines, including rows dropped above
        // for a blank account.
        if (lines is { Count: > 0 } && !DirectExpenseLinesMatch)
        {
            ErrorMessage = $"Las líneas suman {DirectExpenseLinesTotal:N2} y el movimiento es {DirectExpenseTargetAmount:N2}.";
            return;
        }

        IsBusy = true;
        try
        {
            // The service call returns nothing, so true is returned only to fit the generic
            // helper.
            await UseReconciliationServiceAsync(async service =>
            {
                await service.SetDirectExpenseAsync(new SetDirectExpenseRequest
                {
                    BankTransactionId = Transaction.Id,
                    AccountCode = account,
                    PartyCode = string.IsNullOrWhiteSpace(DirectExpensePartyCode) ? null : DirectExpensePartyCode.Trim(),
                    PartyName = string.IsNullOrWhiteSpace(DirectExpensePartyName) ? null : DirectExpensePartyName.Trim(),
                    DocumentTypeCode = string.IsNullOrWhiteSpace(DirectExpenseDocumentTypeCode) ? null : DirectExpenseDocumentTypeCode.Trim(),
                    DocumentNumber = string.IsNullOrWhiteSpace(DirectExpenseDocumentNumber) ? null : DirectExpenseDocumentNumber.Trim(),
                    RuleId = _acceptedRuleId,
                    RuleName = _acceptedRuleName,
                    Lines = lines,
                });
                return true;
            });
            StatusMessage = "Gasto directo guardado.";
            // The movement is reloaded first and the direct expense after it; the prefetch was
            // already consumed, so this reads the saved state.
            await LoadAsync();
            await LoadDirectExpenseAsync();
        }
        catch (InvalidOperationException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error al guardar el gasto directo del movimiento {TransactionId}", Transaction.Id);
            ErrorMessage = "No se pudo guardar el gasto directo.";
        }
        finally
        {
            // Reset in finally so a failed save does not leave the dialog busy.
            IsBusy = false;
        }
    }
}

