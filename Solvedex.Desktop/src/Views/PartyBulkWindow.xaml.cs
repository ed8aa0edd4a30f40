/*
 * Collects one bulk change for the party rows checked in the view model and sends it through
 * ApplyBulkAsync. The constructor takes a snapshot of CheckedRows, fills the combos and guesses
 * the account usage from the row types. The chart-of-accounts list is bound only after
 * EnsureChartForBulkAsync finishes on Loaded. ApplyButton_Click checks the two optional sections
 * in order, builds a PartyBulkRequest, asks for confirmation and then runs the job while _busy
 * blocks Escape, the close button and a second apply. The window stays open afterwards and shows
 * the totals and any per-row errors.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Solvedex.Application.Parties;
using Solvedex.Desktop.ViewModels;
using Solvedex.Domain.Entities;

namespace Solvedex.Desktop.Views;

/// <summary>
/// Asignación masiva para los clientes y proveedores marcados en la lista.
/// Cada sección es opcional por separado.
/// </summary>
public partial class PartyBulkWindow : Window
{
    private readonly FenrinoPartiesViewModel _viewModel;
    /// <summary>
    /// Read once in the constructor, so rows checked or unchecked in the list afterwards are not
    /// included in this window.
    /// </summary>
    private readonly IReadOnlyList<FenrinoPartyRow> _rows;
    /// <summary>
    /// True only while ApplyBulkAsync runs; Escape, CloseButton_Click and ApplyButton_Click all
    /// check it first.
    /// </summary>
    private bool _busy;

    public PartyBulkWindow(FenrinoPartiesViewModel viewModel, Window? owner)
    {
        InitializeComponent();
        _viewModel = viewModel;
        if (owner is not null) Owner = owner;

        var workArea = SystemParameters.WorkArea;
        // Shrinks the designed size to the work area minus a 40-pixel margin but never below the
        // minimum; e.g. height 800, work area 700, MinHeight 500 gives min(800, max(500, 660)) =
        // 660.
        Height = Math.Min(Height, Math.Max(MinHeight, workArea.Height - 40));
        Width = Math.Min(Width, Math.Max(MinWidth, workArea.Width - 40));
        MaxHeight = workArea.Height;

        // Esc cierra.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && !_busy)
            {
                e.Handled = true;
                Close();
            }
        };

        _rows = viewModel.CheckedRows;
        TitleText.Text = $"Masivo: {_rows.Count} cliente(s) / proveedor(es) marcados";
        SubtitleText.Text = "Lo que no marques queda igual";
        WhoTitle.Text = $"SE APLICA A ({_rows.Count})";
        WhoList.ItemsSource = _rows;

        UsageCombo.ItemsSource = viewModel.UsageOptions;
        CurrencyCombo.ItemsSource = viewModel.LedgerCurrencyOptions;
        DetraccionCodeCombo.ItemsSource = viewModel.DetraccionOptions;

        // TipoCode "2" counts as a client and "1" as a supplier; rows with any other code count
        // toward neither.
        var clientes = _rows.Count(r => r.TipoCode == "2");
        var proveedores = _rows.Count(r => r.TipoCode == "1");
        // Purchases is chosen only when suppliers strictly outnumber clients; a tie, such as 3 and
        // 3, gives Sales.
        var usage = proveedores > clientes ? PartyAccountUsage.Purchases : PartyAccountUsage.Sales;
        UsageCombo.SelectedItem = viewModel.UsageOptions.FirstOrDefault(u => u.Usage == usage);
        CurrencyCombo.SelectedIndex = 0; // Soles y dólares

        // AccountCombo has no items until the chart is ensured, so an account entered before then
        // reaches ApplyButton_Click only as the combo's text.
        Loaded += async (_, _) =>
        {
            await _viewModel.EnsureChartForBulkAsync();
            AccountCombo.ItemsSource = _viewModel.ChartAccountOptions;
        };
    }

    private void Section_Click(object sender, RoutedEventArgs e)
    {
        // Both checkboxes share this handler, so each click syncs both panels again.
        AccountPanel.IsEnabled = ChkAccount.IsChecked == true;
        TaxPanel.IsEnabled = ChkTax.IsChecked == true;
    }

    private void DetraccionMode_Changed(object sender, SelectionChangedEventArgs e)
    {
        // También se dispara antes de crear los controles, al armar el diálogo.
        if (DetraccionPanel is null) return;
        // Index 1 is the choice that TriState maps to true, so the code and percent inputs are
        // shown only when detraccion is being turned on.
        DetraccionPanel.Visibility = DetraccionModeCombo.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void DetraccionCode_Changed(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection returns early and leaves the previous percent text in place.
        if (DetraccionCodeCombo.SelectedItem is not DetraccionOption option) return;

        // Comodidad: pone el porcentaje del SPOT (se edita, por si la operación va con tasa especial).
        DetraccionPercentBox.Text = option.Percent.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Relies on the combo item order: 0 means no change, 1 means yes, 2 means no; -1, meaning no
    /// selection, also counts as no change.
    /// </summary>
    private static bool? TriState(ComboBox combo) => combo.SelectedIndex switch
    {
        1 => true,
        2 => false,
        _ => null, // «No cambiar»
    };

    private async void ApplyButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // Hides the errors from a previous run before the new checks start.
        ErrorsBox.Visibility = Visibility.Collapsed;

        if (_rows.Count == 0)
        {
            AppDialog.Info(this, "No hay clientes ni proveedores marcados.", Title);
            return;
        }

        var setAccount = ChkAccount.IsChecked == true;
        var setTax = ChkTax.IsChecked == true;
        if (!setAccount && !setTax)
        {
            AppDialog.Info(this, "Marca «Asignar una cuenta contable» o «Cambiar datos tributarios».", Title);
            return;
        }

        // SelectedValue exists only when an item was picked; otherwise the typed text is used.
        // When that text contains spaces, e.g. "421 Facturas", only the first token "421" is kept.
        var accountCode = (AccountCombo.SelectedValue as string ?? AccountCombo.Text ?? string.Empty).Trim();
        if (AccountCombo.SelectedValue is null && accountCode.Contains(' '))
        {
            accountCode = accountCode.Split(' ')[0];
        }

        var usage = (UsageCombo.SelectedItem as PartyUsageOption)?.Usage ?? PartyAccountUsage.None;
        var currency = (CurrencyCombo.SelectedItem as LedgerCurrencyOption)?.Code ?? string.Empty;

        if (setAccount && accountCode.Length == 0)
        {
            AppDialog.Info(this, "Elige la cuenta contable.", Title);
            return;
        }

        // An empty currency code is the both-currencies choice that the constructor selects by
        // default, so this warning appears unless the user picks a currency.
        if (setAccount && currency.Length == 0 && usage is PartyAccountUsage.Payable or PartyAccountUsage.Receivable)
        {
            // La 42/46 genérica no distingue moneda: en FENRINO la de soles y la de dólares son cuentas
            // distintas, así que el import del SIRE la usa solo si coincide la moneda del comprobante.
            if (!AppDialog.Confirm(this,
                    "La cuenta por pagar / por cobrar va para «Soles y dólares». En FENRINO la de soles y la de dólares son distintas, así que al llevar comprobantes del SIRE se usa solo si coincide la moneda. ¿Seguir igual?",
                    Title))
            {
                return;
            }
        }

        // When the tax section is off, all three tax fields stay null, so the request leaves them
        // unchanged.
        bool? detraccion = setTax ? TriState(DetraccionModeCombo) : null;
        string? detCode = null;
        decimal? detPercent = null;
        if (detraccion == true)
        {
            detCode = (DetraccionCodeCombo.SelectedItem as DetraccionOption)?.Code;
            detPercent = FenrinoPartiesViewModel.ParseBulkPercent(DetraccionPercentBox.Text);
            if (detCode is null)
            {
                AppDialog.Info(this, "Elige el bien o servicio sujeto a detracción.", Title);
                return;
            }

            // Rejects a null result from parsing as well as 0 and anything above 100; exactly 100
            // passes.
            if (detPercent is not > 0m or > 100m)
            {
                AppDialog.Info(this, "Escribe el porcentaje de detracción (mayor que 0 y hasta 100).", Title);
                return;
            }
        }

        var request = new PartyBulkRequest
        {
            SetAccount = setAccount,
            AccountCode = accountCode,
            Usage = usage,
            Currency = currency,
            ReplaceSameUsage = RadioReplace.IsChecked == true,
            Detraccion = detraccion,
            DetraccionCode = detCode,
            DetraccionPercent = detPercent,
            RetentionAgent = setTax ? TriState(RetentionCombo) : null,
            PerceptionAgent = setTax ? TriState(PerceptionCombo) : null,
        };

        // Reached when only the tax section is ticked and the built request still carries no tax
        // change.
        if (!request.SetAccount && !request.SetsTax)
        {
            AppDialog.Info(this, "En datos tributarios todo está en «No cambiar».", Title);
            return;
        }

        var queued = new List<string>();
        if (request.SetAccount)
        {
            // Text for the confirmation, e.g. the account, its usage and the currency name.
            queued.Add($"la cuenta {accountCode} ({PartyProfileTexts.Usage(usage)}, {(CurrencyCombo.SelectedItem as LedgerCurrencyOption)?.Name})");
        }

        if (request.SetsTax)
        {
            queued.Add("los datos tributarios elegidos");
        }

        var confirm = AppDialog.Confirm(
            this,
            $"Se asignará {string.Join(" y ", queued)} a {_rows.Count} cliente(s) / proveedor(es). ¿Continuar?",
            Title);
        if (!confirm)
        {
            return;
        }

        // Set before the await, so Escape, close and repeated clicks are ignored until finally
        // resets it.
        _busy = true;
        ApplyButton.IsEnabled = false;
        CancelButton.IsEnabled = false;
        try
        {
            // A Progress created on the UI thread posts its reports back to that thread, so the
            // handler can set StatusText directly.
            var progress = new Progress<string>(text => StatusText.Text = text);
            var result = await _viewModel.ApplyBulkAsync(request, progress);

            // Example: 5 accounts, 2 skipped, 0 profiles and one error give "Listo: 5 cuenta(s)
            // asignada(s), 2 ya la tenían, 0 dato(s) tributario(s) guardado(s). 1 con error
            // (abajo)."
            StatusText.Text =
                $"Listo: {result.Accounts} cuenta(s) asignada(s)" +
                (result.AccountsSkipped > 0 ? $", {result.AccountsSkipped} ya la tenían" : string.Empty) +
                $", {result.Profiles} dato(s) tributario(s) guardado(s)" +
                (result.Errors.Count > 0 ? $". {result.Errors.Count} con error (abajo)." : ".");

            if (result.Errors.Count > 0)
            {
                ErrorsBox.Text = string.Join(Environment.NewLine, result.Errors);
                ErrorsBox.Visibility = Visibility.Visible;
            }
        }
        catch (Exception ex)
        {
            // The failure is logged and shown in the status line; the window stays open and the
            // buttons come back through finally.
            Serilog.Log.Error(ex, "Masivo de clientes/proveedores: error");
            StatusText.Text = $"No se pudo completar: {ex.Message}";
        }
        finally
        {
            _busy = false;
            ApplyButton.IsEnabled = true;
            CancelButton.IsEnabled = true;
        }
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove requires the left button to be held down, hence the check.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Same busy guard as Escape, so the window cannot close mid-run.
        if (!_busy)
        {
            Close();
        }
    }
}
