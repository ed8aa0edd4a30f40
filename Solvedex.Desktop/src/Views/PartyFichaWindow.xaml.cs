using System.Windows;
using Solvedex.Desktop.ViewModels;

namespace Solvedex.Desktop.Views;

/// <summary>Ficha de un cliente o proveedor de FENRINO con sus cuentas bancarias y contables de Solvedex.</summary>
public partial class PartyFichaWindow : Window
{
    public PartyFichaWindow(FenrinoPartiesViewModel viewModel, FenrinoPartyRow row, Window owner)
    {
        InitializeComponent();
        Owner = owner;
        DataContext = row;
        BankAccountsGrid.ItemsSource = viewModel.AccountsOf(row.Rut);
        LedgerAccountsGrid.ItemsSource = viewModel.LedgerAccountsOf(row.Rut);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
