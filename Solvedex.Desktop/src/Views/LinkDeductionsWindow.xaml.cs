using System.Windows;
using Solvedex.Desktop.ViewModels;

namespace Solvedex.Desktop.Views;

/// <summary>
/// Vincula el documento elegido en la búsqueda con su desglose (retenciones, detracciones,
/// excedentes): cada línea lleva su cuenta, monto y lado.
/// </summary>
public partial class LinkDeductionsWindow : Window
{
    private readonly ReconciliationLinkViewModel _viewModel;

    public LinkDeductionsWindow(ReconciliationLinkViewModel viewModel, Window owner)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        Owner = owner;
    }

    private async void Link_Click(object sender, RoutedEventArgs e)
    {
        await _viewModel.CreateLinkFromDialogCommand.ExecuteAsync(null);
        // The view model reports any refusal in ErrorMessage and the window stays open to fix it.
        if (string.IsNullOrEmpty(_viewModel.ErrorMessage))
            Close();
    }
}
