/*
 * Binds the audit log view model and loads it once, because _loaded makes every later Loaded event
 * skip LoadAsync.
 */
using System.Windows;
using System.Windows.Controls;
using Solvedex.Desktop.ViewModels;

namespace Solvedex.Desktop.Views;

public partial class AuditLogView : UserControl
{
    private bool _loaded;

    public AuditLogView(AuditLogViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private async void AuditLogView_Loaded(object sender, RoutedEventArgs e)
    {
        if (_loaded)
        {
            return;
        }

        // Set before awaiting, so a Loaded event during the load also returns.
        _loaded = true;
        await ((AuditLogViewModel)DataContext).LoadAsync();
    }
}
