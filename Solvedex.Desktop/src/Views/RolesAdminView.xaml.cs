/*
 * Hosts the custom roles admin screen: the injected view model becomes the DataContext, and its
 * load command runs when the view loads.
 */
using System.Windows.Controls;
using Solvedex.Desktop.ViewModels;

namespace Solvedex.Desktop.Views;

/// <summary>Vista de Roles personalizados.</summary>
public partial class RolesAdminView : UserControl
{
    public RolesAdminView(RolesAdminViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private RolesAdminViewModel ViewModel => (RolesAdminViewModel)DataContext;

    /// <summary>
    /// Loaded fires again whenever the control is re-added to the visual tree, so the data reloads
    /// each time.
    /// </summary>
    private async void RolesAdminView_Loaded(object sender, System.Windows.RoutedEventArgs e) => await ViewModel.LoadCommand.ExecuteAsync(null);
}
