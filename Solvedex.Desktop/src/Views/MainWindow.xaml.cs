/*
 * Main shell window: its view model is also the DataContext; once shown it loads the company data
 * and then its notifications, and it forwards notification and profile clicks.
 */
using System.Windows;
using Solvedex.Desktop.ViewModels;

namespace Solvedex.Desktop.Views;

/// <summary>Ventana principal de la empresa abierta: el menú arriba y la pantalla elegida debajo.</summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;

    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = _viewModel = viewModel;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        await _viewModel.LoadAsync();
        await _viewModel.LoadNotificationsAsync();
    }

    private async void MarkNotificationRead_Click(object sender, RoutedEventArgs e)
        => await _viewModel.MarkNotificationReadCommand.ExecuteAsync((sender as FrameworkElement)?.DataContext as NotificationRow);

    private void Profile_Click(object sender, RoutedEventArgs e) => new ProfileWindow(_viewModel) { Owner = this }.ShowDialog();
}
