/*
 * Welcome screen that works with a MainViewModel inherited as DataContext: on load it refreshes
 * quick links and focuses the search box, and keys typed there open results, query the AI or clear
 * the search.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Solvedex.Desktop.ViewModels;

namespace Solvedex.Desktop.Views;

public partial class HomeWelcomeView : UserControl
{
    public HomeWelcomeView()
    {
        InitializeComponent();
    }

    private void HomeWelcomeView_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.RefreshQuickLinks();
        }

        SearchBox.Focus();
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        // With any other DataContext, keys pass through unhandled.
        if (DataContext is not MainViewModel vm) return;

        // A direct result takes priority over the AI: Enter opens only the first result, and the
        // AI branch runs only when the list is empty.
        if (e.Key == Key.Enter && vm.SearchResults.Count > 0)
        {
            vm.OpenNavResultCommand.Execute(vm.SearchResults[0]);
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && vm.IsAiAvailable && vm.SearchText.Trim().Length > 0)
        {
            // Si no hay coincidencia directa y la IA está disponible, un Enter
            // lanza la consulta a la IA con lo escrito.
            vm.AskAiCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            vm.SearchText = string.Empty;
            e.Handled = true;
        }
    }
}
