using System.Windows;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Domain.Entities;

namespace Solvedex.Desktop.ViewModels;

public partial class BankAccountsViewModel
{
    /// <summary>
    /// Nullable, so a missing opening balance stays distinct from a balance of zero.
    /// </summary>
    [ObservableProperty]
    private decimal? summarySaldoInicial;

    [ObservableProperty]
    private decimal? summarySaldoFinal;

    [ObservableProperty]
    private int summaryToLinkCount;

    [ObservableProperty]
    private decimal summaryToLinkAmount;

    [ObservableProperty]
    private int summaryLinkedCount;

    [ObservableProperty]
    private decimal summaryLinkedAmount;

    /// <summary>
    /// The generator strips the leading underscore, so the property is named
    /// TransactionDateRangeWarning like its neighbours.
    /// </summary>
    [ObservableProperty]
    private string _transactionDateRangeWarning = string.Empty;

    [ObservableProperty]
    private string transactionDayFilter = string.Empty;

    [ObservableProperty]
    private string transactionStatusFilter = string.Empty;

    /// <summary>
    /// Amount filters are stored as raw text rather than decimals, so empty or partly typed input
    /// can be held as entered.
    /// </summary>
    [ObservableProperty]
    private string transactionDebitFilterText = string.Empty;

    [ObservableProperty]
    private string transactionCreditFilterText = string.Empty;

    [ObservableProperty]
    private string transactionItfFilterText = string.Empty;

    [ObservableProperty]
    private string transactionReferenceFilterText = string.Empty;

    [ObservableProperty]
    private string transactionBalanceFilterText = string.Empty;

    [ObservableProperty]
    private string voucherDocFilterText = string.Empty;

    [ObservableProperty]
    private string voucherNumeroFilterText = string.Empty;

    [ObservableProperty]
    private string voucherGlosaFilterText = string.Empty;

    [ObservableProperty]
    private string voucherRucFilterText = string.Empty;

    [ObservableProperty]
    private string voucherRazonSocialFilterText = string.Empty;

    [ObservableProperty]
    private string voucherDebeFilterText = string.Empty;

    [ObservableProperty]
    private string voucherHaberFilterText = string.Empty;

    [ObservableProperty]
    private VoucherFilterOption selectedVoucherMesOption = VoucherFilterOption.Todos;

    [ObservableProperty]
    private VoucherFilterOption selectedVoucherOrigenOption = VoucherFilterOption.Todos;

    [ObservableProperty]
    private VoucherFilterOption selectedVoucherRegistroOption = VoucherFilterOption.Todos;

    [ObservableProperty]
    private string voucherDayFilterText = string.Empty;

    /// <summary>
    /// Starts at -1, meaning no month index is chosen, while the text filters use an empty string
    /// as their unset value.
    /// </summary>
    [ObservableProperty]
    private int voucherMonthFilterIndex = -1;

    [ObservableProperty]
    private string voucherYearFilterText = string.Empty;

    [ObservableProperty]
    private string voucherFechaFilterText = string.Empty;

    [ObservableProperty]
    private string voucherVouFilterText = string.Empty;

    [ObservableProperty]
    private string configSearchText = string.Empty;

    [ObservableProperty]
    private string configOrigenFilterText = string.Empty;
}
