/*
 * Shows the customers screen: it binds the given view model, wires the KPI panel toggle and runs
 * the view model's load command when the control loads.
 */
using System.Windows;
using System.Windows.Controls;
using Solvedex.Desktop.ViewModels;

namespace Solvedex.Desktop.Views;

public partial class CustomersView : UserControl
{
    public CustomersView(CustomersViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        KpiVisibility.AttachToggle(KpiToggle, "clientes", KpiPanel);
    }

    private CustomersViewModel ViewModel => (CustomersViewModel)DataContext;

    private async void CustomersView_Loaded(object sender, RoutedEventArgs e)
    {
        // ViewModel casts DataContext, so this relies on the constructor having set it to a
        // CustomersViewModel.
        await ViewModel.LoadCommand.ExecuteAsync(null);
    }
}
