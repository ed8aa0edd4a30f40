using System.Windows;
using System.Windows.Input;
using Solvedex.Application.Sunat;
using Solvedex.Desktop.ViewModels;

namespace Solvedex.Desktop.Views;

// Centro de costo de VARIAS filas del Registro de Comprobantes a la vez. La lista
// de la ventana muestra a cuáles se aplica.
public partial class SireCostCenterWindow : Window
{
    private readonly SunatSireViewModel _viewModel;
    private readonly IReadOnlyList<SireComparisonRow> _rows;
    private bool _busy;

    public SireCostCenterWindow(SunatSireViewModel viewModel, IReadOnlyList<SireComparisonRow> rows, Window owner)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _rows = rows;
        if (owner is not null) Owner = owner;

        var workArea = System.Windows.SystemParameters.WorkArea;
        // Clamps the window to the monitor's work area minus a 40-pixel margin, but never below
        // MinHeight/MinWidth. Example: a 900-high window on a 700-high work area becomes 660,
        // unless MinHeight is larger.
        Height = Math.Min(Height, Math.Max(MinHeight, workArea.Height - 40));
        Width = Math.Min(Width, Math.Max(MinWidth, workArea.Width - 40));

        // Escape closes the window without applying, but not while saving; otherwise
        // the window would close in the middle of ApplyAsync.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && !_busy) { e.Handled = true; Close(); }
        };

        // El centro de costo cuelga de la CUENTA: sin cuenta la fila no se puede
        // llevar, y aplicarle uno haría que el usuario crea que ya quedó listo.
        var sinCuenta = rows.Count(r => r.CuentaEdit.Trim().Length == 0);
        // The count covers every selected row, including those without an account that will not be
        // changed.
        TitleText.Text = rows.Count == 1
            ? "Centro de costo de 1 comprobante"
            : $"Centro de costo de {rows.Count} comprobantes";
        SubtitleText.Text = "Es el C. costo que irá en la línea del "
            + (viewModel.IsVentas ? "ingreso" : "gasto") + " al llevarlos a FENRINO. "
            + "Reemplaza el que tengan."
            + (sinCuenta > 0 ? $" {sinCuenta} sin cuenta contable no se cambiarán (asígnales primero la cuenta)." : string.Empty);
        WhoTitle.Text = $"SE APLICA A ({rows.Count})";
        WhoList.ItemsSource = rows;
        ApplyText.Text = rows.Count == 1 ? "Aplicar al comprobante" : $"Aplicar a los {rows.Count}";

        // A null catalogue is treated as empty so the picker always gets a list and the "no
        // catalogue" notice can appear.
        var options = viewModel.GridCostCenterOptions ?? Array.Empty<CatalogOption>();
        CostCenterPicker.Options = options;
        CostCenterPicker.Placeholder = "Buscar centro de costo…";
        NoCatalogText.Visibility = options.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Si todas las filas ya tienen el MISMO C. costo, se precarga: se ve cuál
        // hay y, sin cambiar nada, queda igual.
        var actuales = rows.Select(r => r.CentroCostoEdit.Trim()).Distinct().ToList();
        // If the rows differ, or all are blank, nothing is preloaded and the user must choose.
        if (actuales.Count == 1 && actuales[0].Length > 0) CostCenterPicker.SetCode(actuales[0]);

        Loaded += (_, _) => CostCenterPicker.Focus();
    }

    private async void ApplyButton_Click(object sender, RoutedEventArgs e)
    {
        var code = CostCenterPicker.Code.Trim();
        // An empty code here would mean removing the cost centre; that path is only reached
        // through the Clear button after confirmation.
        if (code.Length == 0)
        {
            AppDialog.Info(this, "Elige el centro de costo (o usa «Quitar el C. costo»).", Title);
            return;
        }
        await ApplyAsync(code);
    }

    private async void ClearButton_Click(object sender, RoutedEventArgs e)
    {
        if (!AppDialog.Confirm(this, $"¿Quitar el centro de costo de {_rows.Count} comprobante(s)?", Title))
            return;
        await ApplyAsync(string.Empty);
    }

    /// <summary>
    /// The window closes only on success; on any failure it stays open so the user can retry with
    /// the same rows.
    /// </summary>
    private async Task ApplyAsync(string code)
    {
        SetBusy(true);
        try
        {
            var message = await _viewModel.ApplyCostCenterAsync(_rows, code);
            StatusText.Text = message;
            // Las filas cambiaron: se refresca la lista.
            WhoList.Items.Refresh();
            AppDialog.Info(this, message, Title);
            Close();
        }
        catch (InvalidOperationException ex)
        {
            // Mensaje para el usuario: se muestra tal cual.
            StatusText.Text = ex.Message;
            AppDialog.Warning(this, ex.Message, Title);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "SIRE: no se pudo poner el centro de costo a varios");
            StatusText.Text = "No se pudo guardar: " + ex.Message;
            AppDialog.Warning(this, "No se pudo guardar: " + ex.Message, Title);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Cancel is disabled too, and _busy also blocks Enter and the close button, so the window
    /// cannot be closed during a save.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        ApplyButton.IsEnabled = ClearButton.IsEnabled = CancelButton.IsEnabled = !busy;
        if (busy) StatusText.Text = "Guardando…";
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_busy) Close();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
