/*
 * Hooks run when the view model's observable properties change, keeping dependent displays and
 * loaded data in step. Changes to the year, month or book reload period data or rebuild the year
 * summary, and stale flags defer work until it is needed. Changes to the filter, search text or
 * excluded-row switch re-filter the rows. Changing the selected row refreshes its supplier,
 * account, payment-link and credit-alert panels. Progress messages that carry a count switch the
 * progress bar from indeterminate to a percentage.
 */
using System;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Sunat;
using Solvedex.Desktop.Configuration;
using Solvedex.Desktop.Services;
using Solvedex.Infrastructure;
using Solvedex.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Solvedex.Desktop.ViewModels;

public sealed partial class SunatSireViewModel : ObservableObject
{
    partial void OnCreditAlertCountChanged(int value) => OnPropertyChanged(nameof(CreditAlertSummary));

    partial void OnSelectedYearChanged(int value)
    {
        // A new year invalidates any year summary. In year view, the month data is marked stale so
        // that it reloads on return to month view, and the year is rebuilt unless a load is
        // already running.
        HasYearSummary = false;
        YearMonths.Clear();
        if (IsYearView)
        {
            _monthStale = true;
            if (!_loading) BuildYearAsync(false);
        }
        else
        {
            ReloadPeriodAsync();
        }
    }

    partial void OnSelectedMonthChanged(SireMonthOption value) => ReloadPeriodAsync();

    partial void OnIsVentasChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowSupplierSection));
        OnPropertyChanged(nameof(Book));
        OnPropertyChanged(nameof(CounterpartHeader));
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(ScreenTitle));
        RefreshAccountOptionsAsync();
        // While _configuringBook is set, switching the book refreshes labels and accounts but does
        // not reload the period.
        if (!_configuringBook) ReloadPeriodAsync();
    }
    partial void OnCredentialsCompleteChanged(bool value) => RefreshNextStep();

    /// <summary>
    /// Indeterminado por defecto ("Procesando / Iniciando"); montos tipo "cpes 12/30" → barra % + número.
    /// </summary>
    partial void OnProgressMessageChanged(string value)
    {
        // For "cpes 12/30", cur is 12 and total is 30, giving ProgressMax 30, ProgressValue 12 and
        // "40%" (1200 / 30 with integer division). A total of zero, or cur above total, falls
        // through to indeterminate. In that case ProgressMax and ProgressValue keep their old
        // values.
        var m = string.IsNullOrEmpty(value) ? null : ProgressCountRegex.Match(value);
        if (m != null && m.Success
            && int.TryParse(m.Groups[1].Value, out var cur) && int.TryParse(m.Groups[2].Value, out var total)
            && total > 0 && cur <= total)
        {
            ProgressMax = total;
            ProgressValue = cur;
            ProgressIndeterminate = false;
            ProgressPercentText = $"{cur * 100 / total}%";
            return;
        }
        ProgressIndeterminate = true;
        ProgressPercentText = string.Empty;
    }
    partial void OnHasProposalChanged(bool value) => RefreshNextStep();
    partial void OnFenrinoAvailableChanged(bool value) => OnPropertyChanged(nameof(HasMissing));
    partial void OnCountSoloSunatChanged(int value) => OnPropertyChanged(nameof(HasMissing));

    /// <summary>
    /// Each pair re-raises the matching Cuadra property whenever either the SUNAT or the Fenrino
    /// side changes.
    /// </summary>
    partial void OnTotalSunatChanged(decimal value) => OnPropertyChanged(nameof(TotalCuadra));
    partial void OnTotalFenrinoChanged(decimal value) => OnPropertyChanged(nameof(TotalCuadra));
    partial void OnBaseSunatChanged(decimal value) => OnPropertyChanged(nameof(BaseCuadra));
    partial void OnBaseFenrinoChanged(decimal value) => OnPropertyChanged(nameof(BaseCuadra));
    partial void OnIgvSunatChanged(decimal value) => OnPropertyChanged(nameof(IgvCuadra));
    partial void OnIgvFenrinoChanged(decimal value) => OnPropertyChanged(nameof(IgvCuadra));

    partial void OnSelectedFilterChanged(SireStatusFilter value)
    {
        // Only the chosen filter stays marked as selected.
        foreach (var f in Filters) f.IsSelected = f == value;
        ApplyFilter();
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    partial void OnSelectedRowChanged(SireComparisonRow? value)
    {
        OnPropertyChanged(nameof(ShowSupplierSection));
        LoadSupplierSectionAsync(value);
        RefreshDocAccounts(value);
        // The payment link loads fire-and-forget, and only when the licence check passes.
        // Otherwise the panel is hidden.
        if (Solvedex.Desktop.Services.LicenseModules.BancosVinculaciones(_scopeFactory))
            _ = LoadPaymentLinkAsync(value);
        else
            ShowPaymentLink = false;
        RefreshCreditAlerts(value);
    }

    partial void OnIsYearViewChanged(bool value)
    {
        // The year is built only on entering year view with no summary and no busy operation.
        if (value && !HasYearSummary && !IsBusy) BuildYearAsync(false);
        // Leaving year view consumes the stale flag once and reloads the month.
        if (!value && _monthStale)
        {
            _monthStale = false;
            ReloadPeriodAsync();
        }
    }

    // ---------- Autoglosas de detracción que prepara SUNAT ----------

    partial void OnAutoGlosasEnabledChanged(bool value)
    {
        // The setting is persisted. Enabling it clears the user-stop flag before scheduling.
        SirePreferences.AutoGlosas = value;
        if (value)
        {
            _autoGlosaStoppedByUser = false;
            ScheduleAutoGlosas();
        }
        else
        {
            StopAutoGlosasCore();
        }
    }
    partial void OnShowAllAccountsChanged(bool value) => RefreshAccountOptionsAsync();

    partial void OnShowExcludedChanged(bool value) => ApplyFilter();
    partial void OnCountExcludedChanged(int value) => OnPropertyChanged(nameof(HasExcluded));
}
