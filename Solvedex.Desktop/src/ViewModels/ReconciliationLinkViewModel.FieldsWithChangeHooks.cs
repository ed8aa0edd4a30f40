/*
 * Declares the bindable state of the reconciliation link view model as CommunityToolkit-generated
 * properties, several wired through partial change hooks to shared reload, filter and metric
 * routines. The advanced cash-flow and payment-method options and the later-periods flag call
 * RefreshVouCandidates, the ten voucher column filter texts call FilterVouCandidates, and the
 * amount and rate fields call NotifyVouMetricsChanged. Picking a candidate copies its values into
 * the voucher fields, which in turn fires the metric hooks and, outside the caja flow, the
 * candidate refresh. The generated setters call each hook only when the new value differs from the
 * stored one.
 */
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Solvedex.Application.Reconciliation;

namespace Solvedex.Desktop.ViewModels;

public partial class ReconciliationLinkViewModel : ObservableObject
{
    [ObservableProperty] private string currentStatusLabel = "";
    [ObservableProperty] private string? accountingAccountLabel = "";
    [ObservableProperty] private CatalogOption? advancedFlujoEfectivo;
    partial void OnAdvancedFlujoEfectivoChanged(CatalogOption? value) => RefreshVouCandidates();
    
    [ObservableProperty] private CatalogOption? advancedMedioPago;
    partial void OnAdvancedMedioPagoChanged(CatalogOption? value) => RefreshVouCandidates();

    /// <summary>
    /// Each text filter below calls FilterVouCandidates whenever its value changes, not
    /// RefreshVouCandidates as the option hooks above do.
    /// </summary>
    [ObservableProperty] private string vouRucFilterText = "";
    partial void OnVouRucFilterTextChanged(string value) => FilterVouCandidates();

    [ObservableProperty] private string vouPartyFilterText = "";
    partial void OnVouPartyFilterTextChanged(string value) => FilterVouCandidates();
    
    [ObservableProperty] private string vouMesVFilterText = "";
    partial void OnVouMesVFilterTextChanged(string value) => FilterVouCandidates();
    
    [ObservableProperty] private string vouOrigenFilterText = "";
    partial void OnVouOrigenFilterTextChanged(string value) => FilterVouCandidates();

    [ObservableProperty] private string vouVoucherFilterText = "";
    partial void OnVouVoucherFilterTextChanged(string value) => FilterVouCandidates();
    [ObservableProperty] private string vouNumeroFilterText = "";
    partial void OnVouNumeroFilterTextChanged(string value) => FilterVouCandidates();
    
    [ObservableProperty] private string vouIssueDateFilterText = "";
    partial void OnVouIssueDateFilterTextChanged(string value) => FilterVouCandidates();
    [ObservableProperty] private string vouDueDateFilterText = "";
    partial void OnVouDueDateFilterTextChanged(string value) => FilterVouCandidates();
    
    [ObservableProperty] private string vouBalanceFilterText = "";
    partial void OnVouBalanceFilterTextChanged(string value) => FilterVouCandidates();
    [ObservableProperty] private string vouDifFilterText = "";
    partial void OnVouDifFilterTextChanged(string value) => FilterVouCandidates();
    
    [ObservableProperty] private OpenDocumentSearchResultDto? selectedVouCandidate;
    partial void OnSelectedVouCandidateChanged(OpenDocumentSearchResultDto? value) {
        // A null selection leaves the previously copied glosa, amounts and payment method
        // unchanged.
        if (value != null)
        {
            VouGlosa = value.Notes;
            VouDocumentAmount = value.TotalAmount;
            // Setting both amounts here runs NotifyVouMetricsChanged once for each amount that
            // actually changes, for example twice when both the total and the balance differ from
            // the previous candidate's.
            VouLinkAmountSoles = value.BalanceAmount;
            if (!UsesCajaFlow)
            {
                // Assigning AdvancedMedioPago runs OnAdvancedMedioPagoChanged, so selecting a
                // candidate can itself trigger RefreshVouCandidates when the new option differs
                // from the current one.
                AdvancedMedioPago = CatalogOption.Create(value.PaymentMethod, value.PaymentMethod);
            }
        }
    }
    
    [ObservableProperty] private decimal vouLinkAmountSoles;
    partial void OnVouLinkAmountSolesChanged(decimal value) => NotifyVouMetricsChanged();

    [ObservableProperty] private decimal vouExchangeRate;
    partial void OnVouExchangeRateChanged(decimal value) => NotifyVouMetricsChanged();
    
    /// <summary>
    /// The default! initializer leaves this string null at runtime until it is first assigned,
    /// despite its non-nullable type.
    /// </summary>
    [ObservableProperty] private string vouGlosa = default!;
    [ObservableProperty] private CatalogOption? selectedFlujoEfectivo;
    [ObservableProperty] private CatalogOption? selectedMedioPago;
    
    [ObservableProperty] private decimal? officialExchangeRate;
    partial void OnOfficialExchangeRateChanged(decimal? value) => NotifyVouMetricsChanged();

    [ObservableProperty] private string officialExchangeRateText = default!;
    
    [ObservableProperty] private decimal vouDocumentAmount;
    partial void OnVouDocumentAmountChanged(decimal value) => NotifyVouMetricsChanged();
    
    /// <summary>
    /// Changing this flag only refreshes the CandidatesHint binding; unlike IncludeLaterPeriods it
    /// has no hook that calls RefreshVouCandidates.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CandidatesHint))]
    private bool showAllPending;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CandidatesHint))]
    private bool includeLaterPeriods;
    partial void OnIncludeLaterPeriodsChanged(bool value) { RefreshVouCandidates(); OnPropertyChanged(nameof(CandidatesHint)); }
    [ObservableProperty] private string manualGlosa = default!;
    [ObservableProperty] private ReconciliationLinkDto? selectedLinkForEdit;
    [ObservableProperty] private string editLinkNotes = default!;
    [ObservableProperty] private decimal editLinkExchangeRate;
    /// <summary>
    /// The rate used when editing an existing link also triggers the shared NotifyVouMetricsChanged
    /// routine.
    /// </summary>
    partial void OnEditLinkExchangeRateChanged(decimal value) => NotifyVouMetricsChanged();
    [ObservableProperty] private CatalogOption? editLinkFlujoEfectivo;
    [ObservableProperty] private CatalogOption? editLinkMedioPago;
    [ObservableProperty] private string advancedRucFilter = default!;
    /// <summary>
    /// The returned task is discarded, so the setter returns before RefreshBankingDocsAsync
    /// completes and does not wait for its outcome.
    /// </summary>
    partial void OnAdvancedRucFilterChanged(string value) => _ = RefreshBankingDocsAsync();
}
