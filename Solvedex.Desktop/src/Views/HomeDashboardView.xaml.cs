/*
 * Takes its view model from the constructor, uses it as DataContext and runs its asynchronous
 * LoadCommand each time the control raises Loaded.
 */
using System.Windows;
using System.Windows.Controls;
using Solvedex.Desktop.ViewModels;

namespace Solvedex.Desktop.Views;

public partial class HomeDashboardView : UserControl
{
    public HomeDashboardView(HomeDashboardViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Loaded += HomeDashboardView_Loaded;
    }

    private HomeDashboardViewModel ViewModel => (HomeDashboardViewModel)DataContext;

    private async void HomeDashboardView_Loaded(object sender, RoutedEventArgs e)
    {
        await ViewModel.LoadCommand.ExecuteAsync(null);
    }
}
