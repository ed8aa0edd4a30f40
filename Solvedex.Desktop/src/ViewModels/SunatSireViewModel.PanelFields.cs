/*
 * Holds the bindable state behind the SIRE comparison screen: the selected comparison row, per-tab
 * counters, next-step guidance, supplier-account and payment notes, download choices, the
 * month/year toggle with its annual totals, automatic-glosa status, document-account editing and
 * grid catalog options. CommunityToolkit generates a notifying property from each
 * [ObservableProperty] field. Two change hooks start asynchronous loads. A new SelectedRow loads
 * its accounting context, and switching ShowAllAccounts on loads the full account list.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Sunat;
using Solvedex.Desktop.Services;
using Solvedex.Domain.Entities;

namespace Solvedex.Desktop.ViewModels;

public sealed partial class SunatSireViewModel : ObservableObject
{
    // ── Fila seleccionada → dispara carga de glosas ────────────────────────────
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDetailOpen))]
    private SireComparisonRow? _selectedRow;

    /// <summary>
    /// Generated hook that runs after SelectedRow takes a new value. The task is discarded so the
    /// setter returns without waiting for the load. A cleared selection passes null through
    /// unchanged.
    /// </summary>
    partial void OnSelectedRowChanged(SireComparisonRow? value)
    {
        _ = LoadAccountingContextAsync(value);
    }

    // ── Contadores por tab ─────────────────────────────────────────────────────
    [ObservableProperty] private int _countLlevar;

    // ── Próximo paso contextual ────────────────────────────────────────────────
    [ObservableProperty] private string _nextStepText       = "Revisa las excepciones y obligaciones pendientes antes de continuar.";
    /// <summary>
    /// The default guidance text and action label describe the pending-obligations step, and
    /// NextStepIsDone starts false to match.
    /// </summary>
    [ObservableProperty] private string _nextStepActionText = "Ir a obligaciones pendientes";
    [ObservableProperty] private bool   _nextStepIsDone     = false;

    // ── Estado de cuentas de proveedores ──────────────────────────────────────
    [ObservableProperty] private string _supplierAccountsNote    = "Sin cuentas específicas de proveedor configuradas; el asiento queda para revisión técnica.";
    /// <summary>
    /// The warning flag starts true because the default note describes the case where no supplier
    /// accounts are configured.
    /// </summary>
    [ObservableProperty] private bool   _supplierAccountsWarning = true;

    // ── Estado de forma de pago ────────────────────────────────────────────────
    [ObservableProperty] private string _paymentText = "";
    [ObservableProperty] private string _paymentTone = "Neutral";

    // ── Opciones de descarga ───────────────────────────────────────────────────
    [ObservableProperty] private bool _downloadXml = true;
    [ObservableProperty] private bool _downloadCdr = true;
    [ObservableProperty] private bool _downloadPdf = true;

    // ── Vista Mes/Año (toggle) ─────────────────────────────────────────────────
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMonthView))]
    private bool _isYearView;

    /// <summary>
    /// Computed with no backing field. The NotifyPropertyChangedFor attribute on _isYearView raises
    /// the change for this property, so bindings to either view refresh together when the toggle
    /// flips.
    /// </summary>
    public bool IsMonthView => !IsYearView;

    // ── Resumen anual (se muestra en el hero cuando IsYearView == true) ───────
    [ObservableProperty] private string _yearMessage = "";
    [ObservableProperty] private bool   _hasYearSummary;
    [ObservableProperty] private SireMonthSummary? _selectedYearMonth;
    [ObservableProperty] private int      _yearComprobantes;
    [ObservableProperty] private int      _yearPendientes;
    [ObservableProperty] private decimal  _yearTotalSunat;
    [ObservableProperty] private decimal  _yearTotalFenrino;
    [ObservableProperty] private decimal  _yearIgvSunat;
    [ObservableProperty] private decimal  _yearIgvFenrino;

    // ── Glosas automáticas del contador IA ────────────────────────────────────
    [ObservableProperty] private bool   _autoGlosasEnabled = false;
    [ObservableProperty] private bool   _isAutoGlosaRunning;
    [ObservableProperty] private string _autoGlosaText = "Habilita las glosas automáticas en este equipo para que el contador IA llene esta brecha sin intervenir.";

    // ── Cetus: resumen por cuenta contable ────────────────────────────────────
    [ObservableProperty] private bool _showDocAccounts;
    [ObservableProperty] private string _docAccountText    = "";
    [ObservableProperty] private string _docAccountSource  = "";
    [ObservableProperty] private bool _hasDocAccountOptions;
    [ObservableProperty] private bool   _isEditingDocAccount;
    [ObservableProperty] private string _docAccountError   = "";

    // ── Plan Contable Completo (voucher editing) ───────────────────────────────
    [ObservableProperty] private bool _showAllAccounts;

    /// <summary>
    /// Only a switch to true starts a load, and each such switch starts a new one. Switching back
    /// to false leaves the loaded options in place.
    /// </summary>
    partial void OnShowAllAccountsChanged(bool value)
    {
        if (value) _ = LoadAllAccountOptionsAsync();
    }

    /// <summary>
    /// Empty lists by default, so grid bindings start with no options instead of null.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<CatalogOption> _gridAccountOptions = [];
    [ObservableProperty] private IReadOnlyList<CatalogOption> _gridCostCenterOptions = [];
    [ObservableProperty] private IReadOnlyList<CatalogOption> _gridPresupuestoOptions = [];
}
