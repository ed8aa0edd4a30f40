/*
 * Reacts to changes in the bank accounts view model's bound properties. Most search and filter
 * setters just rebuild the displayed banks, transactions, voucher lines or configuration rows. A
 * few handlers do more: they clean up the CCI input, remember the chosen account, start data
 * loads, or raise notifications for derived flags. CommunityToolkit calls each partial method
 * after its observable property's value has actually changed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Banking;
using System.IO;
using System.Linq;
using System.Windows;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Movimientos pendientes: suggest-only automático + envío por lotes.
/// </summary>
public partial class BankAccountsViewModel : ObservableObject
    {
        partial void OnBankSearchTextChanged(string value) => RefreshDisplayedBanks();

        /// <summary>
        /// Removes all whitespace and cuts the text to 20 characters, so "0011 2233" becomes
        /// "00112233". It does not remove other non-digit characters.
        /// </summary>
        partial void OnAccountFormCciChanged(string value)
        {
            // Sin espacios, máx 20
            var digits = new string(value.Where(c => !char.IsWhiteSpace(c)).ToArray());
            // A 25-character entry keeps only its first 20 characters.
            if (digits.Length > 20)
                digits = digits[..20];
            // Writing AccountFormCci back calls this handler again. On that second pass the text
            // is already clean, so the comparison stops the recursion after one extra call.
            if (digits != value)
                AccountFormCci = digits;
        }

        /// <summary>Última fecha consultada en “Consultar fecha”. Se conserva al cambiar de cuenta.</summary>
        private DateTime? _rememberedVoucherLinesDate;

        /// <summary>
        /// A null selection leaves the remembered account id as it was, so clearing the list keeps
        /// the last real choice. The loads are started without being awaited, so this handler
        /// returns before any data arrives.
        /// </summary>
        partial void OnSelectedAccountForTransactionsChanged(Guid? value)
        {
            if (value is { } id)
                BankAccountSelectionMemory.LastAccountId = id;

            // The analyze command's CanExecute depends on the selected account, so the button's
            // enabled state must be re-queried here.
            AnalyzeMovementsCommand.NotifyCanExecuteChanged();
            _ = LoadTransactionsAsync();
            // Voucher lines load only while LoadsVoucherAnalysis is true. Otherwise they keep
            // whatever content they had before.
            if (LoadsVoucherAnalysis)
                _ = LoadVoucherLinesAsync();
            OnPropertyChanged(nameof(VoucherLinesEmptyMessage));
        }

        /// <summary>
        /// CanVincularSelected is derived from the selected transaction, so the binding must hear
        /// about it on every selection change.
        /// </summary>
        partial void OnSelectedTransactionChanged(BankTransactionDto? value)
        {
            OnPropertyChanged(nameof(CanVincularSelected));
        }

        /// <summary>
        /// Each transaction filter change, even a single keystroke, rebuilds the displayed
        /// transactions at once.
        /// </summary>
        partial void OnTransactionSearchTextChanged(string value) => RefreshDisplayedTransactions();

        partial void OnTransactionDateFromChanged(DateTime? value) => RefreshDisplayedTransactions();

        partial void OnTransactionDateToChanged(DateTime? value) => RefreshDisplayedTransactions();

        partial void OnTransactionDayFilterChanged(string value) => RefreshDisplayedTransactions();

        partial void OnTransactionStatusFilterChanged(string value) => RefreshDisplayedTransactions();

        partial void OnTransactionDebitFilterTextChanged(string value) => RefreshDisplayedTransactions();

        partial void OnTransactionCreditFilterTextChanged(string value) => RefreshDisplayedTransactions();

        partial void OnTransactionItfFilterTextChanged(string value) => RefreshDisplayedTransactions();

        partial void OnTransactionReferenceFilterTextChanged(string value) => RefreshDisplayedTransactions();

        partial void OnTransactionBalanceFilterTextChanged(string value) => RefreshDisplayedTransactions();

        partial void OnVoucherDocFilterTextChanged(string value) => RefreshDisplayedVoucherLines();

        partial void OnVoucherNumeroFilterTextChanged(string value) =>
            RefreshDisplayedVoucherLines();

        partial void OnVoucherGlosaFilterTextChanged(string value) =>
            RefreshDisplayedVoucherLines();

        partial void OnVoucherRucFilterTextChanged(string value) =>
            RefreshDisplayedVoucherLines();

        partial void OnVoucherRazonSocialFilterTextChanged(string value) =>
            RefreshDisplayedVoucherLines();

        partial void OnVoucherDebeFilterTextChanged(string value) =>
            RefreshDisplayedVoucherLines();

        partial void OnVoucherHaberFilterTextChanged(string value) =>
            RefreshDisplayedVoucherLines();

        partial void OnSelectedVoucherMesOptionChanged(VoucherFilterOption value) =>
            RefreshDisplayedVoucherLines();

        partial void OnSelectedVoucherOrigenOptionChanged(VoucherFilterOption value) =>
            RefreshDisplayedVoucherLines();

        partial void OnSelectedVoucherRegistroOptionChanged(VoucherFilterOption value) =>
            RefreshDisplayedVoucherLines();

        /// <summary>
        /// The day, month and year handlers also raise HasVoucherDateFilter, because that flag is
        /// computed from these three values.
        /// </summary>
        partial void OnVoucherDayFilterTextChanged(string value)
        {
            OnPropertyChanged(nameof(HasVoucherDateFilter));
            RefreshDisplayedVoucherLines();
        }

        partial void OnVoucherMonthFilterIndexChanged(int value)
        {
            OnPropertyChanged(nameof(HasVoucherDateFilter));
            RefreshDisplayedVoucherLines();
        }

        partial void OnVoucherYearFilterTextChanged(string value)
        {
            OnPropertyChanged(nameof(HasVoucherDateFilter));
            RefreshDisplayedVoucherLines();
        }

        partial void OnVoucherFechaFilterTextChanged(string value) =>
            RefreshDisplayedVoucherLines();

        partial void OnVoucherVouFilterTextChanged(string value) =>
            RefreshDisplayedVoucherLines();

        /// <summary>
        /// Configuration rows are filtered by search text, origin, type, bank and currency, and any
        /// change among these refilters them.
        /// </summary>
        partial void OnConfigSearchTextChanged(string value) => RefreshDisplayedConfigRows();
        partial void OnConfigOrigenFilterTextChanged(string value) => RefreshDisplayedConfigRows();

        partial void OnSelectedConfigTypeOptionChanged(ConfigTypeOption value) => RefreshDisplayedConfigRows();
        partial void OnSelectedConfigBankOptionChanged(ConfigBankOption value) => RefreshDisplayedConfigRows();
        partial void OnSelectedConfigCurrencyOptionChanged(ConfigCurrencyOption value) => RefreshDisplayedConfigRows();

        /// <summary>
        /// The Has flags are derived from the counts, so they are re-raised whenever a count
        /// changes.
        /// </summary>
        partial void OnSafeSuggestionCountChanged(int value) => OnPropertyChanged(nameof(HasSafeSuggestions));

        partial void OnReadyToSendCountChanged(int value) => OnPropertyChanged(nameof(HasReadyToSend));

        partial void OnShowOnlySafeSuggestionsChanged(bool value) => RefreshDisplayedTransactions();

        /// <summary>
        /// If the analyzed count drops to 0 while ShowOnlyAnalyzed is on, the flag is switched off.
        /// That triggers the handler below, which refreshes the list, so the grid does not stay
        /// filtered down to nothing.
        /// </summary>
        partial void OnAnalyzedCountChanged(int value)
        {
            OnPropertyChanged(nameof(HasAnalyzed));
            if (value == 0 && ShowOnlyAnalyzed)
                ShowOnlyAnalyzed = false;
        }

        partial void OnShowOnlyAnalyzedChanged(bool value) => RefreshDisplayedTransactions();
    }
