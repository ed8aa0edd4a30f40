using System.Windows;
using Solvedex.Desktop.ViewModels;

namespace Solvedex.Desktop.Views;

/// <summary>Muestra las líneas del asiento (registrado o en vista previa) y las carga al abrir.</summary>
public partial class JournalPreviewWindow : Window
{
    public JournalPreviewWindow(JournalPreviewViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Loaded += async (_, _) => await viewModel.LoadCommand.ExecuteAsync(null);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
