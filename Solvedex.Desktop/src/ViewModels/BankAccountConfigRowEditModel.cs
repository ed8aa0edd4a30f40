/*
 * Holds one editable row that pairs a chart account with its bank account settings. The
 * constructor fixes the chart account code and name, then calls ApplyFrom, which can be called
 * again later to reload every editable field from a DTO. Any change to the bank, type, currency,
 * origin, number, CCI or alias clears JustSaved and RowErrorMessage, including changes made by
 * ApplyFrom itself. IsAccountNumberMissing is recomputed whenever the bank account id, bank or
 * number changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Banking;
using Solvedex.Domain.Entities;
namespace Solvedex.Desktop.ViewModels;
public partial class BankAccountConfigRowEditModel : ObservableObject
{
    public string ChartAccountCode { get; }
    public string ChartAccountName { get; }
    [ObservableProperty] private Guid? bankAccountId;
    [ObservableProperty] private BankDto? selectedBank;
    [ObservableProperty] private BankAccountType accountType;
    [ObservableProperty] private string currency = "PEN";
    [ObservableProperty] private string origenText = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsAccountNumberMissing))]
    private string accountNumber = string.Empty;
    [ObservableProperty] private string cci = string.Empty;
    [ObservableProperty] private bool isActive;
    [ObservableProperty] private string alias = string.Empty;
    [ObservableProperty] private bool isDetailsExpanded;
    [RelayCommand]
    private void ToggleDetails() => IsDetailsExpanded = !IsDetailsExpanded;

    [RelayCommand]
    private void ClearOrigen() => OrigenText = string.Empty;
    [ObservableProperty] private bool isSaving;
    [ObservableProperty] private bool justSaved;
    [ObservableProperty] private string rowErrorMessage = string.Empty;
    public Guid? BankId => SelectedBank?.Id;
    /// <summary>
    /// True only for a row that already has a bank account or a chosen bank but a blank number, so
    /// an untouched row with neither reports nothing missing.
    /// </summary>
    public bool IsAccountNumberMissing =>
        (BankAccountId.HasValue || SelectedBank is not null)
        && string.IsNullOrWhiteSpace(AccountNumber);
    public BankAccountConfigRowEditModel(BankAccountConfigRowDto dto, IEnumerable<BankDto> banks)
    {
        ChartAccountCode = dto.ChartAccountCode;
        ChartAccountName = dto.ChartAccountName;
        ApplyFrom(dto, banks);
    }
    public void ApplyFrom(BankAccountConfigRowDto dto, IEnumerable<BankDto> banks)
    {
        BankAccountId = dto.BankAccountId;
        // The bank is matched by id in the supplied list, so an id that is not in the list leaves
        // the row with no bank, the same as a null id.
        SelectedBank = dto.BankId is { } bankId ? banks.FirstOrDefault(b => b.Id == bankId) : null;
        AccountType = dto.AccountType;
        Currency = dto.Currency;
        var origenCode = dto.FenrinoOrigenCode;
        // With code X1 and description Main this gives "X1 - Main", with a blank description just
        // "X1", and with an empty code an empty string even if a description exists.
        OrigenText = string.IsNullOrEmpty(origenCode)
            ? string.Empty
            : string.IsNullOrWhiteSpace(dto.FenrinoOrigenDescription)
                ? origenCode
                : $"{origenCode} - {dto.FenrinoOrigenDescription}";
        IsActive = dto.IsActive;
        AccountNumber = dto.AccountNumber ?? string.Empty;
        Cci = dto.Cci ?? string.Empty;
        // A blank alias falls back to the chart account name.
        Alias = string.IsNullOrWhiteSpace(dto.Alias) ? dto.ChartAccountName : dto.Alias;
    }
    partial void OnBankAccountIdChanged(Guid? value)
    {
        OnPropertyChanged(nameof(IsAccountNumberMissing));
    }
    partial void OnSelectedBankChanged(BankDto? value)
    {
        JustSaved = false;
        RowErrorMessage = string.Empty;
        // BankId is computed from SelectedBank, so its change must be raised by hand.
        OnPropertyChanged(nameof(BankId));
        OnPropertyChanged(nameof(IsAccountNumberMissing));
    }
    partial void OnAccountTypeChanged(BankAccountType value) { JustSaved = false; RowErrorMessage = string.Empty; }
    partial void OnCurrencyChanged(string value) { JustSaved = false; RowErrorMessage = string.Empty; }
    partial void OnOrigenTextChanged(string value) { JustSaved = false; RowErrorMessage = string.Empty; }
    partial void OnAccountNumberChanged(string value) { JustSaved = false; RowErrorMessage = string.Empty; }
    partial void OnCciChanged(string value)
    {
        JustSaved = false;
        RowErrorMessage = string.Empty;

        // Se quitan los espacios en blanco y se limita a 20 caracteres como máximo.
        string digits = new((value ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (digits.Length > 20) digits = digits[..20];
        // On the second pass the value is already clean, so the comparison fails and the recursion
        // stops.
        if (digits != value) Cci = digits; // re-entra a OnCciChanged con el valor sanitizado
    }
    partial void OnAliasChanged(string value) { JustSaved = false; RowErrorMessage = string.Empty; }
}
