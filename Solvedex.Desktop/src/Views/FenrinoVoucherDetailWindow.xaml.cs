/*
 * Shows one voucher's detail lines in a window centred on the work area, loads them through the
 * view model after the window first renders, and exports the lines that currently pass the column
 * filters to an Excel workbook.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Solvedex.Application.Banking;
using Solvedex.Desktop.ViewModels;

namespace Solvedex.Desktop.Views;

public partial class FenrinoVoucherDetailWindow : Window
{
    public FenrinoVoucherDetailWindow(FenrinoVoucherDetailViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        // El detalle usa el 90% del ancho útil y el 40% del alto.
        var area = SystemParameters.WorkArea;
        // Manual placement makes WPF use the Left and Top computed below. Example: a 1920×1040
        // work area at the origin gives Width 1728 and Height 416, then Left 96 and Top 312,
        // unless MinWidth or MinHeight is larger.
        WindowStartupLocation = WindowStartupLocation.Manual;
        Width = Math.Max(MinWidth, area.Width * 0.90);
        Height = Math.Max(MinHeight, area.Height * 0.40);
        Left = area.Left + (area.Width - Width) / 2;
        Top = area.Top + (area.Height - Height) / 2;
    }

    private FenrinoVoucherDetailViewModel ViewModel => (FenrinoVoucherDetailViewModel)DataContext;

    private async void FenrinoVoucherDetailWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Yielding at Background priority lets the window paint before the load starts, so it
        // appears while the lines are fetched.
        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
        await ViewModel.LoadCommand.ExecuteAsync(null);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void ExportToExcelButton_Click(object sender, RoutedEventArgs e)
    {
        // Exporta las filas que el usuario ve en este instante — respeta los
        // filtros aplicados a cada columna.
        var rows = CollectionViewSource.GetDefaultView(ViewModel.Lines)
            .Cast<BankVoucherDetailLineDto>().ToList();
        // With nothing visible, the save dialog is never opened.
        if (rows.Count == 0)
        {
            AppDialog.Info(this, "No hay líneas para exportar con los filtros actuales.");
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Libro de Excel (*.xlsx)|*.xlsx",
            FileName = $"Voucher_{ViewModel.Origen}-{ViewModel.Vou}_{DateTime.Now:yyyyMMdd_HHmm}.xlsx"
        };
        // Cancelling the dialog ends the export without writing anything.
        if (dialog.ShowDialog() != true) return;

        try
        {
            // The using declaration disposes the workbook when the try block exits, whether it
            // succeeds or fails.
            using var workbook = new ClosedXML.Excel.XLWorkbook();
            var sheet = workbook.Worksheets.Add("Detalle del voucher");

            // Cabecera.
            string[] headers =
            {
                "Cuenta", "Nombre", "Debe", "Haber", "Mon.", "T.C.", "Doc", "Número", "RUC/DNI",
                "Razón social", "Glosa"
            };
            // Row 1 holds the bold headers; cell indexes are 1-based, so header i goes to column i
            // + 1.
            for (int i = 0; i < headers.Length; i++)
            {
                var cell = sheet.Cell(1, i + 1);
                cell.Value = headers[i];
                cell.Style.Font.Bold = true;
            }

            int row = 2;
            // Each line writes its fields in the same order as the headers, starting at row 2.
            foreach (var line in rows)
            {
                sheet.Cell(row, 1).Value = line.AccountCode;
                sheet.Cell(row, 2).Value = line.AccountName;
                sheet.Cell(row, 3).Value = line.Debe;
                sheet.Cell(row, 4).Value = line.Haber;
                sheet.Cell(row, 5).Value = line.Moneda;
                sheet.Cell(row, 6).Value = line.Tc;
                sheet.Cell(row, 7).Value = line.Doc;
                sheet.Cell(row, 8).Value = line.Numero;
                sheet.Cell(row, 9).Value = line.Rut;
                sheet.Cell(row, 10).Value = line.PartyName;
                sheet.Cell(row, 11).Value = line.Glosa;
                row++;
            }

            sheet.Columns().AdjustToContents();
            workbook.SaveAs(dialog.FileName);
            AppDialog.Info(this,
                $"Exportado — {rows.Count} línea(s) en \"{System.IO.Path.GetFileName(dialog.FileName)}\".");
        }
        catch (Exception ex)
        {
            // Any failure while building or saving is logged with the voucher keys and shown as a
            // generic message, and the window stays open.
            Serilog.Log.Error(ex, "Error al exportar el detalle del voucher {Origen}-{Vou} a Excel", ViewModel.Origen, ViewModel.Vou);
            AppDialog.Info(this, "No se pudo exportar el archivo — revisa que no esté abierto en otro programa.");
        }
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        DragMove();
    }
}
