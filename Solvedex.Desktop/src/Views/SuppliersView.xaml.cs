using System.Windows;
using Solvedex.Desktop.ViewModels;

namespace Solvedex.Desktop.Views;

public partial class SuppliersView
{
    public SuppliersView(SuppliersViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // Lo único personalizado de la vista: el admin puede ocultar los KPIs y recordarlo.
        KpiVisibility.AttachToggle(KpiToggle, "proveedores", KpiPanel);
    }

    /// <summary>
    /// The cast assumes DataContext is still the SuppliersViewModel set in the constructor.
    /// Assigning any other type makes this property throw.
    /// </summary>
    private SuppliersViewModel ViewModel => (SuppliersViewModel)DataContext;

    private async void SuppliersView_Loaded(object sender, RoutedEventArgs e)
    {
        await ViewModel.LoadCommand.ExecuteAsync(null);
    }
}
