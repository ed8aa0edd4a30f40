/*
 * A dialog that assigns ledger accounts to the chosen parties and, in the same step, writes
 * document data and a caja payment onto the comprobantes still to be carried over. The constructor
 * fills the sections from the view model. SetupCaja pre-loads the caja form, and the Loaded
 * handler fetches the proposed exchange rate, the caja origins and the chart of accounts.
 * ApplyButton_Click validates the form, builds one confirmation message, and then calls
 * ApplyPartyAccountsAsync, ApplyDocDataAsync and ApplyPagoCajaAsync in that order. It sets Saved
 * and closes only when no error was collected. The _busy flag is shared by Escape, the close
 * buttons and Apply, so none of them can act while a save is running.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Solvedex.Application.Sunat;
using Solvedex.Desktop.ViewModels;

namespace Solvedex.Desktop.Views;

/// <summary>
/// Per-party account data for comprobantes en SIRE: the main account (with its currency and
/// cost center) and the por cobrar / por pagar account of each party.
///
/// The fields that travel to the chosen comprobantes themselves (the tipo de cambio, the
/// presupuesto and, in compras, the tipo de bien) are applied to those comprobantes only,
/// not to the party. The same goes for the payment with cajas.
/// </summary>
public partial class SirePartyAccountsWindow : Window
{
    /// <summary>
    /// The empty code is the "Soles y dólares" choice: per the main account's tooltip, the account
    /// then applies to both currencies. It is the default, at index 0.
    /// </summary>
    private static readonly IReadOnlyList<LedgerCurrencyOption> MainCurrencies =
    [
        new(string.Empty, "Soles y dólares"),
        new("PEN", "Soles (S/)"),
        new("USD", "Dólares (US$)"),
    ];

    /// <summary>
    /// The counterpart account and the caja payment take one currency only, so there is no "both"
    /// row. The index order (PEN 0, USD 1) is relied on when picking a default.
    /// </summary>
    private static readonly IReadOnlyList<LedgerCurrencyOption> CounterpartCurrencies =
    [
        new("PEN", "Soles (S/)"),
        new("USD", "Dólares (US$)"),
    ];

    /// <summary>
    /// The first two rows are not catalogue codes: "" leaves the type of good alone and "-"
    /// removes it.
    /// </summary>
    private static readonly IReadOnlyList<CatalogOption> TipoBienChoices =
    [
        new(string.Empty, "No cambiar"),
        new("-", "Quitar el tipo de bien"),
        .. SunatSireViewModel.TipoBienOptions,
    ];

    /// <summary>
    /// Source of the chart, cajas, party wording, and the apply calls. Every save goes through it.
    /// </summary>
    private readonly SunatSireViewModel _viewModel;
    /// <summary>
    /// The parties whose accounts are set. An empty list makes Apply stop with an info message
    /// before anything is validated.
    /// </summary>
    private readonly IReadOnlyList<SirePartyTarget> _targets;
    /// <summary>
    /// True from the confirmed Apply until its finally block. It blocks Escape, the Cancel and
    /// close buttons, and a second Apply.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// The comprobantes that receive the document data and the caja payment, as returned by
    /// DocDataTargets for the rows passed in. The rate lookup, caja total and counts shown all use
    /// this list, not _targets.
    /// </summary>
    private readonly IReadOnlyList<SireComparisonRow> _rows;

    /// <summary>
    /// True once something was saved: the party accounts, the document data or the payment
    /// with cajas.
    /// </summary>
    public bool Saved { get; private set; }

    /// <summary>
    /// withoutRut is only shown in the subtitle. rows may be null and is handed as-is to
    /// DocDataTargets.
    /// </summary>
    public SirePartyAccountsWindow(SunatSireViewModel viewModel, IReadOnlyList<SirePartyTarget> targets,
        int withoutRut, Window? owner, IReadOnlyList<SireComparisonRow>? rows = null)
    {
        // Must run first: every named control used below is created by InitializeComponent.
        InitializeComponent();

        // Never open taller or wider than the screen's work area.
        Height = Math.Min(Height, SystemParameters.WorkArea.Height - 24);
        Width = Math.Min(Width, SystemParameters.WorkArea.Width - 24);
        _viewModel = viewModel;
        _targets = targets;
        _rows = viewModel.DocDataTargets(rows);
        if (owner is not null)
        {
            Owner = owner;
        }

        // Clamps size again with a 40-pixel margin, never below MinWidth/MinHeight, and caps
        // height at the work area.
        var work = SystemParameters.WorkArea;
        Height = Math.Min(Height, Math.Max(MinHeight, work.Height - 40));
        Width = Math.Min(Width, Math.Max(MinWidth, work.Width - 40));
        MaxHeight = work.Height;

        // Escape closes the dialog without applying anything. It is ignored while a save is
        // running, so the window cannot close mid-save.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && !_busy)
            {
                e.Handled = true;
                Close();
            }
        };

        // ventas switches every label between income/receivable (12) and expense/payable (42)
        // wording.
        var ventas = viewModel.IsVentas;
        // Total comprobantes across all parties. For example, two parties with 3 and 5 marked give
        // "De 8 comprobante(s)".
        var total = targets.Sum(t => t.Count);
        TitleText.Text = $"Datos de {targets.Count} {(targets.Count == 1 ? viewModel.PartyWord : viewModel.PartyWordPlural)}";
        SubtitleText.Text = $"De {total} comprobante(s) marcado(s) que faltan en FENRINO"
            + (withoutRut > 0 ? $" ({withoutRut} sin RUC/DNI no se incluyen)" : string.Empty) + ".";
        ChkMain.Content = ventas
            ? "Cuenta de ingreso / venta (la del asiento)"
            : "Cuenta de gasto / compra (la del asiento)";
        ChkCounterpart.Content = ventas
            ? "Cuenta por cobrar (12) del cliente"
            : "Cuenta por pagar (42) del proveedor";
        ChkMain.ToolTip = ventas
            ? "Es la cuenta de la venta en el asiento (la del ingreso). Con «Soles y dólares» vale para las dos monedas."
            : "Es la cuenta del gasto o la compra en el asiento. Con «Soles y dólares» vale para las dos monedas.";
        WhoTitle.Text = $"SE APLICA A ({targets.Count})";
        WhoList.ItemsSource = targets;

        // Starts on "No cambiar" (empty code), so by default the type of good is left alone.
        TipoBienCombo.ItemsSource = TipoBienChoices;
        TipoBienCombo.SelectedIndex = 0;
        if (viewModel.IsVentas)
        {
            // No type of good in ventas: the column and its gap take no width.
            TipoBienPanel.Visibility = Visibility.Collapsed;
            TipoBienColumn.Width = new GridLength(0);
            TipoBienGap.Width = new GridLength(0);
        }

        // A null list from the view model becomes empty, so the pickers never receive null.
        PresupuestoPicker.Options = viewModel.GridPresupuestoOptions ?? [];
        CostCenterPicker.Options = viewModel.GridCostCenterOptions ?? [];
        CostCenterPicker.Placeholder = "Sin centro de costo";
        PresupuestoPicker.Placeholder = "No cambiar";

        DocDataGrid.ToolTip = $"Se aplican a cada uno de los {_rows.Count} comprobante(s) por llevar elegidos, no al {viewModel.PartyWord}.";

        // Runs before the currency combos are filled. It needs _rows, which is assigned above, to
        // compute the payment total and pre-load the lines.
        SetupCaja();

        MainCurrencyCombo.ItemsSource = MainCurrencies;
        MainCurrencyCombo.SelectedIndex = 0;

        CounterpartCurrencyCombo.ItemsSource = CounterpartCurrencies;
        // The counterpart currency defaults to USD only when more parties have USD comprobantes
        // than PEN ones. For example, with 3 USD and 2 PEN it picks USD, and on a tie it picks
        // PEN. A party with both counts on both sides.
        var req = targets.Count(t => t.Currencies.Contains("USD"));
        var dolares = targets.Count(t => t.Currencies.Contains("PEN"));
        CounterpartCurrencyCombo.SelectedIndex = req > dolares ? 1 : 0;

        // Loading order: rate, then caja setup, then chart. The inner catch keeps a failed rate
        // lookup from stopping the account loading, and LoadCajaOptionsAsync catches its own
        // failures, so the outer catch is mainly for the chart.
        Loaded += async (_, _) =>
        {
            try
            {
                // The SUNAT rate for the comprobantes' dates is proposed once it arrives; the
                // placeholder tells whether there is one.
                try
                {
                    var (rate, hint) = await _viewModel.TipoCambioPorFechaAsync(_rows);
                    // Kept so that Apply can tell an unchanged proposed rate from a typed one.
                    _tcDefault = rate;
                    TcHint.Text = hint;
                    // A rate the user already typed while the lookup was running is not
                    // overwritten.
                    if (rate is { } main && TcBox.Text.Length == 0)
                    {
                        TcBox.Text = main.ToString("0.000", CultureInfo.InvariantCulture);
                    }

                    // Without a proposed rate an empty box means each date keeps its own rate.
                    // With one, an empty box means no change.
                    TcPlaceholder.Text = rate is null ? "El de cada fecha" : "No cambiar";
                }
                catch (Exception rateEx)
                {
                    Serilog.Log.Warning(rateEx, "SIRE: no se pudo proponer el tipo de cambio");
                    TcHint.Text = string.Empty;
                }

                await LoadCajaOptionsAsync();
                var options = await _viewModel.LoadChartOptionsAsync();
                MainAccountPicker.Options = options;
                CounterpartAccountPicker.Options = options;
                MainAccountPicker.Focus();
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "SIRE: no se pudo leer el plan de cuentas");
                StatusText.Text = "No se pudo leer el plan de cuentas; escribe el código de la cuenta.";
            }
        };
    }

    /// <summary>
    /// Enables each section with its check box; the document data stays editable either way.
    /// </summary>
    private void Section_Click(object sender, RoutedEventArgs e)
    {
        // The cost center belongs to the main account, so it follows that check box.
        var mainOn = ChkMain.IsChecked == true;
        MainAccountPicker.IsEnabled = mainOn;
        MainCurrencyCombo.IsEnabled = mainOn;
        CostCenterPicker.IsEnabled = mainOn;

        CounterpartPanel.IsEnabled = ChkCounterpart.IsChecked == true;
        // Focus moves only when the counterpart box itself was just checked, not when the main box
        // was clicked.
        if (ChkCounterpart.IsChecked == true && sender == ChkCounterpart)
        {
            CounterpartAccountPicker.Focus();
        }
    }

    // ------------------------------------------------------------------------
    // Payment with cajas
    // ------------------------------------------------------------------------
    private readonly ObservableCollection<CajaLineaEdit> _cajaLineas = [];
    /// <summary>
    /// Caja account options given to each new line. Empty until LoadCajaOptionsAsync fills it,
    /// which then also updates the lines that already exist.
    /// </summary>
    private IReadOnlyList<CatalogOption> _cajas = [];
    /// <summary>
    /// Payment total and currency from TotalPago over _rows. ValidateCaja treats an empty currency
    /// as comprobantes in mixed currencies.
    /// </summary>
    private (decimal Total, string Currency) _totalPago;
    /// <summary>
    /// True when any row already has a caja payment. Unchecking the section then sends a removal
    /// instead of nothing.
    /// </summary>
    private bool _hadPago;
    /// <summary>
    /// Proposed SUNAT rate, or null when none was found or the lookup failed.
    /// </summary>
    private decimal? _tcDefault;
    /// <summary>
    /// Suggested caja account for the payment currency, given to lines added by the button. It
    /// stays empty if the caja setup failed to load.
    /// </summary>
    private string _cajaSugerida = string.Empty;

    /// <summary>Validates the caja form for the comprobantes to act on.</summary>
    private string? ValidateCaja()
    {
        // Checks run in order and return only the first problem as the message, or null when the
        // form is valid.
        if (_rows.Count == 0)
        {
            return "No hay comprobantes por llevar entre los elegidos.";
        }
        if (_totalPago.Currency.Length == 0)
        {
            return "Para pagar con caja, los comprobantes deben ser de la misma moneda.";
        }
        if (OrigenCombo.SelectedItem is not CatalogOption)
        {
            return CajaLabel + ": elige el origen.";
        }
        if (CajaCurrencyCombo.SelectedItem is not LedgerCurrencyOption caja)
        {
            return CajaLabel + ": elige la moneda.";
        }
        // The caja must be in the comprobantes' currency. For example, with a USD total, choosing
        // PEN fails here with "dólares".
        if (!string.Equals(caja.Code, _totalPago.Currency, StringComparison.OrdinalIgnoreCase))
        {
            return CajaLabel + ": los comprobantes están en " + (_totalPago.Currency == "USD" ? "dólares" : "soles") + "; elige esa moneda.";
        }
        if (_cajaLineas.Any(l => l.Cuenta.Trim().Length == 0))
        {
            return CajaLabel + ": elige la cuenta de caja de cada línea.";
        }
        // Empty or unparsable amounts give a null Importe and are rejected along with zero and
        // negatives.
        if (_cajaLineas.Any(l => l.Importe is not > 0m))
        {
            return CajaLabel + ": escribe el importe de cada línea.";
        }

        // The lines must add up to the SUNAT total within half a cent. For example, a total of
        // 1,180.00 accepts 1,179.996 but rejects 1,179.99.
        var sum = _cajaLineas.Sum(l => l.Importe ?? 0m);
        if (Math.Abs(sum - _totalPago.Total) > 0.005m)
        {
            return CajaLabel + $": el desglose suma {sum:N2} y el total SUNAT de los {_rows.Count} comprobante(s) es {_totalPago.Total:N2}. Deben ser iguales.";
        }

        return null;
    }

    /// <summary>The lines of the caja form as the application's block contract.</summary>
    private SirePagoCaja BuildPago() => new(
        string.Empty,
        ((CatalogOption)OrigenCombo.SelectedItem!).Code,
        ((LedgerCurrencyOption)CajaCurrencyCombo.SelectedItem!).Code,
        _cajaLineas
            .Select(l => new SirePagoCajaLinea(l.Cuenta.Trim(), Math.Round(l.Importe ?? 0m, 2)))
            .ToList());

    private void AddCajaLine_Click(object sender, RoutedEventArgs e)
    {
        // The new line gets whatever is left of the total. For example, a total of 1,000 with 600
        // already entered proposes 400. When the lines already reach or pass the total, it
        // proposes 0, which shows as an empty amount.
        var remaining = _totalPago.Total - _cajaLineas.Sum(l => l.Importe ?? 0m);
        AddCajaLine(_cajaSugerida, remaining > 0m ? remaining : 0m);
        UpdateCajaTotal();
    }

    private void RemoveCajaLine_Click(object sender, RoutedEventArgs e)
    {
        // The last remaining line is never removed, so the form always has at least one line.
        if (sender is FrameworkElement { Tag: CajaLineaEdit line } && _cajaLineas.Count > 1)
        {
            _cajaLineas.Remove(line);
        }

        UpdateCajaTotal();
    }

    /// <summary>
    /// Shows the sum of the caja lines against the SUNAT total and whether they balance.
    /// </summary>
    private void UpdateCajaTotal()
    {
        // Called on every line property change, so the total and balance follow each keystroke.
        // The balance indicator receives the remaining difference, total minus sum.
        var sum = _cajaLineas.Sum(l => l.Importe ?? 0m);
        var symbol = _totalPago.Currency == "USD" ? "US$" : "S/";
        var balanced = Math.Abs(sum - _totalPago.Total) <= 0.005m;

        CajaTotalText.Text = $"Desglose {symbol} {sum:N2} · Total SUNAT de {_rows.Count} comprobante(s) {symbol} {_totalPago.Total:N2}";
        CajaBalance.Show(CajaBalanceBorder, CajaBalanceTitle, balanced, _totalPago.Total - sum, symbol);
    }

    private string CajaLabel => _viewModel.IsVentas ? "Cobros con caja" : "Pagos con cajas";

    private void TcBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The placeholder shows only while the box is empty, and its text is set by the rate
        // lookup.
        TcPlaceholder.Visibility = TcBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void ApplyButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        // Clears errors from a previous Apply attempt that kept the window open.
        ErrorsBox.Visibility = Visibility.Collapsed;
        if (_targets.Count == 0)
        {
            AppDialog.Info(this, "No hay comprobantes marcados con RUC/DNI.", Title);
            return;
        }

        var main = MainAccountPicker.Code;
        var counterpart = CounterpartAccountPicker.Code;
        var setCounterpart = ChkCounterpart.IsChecked == true;

        decimal? tc = null;
        // A comma is read as the decimal point, so "3,385" becomes 3.385. Accepted range is 0 up
        // to but not including 100.
        var rateText = TcBox.Text.Trim().Replace(',', '.');
        if (rateText.Length > 0)
        {
            if (!decimal.TryParse(rateText, NumberStyles.Number, CultureInfo.InvariantCulture, out var rate)
                || rate < 0m || rate >= 100m)
            {
                AppDialog.Info(this, "Escribe un tipo de cambio válido (ej. 3.385), o 0 para volver al de SUNAT.", Title);
                return;
            }

            // Kept to four decimals; a rate equal (to three decimals) to the proposed one is
            // not sent again.
            tc = Math.Round(rate, 4);
            // For example, with 3.385 proposed, typing 3.3850 or 3.385 sends nothing, while 3.39
            // is sent. A typed 0 is sent and reported as the SUNAT rate.
            if (_tcDefault is { } current && Math.Round(current, 3) == Math.Round(rate, 3))
            {
                tc = null;
            }
        }

        var pre = PresupuestoPicker.Code.Trim();
        string? presupuesto = pre.Length > 0 ? pre : null;
        var bienCode = (TipoBienCombo.SelectedItem as CatalogOption)?.Code ?? string.Empty;

        // null leaves the type of good alone; an empty code removes it.
        var tipoBien = _viewModel.IsVentas || bienCode.Length == 0 ? null : bienCode == "-" ? string.Empty : bienCode;

        var docDataApplies = tc is not null || presupuesto is not null || tipoBien is not null;

        // The caja form is sent when it is checked; unchecking a payment that existed sends
        // none, which removes it.
        SirePagoCajaRequest? cajaRequest = null;
        if (ChkCaja.IsChecked == true)
        {
            var cajaError = ValidateCaja();
            if (cajaError is not null)
            {
                AppDialog.Info(this, cajaError, Title);
                return;
            }

            cajaRequest = new SirePagoCajaRequest(BuildPago());
        }
        else if (_hadPago)
        {
            cajaRequest = new SirePagoCajaRequest(null);
        }

        // A caja change alone is enough for the document step to run.
        docDataApplies |= cajaRequest is not null;

        var mainChecked = ChkMain.IsChecked == true;
        // A checked main account with no code is skipped silently when other data is being
        // applied. With nothing else to apply it stays set, so the check below asks for the
        // account.
        var setMain = mainChecked && (main.Length > 0 || !docDataApplies);
        if (!setMain && !setCounterpart && !docDataApplies)
        {
            AppDialog.Info(this, "Elige la cuenta o algún dato para aplicar.", Title);
            return;
        }

        if (setMain && main.Length == 0)
        {
            AppDialog.Info(this, "Elige la cuenta del asiento.", Title);
            return;
        }

        if (setCounterpart && counterpart.Length == 0)
        {
            AppDialog.Info(this, "Elige la cuenta por pagar / por cobrar.", Title);
            return;
        }

        // MainCurrency falls back to the empty "both currencies" code, and the counterpart
        // currency falls back to PEN.
        var request = new SirePartyAccountsRequest
        {
            SetMain = setMain,
            MainAccount = main,
            MainCurrency = (MainCurrencyCombo.SelectedItem as LedgerCurrencyOption)?.Code ?? string.Empty,
            CostCenter = CostCenterPicker.Code.Trim(),
            SetCounterpart = setCounterpart,
            CounterpartAccount = counterpart,
            CounterpartCurrency = (CounterpartCurrencyCombo.SelectedItem as LedgerCurrencyOption)?.Code ?? "PEN",
            Replace = true,
        };

        var parts = new List<string>();
        if (setMain)
        {
            parts.Add($"la cuenta {main}"
                + (request.CostCenter.Length > 0 ? $" (C. costo {request.CostCenter})" : string.Empty)
                + $" en {(MainCurrencyCombo.SelectedItem as LedgerCurrencyOption)?.Name?.ToLowerInvariant()}");
        }

        if (setCounterpart)
        {
            parts.Add($"la {(_viewModel.IsVentas ? "por cobrar" : "por pagar")} {counterpart} en {(CounterpartCurrencyCombo.SelectedItem as LedgerCurrencyOption)?.Name?.ToLowerInvariant()}");
        }

        // Names the single party, or gives a count with the plural party word.
        var who = _targets.Count == 1 ? _targets[0].Name ?? "" : $"{_targets.Count} {_viewModel.PartyWordPlural}";
        var lines = new List<string>();
        if (tc is not null)
        {
            // tc is 0 only when zero was typed, which the message presents as going back to the
            // SUNAT rate.
            lines.Add(tc is > 0m ? $"tipo de cambio {tc:0.000} (solo en dólares)" : "tipo de cambio de SUNAT");
        }

        if (presupuesto is not null)
        {
            lines.Add("presupuesto " + presupuesto);
        }

        if (tipoBien is not null)
        {
            lines.Add(tipoBien.Length > 0 ? "tipo de bien " + tipoBien : "sin tipo de bien");
        }

        if (cajaRequest is not null)
        {
            var caja = cajaRequest.Pago;
            lines.Add(caja is null
                ? (_viewModel.IsVentas ? "sin cobro en caja" : "sin pago con caja")
                : $"{(_viewModel.IsVentas ? "cobro en caja" : "pago con caja")} por {caja.Total:N2} en el origen {caja.Origen} ({string.Join(", ", caja.Lineas.Select(l => l.Cuenta))})");
        }

        // The party sentence and the comprobante sentence are joined with a line break only when
        // both exist. Declining the confirmation leaves everything unchanged.
        var partyLine = parts.Count > 0 ? $"Se asignará {string.Join(" y ", parts)} a {who}." : string.Empty;
        var docLine = lines.Count > 0
            ? $"{(parts.Count > 0 ? "\n" : string.Empty)}En {_rows.Count} comprobante(s): {string.Join(", ", lines)}."
            : string.Empty;
        if (!AppDialog.Confirm(this, partyLine + docLine + " ¿Continuar?", Title))
        {
            return;
        }

        // Both buttons are disabled and _busy is set before any await, so the window cannot be
        // closed or re-applied mid-save.
        _busy = true;
        ApplyButton.IsEnabled = false;
        CancelButton.IsEnabled = false;
        try
        {
            // Created on the UI thread, so progress text is posted back to it and can update
            // StatusText directly.
            var progress = new Progress<string>(text => StatusText.Text = text);
            var status = new List<string>();
            var errors = new List<string>();

            if (setMain || setCounterpart)
            {
                var result = await _viewModel.ApplyPartyAccountsAsync(request, _targets, progress);
                // Saved becomes true when any account was saved or any comprobante row was
                // updated. Party errors are collected rather than thrown.
                Saved = result.Saved > 0 || result.RowsUpdated > 0;
                status.Add($"{result.Saved} cuenta(s) guardada(s)"
                    + (result.AlreadyHad > 0 ? $", {result.AlreadyHad} ya estaba(n)" : string.Empty)
                    + $"; {result.RowsUpdated} comprobante(s) por llevar usarán esa cuenta");
                errors.AddRange(result.Errors);
            }

            if (docDataApplies)
            {
                try
                {
                    // Skipped when only the caja changed, and the empty result then adds no
                    // status.
                    var data = tc is not null || presupuesto is not null || tipoBien is not null
                        ? await _viewModel.ApplyDocDataAsync(_rows, tc, presupuesto, tipoBien)
                        : string.Empty;
                    if (data.Length > 0)
                    {
                        status.Add(data.TrimEnd('.'));
                        Saved = true;
                    }

                    // Unchecking also saves: a payment that existed is removed.
                    if (cajaRequest is not null)
                    {
                        // A null Pago removes the payment that existed.
                        var done = await _viewModel.ApplyPagoCajaAsync(_rows, cajaRequest.Pago);
                        if (done.Length > 0)
                        {
                            status.Add(done.TrimEnd('.'));
                            Saved = true;
                        }
                    }
                }
                catch (InvalidOperationException dataError)
                {
                    errors.Add(dataError.Message);
                }
            }

            // Shows both successes and errors. With errors the window stays open so the list can
            // be read, even if part of the work was saved.
            StatusText.Text = "Listo: " + string.Join(". ", status) + (errors.Count > 0 ? $". {errors.Count} con error (abajo)." : ".");
            if (errors.Count > 0)
            {
                ErrorsBox.Text = string.Join(Environment.NewLine, errors);
                ErrorsBox.Visibility = Visibility.Visible;
                return;
            }

            // Setting DialogResult closes the dialog. The finally block then finds the window
            // unloaded and leaves the buttons alone.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "SIRE: error al asignar cuentas contables");
            StatusText.Text = "No se pudo completar: " + ex.Message;
        }
        finally
        {
            _busy = false;
            if (IsLoaded)
            {
                ApplyButton.IsEnabled = true;
                CancelButton.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Loads the caja origins and accounts, picks the origin and proposes the suggested caja
    /// account for the payment's currency on the lines still without one.
    /// </summary>
    private async Task LoadCajaOptionsAsync()
    {
        try
        {
            // Returns the origins, the caja accounts, the suggested origin code, and the suggested
            // soles and dollar accounts.
            var (origenes, cajas, origenSisc, cuentaSoles, cuentaDolares) = await _viewModel.LoadPagoCajaSetupAsync();
            _cajas = cajas;
            // Lines created by SetupCaja got the empty list, so they receive the real options
            // here.
            foreach (var line in _cajaLineas)
            {
                line.Opciones = cajas;
            }

            OrigenCombo.ItemsSource = origenes;

            // The origin already written for the comprobantes, else the one FENRINO suggests,
            // else the first caja.
            var actual = _rows.Select(r => r.PagoCaja?.Origen).FirstOrDefault(o => !string.IsNullOrEmpty(o));
            // Fallback order: the origin already saved on the rows, then the one suggested by
            // FENRINO (matched on the trimmed code), then the first origin whose description
            // contains CAJA. The selection may stay null, and ValidateCaja then asks for it.
            OrigenCombo.SelectedItem = origenes.FirstOrDefault(o => o.Code == actual)
                ?? origenes.FirstOrDefault(o => origenSisc.Length > 0 && o.Code.Trim() == origenSisc)
                ?? origenes.FirstOrDefault(o => o.Description.Contains("CAJA", StringComparison.OrdinalIgnoreCase));

            // The account matches the payment currency. It fills only lines with no account, so
            // accounts from an existing payment are kept.
            var cuenta = (_totalPago.Currency == "USD" ? cuentaDolares : cuentaSoles).Trim();
            if (cuenta.Length > 0)
            {
                foreach (var line in _cajaLineas.Where(l => l.Cuenta.Trim().Length == 0))
                {
                    line.Cuenta = cuenta;
                }
            }

            _cajaSugerida = cuenta;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "SIRE: no se pudieron leer los orígenes y cuentas de caja");
        }
    }

    /// <summary>
    /// An amount of zero leaves the text empty, so validation asks for it rather than accepting
    /// 0.00.
    /// </summary>
    private void AddCajaLine(string cuenta, decimal importe)
    {
        var line = new CajaLineaEdit(_cajas)
        {
            Cuenta = cuenta,
            ImporteText = importe > 0m ? importe.ToString("0.00", CultureInfo.InvariantCulture) : string.Empty,
        };
        // Any edit to the line, including a change of options, recomputes the total and balance.
        line.PropertyChanged += (_, _) => UpdateCajaTotal();
        _cajaLineas.Add(line);
    }

    private void SetupCaja()
    {
        // Only ventas relabels the section and adds a tooltip. Compras keeps the text set in the
        // markup.
        if (_viewModel.IsVentas)
        {
            ChkCaja.Content = "Cobros con caja";
            ChkCaja.ToolTip = "La venta se cobró en caja: al llevarla a FENRINO, Solvedex graba también el cobro (caja al Debe, 12 al Haber) en el origen elegido.";
        }

        _totalPago = SunatSireViewModel.TotalPago(_rows);
        CajaCurrencyCombo.ItemsSource = CounterpartCurrencies;
        // Preselects the caja currency that matches the total. Mixed currencies fall to PEN, and
        // validation then rejects the form.
        CajaCurrencyCombo.SelectedIndex = _totalPago.Currency == "USD" ? 1 : 0;
        CajaLinesList.ItemsSource = _cajaLineas;

        // When all the comprobantes share one payment already written, its lines pre-load the
        // form and the section starts checked.
        var existing = _rows.Select(r => r.PagoCaja?.Grupo).Distinct().ToList();
        // Pre-loads only when every row carries the same non-null payment group. When some rows
        // have a payment and others don't, nothing is pre-loaded, but _hadPago is still true, so
        // leaving the section unchecked removes those payments.
        var cajaPago = existing.Count == 1 && existing[0] is not null ? _rows[0].PagoCaja : null;
        _hadPago = _rows.Any(r => r.PagoCaja is not null);
        if (cajaPago is not null)
        {
            ChkCaja.IsChecked = true;
            CajaPanel.IsEnabled = true;
            foreach (var linea in cajaPago.Lineas)
            {
                AddCajaLine(linea.Cuenta, linea.Importe);
            }
        }
        else
        {
            // Without a shared payment, the form starts with one line holding the full total and
            // no account. The suggested account is filled in later by LoadCajaOptionsAsync.
            AddCajaLine(string.Empty, _totalPago.Total);
        }

        UpdateCajaTotal();
    }

    private void ChkCaja_Click(object sender, RoutedEventArgs e)
    {
        // The panel follows the check box, and Apply reads the check box, not the panel, to decide
        // whether the caja is sent.
        CajaPanel.IsEnabled = ChkCaja.IsChecked == true;
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove is only valid while the left button is down.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    /// <summary>Cancel and the close box: refused while saving.</summary>
    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_busy)
        {
            Close();
        }
    }

    /// <summary>The payment to apply; a null <see cref="Pago"/> removes the existing one.</summary>
    private sealed record SirePagoCajaRequest(SirePagoCaja? Pago);

    /// <summary>One editable line of the caja form.</summary>
    public sealed class CajaLineaEdit : INotifyPropertyChanged
    {
        /// <summary>
        /// Caja account choices for this line's picker.
        /// </summary>
        private IReadOnlyList<CatalogOption> _opciones;
        private string _cuenta = string.Empty;
        private string _importeText = string.Empty;

        public CajaLineaEdit(IReadOnlyList<CatalogOption> opciones)
        {
            _opciones = opciones;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public IReadOnlyList<CatalogOption> Opciones
        {
            get => _opciones;
            set
            {
                _opciones = value;
                // Raising the change notification also triggers the window's total refresh,
                // because the window's handler listens to every property.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Opciones)));
            }
        }

        public string Cuenta
        {
            get => _cuenta;
            set
            {
                // Null is stored as empty, so Trim in validation and BuildPago never meets null.
                _cuenta = value ?? string.Empty;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Cuenta)));
            }
        }

        public string ImporteText
        {
            get => _importeText;
            set
            {
                // Notifies only ImporteText, and Importe is recomputed on read. For example,
                // "1,234.50" reads as 1234.50, and "abc" reads as null.
                _importeText = value ?? string.Empty;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ImporteText)));
            }
        }

        /// <summary>The amount typed, with commas taken as thousands separators.</summary>
        public decimal? Importe =>
            decimal.TryParse(_importeText.Trim().Replace(",", string.Empty), NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
                ? value
                : null;
    }
}
