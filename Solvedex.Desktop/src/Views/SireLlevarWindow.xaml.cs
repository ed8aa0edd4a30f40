using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Solvedex.Application.Sunat;
using Solvedex.Desktop.ViewModels;
using Microsoft.Win32;
using Serilog;

namespace Solvedex.Desktop.Views;

// “Llevar a FENRINO”: grilla revisable con el asiento ya armado para CADA
// comprobante del período. El usuario elige cuáles, los revisa y, al final, los
// graba en FENRINO.
public partial class SireLlevarWindow : Window
{
    // Tras guardar lo elegido al cerrar, el segundo cierre ya no se detiene.
    private bool _closeConfirmed;

    public SireLlevarWindow(SireLlevarViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        // Los encabezados del lado del tercero y de la cuenta los da el modelo
        // según sea compras o ventas.
        CounterpartColumn.Header = viewModel.CounterpartHeader;
        AccountColumn.Header = viewModel.AccountHeader;
        // «Pago (Bancos)» o «Cobranza (Bancos)»: solo se ve si Bancos está habilitado.
        PagoColumn.Header = viewModel.IsVentas ? "Cobranza (Bancos)" : "Pago (Bancos)";
        PagoColumn.Visibility = viewModel.BancosHabilitado ? Visibility.Visible : Visibility.Collapsed;
        // Columna «Gasto»: solo se muestra donde se puede llevar por ítems.
        GastoColumn.Visibility = viewModel.CanUsePorItems ? Visibility.Visible : Visibility.Collapsed;
        // La etiqueta sigue al lado de la operación: en compras es el GASTO y en
        // ventas el INGRESO.
        GastoColumn.Header = viewModel.IsVentas ? "Ingreso" : "Gasto";

        // La ventana se ajusta al espacio útil del monitor y se centra en él.
        var workArea = System.Windows.SystemParameters.WorkArea;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Width is 92% of the work area, capped at 1500 and never below MinWidth. Example: a
        // 1920-wide work area gives min(1500, 1766.4) = 1500.
        Width = Math.Max(MinWidth, Math.Min(1500, workArea.Width * 0.92));
        Height = Math.Max(MinHeight, workArea.Height * 0.88);
        // Centred by hand because Manual start location ignores the owner; Left/Top are offsets
        // from the work area's origin, not from zero.
        Left = workArea.Left + (workArea.Width - Width) / 2;
        Top = workArea.Top + (workArea.Height - Height) / 2;

        viewModel.WriteRequested += OnWriteRequested;
        viewModel.ItemsRequested += OnItemsRequested;
        viewModel.PreviewRequested += OnPreviewRequested;
        viewModel.VoucherDetailRequested += OnVoucherDetailRequested;
        Loaded += async (_, _) =>
        {
            // Una pasada al despachador antes de cargar, para que la ventana se
            // pinte antes de la primera consulta.
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
            await viewModel.LoadCommand.ExecuteAsync(null);
        };
        Closing += Window_Closing;
        // Unsubscribing on close drops the view model's references to this window, so a view model
        // that outlives it does not keep calling handlers on a closed window.
        Closed += (_, _) =>
        {
            viewModel.WriteRequested -= OnWriteRequested;
            viewModel.ItemsRequested -= OnItemsRequested;
            viewModel.PreviewRequested -= OnPreviewRequested;
            viewModel.VoucherDetailRequested -= OnVoucherDetailRequested;
        };
    }

    private SireLlevarViewModel ViewModel => (SireLlevarViewModel)DataContext;

    /// <summary>
    /// async void: the await comes after e.Cancel is set, because the Closing event only reads
    /// Cancel synchronously.
    /// </summary>
    private async void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (_closeConfirmed) return;
        if (ViewModel.IsBusy)
        {
            e.Cancel = true;   // no se cierra a media escritura
            return;
        }

        // Si el usuario eligió o editó comprobantes sin grabarlos en FENRINO, NO se
        // pierde la selección: se guarda al cerrar y luego se cierra.
        if (ViewModel.Items.Any(i => i.Dirty))
        {
            e.Cancel = true;
            // A failed save is logged and shown; the window only closes if the user accepts
            // losing the choices from this session.
            try { await ViewModel.SaveChoicesAsync(); }
            catch (Exception ex)
            {
                Log.Warning(ex, "SIRE: no se pudo guardar lo elegido en «Llevar a FENRINO»");
                if (!AppDialog.Confirm(this,
                    "No se pudo guardar lo elegido: " + ex.Message + Environment.NewLine + Environment.NewLine +
                    "Si cierras ahora, se perderá la selección. ¿Cerrar de todos modos?",
                    "Llevar a FENRINO"))
                    return;
            }
            // Must be set before closing again, otherwise the second Closing would see Dirty rows
            // and loop.
            _closeConfirmed = true;
            Dispatcher.BeginInvoke(Close);
        }
    }

    private void OnItemsRequested(SireLlevarItem item)
    {
        try
        {
            var viewModel = new SireItemsViewModel(ViewModel, item);
            var dialog = new SireItemsWindow(viewModel)
            {
                Owner = this
            };
            dialog.ShowDialog();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SIRE: no se pudo abrir la ventana de ítems de {Doc}", item.Documento);
            AppDialog.Warning(this, "No se pudieron mostrar los ítems: " + ex.Message, "Ítems del comprobante");
        }
    }

    // Vista previa del asiento armado: no escribe nada.
    private void OnPreviewRequested(SireAsientoPreview preview)
    {
        try
        {
            var dialog = new SireAsientoPreviewWindow(preview) { Owner = this };
            dialog.ShowDialog();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SIRE: no se pudo abrir la vista previa del asiento");
            AppDialog.Warning(this, "No se pudo mostrar la vista previa del asiento: " + ex.Message, "Ver asiento");
        }
    }

    // Abre el voucher de FENRINO del asiento de esta fila para verificar que sí
    // quedó ahí.
    private void OnVoucherDetailRequested(FenrinoVoucherDetailViewModel detail)
    {
        try
        {
            var dialog = new FenrinoVoucherDetailWindow(detail) { Owner = this };
            dialog.ShowDialog();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SIRE: no se pudo abrir el voucher {Origen}-{Vou} de FENRINO", detail.Origen, detail.Vou);
            AppDialog.Warning(this, "No se pudo leer el voucher de FENRINO: " + ex.Message, "Ver en FENRINO");
        }
    }

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        await ExportAsync(false);
    }

    private async void ExportSire_Click(object sender, RoutedEventArgs e)
    {
        await ExportAsync(true);
    }

    private async Task ExportAsync(bool formatoSire)
    {
        var dialog = new SaveFileDialog
        {
            Title = formatoSire ? "Formato «Sire» de FENRINO" : "Excel de importación de FENRINO",
            Filter = "Libro de Excel (*.xlsx)|*.xlsx",
            FileName = formatoSire ? ViewModel.SuggestedSireFormatFileName : ViewModel.SuggestedExportFileName,
        };
        if (dialog.ShowDialog(this) != true) return;

        // False means the export did not produce a file (the view model reports why), so nothing
        // is opened.
        if (!await ViewModel.ExportAsync(dialog.FileName, formatoSire)) return;

        // Lo abre — un fallo al abrir no debería ocultar que el archivo SÍ se guardó.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialog.FileName) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Warning(ex, "SIRE: no se pudo abrir {Path}", dialog.FileName); }
    }

    private async void OnWriteRequested()
    {
        // Avisa ANTES de mostrar el resumen de escritura: una línea sin cuenta
        // asignada NO se graba, y se listan las que faltan (documento y nombre).
        var missing = ViewModel.Items
            .Where(i => i.Include && !i.IsWritten && !i.PorItems && i.Cuenta.Trim().Length == 0)
            .ToList();
        if (missing.Count > 0)
        {
            // At most 8 names are listed so the dialog stays readable. Example: 11 missing shows 8
            // lines plus "… y 3 más".
            var lines = string.Join(Environment.NewLine, missing.Take(8).Select(i =>
                "•  " + i.Documento + "  " + i.Row.RazonSocial));
            var more = missing.Count > 8 ? $"{Environment.NewLine}•  … y {missing.Count - 8} más" : string.Empty;
            // Counts the included rows that are ready to write, used to tell the user whether
            // anything will still be written.
            var others = ViewModel.Items.Count(i => i.Include && i.IsReady);
            AppDialog.Warning(this,
                $"{missing.Count} comprobante(s) no tienen cuenta contable y NO se grabarán:{Environment.NewLine}{Environment.NewLine}{lines}{more}" +
                $"{Environment.NewLine}{Environment.NewLine}Escribe la cuenta en la fila, o regístrala en Clientes y Proveedores (Cuentas contables) " +
                "o en Apariencia → Cuentas predeterminadas." +
                (others > 0 ? $"{Environment.NewLine}{Environment.NewLine}A continuación se graban los otros {others}." : string.Empty),
                "Falta la cuenta contable");
            if (others == 0) return;   // todos pidieron cuenta: no hay nada que grabar
        }

        var plan = await ViewModel.PrepareWriteAsync();
        // Null means there is nothing to write, or preparation was stopped; the view model is
        // expected to have told the user.
        if (plan is null) return;

        if (!AppDialog.Confirm(this, plan.ConfirmMessage, "Grabar en FENRINO")) return;

        // Si FENRINO está abierto en otra parte, se ofrece grabar igual.
        var forceIfOpen = false;
        if (plan.OpenElsewhere.Count > 0)
        {
            var apodos = string.Join(", ", plan.OpenElsewhere);
            if (!AppDialog.Confirm(this,
                $"FENRINO está abierto en: {apodos}.{Environment.NewLine}{Environment.NewLine}" +
                "Es más seguro cerrarlo antes de grabar. ¿Grabar igual?",
                "FENRINO está abierto"))
                return;
            // Only set after an explicit yes, and only when FENRINO was reported open somewhere.
            forceIfOpen = true;
        }

        await ViewModel.WriteAsync(plan, forceIfOpen);
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape closes the whole window, even with unsaved choices; Window_Closing saves them
        // first.
        if (e.Key != Key.Escape)
            return;
        Close();
        e.Handled = true;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }
}
