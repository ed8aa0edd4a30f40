/*
 * Code-behind that binds the company settings view model and loads its data.
 */
using System.Windows;
using Solvedex.Desktop.ViewModels;

namespace Solvedex.Desktop.Views;

public partial class CompanySettingsView : System.Windows.Controls.UserControl
{
    public CompanySettingsView(CompanySettingsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private CompanySettingsViewModel ViewModel => (CompanySettingsViewModel)DataContext;

    /// <summary>
    /// Loading starts only once the view is shown.
    /// </summary>
    private async void CompanySettingsView_Loaded(object sender, RoutedEventArgs e)
    {
        await ViewModel.LoadCommand.ExecuteAsync(null);
    }
}
