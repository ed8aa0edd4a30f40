using System.Windows;
using Solvedex.Desktop.ViewModels;
using Serilog;

namespace Solvedex.Desktop.Views;

/// <summary>
/// «Llevar a FENRINO» los recibos por honorarios: cada recibo con su asiento armado, revisable
/// y, al final, grabado en FENRINO.
/// </summary>
public partial class HonorarioLlevarWindow : Window
{
    private readonly HonorarioLlevarViewModel _viewModel;

    public HonorarioLlevarWindow(HonorarioLlevarViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        viewModel.PreviewRequested += OnPreviewRequested;
        viewModel.VoucherDetailRequested += OnVoucherDetailRequested;
        Loaded += async (_, _) => await viewModel.LoadCommand.ExecuteAsync(null);
        Closing += (_, e) => e.Cancel = viewModel.IsBusy; // no se cierra a media escritura
        Closed += (_, _) =>
        {
            viewModel.PreviewRequested -= OnPreviewRequested;
            viewModel.VoucherDetailRequested -= OnVoucherDetailRequested;
        };
    }

    private void OnPreviewRequested(SireAsientoPreview preview)
        => new SireAsientoPreviewWindow(preview) { Owner = this }.ShowDialog();

    private void OnVoucherDetailRequested(FenrinoVoucherDetailViewModel detail)
    {
        try
        {
            new FenrinoVoucherDetailWindow(detail) { Owner = this }.ShowDialog();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Honorarios: no se pudo abrir el voucher {Origen}-{Vou} de FENRINO", detail.Origen, detail.Vou);
            AppDialog.Warning(this, "No se pudo leer el voucher de FENRINO: " + ex.Message, "Ver en FENRINO");
        }
    }

    private void ApplyToMarked_Click(object sender, RoutedEventArgs e)
    {
        BulkCuentaPicker.CommitPending();
        _viewModel.ApplyToMarked(BulkCuentaPicker.Code, null);
    }

    private async void Grabar_Click(object sender, RoutedEventArgs e)
        => await ConfirmAndWriteAsync(this, await _viewModel.PrepareWriteAsync(), _viewModel.WriteAsync);

    /// <summary>
    /// Pide confirmar el plan de escritura y, si FENRINO está abierto en otra PC, si se graba igual.
    /// Null: no hay nada que grabar (el modelo ya lo dijo).
    /// </summary>
    internal static async Task ConfirmAndWriteAsync(Window owner, FenrinoSendPlan? plan, Func<FenrinoSendPlan, bool, Task> write)
    {
        if (plan is null || !AppDialog.Confirm(owner, plan.ConfirmMessage, "Grabar en FENRINO"))
            return;
        var forceIfOpen = false;
        if (plan.OpenElsewhere.Count > 0)
        {
            if (!AppDialog.Confirm(owner,
                    $"FENRINO está abierto en: {string.Join(", ", plan.OpenElsewhere)}.{Environment.NewLine}{Environment.NewLine}" +
                    "Es más seguro cerrarlo antes de grabar. ¿Grabar igual?",
                    "FENRINO está abierto"))
                return;
            forceIfOpen = true;
        }
        await write(plan, forceIfOpen);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
