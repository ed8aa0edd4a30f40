/*
 * Code-behind for the company selection window. It binds the view model and asks for confirmation
 * before deactivating a company.
 */
using System.Windows;
using Solvedex.Application.Security;
using Solvedex.Desktop.ViewModels;

namespace Solvedex.Desktop.Views;

public partial class CompanySelectionWindow : Window
{
    public CompanySelectionWindow(CompanySelectionViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private CompanySelectionViewModel ViewModel => (CompanySelectionViewModel)DataContext;

    private void DeactivateCompanyButton_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button inherits its row's CompanySummary as DataContext. If the context is
        // anything else, the cast throws.
        var company = (CompanySummary)((FrameworkElement)sender).DataContext;
        if (!AppDialog.Confirm(this,
            $"¿Desactivar '{company.RazonSocial}'? Dejará de aparecer en la selección de empresas, pero no se borra ningún dato — puedes reactivarla cuando quieras desde \"Ver empresas desactivadas\".",
            "Solvedex ERP"))
        {
            return;
        }

        ViewModel.DeactivateCompanyCommand.Execute(company);
    }
}
