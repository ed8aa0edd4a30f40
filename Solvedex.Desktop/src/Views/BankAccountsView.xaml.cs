/*
 * Code-behind for the bank configuration screen. It sets a BankAccountsViewModel as DataContext
 * and turns button clicks, tab changes and row combo box changes into view model property sets and
 * command calls. On load it subscribes the view model to changes, restores the saved tab and loads
 * the config grid; on unload it unsubscribes. The expense-rules tab is resolved from a DI scope
 * the first time that tab is selected. The config rows currently shown can be exported to an .xlsx
 * workbook.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Solvedex.Application.Banking;
using Solvedex.Desktop.ViewModels;
using Solvedex.Domain.Entities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Serilog;
using ClosedXML.Excel;

namespace Solvedex.Desktop.Views;

public partial class BankAccountsView : UserControl
{
    /// <summary>
    /// Used only to resolve AccountingRulesView when its tab is first shown.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    public BankAccountsView(BankAccountsViewModel viewModel, IServiceScopeFactory scopeFactory)
    {
        InitializeComponent();
        DataContext = viewModel;
        _scopeFactory = scopeFactory;
        BankTabControl.SelectionChanged += BankTabControl_SelectionChanged;
    }

    private BankAccountsViewModel ViewModel => (BankAccountsViewModel)DataContext;

    private void BankTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged is a bubbling routed event, so selections in combo boxes or lists
        // inside the tabs also arrive here; only the tab control's own changes should build the
        // rules tab.
        if (!ReferenceEquals(e.OriginalSource, BankTabControl))
            return;
        EnsureRulesTabIfSelected();
    }

    private void EnsureRulesTabIfSelected()
    {
        // A non-null Content means the rules view was already built, so it is created at most once
        // per view instance.
        if (AccountingRulesTabContent.Content != null)
            return;
        // The content host sits inside the rules TabItem, and building waits until that tab is the
        // selected one.
        if (LogicalTreeHelper.GetParent(AccountingRulesTabContent) is not TabItem rulesTab ||
            !ReferenceEquals(BankTabControl.SelectedItem, rulesTab))
            return;
        // Times the resolve of the rules view for the log line.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        using var scope = _scopeFactory.CreateScope();
        AccountingRulesTabContent.Content = scope.ServiceProvider.GetRequiredService<AccountingRulesView>();
        Log.Information("Configuración de Cuentas: pestaña «Reglas para Gastos» armada en {Ms} ms", stopwatch.ElapsedMilliseconds);
    }

    private async void BankAccountsView_Loaded(object sender, RoutedEventArgs e)
    {
        ViewModel.SubscribeToChanges();
        // Restores the tab stored in the view model. If this changes the selection,
        // SelectionChanged builds the rules tab; the next call covers an unchanged index, where no
        // event fires.
        BankTabControl.SelectedIndex = ViewModel.SelectedTabIndex;
        EnsureRulesTabIfSelected();
        await ViewModel.LoadConfigScreenAsync();
    }

    private void BankAccountsView_Unloaded(object sender, RoutedEventArgs e)
    {
        // Each bank screen has its own view model of this type; it unsubscribes when its screen
        // unloads and subscribes again when the screen is loaded.
        ViewModel.UnsubscribeFromChanges();
    }

    private void EditBankIconButton_Click(object sender, RoutedEventArgs e)
    {
        // Each bank row's button carries its BankDto in Tag, and the commands act on SelectedBank,
        // so it is set before Execute.
        ViewModel.SelectedBank = (BankDto)((Button)sender).Tag;
        ViewModel.EditSelectedBankCommand.Execute(null);
    }

    private async void DeactivateBankIconButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.SelectedBank = (BankDto)((Button)sender).Tag;
        await ViewModel.DeactivateSelectedBankCommand.ExecuteAsync(null);
    }

    private async void ActivateBankIconButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.SelectedBank = (BankDto)((Button)sender).Tag;
        await ViewModel.ActivateSelectedBankCommand.ExecuteAsync(null);
    }

    private void DeleteBankIconButton_Click(object sender, RoutedEventArgs e)
    {
        var bank = (BankDto)((Button)sender).Tag;
        // Cancelling returns before SelectedBank is changed, so the current selection stays as it
        // was.
        if (!AppDialog.Confirm(this,
            $"¿Eliminar el banco '{bank.Name}'? Si tiene cuentas bancarias asociadas, primero hay que borrarlas o cambiarlas de banco (o usa \"Desactivar\" en su lugar).")) return;
        ViewModel.SelectedBank = bank;
        ViewModel.DeleteSelectedBankCommand.Execute(null);
    }

    private void NewBankAccountButton_Click(object sender, RoutedEventArgs e)
    {
        // The form is cleared first because the details window is given this same view model and
        // shows its form fields.
        ViewModel.ClearBankAccountFormCommand.Execute(null);
        new BankAccountDetailsWindow(ViewModel) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private void EditBankAccountButton_Click(object sender, RoutedEventArgs e)
    {
        // With no account selected, no command runs and no window opens; the user gets a hint
        // instead.
        if (ViewModel.SelectedBankAccount is null)
        {
            AppDialog.Info(this, "Selecciona una cuenta bancaria primero.");
            return;
        }
        ViewModel.EditSelectedBankAccountCommand.Execute(null);
        new BankAccountDetailsWindow(ViewModel) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private void BankComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // These combo boxes sit in grid rows whose DataContext is the row edit model. A cleared
        // selection sets the row's bank to null, because 'as' yields null.
        if (sender is ComboBox combo && combo.DataContext is BankAccountConfigRowEditModel row)
            row.SelectedBank = combo.SelectedItem as BankDto;
    }

    private void TypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Unlike the bank combo, a null or non-type selection leaves the row's type unchanged.
        if (sender is ComboBox combo && combo.DataContext is BankAccountConfigRowEditModel row && combo.SelectedItem is BankAccountType type)
            row.AccountType = type;
    }

    private void CurrencyComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox combo && combo.DataContext is BankAccountConfigRowEditModel row && combo.SelectedItem is string currency)
            row.Currency = currency;
    }

    private void ExportConfigButton_Click(object sender, RoutedEventArgs e)
    {
        // Exports what the grid shows under the current filter, not every configured account.
        var rows = ViewModel.DisplayedConfigRows;
        if (rows.Count == 0)
        {
            AppDialog.Info(this, "No hay cuentas para exportar con el filtro actual.");
            return;
        }

        var dialog = new SaveFileDialog
        {
            Filter = "Libro de Excel (*.xlsx)|*.xlsx",
            FileName = $"ConfiguracionCuentas_{DateTime.Now:yyyyMMdd_HHmm}.xlsx"
        };
        // ShowDialog returns bool?, so anything but true (cancelled or closed) stops without
        // writing a file.
        if (dialog.ShowDialog() != true) return;

        try
        {
            using var workbook = new XLWorkbook();
            var ws = workbook.Worksheets.Add("Configuración");

            var headers = new[] { "Cuenta", "Nombre", "Tipo", "Banco", "Moneda", "Origen" };
            for (int i = 0; i < headers.Length; i++)
            {
                // ClosedXML cells are 1-based, so header i goes to column i+1; for example, Moneda
                // (i=4) lands in column 5.
                var cell = ws.Cell(1, i + 1);
                cell.Value = headers[i];
                cell.Style.Font.Bold = true;
            }

            // Data starts on row 2, under the bold header row.
            int row = 2;
            foreach (var item in rows)
            {
                // The bank name is looked up by id in the loaded banks, and a row whose BankId
                // matches none gets an empty cell.
                var bankName = ViewModel.Banks.FirstOrDefault(b => b.Id == item.BankId)?.Name ?? string.Empty;
                ws.Cell(row, 1).Value = item.ChartAccountCode;
                ws.Cell(row, 2).Value = item.ChartAccountName;
                ws.Cell(row, 3).Value = item.AccountType.ToString();
                ws.Cell(row, 4).Value = bankName;
                ws.Cell(row, 5).Value = item.Currency;
                ws.Cell(row, 6).Value = item.OrigenText;
                row++;
            }

            // Column widths are fitted after all rows are written, so they cover the longest
            // value.
            ws.Columns().AdjustToContents();
            workbook.SaveAs(dialog.FileName);
            AppDialog.Info(this, $"Exportado — {rows.Count} cuentas en \"{System.IO.Path.GetFileName(dialog.FileName)}\".");
        }
        catch (Exception ex)
        {
            // Any failure is logged and reported with a hint, without rethrowing. This includes
            // saving over a file that is open in another program.
            Log.Error(ex, "Error al exportar configuración de cuentas a Excel");
            AppDialog.Info(this, "No se pudo exportar el archivo — revisa que no esté abierto en otro programa.");
        }
    }

    private async void GuardarFilaButton_Click(object sender, RoutedEventArgs e)
    {
        // The row's save button carries its edit model in Tag, and that model is passed as the
        // command parameter.
        var row = (BankAccountConfigRowEditModel)((Button)sender).Tag;
        await ViewModel.SaveConfigRowCommand.ExecuteAsync(row);
    }

    private async void EliminarFilaButton_Click(object sender, RoutedEventArgs e)
    {
        var row = (BankAccountConfigRowEditModel)((Button)sender).Tag;
        // The prompt names the row by code and name, and cancelling leaves the row untouched.
        if (!AppDialog.Confirm(this,
            $"¿Eliminar la vinculación de la cuenta {row.ChartAccountCode} - {row.ChartAccountName}? " +
            "Se borra el banco/tipo/moneda/origen configurados — la cuenta contable en sí no se toca, podés volver a configurarla después si fue un error.")) return;
        await ViewModel.DeleteConfigRowCommand.ExecuteAsync(row);
    }
}
