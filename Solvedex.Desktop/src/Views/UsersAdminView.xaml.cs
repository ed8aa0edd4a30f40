using System.Windows;
using Solvedex.Desktop.ViewModels;

namespace Solvedex.Desktop.Views;

public partial class UsersAdminView
{
    public UsersAdminView(UsersAdminViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // Lo único personalizado de la vista: el admin puede ocultar los KPIs y recordarlo.
        KpiVisibility.AttachToggle(KpiToggle, "usuarios", KpiPanel);
    }

    private UsersAdminViewModel ViewModel => (UsersAdminViewModel)DataContext;

    private async void UsersAdminView_Loaded(object sender, RoutedEventArgs e)
    {
        await ViewModel.LoadCommand.ExecuteAsync(null);
    }

    private async void CreateUserButton_Click(object sender, RoutedEventArgs e)
    {
        // El ViewModel no depende de la PasswordBox: la contraseña se entrega al comando explícitamente.
        await ViewModel.CreateUserCommand.ExecuteAsync(NewPasswordBox.Password);
        // Cleared only after the command finishes. If the command throws, the clear is skipped and
        // the exception leaves this async void handler.
        NewPasswordBox.Clear();
    }

    private async void ResetPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.ResetPasswordCommand.ExecuteAsync(ResetPasswordBox.Password);
        // Same order as creation: the typed password is handed to the command first, then removed
        // from the box.
        ResetPasswordBox.Clear();
    }
}
