using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Banking;
using Solvedex.Domain.Banking;
using SolvedexTransaction = Solvedex.Application.Banking.BankTransactionDto;
using System.IO;
using System.Linq;
using System.Windows;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Movimientos pendientes: suggest-only automático + envío por lotes.
/// </summary>
public partial class BankAccountsViewModel : ObservableObject
    {
        [ObservableProperty]
        private ConfigTypeOption selectedConfigTypeOption = ConfigTypeOption.All;

        [ObservableProperty]
        private ConfigBankOption selectedConfigBankOption = ConfigBankOption.All;

        [ObservableProperty]
        private ConfigCurrencyOption selectedConfigCurrencyOption = ConfigCurrencyOption.All;

        partial void OnBankSearchTextChanged(string value) => RefreshDisplayedBanks();

        partial void OnAccountFormCciChanged(string value)
        {
            // Sin espacios, máx 20
            var digits = new string(value.Where(c => !char.IsWhiteSpace(c)).ToArray());
            // Whitespace is removed first and the result is cut to 20 characters. Other non-digit
            // characters are kept.
            if (digits.Length > 20)
                digits = digits[..20];
            // Assign only when trimming changed something. The reassignment re-enters this
            // handler, and the equality check then stops the loop.
            if (digits != value)
                AccountFormCci = digits;
        }

        /// <summary>Última fecha consultada en “Consultar fecha”. Se conserva al cambiar de cuenta.</summary>
        private DateTime? _rememberedVoucherLinesDate;

        [ObservableProperty]
        private int safeSuggestionCount;

        [ObservableProperty]
        private int readyToSendCount;

        [ObservableProperty]
        private bool showOnlySafeSuggestions;

        [ObservableProperty]
        private bool suggestionsLoading;

        /// <summary>
        /// The maximum feeds both IsBulkRunning and the counter, so both must be re-notified when
        /// it changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsBulkRunning))]
        [NotifyPropertyChangedFor(nameof(BulkProgressCounter))]
        private int bulkProgressMaximum;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(BulkProgressCounter))]
        private int bulkProgressValue;

        [ObservableProperty]
        private string bulkProgressTitle = "";

        /// <summary>
        /// A batch counts as running whenever the maximum is positive, so setting
        /// BulkProgressMaximum back to 0 is what ends the running state in the UI.
        /// </summary>
        public bool IsBulkRunning => BulkProgressMaximum > 0;

        /// <summary>
        /// One-based position for the progress label, capped at the maximum. With a maximum of 5, a
        /// value of 0 shows 1 and a value of 5 shows 5. A maximum of 0 or less shows 0.
        /// </summary>
        public int BulkProgressCounter => BulkProgressMaximum <= 0 ? 0 : Math.Min(BulkProgressValue + 1, BulkProgressMaximum);

        public bool HasSafeSuggestions => SafeSuggestionCount > 0;

        public bool HasReadyToSend => ReadyToSendCount > 0;

        public bool HasAnalyzed => AnalyzedCount > 0;

        [ObservableProperty]
        private int analyzedCount;

        [ObservableProperty]
        private bool showOnlyAnalyzed;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(AnalyzeMovementsCommand))]
        private bool analysisRunning;

        /// <summary>
        /// Both visibility flags derive from this count and must be re-notified with it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasUnidentifiedMarks))]
        [NotifyPropertyChangedFor(nameof(ShowUnidentifiedButton))]
        private int unidentifiedMarkedCount;

        public bool HasUnidentifiedMarks => UnidentifiedMarkedCount > 0;

        public bool ShowUnidentifiedButton => UnidentifiedMarkedCount > 0;

        partial void OnSelectedAccountForTransactionsChanged(Guid? value)
        {
            // Only a real selection is remembered. Clearing the selection keeps the previous
            // account id.
            if (value is { } id)
                BankAccountSelectionMemory.LastAccountId = id;

            AnalyzeMovementsCommand.NotifyCanExecuteChanged();
            // Loads start without being awaited, so this handler returns before any data arrives.
            _ = LoadTransactionsAsync();
            if (LoadsVoucherAnalysis)
                _ = LoadVoucherLinesAsync();
            // The empty-list message depends on the selected account, so it is refreshed here.
            OnPropertyChanged(nameof(VoucherLinesEmptyMessage));
        }

        partial void OnSelectedTransactionChanged(SolvedexTransaction? value)
        {
            // Whether linking is possible depends on the selected movement.
            OnPropertyChanged(nameof(CanVincularSelected));
        }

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

        [RelayCommand]
        private void ClearTransactionDateFrom() => TransactionDateFrom = null;

        [RelayCommand]
        private void ClearTransactionDateTo() => TransactionDateTo = null;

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

        partial void OnVoucherDayFilterTextChanged(string value)
        {
            // The date-filter flag depends on day, month and year, so each of them re-notifies it.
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

        [RelayCommand]
        private void ClearVoucherDateFilter() => VoucherDateFilter = null;

        partial void OnVoucherFechaFilterTextChanged(string value) =>
            RefreshDisplayedVoucherLines();

        partial void OnVoucherVouFilterTextChanged(string value) =>
            RefreshDisplayedVoucherLines();

        partial void OnConfigSearchTextChanged(string value) => RefreshDisplayedConfigRows();
        partial void OnConfigOrigenFilterTextChanged(string value) => RefreshDisplayedConfigRows();

        partial void OnSelectedConfigTypeOptionChanged(ConfigTypeOption value) => RefreshDisplayedConfigRows();
        partial void OnSelectedConfigBankOptionChanged(ConfigBankOption value) => RefreshDisplayedConfigRows();
        partial void OnSelectedConfigCurrencyOptionChanged(ConfigCurrencyOption value) => RefreshDisplayedConfigRows();

        partial void OnSafeSuggestionCountChanged(int value) => OnPropertyChanged(nameof(HasSafeSuggestions));

        partial void OnReadyToSendCountChanged(int value) => OnPropertyChanged(nameof(HasReadyToSend));

        partial void OnShowOnlySafeSuggestionsChanged(bool value) => RefreshDisplayedTransactions();

        partial void OnAnalyzedCountChanged(int value)
        {
            OnPropertyChanged(nameof(HasAnalyzed));
            // When nothing is analyzed any more, the "only analyzed" filter is switched off so the
            // movement list does not stay empty.
            if (value == 0 && ShowOnlyAnalyzed)
                ShowOnlyAnalyzed = false;
        }

        partial void OnShowOnlyAnalyzedChanged(bool value) => RefreshDisplayedTransactions();

        [RelayCommand]
        private async Task LoadVoucherLinesAsync()
        {
            // Voucher lines are only loaded in the mode that uses voucher analysis.
            if (!LoadsVoucherAnalysis)
                return;

            if (SelectedAccountForTransactions is not { } accountId)
                return;
            // A call made while another load is running returns without loading anything.
            if (IsLoading)
                return;

            // With no date chosen, today is used. Only the date part is kept for the folder
            // lookup.
            var date = voucherLinesDate?.Date ?? DateTime.Today;
            SetLoading(true);
            StatusMessage = "Consultando voucher…";
            // Clear the previous path and server flag so a failed or empty load does not show
            // stale details.
            voucherLinesProgressDetailPath = null;
            voucherLinesKnownOnServer = null;
            try
            {
                // Copy the field into a local so the background lambda uses the instance captured
                // at this point.
                var demo = demoSeed;
                var files = await Task.Run(() =>
                {
                    var folder = VoucherLinesPeriodCacheReader.GetFolderPath(accountId, date);
                    if (!Directory.Exists(folder))
                        return Array.Empty<string>();

                    // Alias files are left out. The first entry after the descending,
                    // case-insensitive name sort is the one displayed.
                    return Directory
                        .GetFiles(folder, "movimientos_*.json")
                        .Where(path => !IsCcoAliasMovimientosPath(path))
                        .OrderByDescending(path => path, StringComparer.OrdinalIgnoreCase)
                        .ToArray();
                });
                var displayPath = files.FirstOrDefault();

                // When the folder has no usable file, fall back to the cached batch info for this
                // account and date.
                if (displayPath is null)
                {
                    var info = await Task.Run(() => demo.TryGetLatestCachedVoucherBatchInfoAsync(accountId, date));
                    var latestFile = info is null
                        ? files.FirstOrDefault()
                        : VoucherLinesPeriodCacheReader.FindLatestPeriodFile(info.FolderPath);
                    displayPath = latestFile;
                }

                if (displayPath is null)
                {
                    if (files.Length > 1)
                        displayPath = files[0];
                    else
                    {
                        voucherLinesKnownOnServer = await Task.Run(() =>
                            VoucherLinesPeriodCacheReader.KnowsVoucherLinesFileOnServer(accountId, date));
                        // Clear the lines and their totals so data from the previous account or
                        // date is not left on screen.
                        VoucherLines.Clear();
                        DisplayedVoucherLines.Clear();
                        ClearVoucherLineAggregates();
                        // The message differs depending on whether the server is known to lack the
                        // file, or whether nothing has been downloaded yet.
                        StatusMessage = voucherLinesKnownOnServer == true
                            ? $"{VoucherLinesPeriodCacheReader.VoucherLinesServerNoFileMessage} · {Format.CacheLastRefreshLineEs(null)}"
                            : $"Sin datos en disco para esa cuenta/fecha. Pulse «{RefreshVoucherLinesButtonLabel}» para descargar el voucher.";
                        return;
                    }
                }

                // The path is set before reading so progress details point at the file being read.
                voucherLinesProgressDetailPath = displayPath;
                var view = await Task.Run(() =>
                    VoucherLinesPeriodCacheReader.ReadLatestBatch(displayPath));
                PopulateVoucherLines(view.Lines, view.ReceivedAt);
            }
            catch (Exception ex)
            {
                // Failures only update the status text. The current lists are left as they were.
                StatusMessage = $"Error: {ex.Message}";
            }
            finally
            {
                // Always release the loading flag, otherwise the IsLoading guard would block every
                // later load.
                SetLoading(false);
            }
        }
    }
