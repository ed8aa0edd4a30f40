/*
 * Responds to property changes on this view model, each hook being the toolkit's change callback
 * for one observable property. Depending on the property, a hook raises change notices for
 * computed properties, reruns a search, refilters lists already loaded, or saves panel
 * preferences. Exchange-rate hooks keep the voucher and panel rates consistent. Private flags such
 * as _syncingVouForeign, _isApplyingRuleSuggestion, _panelInitialized and _sirePrefsLoaded stop
 * changes made under them from causing the side effects a direct edit would.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Solvedex.Application.Reconciliation;

namespace Solvedex.Desktop.ViewModels
{
    public partial class ReconciliationLinkViewModel : ObservableObject
    {
        partial void OnVouExchangeRateChanged(decimal value)
        {
            OnPropertyChanged(nameof(VouLinkAmountDolares));
            RaiseVouCurrencyProperties();
        }

        partial void OnOfficialExchangeRateChanged(decimal? value)
        {
            // Sólo aplica el tipo de cambio oficial cuando el usuario no fijó uno manual.
            if (value is not > 0m || Transaction.ManualExchangeRate is > 0m)
            {
                return;
            }

            if (SelectedVouCandidate is { } candidate)
            {
                // When the candidate's currency differs from the bank's, its foreign amounts are
                // rebuilt. Otherwise the official rate replaces the voucher rate only while that
                // rate is still exactly 1, so any other rate already set is kept.
                if (DocumentCurrency.Differs(candidate.CurrencyCode, BankCurrency))
                {
                    InitVouForeignAmounts(candidate);
                }
                else if (VouExchangeRate == 1m)
                {
                    VouExchangeRate = value.Value;
                }
            }

            // The panel default is updated even when no voucher candidate is selected.
            OnPanelExchangeRateDefault(value.Value);
        }

        partial void OnVouDocumentAmountChanged(decimal value)
        {
            // While _syncingVouForeign is set, the rate is not recomputed from the amounts, so
            // amount changes made under that flag cannot drive the rate. Currency properties are
            // raised in both cases.
            if (!_syncingVouForeign)
            {
                RecomputeVouRateFromAmounts();
            }

            RaiseVouCurrencyProperties();
        }

        partial void OnIncludeLaterPeriodsChanged(bool value)
        {
            RunSearchAsync(false);
        }

        partial void OnEditLinkExchangeRateChanged(decimal value)
        {
            OnPropertyChanged(nameof(EditLinkAmountDolares));
        }

        partial void OnAdvancedRucFilterChanged(string value)
        {
            // The RUC and party filters requery the candidates. The type, number and balance
            // filters below only refresh results already loaded.
            RequeryAdvancedCandidates();
        }

        partial void OnAdvancedPartyFilterChanged(string value)
        {
            RequeryAdvancedCandidates();
        }

        partial void OnAdvancedDocTypeFilterChanged(string value)
        {
            RefreshAdvancedFilteredResults();
        }

        partial void OnAdvancedDocNumberFilterChanged(string value)
        {
            RefreshAdvancedFilteredResults();
        }

        partial void OnAdvancedBalanceFilterChanged(string value)
        {
            RefreshAdvancedFilteredResults();
        }

        partial void OnRecommendationDateFieldIndexChanged(int value)
        {
            // All six recommendation filter hooks share this one refresh.
            RefreshDisplayedRecommendations();
        }

        partial void OnRecommendationDayFilterTextChanged(string value)
        {
            RefreshDisplayedRecommendations();
        }

        partial void OnRecommendationMonthFilterIndexChanged(int value)
        {
            RefreshDisplayedRecommendations();
        }

        partial void OnRecommendationYearFilterTextChanged(string value)
        {
            RefreshDisplayedRecommendations();
        }

        partial void OnRecommendationNearOnlyChanged(bool value)
        {
            RefreshDisplayedRecommendations();
        }

        partial void OnRecommendationNearDaysTextChanged(string value)
        {
            RefreshDisplayedRecommendations();
        }

        partial void OnDirectExpenseAccountCodeChanged(string value)
        {
            OnPropertyChanged(nameof(ShowPartyAnticipoSuggestion));
            RefreshPanelExpenseAccountsDeferred();
            // The notice and the deferred refresh above run in both cases. A change made while a
            // rule suggestion is being applied keeps that accepted rule.
            if (_isApplyingRuleSuggestion)
            {
                return;
            }

            // El usuario cambió la cuenta a mano: la regla sugerida aceptada deja de aplicar.
            _acceptedRuleId = null;
            _acceptedRuleName = null;
            _acceptedRuleFlujoEfectivoCode = null;
            _acceptedRuleMedioPagoCode = null;
        }

        partial void OnDirectExpensePartyCodeChanged(string value)
        {
            RefreshPartyAnticipoAsync(value);
        }

        partial void OnIsDirectExpenseSplitChanged(bool value)
        {
            OnPropertyChanged(nameof(ShowPartyAnticipoSuggestion));
            OnPropertyChanged(nameof(PanelCanSaveExpense));
        }

        partial void OnDirectMarkedCountChanged(int value)
        {
            OnPropertyChanged(nameof(HasDirectMarks));
        }

        partial void OnBestMatchChanged(PanelDocumentRow? value)
        {
            OnPropertyChanged(nameof(PanelShowBestMatch));
        }

        partial void OnPanelSearchTextChanged(string value)
        {
            // Until the panel is initialized, its search text is not copied to SearchText and no
            // search runs.
            if (!_panelInitialized)
            {
                return;
            }

            // Null becomes empty and padding is trimmed, so "  abc " searches "abc".
            SearchText = value?.Trim() ?? string.Empty;
            SearchAsync();
            RefilterSire();
        }

        partial void OnPanelExchangeRateChanged(decimal value)
        {
            OnPropertyChanged(nameof(PanelConversionText));
            RefreshPanelTotals();
        }

        partial void OnIncludeSireChanged(bool value)
        {
            if (!value)
            {
                // Setting SoloSire runs OnSoloSireChanged, which may save the preferences before
                // the save below.
                SoloSire = false;
            }

            OnPropertyChanged(nameof(ShowSireList));
            OnPropertyChanged(nameof(ShowDocumentList));
            // Before the preferences are loaded, nothing is saved and no SIRE list is loaded or
            // cleared.
            if (!_sirePrefsLoaded)
            {
                return;
            }

            SirePanelPrefs.Save(new SirePanelPrefs(IncludeSire, SoloSire));
            if (value)
            {
                LoadSireCandidatesAsync();
                return;
            }

            PanelSireCandidates.Clear();
        }

        partial void OnSoloSireChanged(bool value)
        {
            OnPropertyChanged(nameof(ShowDocumentList));
            // Follows the same gate, so SoloSire values set before loading are not written back.
            if (_sirePrefsLoaded)
            {
                SirePanelPrefs.Save(new SirePanelPrefs(IncludeSire, SoloSire));
            }
        }
    }
}
