using System.Windows;
using Solvedex.Desktop.ViewModels;

namespace Solvedex.Desktop.Views;

/// <summary>
/// Diálogo para ingresar el token de la licencia de una empresa a la que la licencia no dio acceso;
/// se cierra con éxito cuando el token se validó y se guardó (<see cref="LicenseCredentialViewModel.Saved"/>).
/// </summary>
public partial class LicenseCredentialWindow : Window
{
    public LicenseCredentialWindow(LicenseCredentialViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.Saved += (_, _) => DialogResult = true;
    }
}
