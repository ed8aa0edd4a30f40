/*
 * Takes its view model through the constructor, sets it as DataContext, and runs the view model's
 * load command when the view raises Loaded.
 */
using System.Windows;
using System.Windows.Controls;
using Solvedex.Desktop.ViewModels;

namespace Solvedex.Desktop.Views;

public partial class FenrinoOrigenesView : UserControl
{
    public FenrinoOrigenesView(FenrinoOrigenesViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private FenrinoOrigenesViewModel ViewModel => (FenrinoOrigenesViewModel)DataContext;

    private async void View_Loaded(object sender, RoutedEventArgs e)
    {
        await ViewModel.LoadCommand.ExecuteAsync(null);
    }
}
