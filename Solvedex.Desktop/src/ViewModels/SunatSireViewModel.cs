/*
 * Part of a WPF view model that compares SUNAT's SIRE proposal for a period against FENRINO
 * records and keeps observable state for the period, connection, progress, summary totals, year
 * view, account editing and payment linking. The methods shown build the credit-alert panel for
 * purchases. AnnotateCreditAlertsAsync marks each row whose counterparty RUC is on SUNAT's list of
 * subjects without operating capacity, and counts those rows. RefreshCreditAlerts rebuilds
 * CreditAlerts for one row from that mark and its detraction flag. AddBancarizacionAlert adds a
 * payment-means warning, so it has to run after the refresh, because the refresh clears the
 * collection.
 */
using System.Windows.Controls;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Reconciliation;
using Solvedex.Application.Sunat;
using Solvedex.Desktop.Services;
using Solvedex.Domain.Interfaces;
using Solvedex.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// SIRE con SOL: descarga el propuesto de Compras/Ventas, lo compara contra el FENRINO y
/// deja un estado por comprobante.
/// </summary>
public sealed partial class SunatSireViewModel : ObservableObject
{
    /// <summary>
    /// Number of rows marked by the last completed annotation; CreditAlertSummary builds its text
    /// from it.
    /// </summary>
    [ObservableProperty] private int creditAlertCount;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ICompanyContext _companyContext;
    private CancellationTokenSource? _cts;
    private bool _loading;

    // Período y libro ------------------------------------------------------------------------

    [ObservableProperty] private int selectedYear;
    [ObservableProperty] private SireMonthOption? selectedMonth;
    private bool _configuringBook;
    private bool _monthStale;

    // Conexión SUNAT -------------------------------------------------------------------------

    [ObservableProperty] private bool isCredentialsExpanded;
    [ObservableProperty] private bool credentialsComplete;
    [ObservableProperty] private bool? lastTestSucceeded;

    // Acción ---------------------------------------------------------------------------------

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsIdle))] private bool isBusy;
    [ObservableProperty] private double progressValue;
    [ObservableProperty] private bool statusIsError;
    [ObservableProperty] private bool hasProposal;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EmptyTitle)), NotifyPropertyChangedFor(nameof(EmptyHint))] private bool proposalDownloaded;

    [ObservableProperty] private bool fenrinoAvailable;

    // Resumen --------------------------------------------------------------------------------

    [ObservableProperty] private int countTotal;
    [ObservableProperty] private int countCoinciden;
    [ObservableProperty] private int countDiferencias;
    [ObservableProperty] private int countSoloSunat;
    [ObservableProperty] private int countSoloFenrino;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DifTotal))] private decimal totalSunat;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DifTotal))] private decimal totalFenrino;
    [ObservableProperty] private int countWithXml;
    [ObservableProperty] private int countOtroMes;
    [ObservableProperty] private int countObservaciones;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DifBase))] private decimal baseSunat;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DifBase))] private decimal baseFenrino;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DifIgv))] private decimal igvSunat;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DifIgv))] private decimal igvFenrino;

    // Filtro y fila abierta ------------------------------------------------------------------

    [ObservableProperty] private SireStatusFilter selectedFilter;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDetailOpen))] private SireComparisonRow? selectedRow;

    private bool _bulkSelect;

    // Para llevar ----------------------------------------------------------------------------

    [ObservableProperty] private int countLlevar;

    [ObservableProperty] private bool nextStepIsDone;

    // Cuentas contables ----------------------------------------------------------------------

    private const string MissingDetractionAccountNote =
        "Sujeta a detracción: el proveedor no tiene cuenta de detracciones (Banco de la Nación) " +
        "registrada en Solvedex";

    [ObservableProperty] private bool supplierAccountsWarning;

    private int _supplierLoadVersion;

    // Vista anual ----------------------------------------------------------------------------

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsMonthView))] private bool isYearView;
    [ObservableProperty] private bool hasYearSummary;
    [ObservableProperty] private SireMonthSummary? selectedYearMonth;
    [ObservableProperty] private int yearComprobantes;
    [ObservableProperty] private int yearPendientes;
    [ObservableProperty] private decimal yearTotalSunat;
    [ObservableProperty] private decimal yearTotalFenrino;
    [ObservableProperty] private decimal yearIgvSunat;
    [ObservableProperty] private decimal yearIgvFenrino;
    private (string Key, IReadOnlyList<CatalogOption> Options)? _costCenterCache;

    private const int AutoGlosaLocalBatch = 50;
    private const int AutoGlosaAiConcurrency = 2;
    private const int AutoGlosaMaxAiRows = 250;
    private readonly Dispatcher _dispatcher;
    private CancellationTokenSource? _autoGlosaCts;
    private int _autoGlosaRun;
    private bool _autoGlosaStoppedByUser;

    [ObservableProperty] private bool autoGlosasEnabled;
    [ObservableProperty] private bool isAutoGlosaRunning;
    [ObservableProperty] private bool showDocAccounts;
    [ObservableProperty] private bool hasDocAccountOptions;
    [ObservableProperty] private bool isEditingDocAccount;
    private IReadOnlyList<CatalogOption>? _chartCache;

    [ObservableProperty] private bool showAllAccounts;

    [ObservableProperty] private IReadOnlyList<CatalogOption>? gridAccountOptions;

    [ObservableProperty] private IReadOnlyList<CatalogOption>? gridCostCenterOptions;

    [ObservableProperty] private IReadOnlyList<CatalogOption>? gridPresupuestoOptions;
    [ObservableProperty] private bool hasPresupuesto;

    [ObservableProperty] private bool gridEditIsError;
    private bool _fillingGridEdits;

    [ObservableProperty] private bool showExcluded;
    [ObservableProperty] private int countExcluded;
    private SireComparisonResult? _lastResult;

    // Vínculo con el pago --------------------------------------------------------------------

    [ObservableProperty] private bool paymentLinkResultIsError;
    [ObservableProperty] private bool isLinkingPayment;

    [ObservableProperty] private bool canLinkPayment;

    [ObservableProperty] private bool showPaymentLink;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLinkedTransaction))] private Guid? linkedTransactionId;
    /// <summary>
    /// Computed from LinkedTransactionId; the NotifyPropertyChangedFor on that field keeps bindings
    /// to this property updated.
    /// </summary>
    public bool HasLinkedTransaction => LinkedTransactionId is not null;
    [ObservableProperty] private bool linkedJournalResultIsError;
    [ObservableProperty] private bool linkedJournalDone;
    [ObservableProperty] private bool isSendingJournal;

    private string? _paymentLinkRowKey;

    private IReadOnlyList<TransactionCandidateDto>? _pendingMovements;
    private DateTime _pendingMovementsAt;
    private bool? _pendingMovementsVentas;
    private int _paymentLinkVersion;

    // Alertas de crédito fiscal --------------------------------------------------------------

    public bool HasCreditAlerts => CreditAlerts.Count > 0;

    /// <summary>
    /// Chooses singular or plural wording, e.g. a count of 3 gives "3 compras de proveedores sin
    /// capacidad operativa".
    /// </summary>
    public string CreditAlertSummary => CreditAlertCount == 1
        ? "1 compra de un proveedor sin capacidad operativa"
        : $"{CreditAlertCount} compras de proveedores sin capacidad operativa";

    /// <summary>
    /// Sets AlertaCredito on every row in the list and publishes how many rows were marked. Works
    /// only on the list that is still current in _allRows.
    /// </summary>
    private async Task AnnotateCreditAlertsAsync(List<SireComparisonRow> rows)
    {
        // Only purchase books are checked. The count is reset so a number left over from an
        // earlier purchase list is not shown for sales or for an empty list.
        if (IsVentas || rows.Count == 0)
        {
            CreditAlertCount = 0;
            return;
        }

        try
        {
            // The list can come back null. In that case no row matches and every row has its alert
            // cleared. CancellationToken.None means this fetch is never cancelled.
            var sscoList = await SunatSscoList.GetAsync(CancellationToken.None);
            // If _allRows was replaced during the await, a newer comparison owns the view. The
            // rows and the count are then left untouched.
            if (!ReferenceEquals(rows, _allRows))
                return;

            var flagged = 0;
            foreach (var row in rows)
            {
                // The document is trimmed and only 11-character values are looked up, so an
                // 8-digit DNI never matches.
                var ruc = row.DocumentoContraparte.Trim();
                if (sscoList != null && ruc.Length == 11 && sscoList.TryGetValue(ruc, out var entry))
                {
                    // The detail is appended in parentheses only when SUNAT gives one.
                    var detail = entry.Detail.Length > 0 ? " (" + entry.Detail + ")" : string.Empty;
                    row.AlertaCredito = "SUNAT lo tiene en la lista de Sujetos sin Capacidad Operativa" + detail +
                        ": sus comprobantes pueden no dar crédito fiscal. Revisa la operación y su sustento antes de declarar.";
                    flagged++;
                }
                else
                {
                    // Clearing unmatched rows removes marks left by an earlier run on the same row
                    // objects.
                    row.AlertaCredito = string.Empty;
                }
            }

            // The count is published first, and then the open row's panel is rebuilt so it shows
            // the new marks.
            CreditAlertCount = flagged;
            if (SelectedRow is { } selected)
                RefreshCreditAlerts(selected);
        }
        catch (Exception ex)
        {
            // Any failure is logged and swallowed. The rows keep their previous marks and
            // CreditAlertCount keeps its previous value.
            Log.Warning(ex, "SIRE: no se pudo revisar la lista de sujetos sin capacidad operativa");
        }
    }

    /// <summary>
    /// Replaces the panel contents for the given row. The operating-capacity alert comes from the
    /// mark set by AnnotateCreditAlertsAsync; the detraction note comes from the row's flag.
    /// </summary>
    private void RefreshCreditAlerts(SireComparisonRow? row)
    {
        // Clearing always happens first, so a null row or a sales book leaves the panel empty.
        CreditAlerts.Clear();
        if (!IsVentas && row is not null)
        {
            if (row.HasAlertaCredito)
                CreditAlerts.Add(new SireCreditAlert("Proveedor sin capacidad operativa", row.AlertaCredito, "danger"));

            // Added independently of the operating-capacity alert, so a single row can show both.
            if (row.SujetaDetraccion)
                CreditAlerts.Add(new SireCreditAlert(
                    "Detracción",
                    "Deposítala hasta el 5.º día hábil del mes siguiente (o antes de pagar al proveedor). " +
                    "Si la depositas tarde, el IGV de esta compra recién da crédito fiscal en el mes del depósito. " +
                    "Ver SUNAT → Detracciones de compras.",
                    "info"));
        }

        // HasCreditAlerts is computed from the collection and raises no change on its own, so it
        // is raised here after the rebuild.
        OnPropertyChanged(nameof(HasCreditAlerts));
    }

    /// <summary>
    /// Adds at most one "Bancarización" alert to the open row's panel when the row's total reaches
    /// the threshold for its currency.
    /// </summary>
    private void AddBancarizacionAlert(SireComparisonRow row)
    {
        // A call for a row that is no longer selected is ignored, so its alert never lands on
        // another row's panel.
        if (IsVentas || !ReferenceEquals(row, SelectedRow))
            return;

        // Earlier entries are removed first, so repeated calls leave at most one alert. ToList
        // copies the matches because removing from the collection while enumerating it would
        // throw.
        foreach (var old in CreditAlerts.Where(a => a.Title == "Bancarización").ToList())
            CreditAlerts.Remove(old);
        // Raised before the threshold check, so a row that now falls below the threshold still
        // updates bindings after its old alert is removed.
        OnPropertyChanged(nameof(HasCreditAlerts));

        // The SUNAT total wins when present; a row only in FENRINO falls back to its own total,
        // and a row with neither counts as 0 and gets no alert. The absolute value makes credit
        // notes with negative totals count too.
        var total = Math.Abs(row.TotalSunat ?? row.TotalFenrino.GetValueOrDefault());
        // For example, a row with Moneda normalized to "USD" is measured against
        // BancarizacionDolares; every other currency uses BancarizacionSoles.
        var isUsd = SireComparer.NormalizeCurrency(row.Moneda) == "USD";
        var threshold = isUsd ? BancarizacionDolares : BancarizacionSoles;
        // Worked case: TotalSunat null and TotalFenrino −2500 in soles give total 2500, and the
        // alert is added only if 2500 is not below BancarizacionSoles.
        if (total < threshold)
            return;

        var amount = isUsd ? "US$ 500" : "S/ 2,000";
        var message = "Es de " + amount + " o más: págala con un medio de pago (transferencia, depósito o cheque). " +
            "Pagada en efectivo no da crédito fiscal ni se acepta como gasto.";
        CreditAlerts.Add(new SireCreditAlert("Bancarización", message, "warn"));
        // Raised again because an item was added after the earlier notification.
        OnPropertyChanged(nameof(HasCreditAlerts));
    }
}
