/*
 * Bank account editor bound to the shared BankAccountsViewModel. Save runs SaveBankAccountCommand
 * and closes the window only if ErrorMessage is null or empty afterwards, so failures keep the
 * window open.
 */
using System.Windows;
using Solvedex.Desktop.ViewModels;

namespace Solvedex.Desktop.Views;

public partial class BankAccountDetailsWindow : Window
{
    public BankAccountDetailsWindow(BankAccountsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private BankAccountsViewModel ViewModel => (BankAccountsViewModel)DataContext;

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.SaveBankAccountCommand.ExecuteAsync(null);
        if (string.IsNullOrEmpty(ViewModel.ErrorMessage))
            Close();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
