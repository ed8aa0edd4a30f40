/*
 * Code-behind for the bank analysis screen, driving a BankAccountsViewModel set as DataContext. On
 * load it subscribes the view model to changes and runs its load command; on unload it
 * unsubscribes. A voucher line's button opens a modal detail window. Refresh reloads voucher
 * lines, then runs FenrinoMissingWindow.
 */
using System.Windows;
using System.Windows.Controls;
using Solvedex.Application.Banking;
using Solvedex.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Solvedex.Desktop.Views;

public partial class BankAnalysisView : UserControl
{
    /// <summary>
    /// Passed to each voucher detail view model and to FenrinoMissingWindow.RunAsync.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    public BankAnalysisView(BankAccountsViewModel viewModel, IServiceScopeFactory scopeFactory)
    {
        InitializeComponent();
        DataContext = viewModel;
        _scopeFactory = scopeFactory;
    }

    private BankAccountsViewModel ViewModel => (BankAccountsViewModel)DataContext;

    private async void BankAnalysisView_Loaded(object sender, RoutedEventArgs e)
    {
        ViewModel.SubscribeToChanges();
        await ViewModel.LoadCommand.ExecuteAsync(null);
    }

    private void BankAnalysisView_Unloaded(object sender, RoutedEventArgs e)
    {
        ViewModel.UnsubscribeFromChanges();
    }

    private void ViewVoucherDetailButton_Click(object sender, RoutedEventArgs e)
    {
        // The voucher line in Tag supplies its Origen, Vou and Mes to the detail view model.
        var line = (BankVoucherLineDto)((Button)sender).Tag;
        var window = new FenrinoVoucherDetailWindow(
            new FenrinoVoucherDetailViewModel(_scopeFactory, line.Origen, line.Vou, line.Mes))
        { Owner = Window.GetWindow(this) };
        window.ShowDialog();
    }

    private async void RefreshFromFenrino_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.LoadVoucherLinesCommand.ExecuteAsync(null);
        // Transactions reload only when RunAsync returns true; otherwise the current list stays.
        if (await FenrinoMissingWindow.RunAsync(this, _scopeFactory))
            await ViewModel.LoadTransactionsCommand.ExecuteAsync(null);
    }
}
