/*
 * Code-behind for the FENRINO clients-and-suppliers screen: it hands loading, SUNAT/RENIEC
 * lookups, deletions and writes to the view model, and keeps only dialogs, confirmations and the
 * Excel export here. Data is read once, on the first Loaded event. The export builds four sheets
 * from the rows currently visible: the main list, bank accounts, ledger accounts and tax profiles.
 * The column chooser wraps each grid column that has a text header. It stores hidden headers by
 * name through UiPreferencesService, and the same visibility decides which curated columns are
 * exported. Writing to MDH_PC follows a fixed chain: busy, lookup and permission checks, a
 * preflight, one confirmation, then the write and a result summary.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Solvedex.Application.Parties;
using Solvedex.Application.Utilities;
using Solvedex.Desktop.Services;
using Solvedex.Desktop.ViewModels;
using Microsoft.Win32;

namespace Solvedex.Desktop.Views;

public partial class FenrinoPartiesView : UserControl
{
    /// <summary>
    /// Set on the first Loaded event so the load runs only once; WPF raises Loaded again each time
    /// the control is put back into a visual tree.
    /// </summary>
    private bool _loaded;

    /// <summary>
    /// InitializeComponent must run before SetUpColumnChooser, because the chooser reads
    /// PartiesGrid.Columns, which exist only once the XAML is loaded.
    /// </summary>
    public FenrinoPartiesView(FenrinoPartiesViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        SetUpColumnChooser();
    }

    /// <summary>
    /// Every handler reaches the view model through DataContext, so replacing DataContext with
    /// another type makes this cast throw.
    /// </summary>
    private FenrinoPartiesViewModel ViewModel => (FenrinoPartiesViewModel)DataContext;

    /// <summary>
    /// Any exception from the view model is caught below, so it never escapes this async void
    /// handler.
    /// </summary>
    private async void TraerCuentas_Click(object sender, RoutedEventArgs e)
    {
        // A second click while work is running is ignored without any message.
        if (ViewModel.IsBusy) return;
        if (!AppDialog.Confirm(this,
                "Solvedex buscará en los asientos de FENRINO la cuenta más usada de cada proveedor, cliente y prestador:\n" +
                "  • compras (TL C): la primera cuenta que empieza con 6 o 3;\n" +
                "  • ventas (TL V): con 7;\n" +
                "  • honorarios (TL H): con 6.\n\nLa guardará en la ficha de los que aún no tienen cuenta. Las que ya existen no se cambian.\n\n¿Continuar?",
                "Traer cuentas de FENRINO"))
            return;

        try
        {
            // The text returned by the view model is the whole report, shown as it is.
            AppDialog.Info(this, await ViewModel.TraerCuentasDeFenrinoAsync(), "Traer cuentas de FENRINO");
        }
        catch (Exception ex)
        {
            // Failures are logged with the exception and shown to the user only as its message.
            Serilog.Log.Error(ex, "Clientes y Proveedores: no se pudieron traer las cuentas de FENRINO");
            AppDialog.Warning(this, "No se pudieron traer las cuentas: " + ex.Message, "Traer cuentas de FENRINO");
        }
    }

    private void BulkButton_Click(object sender, RoutedEventArgs e)
    {
        // The bulk window acts only on rows ticked with the checkbox, so it is not opened when
        // none are ticked.
        if (ViewModel.CheckedCount == 0)
        {
            AppDialog.Info(this, "Marca con la casilla los clientes o proveedores a los que quieres asignar los datos.", "Solvedex ERP");
            return;
        }

        // The window gets the view model, so its edits go through the same state as this list. The
        // owner comes from Window.GetWindow, which assumes the control sits inside a window.
        // ShowDialog blocks until it closes.
        var window = new PartyBulkWindow(ViewModel, Window.GetWindow(this)!);
        window.ShowDialog();
    }

    private void FichaButton_Click(object sender, RoutedEventArgs e)
    {
        // The card works on the row selected in the list, not on the ticked rows.
        var row = ViewModel.SelectedRow;
        if (row is null)
        {
            AppDialog.Info(this, "Selecciona un cliente o proveedor en la lista.", "Solvedex ERP");
            return;
        }

        var window = new PartyFichaWindow(ViewModel, row, Window.GetWindow(this)!);
        window.ShowDialog();
    }

    private async void View_Loaded(object sender, RoutedEventArgs e)
    {
        // Re-entering the visual tree raises Loaded again, and this flag stops a second read.
        if (_loaded) return;
        _loaded = true;

        Serilog.Log.Information("Clientes y proveedores: pantalla lista, empieza la lectura");
        await ViewModel.LoadCommand.ExecuteAsync(null);
    }

    private void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        // Only rows the list currently shows are exported, so filtered-out rows are left out of
        // all four sheets. This count is also the total reported at the end.
        var rows = ViewModel.VisibleRows;
        if (rows.Count == 0)
        {
            AppDialog.Info(this, "No hay registros en la lista para exportar.", "Solvedex ERP");
            return;
        }

        // The proposed name is stamped down to the minute, so two exports in the same minute
        // propose the same file.
        var dialog = new SaveFileDialog
        {
            Filter = "Libro de Excel (*.xlsx)|*.xlsx",
            FileName = $"Clientes_Proveedores_FENRINO_{DateTime.Now:yyyyMMdd_HHmm}.xlsx"
        };
        // ShowDialog returns bool?, and both cancel and closing the dialog give false.
        if (dialog.ShowDialog() != true) return;

        try
        {
            // The using declaration disposes the workbook when the try block ends, after SaveAs.
            using var workbook = new ClosedXML.Excel.XLWorkbook();

            // Hoja 1: los mismos datos que muestra la lista, en el mismo orden y con los mismos
            // títulos. Las cuentas bancarias y contables se sacan aparte en sus hojas, una fila por cuenta.
            var sheet = workbook.Worksheets.Add("Clientes y proveedores");
            // Two layouts: with ShowAllColumns the sheet mirrors every raw source column;
            // otherwise it uses the curated columns below.
            if (ViewModel.ShowAllColumns)
            {
                // La lista muestra todo lo que trae el SELECT del lector, con sus mismos títulos.
                var raw = ViewModel.RawColumnNames;
                // ClosedXML rows and columns start at 1, so headers go in row 1 and column c+1.
                for (var c = 0; c < raw.Count; c++)
                {
                    sheet.Cell(1, c + 1).Value = raw[c];
                    sheet.Cell(1, c + 1).Style.Font.Bold = true;
                }

                // Data rows start at row 2, just under the headers.
                var rowNumber = 2;
                foreach (var x in rows)
                {
                    for (var c = 0; c < raw.Count; c++)
                    {
                        // Each raw value is read by its column name. Null or DBNull becomes an
                        // empty string; anything else is converted to a trimmed string, so " 123 "
                        // is written as the text "123" and every raw cell ends up as text.
                        var value = x.Source[raw[c]];
                        sheet.Cell(rowNumber, c + 1).Value = value is null or DBNull ? string.Empty : (Convert.ToString(value)?.Trim() ?? string.Empty);
                    }
                    rowNumber++;
                }
            }
            else
            {
                // Each header must match a grid column header exactly, because IsColumnVisible
                // looks it up by that text. IsText marks values that must stay text, so a DNI such
                // as 01234567 keeps its leading zero.
                var headers = new (string Header, Func<FenrinoPartyRow, string> Value, bool IsText)[]
                {
                    ("Tipo", x => x.TipoText, false),
                    ("RUC / DNI", x => x.Rut, true),
                    ("Razón social / nombre", x => x.RazonSocial, false),
                    ("Doc. identidad", x => x.DocType, false),
                    ("Dirección", x => x.Address, false),
                    ("Ciudad", x => x.City, false),
                    ("Teléfono", x => x.Phone, true),
                    ("Cuentas", x => x.AccountsText, false),
                    ("Cuentas contables", x => x.LedgerAccountsText, false),
                    ("Detracción / agente", x => x.TaxText, false),
                    ("Habido / estado", x => x.ConditionText, false),
                    ("SUNAT / RENIEC", x => x.SunatText, false),
                    ("Cambios a grabar", x => x.ChangesText, false)
                };

                // Solo las columnas que el usuario dejó visibles en el panel (cuadro Columnas).
                var shown = headers.Where(h => IsColumnVisible(h.Header)).ToList();
                // If every column was hidden, all of them are exported instead of an empty sheet.
                if (shown.Count == 0) shown = headers.ToList();


                // Columns follow the order of the headers array, not the order of the grid on
                // screen.
                for (var c = 0; c < shown.Count; c++)
                {
                    sheet.Cell(1, c + 1).Value = shown[c].Header;
                    sheet.Cell(1, c + 1).Style.Font.Bold = true;
                }

                var rowNumber = 2;
                foreach (var x in rows)
                {
                    for (var c = 0; c < shown.Count; c++)
                    {
                        var cell = sheet.Cell(rowNumber, c + 1);
                        // Text columns are set with SetValue and given the "@" text format, so
                        // Excel does not turn the digits into a number.
                        if (shown[c].IsText)
                        {
                            cell.SetValue(shown[c].Value(x));
                            cell.Style.NumberFormat.Format = "@"; // RUC, DNI y teléfono no son números
                        }
                        else
                        {
                            cell.Value = shown[c].Value(x);
                        }
                    }
                    rowNumber++;
                }
            }

            // Widths are fitted from rows 1 to 200 only, so longer values further down can
            // overflow their column.
            sheet.Columns().AdjustToContents(1, 200);

            // Hoja 2: una fila por cuenta bancaria, con todos sus datos (para pagar).
            var bankSheet = workbook.Worksheets.Add("Cuentas bancarias");
            // The header order must match the column numbers used in the loop below.
            var bankHeaders = new[] { "RUC / DNI", "Razón social / nombre", "Tipo", "Banco", "Moneda", "Tipo de cuenta", "N.º de cuenta", "CCI", "Nota" };
            for (var c = 0; c < bankHeaders.Length; c++)
            {
                bankSheet.Cell(1, c + 1).Value = bankHeaders[c];
                bankSheet.Cell(1, c + 1).Style.Font.Bold = true;
            }

            var bankLine = 2;
            foreach (var p in rows)
            {
                // Accounts are looked up by the party's Rut, and a party with no accounts adds no
                // line.
                foreach (var a in ViewModel.AccountsOf(p.Rut))
                {
                    // RUC, account number and CCI use SetValue, and their columns get the "@"
                    // format below, so long digit strings are not shown as numbers.
                    bankSheet.Cell(bankLine, 1).SetValue(p.Rut);
                    bankSheet.Cell(bankLine, 2).Value = p.RazonSocial;
                    bankSheet.Cell(bankLine, 3).Value = p.TipoText;
                    bankSheet.Cell(bankLine, 4).Value = a.BankName;
                    bankSheet.Cell(bankLine, 5).Value = a.CurrencyText;
                    bankSheet.Cell(bankLine, 6).Value = a.AccountType ?? string.Empty;
                    bankSheet.Cell(bankLine, 7).SetValue(a.AccountNumber);
                    bankSheet.Cell(bankLine, 8).SetValue(a.Cci ?? string.Empty);
                    bankSheet.Cell(bankLine, 9).Value = a.Notes ?? string.Empty;
                    bankLine++;
                }
            }

            // Como en la hoja principal: RUC, N.º de cuenta y CCI son cadenas, no números.
            bankSheet.Column(1).Style.NumberFormat.Format = "@";
            // The format is applied to whole columns after the cells are filled, including the
            // header cells.
            bankSheet.Column(7).Style.NumberFormat.Format = "@";
            bankSheet.Column(8).Style.NumberFormat.Format = "@";
            bankSheet.Columns().AdjustToContents(1, 200);

            // Hoja 3: una fila por cuenta contable (compra y/o venta) de cada cliente/proveedor.
            var ledgerSheet = workbook.Worksheets.Add("Cuentas contables");
            // The header order must match the column numbers in the loop below.
            var ledgerHeaders = new[] { "RUC / DNI", "Razón social / nombre", "Tipo", "Cuenta", "Nombre de la cuenta", "Uso", "Moneda", "C. costo", "Nota" };
            for (var c = 0; c < ledgerHeaders.Length; c++)
            {
                ledgerSheet.Cell(1, c + 1).Value = ledgerHeaders[c];
                ledgerSheet.Cell(1, c + 1).Style.Font.Bold = true;
            }

            var ledgerLine = 2;
            foreach (var p in rows)
            {
                // Ledger accounts are fetched by Rut, like bank accounts, with one line for each
                // account.
                foreach (var a in ViewModel.LedgerAccountsOf(p.Rut))
                {
                    ledgerSheet.Cell(ledgerLine, 1).SetValue(p.Rut);
                    ledgerSheet.Cell(ledgerLine, 2).Value = p.RazonSocial;
                    ledgerSheet.Cell(ledgerLine, 3).Value = p.TipoText;
                    // The account code is set as text, so codes with leading zeros or many digits
                    // keep their form.
                    ledgerSheet.Cell(ledgerLine, 4).SetValue(a.AccountCode);
                    ledgerSheet.Cell(ledgerLine, 5).Value = a.AccountName;
                    ledgerSheet.Cell(ledgerLine, 6).Value = a.UsageText;
                    ledgerSheet.Cell(ledgerLine, 7).Value = a.CurrencyText;
                    ledgerSheet.Cell(ledgerLine, 8).SetValue(a.CostCenter ?? string.Empty);
                    ledgerSheet.Cell(ledgerLine, 9).Value = a.Notes ?? string.Empty;
                    ledgerLine++;
                }
            }

            // Column 1 (RUC) and column 4 (account code) are forced to text format.
            ledgerSheet.Column(1).Style.NumberFormat.Format = "@";
            ledgerSheet.Column(4).Style.NumberFormat.Format = "@";
            ledgerSheet.Columns().AdjustToContents(1, 200);

            // Hoja 4: una fila por cliente/proveedor con su ficha tributaria.
            var taxSheet = workbook.Worksheets.Add("Datos tributarios");
            var taxHeaders = new[]
            {
                "RUC / DNI", "Razón social / nombre", "Tipo", "Sujeto a detracción", "Código", "%",
                "Cuenta B. Nación", "Agente de retención", "Agente de percepción", "Estado SUNAT",
                "Condición (habido)", "Consultado", "Nota"
            };
            for (var c = 0; c < taxHeaders.Length; c++)
            {
                taxSheet.Cell(1, c + 1).Value = taxHeaders[c];
                taxSheet.Cell(1, c + 1).Style.Font.Bold = true;
            }

            var taxLine = 2;
            foreach (var p in rows)
            {
                // A party with no tax profile is skipped, so this sheet can have fewer lines than
                // the main sheet and its lines do not line up with it.
                var t = ViewModel.TaxProfileOf(p.Rut);
                if (t is null) continue;

                taxSheet.Cell(taxLine, 1).SetValue(p.Rut);
                taxSheet.Cell(taxLine, 2).Value = p.RazonSocial;
                taxSheet.Cell(taxLine, 3).Value = p.TipoText;
                taxSheet.Cell(taxLine, 4).Value = t.IsDetraccionSubject ? "Sí" : "No";
                taxSheet.Cell(taxLine, 5).SetValue(t.DetraccionCode ?? string.Empty);
                // The percentage is written as a number only when present; otherwise the cell
                // stays empty.
                if (t.DetraccionPercent is { } percent) taxSheet.Cell(taxLine, 6).Value = percent;
                taxSheet.Cell(taxLine, 7).SetValue(t.DetraccionAccountNumber ?? string.Empty);
                taxSheet.Cell(taxLine, 8).Value = t.IsRetentionAgent ? "Sí" : "No";
                taxSheet.Cell(taxLine, 9).Value = t.IsPerceptionAgent ? "Sí" : "No";
                taxSheet.Cell(taxLine, 10).Value = t.SunatState ?? string.Empty;
                taxSheet.Cell(taxLine, 11).Value = t.SunatCondition ?? string.Empty;
                // The check time is converted to local time and written day first, down to
                // minutes, as text.
                taxSheet.Cell(taxLine, 12).Value = t.SunatCheckedAt is { } checkedAt
                    ? checkedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm")
                    : string.Empty;
                taxSheet.Cell(taxLine, 13).Value = t.Notes ?? string.Empty;
                taxLine++;
            }

            taxSheet.Column(1).Style.NumberFormat.Format = "@";
            taxSheet.Columns().AdjustToContents(1, 200);

            // SaveAs throws if the file is locked, for example open in Excel. The catch below
            // turns that into the "close the file" message.
            workbook.SaveAs(dialog.FileName);
            AppDialog.Info(this, $"Exportado: {rows.Count} registro(s) en «{Path.GetFileName(dialog.FileName)}».", "Solvedex ERP");
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error al exportar los clientes y proveedores de FENRINO a Excel");
            // Every failure shows the same text to the user, and the details go only to the log.
            AppDialog.Info(this, "No se pudo exportar el archivo. Revisa que no esté abierto en otro programa.", "Solvedex ERP");
        }
    }

    private void RawGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The raw grid is bound to DataRowViews, so selecting a row there is mapped back to the
        // matching party by its RUT column, and the selection stays in step.
        if (sender is not DataGrid grid || grid.SelectedItem is not System.Data.DataRowView row) return;
        var rut = row.Row.Table.Columns.Contains("RUT") ? Convert.ToString(row.Row["RUT"])?.Trim() : null;
        // Rows with no RUT column or a blank RUT leave the selection unchanged.
        if (string.IsNullOrEmpty(rut)) return;

        // The match uses exact string equality, and the first row wins if several share a Rut.
        var match = ViewModel.Rows.FirstOrDefault(r => r.Rut == rut);
        if (match is not null) ViewModel.SelectedRow = match;
    }

    private async void DeleteAccount_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the account DTO; any other sender or Tag is ignored.
        if (sender is not FrameworkElement { Tag: PartyBankAccountDto account }) return;

        // The prompt shows the account number, or the CCI when the number is blank.
        var shown = string.IsNullOrWhiteSpace(account.AccountNumber) ? account.Cci : account.AccountNumber;
        if (!AppDialog.Confirm(this, $"¿Quitar la cuenta {account.BankName} {account.CurrencyText} {shown}?", "Solvedex ERP")) return;

        // The deletion itself and any refresh of the list are left to the view model.
        await ViewModel.DeleteAccountAsync(account);
    }

    private async void DeleteLedgerAccount_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: PartyAccountingAccountDto account }) return;
        if (!AppDialog.Confirm(this, $"¿Quitar la cuenta contable {account.AccountCode} ({account.UsageText})?", "Solvedex ERP")) return;

        await ViewModel.DeleteLedgerAccountAsync(account);
    }

    private void CopyText_Click(object sender, RoutedEventArgs e)
    {
        // The Tag carries the text to copy; missing or blank text does nothing.
        if (sender is not FrameworkElement { Tag: string text } || string.IsNullOrWhiteSpace(text)) return;

        try
        {
            // Clipboard.SetText can throw while another program holds the clipboard. That failure
            // is only logged, and the status message is left as it was.
            Clipboard.SetText(text.Trim());
            ViewModel.StatusMessage = $"Copiado: {text.Trim()}";
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "No se pudo copiar al portapapeles");
        }
    }

    /// <summary>
    /// Field initializers run before the constructor body, so this collection already exists when
    /// SetUpColumnChooser runs.
    /// </summary>
    private readonly ObservableCollection<PartyColumnChoice> _columnChoices = new();

    /// <summary>
    /// Llena la lista de columnas del botón «Columnas» con los encabezados de la tabla y marca
    /// las que la persona dejó visibles la vez anterior (el acomodo se recuerda entre sesiones).
    /// </summary>
    private void SetUpColumnChooser()
    {
        var hidden = LoadHiddenColumns();

        foreach (var column in PartiesGrid.Columns)
        {
            // Columns whose header is not a non-empty string, such as a checkbox column, are left
            // out of the chooser and cannot be hidden.
            if (column.Header is not string header || header.Length == 0) continue;

            // IsVisible is set in the initializer, before the handler is attached, so restoring
            // the saved layout does not save it again.
            var choice = new PartyColumnChoice(header, column) { IsVisible = !hidden.Contains(header) };
            choice.PropertyChanged += (_, _) =>
            {
                // Every change rewrites the whole hidden list, so ShowAllColumns_Click saves once
                // for each column it changes.
                SaveHiddenColumns();
                UpdateColumnsSummary();
            };
            _columnChoices.Add(choice);
        }

        ColumnsList.ItemsSource = _columnChoices;
        UpdateColumnsSummary();
    }

    /// <summary>¿La columna con este encabezado está visible? (para saber qué exportar).</summary>
    private bool IsColumnVisible(string header) => _columnChoices.FirstOrDefault(c => c.Header == header)?.IsVisible ?? true;


    private void UpdateColumnsSummary()
    {
        var shown = _columnChoices.Count(c => c.IsVisible);
        // With 13 choices and 10 visible the summary reads "Columnas: 10 de 13"; only when all are
        // visible does it read "Columnas: todas".
        ColumnsSummary.Text = shown == _columnChoices.Count ? "Columnas: todas" : $"Columnas: {shown} de {_columnChoices.Count}";
    }

    private static HashSet<string> LoadHiddenColumns()
    {
        try
        {
            var raw = new UiPreferencesService().Load().FenrinoPartiesHiddenColumns ?? string.Empty;
            // Headers are stored joined by '|'. Entries are trimmed, empty ones dropped, and
            // matching is ordinal and case-sensitive, so "Ciudad|Teléfono" hides exactly those two
            // headers.
            return raw.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                      .ToHashSet(StringComparer.Ordinal);
        }
        catch
        {
            // If the preferences cannot be read, nothing is hidden.
            return new HashSet<string>(StringComparer.Ordinal);
        }
    }

    // Guarda por su nombre cada columna que el usuario dejó apagada.
    private void SaveHiddenColumns()
    {
        try
        {
            var service = new UiPreferencesService();
            // Columns are saved by header text, so a renamed header no longer matches a stored
            // name and shows up visible again.
            var hidden = string.Join("|", _columnChoices.Where(c => !c.IsVisible).Select(c => c.Header));
            // The with-expression loads the current preferences and replaces only this field, so
            // other saved settings are kept.
            service.Save(service.Load() with { FenrinoPartiesHiddenColumns = hidden });
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "No se pudieron guardar las columnas visibles de Clientes y Proveedores");
        }
    }

    private void ShowAllColumns_Click(object sender, RoutedEventArgs e)
    {
        // Each change fires PropertyChanged on its choice, which saves and refreshes the summary.
        foreach (var choice in _columnChoices) choice.IsVisible = true;
    }

    /// <summary>
    /// Clic derecho sobre el encabezado de una columna: abre el panel «Columnas», donde se puede
    /// ocultarla o mostrarla de nuevo.
    /// </summary>
    private void PartiesGrid_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Starting from the clicked element, this climbs the tree until it finds a column header
        // or a row. Visuals use VisualTreeHelper, and other elements such as text runs use
        // LogicalTreeHelper, because VisualTreeHelper.GetParent does not accept non-visual
        // elements.
        DependencyObject? source = e.OriginalSource as DependencyObject;
        while (source != null && source is not DataGridColumnHeader && source is not DataGridRow)
            source = source is Visual || source is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(source)
                : LogicalTreeHelper.GetParent(source);

        // Right-clicks on rows or empty space are left alone, so they keep their usual handling.
        if (source is not DataGridColumnHeader) return;

        // Marking the event handled stops further right-click processing of the header, and
        // checking the toggle opens the «Columnas» panel.
        e.Handled = true;
        ColumnsToggle.IsChecked = true;
    }

    /// <summary>Mientras el panel está abierto se desactiva el botón: así un clic «por fuera»
    /// solo cierra el panel y no lo vuelve a abrir de inmediato.</summary>
    private void ColumnsPopup_Opened(object sender, EventArgs e) => ColumnsToggle.IsHitTestVisible = false;

    private void ColumnsPopup_Closed(object sender, EventArgs e)
    {
        // The button becomes clickable again and is unchecked, so its state matches the closed
        // panel.
        ColumnsToggle.IsHitTestVisible = true;
        ColumnsToggle.IsChecked = false;
    }

    private void CheckAll_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox checkBox) return;
        // IsChecked is a bool?, so the undetermined state counts as unchecked. Only the visible
        // rows are changed.
        ViewModel.SetCheckedForVisible(checkBox.IsChecked == true);
    }

    private async void LookupChecked_Click(object sender, RoutedEventArgs e)
    {
        // A second lookup is not started while one is running.
        if (ViewModel.IsLookingUp) return;

        var marked = ViewModel.CheckedRows;
        if (marked.Count == 0)
        {
            AppDialog.Info(this, "Marca en la lista (casilla de la izquierda) los clientes/proveedores que quieres consultar en SUNAT/RENIEC. Con la casilla del encabezado se marcan todos los que se ven.", "Solvedex ERP");
            return;
        }

        // The ticked rows fall into three groups: not yet looked up, without a valid RUC or DNI,
        // and already looked up in this session. For example, 10 ticked with 2 ineligible and 5
        // pending gives 3 already done.
        var notYet = ViewModel.CheckedToLookUp(includeAlreadyConsulted: false);
        var ineligible = marked.Count(r => !FenrinoPartiesViewModel.IsEligible(r.Rut));
        var alreadyDone = marked.Count - ineligible - notYet.Count;

        IReadOnlyList<FenrinoPartyRow> toLookUp = notYet;
        // When nothing is pending but some were already looked up, the user must agree to spend
        // queries again on those same rows.
        if (notYet.Count == 0 && alreadyDone > 0)
        {
            if (!AppDialog.Confirm(this,
                    $"Los {alreadyDone} marcados ya se consultaron en esta sesión. ¿Consultarlos de nuevo? Gastará {alreadyDone} consulta(s) de Decolecta.",
                    "Solvedex ERP")) return;
            toLookUp = ViewModel.CheckedToLookUp(includeAlreadyConsulted: true);
        }
        else
        {
            // Reached only when nothing is pending and nothing was already looked up, so the
            // ticked rows have no RUC or DNI to query.
            if (toLookUp.Count == 0)
            {
                AppDialog.Info(this, "Ninguno de los marcados tiene RUC (11 dígitos) o DNI (8 dígitos): no hay nada que consultar.", "Solvedex ERP");
                return;
            }

            var warning = $"Se consultarán {toLookUp.Count} RUC/DNI en SUNAT/RENIEC (Decolecta). Cada uno gasta una consulta del plan " +
                          "(el plan gratis trae 100 al mes).";
            if (alreadyDone > 0) warning += $"\n\n{alreadyDone} ya se consultaron en esta sesión y no se vuelven a consultar.";
            if (ineligible > 0) warning += $"\n{ineligible} no tienen 8 ni 11 dígitos y se saltan.";

            if (!AppDialog.Confirm(this, warning + "\n\n¿Continuar?", "Solvedex ERP")) return;
        }

        // The view model returns an optional note, and a blank note shows no dialog.
        var note = await ViewModel.LookupAsync(toLookUp);
        if (!string.IsNullOrWhiteSpace(note)) AppDialog.Info(this, note, "Solvedex ERP");
    }

    private async void WriteSelected_Click(object sender, RoutedEventArgs e)
    {
        var row = ViewModel.SelectedRow;
        // A selected row with no pending changes is ignored without a message.
        if (row is null || !row.HasPendingChanges) return;

        // The single row is wrapped in a one-item list so it goes through the same path as a bulk
        // write.
        await WriteAsync([row]);
    }

    private async void WriteAll_Click(object sender, RoutedEventArgs e)
    {
        // Only rows with pending changes are written, whatever is ticked or selected.
        var withChanges = ViewModel.RowsWithPendingChanges;
        if (withChanges.Count == 0)
        {
            AppDialog.Info(this, "No hay cambios para grabar. Primero consulta en SUNAT/RENIEC (botón «Consultar SUNAT» o «Consultar» en el panel derecho): los registros con razón social o dirección distinta a FENRINO quedan listos para grabar.", "Solvedex ERP");
            return;
        }

        await WriteAsync(withChanges);
    }

    /// <summary>
    /// Graba los cambios en MDH_PC de forma transaccional, con bitácora y copia de la base.
    /// Revisa antes la conexión, la tabla y si FENRINO está abierto; y siempre confirma.
    /// </summary>
    private async Task WriteAsync(IReadOnlyList<FenrinoPartyRow> rows)
    {
        // A click while a write or a load is running is ignored silently, before any other check.
        if (ViewModel.IsWriting || ViewModel.IsBusy) return;
        if (ViewModel.IsLookingUp)
        {
            AppDialog.Info(this, "Espera a que termine la consulta a SUNAT/RENIEC (o pulsa «Detener») antes de grabar.", "Solvedex ERP");
            return;
        }
        // Permission is checked before the preflight, so a user without rights never reaches
        // FENRINO.
        if (!ViewModel.CanWriteFenrino)
        {
            AppDialog.Info(this, "Tu usuario no tiene permiso para grabar en FENRINO (se requiere «Integraciones → Configurar»).", "Solvedex ERP");
            return;
        }

        Solvedex.Application.Utilities.FenrinoWrite.FenrinoWritePreflight preflight;
        try
        {
            // The preflight runs before the confirmation, so the message can mention the backup
            // and any machines where FENRINO is open.
            preflight = await ViewModel.PreflightWriteAsync();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Clientes y Proveedores: no se pudo revisar FENRINO antes de grabar");
            AppDialog.Info(this, "No se pudo revisar FENRINO antes de grabar: " + ex.Message, "Solvedex ERP");
            return;
        }
        // The preflight can block the write. Its own explanation is shown, or a general one when
        // it gives none.
        if (!preflight.CanWrite)
        {
            AppDialog.Info(this, preflight.Problem ?? "No se puede grabar en FENRINO ahora.", "Solvedex ERP");
            return;
        }

        // Only fields that are both selected for update and different from FENRINO are counted, so
        // these totals can be lower than rows.Count.
        var nameCount = rows.Count(r => r.UpdateName && r.NameDiffers);
        var addressCount = rows.Count(r => r.UpdateAddress && r.AddressDiffers);
        // One row is summed up with its own change text in lower case; several rows are summed up
        // by the count of each kind of change.
        var resumen = rows.Count == 1
            ? $"«{rows[0].RazonSocial}» ({rows[0].Rut}): {rows[0].ChangesText.ToLowerInvariant()}."
            : $"{rows.Count} clientes/proveedores: {nameCount} razón(es) social(es) y {addressCount} dirección(es).";

        var message = $"Se grabará en FENRINO (tabla MDH_PC) con los datos de SUNAT/RENIEC:\n\n{resumen}";
        // The backup and log lines come from the preflight result, so the prompt describes what
        // the write will do.
        if (preflight.WillBackup) message += "\n\nAntes se hace una copia de la base de FENRINO.";
        message += "\nSe guarda una bitácora con los datos anteriores.";
        if (preflight.OpenElsewhere.Count > 0)
            message += $"\n\nAtención: FENRINO está abierto en {string.Join(", ", preflight.OpenElsewhere)}. Lo recomendable es cerrarlo antes.";

        if (!AppDialog.Confirm(this, message + "\n\n¿Grabar?", "Solvedex ERP")) return;

        try
        {
            // The second argument tells the write that FENRINO was reported open elsewhere when
            // the user confirmed.
            var result = await ViewModel.WriteChangesAsync(rows, preflight.OpenElsewhere.Count > 0);

            // The summary lists the updated count, the columns written, Ruts not found in MDH_PC
            // and the backup path when there is one.
            var note = $"Listo: {result.RowsUpdated} registro(s) actualizado(s) en FENRINO";
            if (result.Columns.Count > 0) note += $" (columnas {string.Join(", ", result.Columns)})";
            note += ".";
            if (result.NotFound.Count > 0)
                note += $"\n\nNo se encontraron en MDH_PC: {string.Join(", ", result.NotFound)}.";
            if (result.BackupPath is not null) note += $"\n\nCopia de la base: {result.BackupPath}";

            AppDialog.Info(this, note, "Solvedex ERP");
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
        {
            // Los avisos propios de la grabación se muestran tal cual.
            AppDialog.Info(this, ex.Message, "Solvedex ERP");
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Clientes y Proveedores: no se pudo grabar en MDH_PC");
            // Any other failure is logged, and the message tells the user that nothing was changed
            // because everything runs in one transaction.
            AppDialog.Info(this, "No se pudo grabar en FENRINO. No se cambió nada (todo va en una transacción).\n\n" + ex.Message, "Solvedex ERP");
        }
    }
}
