/*
 * Code-behind for the integration settings cards. Each card's controls carry an
 * IntegrationSectionViewModel as their DataContext. Secrets sit in PasswordBoxes, whose Password
 * cannot be data-bound, so the handlers read the boxes directly and hand the values to the view
 * model. A box is found by climbing the visual tree to the nearest Border, taken as the card, and
 * then searching that Border's descendants. The untagged box holds the main credential, while
 * boxes tagged ClientSecret or NetworkPassword hold extra secrets. Save empties the boxes after
 * handing their values over. File pickers fill paths on the section, and the connection test is
 * chosen by the section's SystemKey.
 */
using System.Windows.Controls;
using Solvedex.Desktop.ViewModels;
using Solvedex.Domain.Entities;
using Solvedex.Persistence.Integrations;

namespace Solvedex.Desktop.Views;

public partial class IntegrationsView : UserControl
{
    public IntegrationsView(IntegrationsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private IntegrationsViewModel ViewModel => (IntegrationsViewModel)DataContext;

    private async void IntegrationsView_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        await ViewModel.LoadCommand.ExecuteAsync(null);
    }

    private void BrowsePleProgram_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Senders whose DataContext is not a section are ignored.
        if (sender is not System.Windows.FrameworkElement { DataContext: IntegrationSectionViewModel section })
        {
            return;
        }

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Programa PLE de SUNAT",
            Filter = "Programa o acceso directo (*.exe;*.lnk;*.bat;*.jar)|*.exe;*.lnk;*.bat;*.jar|Todos los archivos (*.*)|*.*",
            DereferenceLinks = false,
        };

        if (dialog.ShowDialog() == true)
        {
            section.PleProgramPath = dialog.FileName;
        }
    }

    /// <summary>The untagged PasswordBox in the same card as the corresponding Save button.</summary>
    private static System.Windows.Controls.PasswordBox? FindCredentialBox(System.Windows.DependencyObject start)
    {
        // Each Save button lives in the same card's border as its own box;
        // tagged boxes in that card hold other secrets and are skipped.
        var border = System.Windows.Media.VisualTreeHelper.GetParent(start);
        // Climbs to the first Border ancestor, so with nested borders the innermost one bounds the
        // search. If no Border is found, the climb reaches the root and null is returned.
        while (border is not null and not System.Windows.Controls.Border)
        {
            border = System.Windows.Media.VisualTreeHelper.GetParent(border);
        }

        // The search is depth-first in child order, so the first untagged box found is the one
        // used.
        return border is null ? null : FindUntaggedBox(border);
    }

    /// <summary>
    /// Depth-first search that tests each child before descending into it, returning the first
    /// descendant of type T or null.
    /// </summary>
    private static T? FindVisualChild<T>(System.Windows.DependencyObject parent) where T : System.Windows.DependencyObject
    {
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T found)
            {
                return found;
            }

            var deeper = FindVisualChild<T>(child);
            if (deeper is not null)
            {
                return deeper;
            }
        }

        return null;
    }

    private void SaveButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var button = (Button)sender;
        var section = (IntegrationSectionViewModel)button.DataContext;
        var credentialBox = FindCredentialBox(button);
        // A blank box yields null rather than an empty string.
        var password = credentialBox?.Password is { Length: > 0 } ? credentialBox.Password : null;

        // SUNAT cards also read a box tagged ClientSecret; other cards read an optional box tagged
        // NetworkPassword.
        if (section.SystemKey == IntegrationSystemKey.SunatClaveSol)
        {
            // A blank client-secret box also becomes null.
            var clientSecret = FindTaggedBox(button, "ClientSecret")?.Password is { Length: > 0 } clientSecretText ? clientSecretText : null;
            ViewModel.SaveSunatAsync(section, password, clientSecret);
            if (credentialBox is not null)
            {
                // The main box is emptied after its text has been handed to SaveSunatAsync.
                credentialBox.Password = string.Empty;
            }

            // The client secret box is cleared too, so nothing lingers on screen.
            var secretBox = FindTaggedBox(button, "ClientSecret");
            if (secretBox is not null)
            {
                secretBox.Password = string.Empty;
            }
        }
        else
        {
            var networkPassword = FindTaggedBox(button, "NetworkPassword");
            // The network password travels on a section property rather than in the command
            // parameter, and it is set before the command executes.
            section.PendingNetworkPassword = networkPassword?.Password is { Length: > 0 } ? networkPassword.Password : null;
            // The command parameter is a tuple of the section and the main password, which is null
            // when the box was blank.
            ViewModel.SaveSectionCommand.Execute((section, password));
            if (credentialBox is not null)
            {
                credentialBox.Password = string.Empty;
            }

            // The network password box is cleared on the spot so nothing lingers on screen.
            if (networkPassword is not null)
            {
                networkPassword.Password = string.Empty;
            }
        }
    }

    /// <summary>A tagged PasswordBox anywhere in the card this save button lives in.</summary>
    private static System.Windows.Controls.PasswordBox? FindTaggedBox(System.Windows.DependencyObject start, string tag)
    {
        // Same climb to the nearest Border as FindCredentialBox, followed by a search for a box
        // whose Tag equals the given string exactly.
        var border = System.Windows.Media.VisualTreeHelper.GetParent(start);
        while (border is not null and not System.Windows.Controls.Border)
        {
            border = System.Windows.Media.VisualTreeHelper.GetParent(border);
        }

        return border is null ? null : FindByTag(border, tag);
    }

    private static System.Windows.Controls.PasswordBox? FindUntaggedBox(System.Windows.DependencyObject node)
    {
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(node); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(node, i);
            // Only a box with a null Tag qualifies. A box with any other Tag is passed over, but
            // its own descendants are still searched.
            if (child is System.Windows.Controls.PasswordBox box && box.Tag is null)
            {
                return box;
            }

            var deeper = FindUntaggedBox(child);
            if (deeper is not null)
            {
                return deeper;
            }
        }

        return null;
    }

    private static System.Windows.Controls.PasswordBox? FindByTag(System.Windows.DependencyObject node, string wanted)
    {
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(node); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(node, i);
            // Only string Tags are compared, with ordinal equality, so a non-string Tag never
            // matches.
            if (child is System.Windows.Controls.PasswordBox box
                && box.Tag is string tag
                && tag == wanted)
            {
                return box;
            }

            var deeper = FindByTag(child, wanted);
            if (deeper is not null)
            {
                return deeper;
            }
        }

        return null;
    }

    private void EnabledCheckBox_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var checkBox = (CheckBox)sender;
        var section = (IntegrationSectionViewModel)checkBox.DataContext;
        var credentialBox = FindCredentialBox(checkBox);
        var password = credentialBox?.Password is { Length: > 0 } ? credentialBox.Password : null;
        // Toggling Enabled saves the whole section at once, together with the current main-box
        // text. Unlike Save, it leaves the box filled.
        ViewModel.SaveSectionCommand.Execute((section, password));
    }

    private async void SaveAiButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The box is cleared once the key is safely stored.
        if (await ViewModel.Ai.SaveAsync(AiKeyBox.Password))
        {
            AiKeyBox.Clear();
        }
    }

    private void TestConnectionButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var section = ((System.Windows.FrameworkElement)sender).DataContext as IntegrationSectionViewModel;
        // A section that is not SUNAT, or a sender with no section, falls through to the FENRINO
        // test.
        if (section is not null && section.SystemKey == IntegrationSystemKey.SunatClaveSol)
        {
            // The SUNAT test command is executed with a null parameter, so it does not get the
            // section from here.
            ViewModel.TestSunatConnectionCommand.Execute(null);
            return;
        }

        ViewModel.TestFenrinoConnectionCommand.Execute(null);
    }

    private void CatalogCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Picking a company prefills its clave from the catalogue.
        if (sender is ComboBox { DataContext: IntegrationSectionViewModel section } combo
            && combo.SelectedItem is not null)
        {
            // The box is an uncontrolled PasswordBox, so it cannot be bound to
            // the catalogue's clave: after SelectionChanged lands it is
            // overwritten with section.CatalogPassword directly, deferred to
            // Background priority so the selected item has settled in first.
            Dispatcher.BeginInvoke(() =>
            {
                // The card lookup runs inside the deferred call, so it searches the tree as it
                // stands when the call executes.
                var credentialBox = FindCredentialBox(combo);
                if (credentialBox is not null)
                {
                    // CatalogPassword is read when the deferred call runs, not at the moment of
                    // selection.
                    credentialBox.Password = section.CatalogPassword;
                }
            }, System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    private void BrowseCatalogButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var section = (IntegrationSectionViewModel)((System.Windows.FrameworkElement)sender).DataContext;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Catálogo de empresas de FENRINO (EMPRESA.mdh)|EMPRESA.mdh;*.mdh|Todos los archivos (*.*)|*.*",
            Title = "Selecciona el archivo EMPRESA.mdh de FENRINO",
        };

        // A fixed default folder becomes the starting point only if it exists; otherwise the
        // dialog chooses its own.
        if (System.IO.Directory.Exists(@"C:\fenrino"))
        {
            dialog.InitialDirectory = @"C:\fenrino";
        }

        if (dialog.ShowDialog() == true)
        {
            // The section loads the file whatever it contains. Only the decision to remember the
            // path depends on how many companies it yielded.
            section.LoadCatalog(dialog.FileName);

            // Only a catalogue that loaded companies is remembered.
            if (section.CatalogCompanies.Count > 0)
            {
                FenrinoCompanyCatalog.RememberPath(dialog.FileName);
            }
        }
    }

    private void BrowseFileButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var section = (IntegrationSectionViewModel)((System.Windows.FrameworkElement)sender).DataContext;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Base de datos Access (*.mdb;*.accdb)|*.mdb;*.accdb|Todos los archivos (*.*)|*.*",
            Title = "Selecciona la base de datos de FENRINO",
        };

        if (dialog.ShowDialog() == true)
        {
            // Cancelling the dialog leaves FilePath unchanged.
            section.FilePath = dialog.FileName;
        }
    }
}
