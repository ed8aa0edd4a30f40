using System.Windows;
using Solvedex.Desktop.ViewModels;

namespace Solvedex.Desktop.Views;

/// <summary>
/// Diálogo para actualizar las credenciales SQL de una empresa cuya conexión falló.
/// </summary>
public partial class CompanyConnectionCredentialWindow : Window
{
    public CompanyConnectionCredentialWindow(CompanyConnectionCredentialViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private CompanyConnectionCredentialViewModel ViewModel => (CompanyConnectionCredentialViewModel)DataContext;

    private async void TestAndSaveButton_Click(object sender, RoutedEventArgs e)
    {
        // The password is read from the PasswordBox here because that control does not bind it;
        // the command gets it as a parameter.
        await ViewModel.TestAndSaveCommand.ExecuteAsync(PasswordBox.Password);
    }
}
