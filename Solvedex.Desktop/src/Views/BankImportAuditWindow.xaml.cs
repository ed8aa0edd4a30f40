using System.Windows;
using Solvedex.Application.Banking;

namespace Solvedex.Desktop.Views;

/// <summary>
/// Auditoría de una importación: las líneas del archivo que ya estaban en Solvedex, con su estado.
/// Desde aquí se reemplazan con los datos del archivo las que se pueden, o se pide ir a la Cola de
/// Integración.
/// </summary>
public partial class BankImportAuditWindow : Window
{
    private readonly Func<IReadOnlyList<BankImportAuditItem>, Task<ReplaceExistingMovementsResult>> _replace;

    /// <summary>True cuando el usuario pidió abrir la Cola de Integración al cerrar.</summary>
    public bool OpenIntegrationOutboxRequested { get; private set; }

    public BankImportAuditWindow(
        ImportStatementResult result,
        Func<IReadOnlyList<BankImportAuditItem>, Task<ReplaceExistingMovementsResult>> replace,
        Window? owner)
    {
        InitializeComponent();
        _replace = replace;
        Owner = owner;
        SummaryText.Text = $"{result.Message}{Environment.NewLine}" +
                           $"{result.AlreadyInSolvedex.Count} línea(s) de {result.FileName} ya estaban registradas en Solvedex.";
        ItemsGrid.ItemsSource = result.AlreadyInSolvedex;
    }

    private async void Replace_Click(object sender, RoutedEventArgs e)
    {
        // Only the selected lines that Solvedex allows to replace are sent.
        var items = ItemsGrid.SelectedItems.Cast<BankImportAuditItem>().Where(i => i.CanReplace).ToList();
        if (items.Count == 0)
        {
            StatusText.Text = "Selecciona líneas que se puedan reemplazar.";
            return;
        }
        if (!AppDialog.Confirm(this, $"¿Reemplazar {items.Count} movimiento(s) registrados con los datos del archivo?", "Reemplazar movimientos"))
            return;

        ReplaceButton.IsEnabled = false;
        try
        {
            var outcome = await _replace(items);
            StatusText.Text = $"{outcome.Replaced} reemplazado(s)."
                + (outcome.Skipped.Count > 0 ? " No se tocaron: " + string.Join("; ", outcome.Skipped) : string.Empty);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Auditoría de importación: no se pudieron reemplazar los movimientos");
            StatusText.Text = "No se pudieron reemplazar los movimientos: " + ex.Message;
        }
        finally
        {
            ReplaceButton.IsEnabled = true;
        }
    }

    private void OpenOutbox_Click(object sender, RoutedEventArgs e)
    {
        OpenIntegrationOutboxRequested = true;
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
