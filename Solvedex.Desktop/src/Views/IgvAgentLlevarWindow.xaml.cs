using System.Windows;
using Solvedex.Desktop.ViewModels;

namespace Solvedex.Desktop.Views;

/// <summary>«Llevar a FENRINO» las retenciones y percepciones de IGV, cada una con su factura.</summary>
public partial class IgvAgentLlevarWindow : Window
{
    private readonly IgvAgentLlevarViewModel _viewModel;

    public IgvAgentLlevarWindow(IgvAgentLlevarViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        Loaded += async (_, _) => await viewModel.LoadCommand.ExecuteAsync(null);
        Closing += (_, e) => e.Cancel = viewModel.IsBusy; // no se cierra a media escritura
    }

    private async void Grabar_Click(object sender, RoutedEventArgs e)
        => await HonorarioLlevarWindow.ConfirmAndWriteAsync(this, await _viewModel.PrepareWriteAsync(), _viewModel.WriteAsync);

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
