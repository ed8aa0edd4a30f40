using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Solvedex.Application.Reports;
using Solvedex.Desktop.Services;
using Solvedex.Desktop.ViewModels;

namespace Solvedex.Desktop.Views;

/// <summary>Vista de Reportes: parámetros de la plantilla + resultado en rejilla + exportar PDF/Excel/CSV.</summary>
public partial class ReportesView : System.Windows.Controls.UserControl
{
    private readonly ReportesViewModel _viewModel;
    private readonly IServiceProvider _services;
    /// <summary>
    /// Caches embedded screens by key with ordinal comparison, so each screen is built once and
    /// keeps its state when shown again.
    /// </summary>
    private readonly Dictionary<string, System.Windows.FrameworkElement> _embedded = new(StringComparer.Ordinal);

    /// <summary>Cultura de Perú para los números y fechas mostrados en la rejilla.</summary>
    private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-PE");

    public ReportesView(ReportesViewModel viewModel, HomeDashboardView dashboard, IServiceProvider services)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _services = services;
        DataContext = viewModel;
        PanelHost.Content = dashboard;
        // View model requests swap the embedded area through ShowEmbeddedScreen.
        viewModel.EmbeddedScreenRequested += ShowEmbeddedScreen;
    }

    /// <summary>Muestra una pantalla integrada debajo de los parámetros (se crea una vez y queda conservada).</summary>
    private void ShowEmbeddedScreen(string key)
    {
        if (_embedded.TryGetValue(key, out var view))
        {
            EmbeddedHost.Content = view;
            return;
        }

        // "sunat-detracciones" is resolved from the container, and "sire-cierre" is built with a
        // scope factory. An unknown key gives null: the current content stays and nothing is
        // cached.
        view = key switch
        {
            "sunat-detracciones" => _services.GetRequiredService<SunatDetraccionesView>(),
            "sire-cierre" => new SireCierreView(_services.GetRequiredService<IServiceScopeFactory>()),
            _ => null,
        };
        if (view is null)
        {
            return;
        }

        _embedded[key] = view;
        EmbeddedHost.Content = view;
    }

    private void ReportesView_Loaded(object sender, RoutedEventArgs e) => _viewModel.Refresh();

    /// <summary>Columnas de la rejilla con encabezado amigable y enlace al dato formateado: los importes y porcentajes a la derecha, lo demás se respeta al filtrar y ordenar.</summary>
    private void ResultGrid_AutoGeneratingColumn(object? sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        var result = _viewModel.Result;
        // Only properties named "c" followed by digits are handled, so "c3" maps to
        // result.Columns[3]. Names like "Id" or "cx", or an index past the last column, keep the
        // default generated column. NumberStyles.None rejects signs and spaces.
        if (result is null
            || !e.PropertyName.StartsWith('c')
            || !int.TryParse(e.PropertyName[1..], NumberStyles.None, CultureInfo.InvariantCulture, out var index)
            || index >= result.Columns.Count)
        {
            return;
        }

        var source = result.Columns[index];
        e.Column.Header = source.Header;
        e.Column.SortMemberPath = e.PropertyName;   // ordena por el valor real (numero / fecha / texto)
        // Only text columns with a Binding get formatting; other column types keep just the header
        // and sort path.
        if (e.Column is not DataGridTextColumn column || column.Binding is not Binding binding)
        {
            return;
        }

        // Formats numbers and dates with the es-PE culture regardless of the machine's culture.
        binding.ConverterCulture = Es;
        var isNumeric = source.Kind is ReportColumnKind.Integer or ReportColumnKind.Decimal or ReportColumnKind.Ratio;
        // Ratio values are fractions, so 0.125 shows as 12.5 percent with one decimal. Decimal
        // shows two decimals and Integer none, both with group separators.
        binding.StringFormat = source.Kind switch
        {
            ReportColumnKind.Decimal => "N2",
            ReportColumnKind.Integer => "N0",
            ReportColumnKind.Ratio => "P1",
            ReportColumnKind.Date => "dd/MM/yyyy",
            ReportColumnKind.DateTime => "dd/MM/yyyy HH:mm",
            _ => null,
        };
        if (isNumeric)
        {
            // Numeric columns are right-aligned with 6 units of right padding and a minimum width
            // of 90; the return skips the text rule below.
            column.ElementStyle = new Style(typeof(TextBlock))
            {
                Setters = { new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right), new Setter(TextBlock.PaddingProperty, new Thickness(0, 0, 6, 0)) },
            };
            column.MinWidth = 90;
            return;
        }

        // Texto: el ancho se ajusta al contenido (auto) hasta un tope sensato, con puntos suspensivos si se corta — sin quedarnos enanos.
        if (source.Kind == ReportColumnKind.String)
        {
            column.ElementStyle = new Style(typeof(TextBlock))
            {
                Setters = { new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis) },
            };
            // Only String columns are capped at 420 and trimmed with an ellipsis; other kinds such
            // as dates keep the default width.
            column.MaxWidth = 420;
        }
    }

    /// <summary>Nombre base de los archivos: el título del reporte y la fecha (se quitan los caracteres inválidos).</summary>
    private string FileBaseName()
    {
        // Drops every invalid file-name character from the title, or uses "Reporte" when there is
        // no result. For example, "Ventas A/B" becomes "Ventas AB", followed by a space and
        // today's date as yyyy-MM-dd.
        var title = new string((_viewModel.Result?.Title ?? "Reporte")
            .Where(ch => !Path.GetInvalidFileNameChars().Contains(ch)).ToArray()).Trim();
        return $"{title} {DateTime.Now:yyyy-MM-dd}";
    }

    private string? AskPath(string filter, string extension)
    {
        var dialog = new SaveFileDialog { Filter = filter, FileName = FileBaseName() + extension, AddExtension = true };
        var owner = Window.GetWindow(this);
        // The dialog is owned by the containing window when one exists. Cancelling returns null,
        // which every export treats as an abort.
        return (owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner)) == true ? dialog.FileName : null;
    }

    private void OfferOpen(string path)
    {
        // The file opens only if the user confirms. UseShellExecute hands the path to the program
        // associated with its extension, and a failure only shows a warning.
        if (!AppDialog.Confirm(this, $"Se guardó el archivo:\n{path}\n\n¿Quieres abrirlo ahora?", "Reportes"))
        {
            return;
        }
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppDialog.Warning(this, $"No se pudo abrir el archivo: {ex.Message}", "Reportes");
        }
    }

    /// <summary>Exportación a PDF: se reutiliza la impresión del WebView2 con un HTML del reporte.</summary>
    private async void ExportPdf_Click(object sender, RoutedEventArgs e)
    {
        var result = _viewModel.Result;
        if (result is null)
        {
            return;
        }

        var path = AskPath("Documento PDF (*.pdf)|*.pdf", ".pdf");
        if (path is null)
        {
            return;
        }

        // Disables the clicked button during the asynchronous print so a second export cannot
        // start; the finally block enables it again on any outcome.
        if (sender is Button button)
        {
            button.IsEnabled = false;
        }

        try
        {
            var html = ReportExporter.BuildHtml(result, _viewModel.VisibleRows, _viewModel.CompanyName);
            // A false result from PrintAsync is reported without logging; exceptions are logged,
            // and their message mentions WebView2.
            if (!await HtmlPdfPrinter.PrintAsync(html, path, ReportExporter.IsLandscape(result)))
            {
                AppDialog.Warning(this, "No se pudo guardar el PDF.", "Reportes");
                return;
            }
            OfferOpen(path);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Reportes: no se pudo guardar el PDF");
            AppDialog.Warning(this, $"No se pudo guardar el PDF (se necesita Microsoft Edge WebView2): {ex.Message}", "Reportes");
        }
        finally
        {
            if (sender is Button b)
            {
                b.IsEnabled = true;
            }
        }
    }

    private void ExportExcel_Click(object sender, RoutedEventArgs e)
    {
        var result = _viewModel.Result;
        if (result is null)
        {
            return;
        }

        var path = AskPath("Libro de Excel (*.xlsx)|*.xlsx", ".xlsx");
        if (path is null)
        {
            return;
        }
        try
        {
            // Writes the result with the view model's VisibleRows and the company name.
            ReportExporter.WriteExcel(result, _viewModel.VisibleRows, _viewModel.CompanyName, path);
            OfferOpen(path);
        }
        catch (IOException ioEx)
        {
            AppDialog.Warning(this, $"No se pudo guardar (¿el archivo está abierto en Excel?): {ioEx.Message}", "Reportes");
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Reportes: no se pudo guardar el Excel");
            AppDialog.Warning(this, $"No se pudo guardar el Excel: {ex.Message}", "Reportes");
        }
    }

    private void ExportCsv_Click(object sender, RoutedEventArgs e)
    {
        var result = _viewModel.Result;
        if (result is null)
        {
            return;
        }

        var path = AskPath("Archivo CSV (*.csv)|*.csv", ".csv");
        if (path is null)
        {
            return;
        }
        try
        {
            // The CSV export takes no company name, unlike PDF and Excel.
            ReportExporter.WriteCsv(result, _viewModel.VisibleRows, path);
            OfferOpen(path);
        }
        catch (IOException ioEx)
        {
            AppDialog.Warning(this, $"No se pudo guardar (¿el archivo está abierto?): {ioEx.Message}", "Reportes");
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Reportes: no se pudo guardar el CSV");
            AppDialog.Warning(this, $"No se pudo guardar el CSV: {ex.Message}", "Reportes");
        }
    }
}
