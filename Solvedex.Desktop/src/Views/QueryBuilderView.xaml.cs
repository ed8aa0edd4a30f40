using System.Windows;
using Solvedex.Desktop.ViewModels;
using Microsoft.Win32;

namespace Solvedex.Desktop.Views;

/// <summary>Vista de consultas.</summary>
public partial class QueryBuilderView : System.Windows.Controls.UserControl
{
    public QueryBuilderView(QueryBuilderViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>
    /// Casts DataContext on every access, so the handlers throw if DataContext is ever replaced
    /// with another type.
    /// </summary>
    private QueryBuilderViewModel ViewModel => (QueryBuilderViewModel)DataContext;

    private async void QueryBuilderView_Loaded(object sender, RoutedEventArgs e)
    {
        // Awaited in sequence, so the AI state refresh only starts after loading finishes.
        await ViewModel.LoadCommand.ExecuteAsync(null);
        await ViewModel.RefreshAiStateAsync();
    }

    private async void AttachFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Adjuntar archivo para la consulta",
            Filter = "Excel, CSV o PDF (*.xlsx;*.xlsm;*.csv;*.txt;*.pdf)|*.xlsx;*.xlsm;*.csv;*.txt;*.pdf|Todos los archivos (*.*)|*.*"
        };
        // ShowDialog returns a bool?, and both false and null (cancelled) leave without touching
        // the view model.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        await ViewModel.AttachFileAsync(dialog.FileName);
    }

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Exportar consulta a Excel",
            Filter = "Libro de Excel (*.xlsx)|*.xlsx",
            FileName = ViewModel.SuggestedExportFileName
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        await ViewModel.ExportAsync(dialog.FileName);
    }

    private async void DeleteQuery_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel.SelectedSaved is null)
        {
            AppDialog.Info(this, "Elige primero la consulta guardada que quieres eliminar.", "Solvedex ERP");
            return;
        }

        // The name is read before the prompt so the message shows the query selected at click
        // time.
        var nombre = ViewModel.SelectedSaved.Name;
        if (!AppDialog.Confirm(this, $"¿Eliminar la consulta «{nombre}»?", "Solvedex ERP"))
        {
            return;
        }

        // No argument is passed, because the command works on SelectedSaved.
        await ViewModel.DeleteQueryCommand.ExecuteAsync(null);
    }

    private void ResultsGrid_AutoGeneratingColumn(object? sender, System.Windows.Controls.DataGridAutoGeneratingColumnEventArgs e)
    {
        // El caption de cada DataColumn es la cabecera que se muestra.
        if (ResultsGrid.ItemsSource is System.Data.DataView dataView
            && dataView.Table?.Columns[e.PropertyName] is { } column)
        {
            // The header is replaced only when the grid is bound to a DataView whose table has a
            // column with that property name.
            e.Column.Header = column.Caption;
        }

        // Formato por tipo real de columna: fechas e importes.
        if (e.Column is System.Windows.Controls.DataGridTextColumn textColumn
            && textColumn.Binding is System.Windows.Data.Binding binding)
        {
            if (e.PropertyType == typeof(System.DateTime))
            {
                binding.StringFormat = "dd/MM/yyyy";
            }
            else if (e.PropertyType == typeof(decimal) || e.PropertyType == typeof(double) || e.PropertyType == typeof(float))
            {
                // Two decimals with group separators, e.g. 1234.5 shows as 1,234.50 under en-US
                // formatting.
                binding.StringFormat = "N2";
                textColumn.ElementStyle = new System.Windows.Style(typeof(System.Windows.Controls.TextBlock))
                {
                    Setters = { new System.Windows.Setter(System.Windows.Controls.TextBlock.TextAlignmentProperty, System.Windows.TextAlignment.Right) }
                };
            }
        }
    }
}
