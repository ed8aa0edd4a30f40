using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Solvedex.Application.Utilities.Updates;
using Solvedex.Desktop.ViewModels;

namespace Solvedex.Desktop.Views;

/// <summary>Trabajos · Actualización FENRINO. La previa se
/// autogenera de las columnas del resultado; el etiquetado y el formato de fecha y
/// número salen de los metadatos de la tabla de resultado (sin mapeo manual).</summary>
public partial class FenrinoUpdateView : UserControl
{
    public FenrinoUpdateView(FenrinoUpdateViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private FenrinoUpdateViewModel ViewModel => (FenrinoUpdateViewModel)DataContext;

    private async void FenrinoUpdateView_Loaded(object sender, RoutedEventArgs e)
        => await ViewModel.LoadCommand.ExecuteAsync(null);

    private async void Execute_Click(object sender, RoutedEventArgs e)
    {
        // Rechecked here because the click can arrive after the bound IsEnabled state has changed.
        if (!ViewModel.CanExecuteUpdate) return;
        if (!AppDialog.Confirm(this, ViewModel.ExecuteConfirmationMessage,
                "Aplicar actualización en FENRINO")) return;

        await ViewModel.ExecuteUpdateAsync();
    }

    private async void Undo_Click(object sender, RoutedEventArgs e)
    {
        // Each history row's button inherits its UpdateBatchSummary as DataContext; any other
        // sender is ignored.
        if ((sender as FrameworkElement)?.DataContext is not UpdateBatchSummary batch)
            return;

        var question = $"¿Deshacer la actualización del {batch.ExecutedAt:dd/MM/yyyy HH:mm}?\n\n" +
            $"{batch.Description}\n({batch.RowCount:N0} filas)\n\n" +
            "Las filas vuelven a su valor anterior. Las que alguien cambió después no se tocan.";
        if (!AppDialog.Confirm(this, question, "Deshacer actualización")) return;

        await ViewModel.UndoAsync(batch);
    }

    /// <summary>Etiqueta auto-generada con la metadata de la tabla y aplica formato
    /// según el tipo real de la columna (fecha, decimal, texto).</summary>
    private void PreviewGrid_AutoGeneratingColumn(object? sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        if (PreviewGrid.ItemsSource is DataView view
            && view.Table?.Columns[e.PropertyName] is { } dataColumn)
        {
            e.Column.Header = dataColumn.Caption;
        }

        if (e.Column is DataGridTextColumn text && text.Binding is Binding binding)
        {
            // Formats are chosen from the column's real CLR type, so a date stored as text keeps
            // its raw string.
            if (e.PropertyType == typeof(DateTime))
            {
                binding.StringFormat = "dd/MM/yyyy";
            }
            else if (e.PropertyType == typeof(decimal) || e.PropertyType == typeof(double)
                                                        || e.PropertyType == typeof(float))
            {
                // Shows at least two decimals and up to ten, so 1234.5 renders as "1,234.50" and
                // 0.123456 keeps all its digits.
                binding.StringFormat = "#,##0.00########";
                text.ElementStyle = new Style(typeof(TextBlock))
                {
                    Setters = { new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right) }
                };
            }
        }
    }
}
