/*
 * Reacts to property changes on the reconciliation link view model by re-raising dependent
 * computed properties and seeding default amounts. Picking a search result clears advanced
 * deductions and glosa, then proposes a link amount bounded by the document's open balance and the
 * bank amount not yet linked. VOU filters on RUC, party and number call RequeryVouCandidates,
 * while the other filters only call RefreshDisplayedVouCandidates. Picking a VOU candidate resets
 * the breakdown, seeds the exchange rate and soles amount, and starts loading the official rate
 * when none is known.
 */
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Parties;
using Solvedex.Application.Reconciliation;
using Solvedex.Domain.Entities;

namespace Solvedex.Desktop.ViewModels;

public partial class ReconciliationLinkViewModel : ObservableObject
{
    partial void OnSelectedSearchResultChanged(OpenDocumentSearchResultDto? value)
    {
        OnPropertyChanged(nameof(CanCreateLink));
        AdvancedDeductions.Clear();
        AdvancedGlosa = value is null ? string.Empty : Transaction.EffectiveGlosa;
        RefreshAdvancedComputedProperties();
        if (value is null)
            return;

        decimal remainingOpen = value.Balance - value.AlreadyLinkedAmount;
        decimal alreadyLinkedInTx = Links.Sum(l => l.Amount);
        decimal remainingBank = TransactionAbsoluteAmount - alreadyLinkedInTx;
        // Example: a balance of 500 with 200 already linked leaves 300 open, and a bank amount of
        // 1000 with 800 linked leaves 200, so LinkAmount becomes 200. A negative bank remainder
        // clamps to 0.
        LinkAmount = Math.Max(0m, Math.Min(Math.Abs(remainingOpen), remainingBank));
    }

    partial void OnLinkAmountChanged(decimal value)
    {
        OnPropertyChanged(nameof(CanCreateLink));
        RefreshAdvancedComputedProperties();
    }

    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(PanelCanSaveExpense));
    }

    partial void OnAdvancedFlujoEfectivoChanged(CatalogOption? value)
    {
        OnPropertyChanged(nameof(PanelEntrySummary));
    }

    partial void OnAdvancedMedioPagoChanged(CatalogOption? value)
    {
        OnPropertyChanged(nameof(PanelEntrySummary));
    }

    // ── Vincular a facturación (candidatos VOU) ────────────────────────────

    partial void OnVouRucFilterTextChanged(string? value)
    {
        RequeryVouCandidates();
    }

    partial void OnVouPartyFilterTextChanged(string? value)
    {
        RequeryVouCandidates();
    }

    partial void OnVouMesVFilterTextChanged(string? value)
    {
        RefreshDisplayedVouCandidates();
    }

    partial void OnVouOrigenFilterTextChanged(string? value)
    {
        RefreshDisplayedVouCandidates();
    }

    partial void OnVouVoucherFilterTextChanged(string? value)
    {
        RefreshDisplayedVouCandidates();
    }

    partial void OnVouNumeroFilterTextChanged(string? value)
    {
        RequeryVouCandidates();
    }

    partial void OnVouIssueDateFilterTextChanged(string? value) => RefreshDisplayedVouCandidates();

    partial void OnVouDueDateFilterTextChanged(string? value) => RefreshDisplayedVouCandidates();

    partial void OnVouBalanceFilterTextChanged(string? value) => RefreshDisplayedVouCandidates();

    partial void OnVouDifFilterTextChanged(string? value) => RefreshDisplayedVouCandidates();

    partial void OnSelectedVouCandidateChanged(OpenDocumentSearchResultDto? value)
    {
        ResetVouDesglose();
        RaiseVouCurrencyProperties();

        if (value is null)
            return;

        if (DocumentCurrency.Differs(value.CurrencyCode, BankCurrency))
            InitVouForeignAmounts(value);
        else
        {
            // For a same-currency candidate, a positive manual rate wins, then the official rate,
            // then 1.
            VouExchangeRate = Transaction.ManualExchangeRate is { } m && m > 0m ? m : OfficialExchangeRate ?? 1m;
            // Example: a balance of -300 with 100 linked gives 200, and the result never drops
            // below 0.
            VouLinkAmountSoles = Math.Max(0m, Math.Abs(value.Balance) - value.AlreadyLinkedAmount);
        }

        // The load is started without awaiting, and its task is discarded here.
        if (OfficialExchangeRate is null)
            _ = LoadOfficialExchangeRateAsync();

        VouGlosa = Transaction.EffectiveGlosa;
    }

    partial void OnVouLinkAmountSolesChanged(decimal value)
    {
        OnPropertyChanged(nameof(VouLinkAmountDolares));
        // While _syncingVouForeign is set, the rate is not recomputed from the amounts.
        if (!_syncingVouForeign)
            RecomputeVouRateFromAmounts();
        RaiseVouCurrencyProperties();
    }
}
