using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Solvedex.Application.Sunat;
using Solvedex.Desktop.ViewModels;
using Serilog;

namespace Solvedex.Desktop.Views;

/// <summary>
/// Rellena en bloque los datos de un lote de recibos por honorarios: la cuenta de gasto, el presupuesto y el pago con
/// caja. Marcar la casilla de un campo lo pone en lo que haya en el panel; dejarla sin marcar no le cambia nada.
/// Cierra con <see cref="HonorarioDatosWindow.Saved"/> en verdadero cuando guardó.
/// </summary>
public partial class HonorarioDatosWindow : Window
{
    private readonly SunatHonorariosViewModel _viewModel;
    private readonly IReadOnlyList<HonorarioComparisonRow> _rows;
    private readonly decimal _totalNeto;
    private readonly ObservableCollection<SirePartyAccountsWindow.CajaLineaEdit> _cajaLineas = [];
    private IReadOnlyList<CatalogOption> _cajas = [];
    private bool _hadPago;
    private bool _busy;

    public bool Saved { get; private set; }

    public HonorarioDatosWindow(SunatHonorariosViewModel viewModel, IReadOnlyList<HonorarioComparisonRow> rows)
    {
        InitializeComponent();
        // La ventana no debe pasarse del área de trabajo, para que los botones queden a la vista.
        Height = Math.Min(Height, SystemParameters.WorkArea.Height - 24);
        Width = Math.Min(Width, SystemParameters.WorkArea.Width - 24);
        _viewModel = viewModel;
        _rows = rows;
        _totalNeto = SunatHonorariosViewModel.TotalNetoPago(rows);
        // Escape closes the window without applying, except while a save is running.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && !_busy)
            {
                e.Handled = true;
                Close();
            }
        };

        // Encabezado: cuántos son y, si es uno solo, de quién es.
        int prestadores = rows.Select(r => r.Ruc.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        TitleText.Text = $"Datos de {rows.Count} recibo{(rows.Count == 1 ? string.Empty : "s")}";
        SubtitleText.Text = rows.Count == 1
            ? $"{rows[0].Recibo} · {rows[0].Nombre.Trim()} · neto S/ {_totalNeto:N2}"
            : $"{prestadores} prestador(es) · neto S/ {_totalNeto:N2}. Lo que dejes sin marcar o vacío no cambia.";

        // El desglose de caja arranca con una línea por el neto del lote; si todos los recibos comparten el mismo
        // pago se marca «Pagos con cajas» con lo que hay.
        CajaLinesList.ItemsSource = _cajaLineas;
        List<string?> grupos = rows.Select(r => r.PagoCaja?.Grupo).Distinct().ToList();
        // Prefilling needs every row to share the same non-null group. A row with no payment adds
        // null as its own group, so a mix of paid and unpaid rows prefills nothing.
        SirePagoCaja? pagoActual = grupos.Count == 1 && grupos[0] is not null ? rows[0].PagoCaja : null;
        // This is true if any row has a payment, even when the group is mixed. Leaving the box
        // unchecked then removes those payments on save.
        _hadPago = rows.Any(r => r.PagoCaja is not null);
        if (pagoActual is not null)
        {
            ChkCaja.IsChecked = true;
            CajaPanel.IsEnabled = true;
            foreach (SirePagoCajaLinea l in pagoActual.Lineas)
            {
                AddCajaLine(l.Cuenta, l.Importe);
            }
        }
        else
        {
            AddCajaLine(string.Empty, _totalNeto);
        }

        UpdateCajaTotal();

        Loaded += async (_, _) =>
        {
            try
            {
                StatusText.Text = "Leyendo el plan de cuentas y los catálogos de FENRINO…";
                HonorarioDatosOptions opts = await _viewModel.LoadDatosOptionsAsync();
                CuentaPicker.Options = opts.Cuentas;
                CostCenterPicker.Options = opts.CentrosCosto;
                PresupuestoPicker.Options = opts.Presupuestos;
                PresupuestoSection.Visibility = opts.Presupuestos.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

                _cajas = opts.Cajas;
                foreach (SirePartyAccountsWindow.CajaLineaEdit l in _cajaLineas)
                {
                    l.Opciones = opts.Cajas;
                }

                OrigenCombo.ItemsSource = opts.Origenes;
                // The origin comes from the first row that has one. If that code is not in the
                // catalog, the first origin whose description contains "CAJA" is used instead.
                var origen = rows.Select(r => r.PagoCaja?.Origen).FirstOrDefault(o => !string.IsNullOrEmpty(o));
                OrigenCombo.SelectedItem = opts.Origenes.FirstOrDefault(o => o.Code == origen)
                                           ?? opts.Origenes.FirstOrDefault(o =>
                                               o.Description.Contains("CAJA", StringComparison.OrdinalIgnoreCase));

                // La cuenta de gasto y el centro de costo solo se precargan cuando todas las filas
                // comparten uno.
                var cuentas = rows.Select(r => r.Cuenta.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (cuentas.Count == 1 && cuentas[0].Length > 0)
                {
                    CuentaPicker.SetCode(cuentas[0]);
                }

                var costos = rows.Select(r => r.CentroCosto.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (costos.Count == 1 && costos[0].Length > 0)
                {
                    CostCenterPicker.SetCode(costos[0]);
                }

                StatusText.Text = string.Empty;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Honorarios: no se pudieron cargar los catálogos de «Datos»");
                StatusText.Text = "No se pudieron leer los catálogos: " + ex.Message;
            }
        };
    }

    private void ChkCuenta_Click(object sender, RoutedEventArgs e)
        => CuentaPanel.IsEnabled = ChkCuenta.IsChecked == true;

    private void ChkCaja_Click(object sender, RoutedEventArgs e)
        => CajaPanel.IsEnabled = ChkCaja.IsChecked == true;

    private void AddCajaLine(string cuenta, decimal importe)
    {
        // Lines built in the constructor get an empty account list here, because _cajas is filled
        // only in Loaded. Loaded then assigns the options to the lines that already exist.
        var line = new SirePartyAccountsWindow.CajaLineaEdit(_cajas)
        {
            Cuenta = cuenta,
            ImporteText = importe > decimal.Zero ? importe.ToString("0.00", CultureInfo.InvariantCulture) : string.Empty
        };
        line.PropertyChanged += (_, _) => UpdateCajaTotal();
        _cajaLineas.Add(line);
    }

    private void AddCajaLine_Click(object sender, RoutedEventArgs e)
    {
        // The new line proposes what is still missing. With a net of 500.00 and lines summing
        // 320.00, it starts at 180.00. If the lines already reach or pass the net, it starts
        // empty.
        decimal falta = _totalNeto - _cajaLineas.Sum(l => l.Importe ?? decimal.Zero);
        AddCajaLine(string.Empty, falta > decimal.Zero ? falta : decimal.Zero);
        UpdateCajaTotal();
    }

    private void RemoveCajaLine_Click(object sender, RoutedEventArgs e)
    {
        // The last line is never removed, so the breakdown always has at least one line to edit.
        if (sender is FrameworkElement { Tag: SirePartyAccountsWindow.CajaLineaEdit l } && _cajaLineas.Count > 1)
        {
            _cajaLineas.Remove(l);
        }

        UpdateCajaTotal();
    }

    private void UpdateCajaTotal()
    {
        decimal total = _cajaLineas.Sum(l => l.Importe ?? decimal.Zero);
        // El neto es un número exacto, no se le pide al contador que lo redondee o le falta.
        bool cuadra = Math.Abs(total - _totalNeto) <= 0.005m;
        CajaTotalText.Text = $@"Desglose S/ {total:N2} · Neto de {_rows.Count} recibo(s) S/ {_totalNeto:N2}";
        CajaBalance.Show(CajaBalanceBorder, CajaBalanceTitle, cuadra, _totalNeto - total, "S/");
    }

    /// <summary>El desglose de caja debe ser consistente antes de guardarlo en los recibos.</summary>
    private string? ValidateCaja()
    {
        // A single dollar row blocks the whole batch, because the payment is always built in
        // soles.
        if (_rows.Any(r => SireComparer.NormalizeCurrency(r.MonedaSunat) == "USD"))
        {
            return "Pagos con cajas: hay recibos en dólares; el pago con caja es solo en soles.";
        }

        if (OrigenCombo.SelectedItem is not CatalogOption)
        {
            return "Pagos con cajas: elige el origen.";
        }

        if (_cajaLineas.Any(l => l.Cuenta.Trim().Length == 0))
        {
            return "Pagos con cajas: elige la cuenta de caja de cada línea.";
        }

        // The "is not >" pattern also catches a null amount, meaning text that did not parse, as
        // well as zero or negative amounts.
        if (_cajaLineas.Any(l => l.Importe is not > decimal.Zero))
        {
            return "Pagos con cajas: escribe el importe de cada línea.";
        }

        // El neto de cada recibo es un número exacto, no se le pide al contador que lo redondee o le falta.
        decimal suma = _cajaLineas.Sum(l => l.Importe ?? decimal.Zero);
        return Math.Abs(suma - _totalNeto) > 0.005m
            ? $@"Pagos con cajas: el desglose suma {suma:N2} y el neto de los {_rows.Count} recibo(s) es {_totalNeto:N2}. Deben ser iguales."
            : null;
    }

    private async void ApplyButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        string? cuenta = null;
        string? costo = null;
        if (ChkCuenta.IsChecked == true)
        {
            cuenta = CuentaPicker.Code.Trim();
            if (cuenta.Length == 0)
            {
                AppDialog.Info(this, "Elige la cuenta de gasto (o desmarca «Cuenta de gasto»).", Title);
                return;
            }

            // The cost center is read only when the account is checked. It may be an empty string,
            // and that empty string is still sent in the request.
            costo = CostCenterPicker.Code.Trim();
        }

        // When the catalog has no budgets the section is hidden, and whatever the picker holds is
        // ignored.
        string codePres = PresupuestoSection.Visibility == Visibility.Visible ? PresupuestoPicker.Code.Trim() : string.Empty;
        string? presupuesto = codePres.Length > 0 ? codePres : null;

        SirePagoCaja? caja = null;
        bool quitarCaja = false;
        if (ChkCaja.IsChecked == true)
        {
            string? error = ValidateCaja();
            if (error is not null)
            {
                AppDialog.Info(this, error, Title);
                return;
            }

            // The currency is fixed to PEN, which is only sound because ValidateCaja has already
            // rejected any USD row.
            caja = new SirePagoCaja(string.Empty,
                ((CatalogOption)OrigenCombo.SelectedItem).Code,
                "PEN",
                [.. _cajaLineas.Select(l => new SirePagoCajaLinea(l.Cuenta.Trim(), decimal.Round(l.Importe!.Value, 2)))]);
        }
        else if (_hadPago) // está desmarcada y ya había pagos: dejarla así significa quitarlos
        {
            quitarCaja = true;
        }

        // Reaching this point with nothing to set and nothing to remove would save a request that
        // changes nothing.
        if (cuenta is null && presupuesto is null && caja is null && !quitarCaja)
        {
            AppDialog.Info(this, "Marca la cuenta, elige el presupuesto o el pago con caja.", Title);
            return;
        }

        // Antes de tocar nada se nombra exactamente lo que va a pasar y a cuántos recibos.
        var descripcion = new List<string>();
        if (cuenta is not null)
        {
            descripcion.Add("cuenta de gasto " + cuenta + (costo is { Length: > 0 } ? " (C. costo " + costo + ")" : string.Empty)
                            + (ChkFicha.IsChecked == true ? ", también en la ficha de cada prestador" : string.Empty));
        }

        if (presupuesto is not null)
        {
            descripcion.Add("presupuesto " + presupuesto);
        }

        if (caja is not null)
        {
            descripcion.Add($"pago con caja por S/ {caja.Total:N2} en el origen {caja.Origen} ({string.Join(", ", caja.Lineas.Select(l => l.Cuenta))})");
        }

        if (quitarCaja)
        {
            descripcion.Add("sin pago con caja");
        }

        if (!AppDialog.Confirm(this, $"En {_rows.Count} recibo(s): {string.Join("; ", descripcion)}.\n\n¿Continuar?", Title))
        {
            return;
        }

        // While _busy is set, Escape, the close button and a second Apply click are all ignored
        // until the save finishes.
        _busy = true;
        ApplyButton.IsEnabled = false;
        CancelButton.IsEnabled = false;
        try
        {
            StatusText.Text = "Guardando…";
            await _viewModel.ApplyDatosAsync(_rows, new HonorarioDatosRequest(cuenta, costo, ChkFicha.IsChecked == true, presupuesto, caja, quitarCaja));
            Saved = true;
            DialogResult = true;
        }
        catch (InvalidOperationException ex)
        {
            StatusText.Text = ex.Message;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Honorarios: no se pudo guardar «Datos»");
            StatusText.Text = "No se pudo guardar: " + ex.Message;
        }
        finally
        {
            // This runs after a failed save too, so the buttons come back and the user can retry
            // or cancel.
            _busy = false;
            ApplyButton.IsEnabled = true;
            CancelButton.IsEnabled = true;
        }
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_busy)
        {
            Close();
        }
    }
}
