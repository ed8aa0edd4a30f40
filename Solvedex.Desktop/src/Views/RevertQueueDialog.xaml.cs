/*
 * Modal confirmation before reverting operations. Its wording depends on count, stillInFenrino, an
 * optional intro and an optional cancel text. After it closes, the caller reads DialogResult and
 * two checkbox choices.
 */
using System.Windows;

namespace Solvedex.Desktop.Views;

/// <summary>Confirmación de revertir operaciones.</summary>
public partial class RevertQueueDialog : Window
{
    /// <summary>
    /// count sets the title and the confirm button text, with singular wording for 1.
    /// stillInFenrino above zero shows a warning that those operations will be skipped.
    /// </summary>
    public RevertQueueDialog(int count, int stillInFenrino, string? intro = null, string? cancelText = null)
    {
        InitializeComponent();
        // The intro box stays hidden unless the intro has non-blank text.
        if (!string.IsNullOrWhiteSpace(intro))
        {
            IntroText.Text = intro;
            IntroBox.Visibility = Visibility.Visible;
        }
        if (!string.IsNullOrWhiteSpace(cancelText))
        {
            CancelButton.Content = cancelText;
        }
        // Count 3 gives the title "Revertir 3 operaciones" and the button "Revertir 3"; only 1
        // uses the singular, so 0 reads as plural.
        TitleText.Text = count == 1 ? "Revertir 1 operación" : $"Revertir {count} operaciones";
        ConfirmButton.Content = count == 1 ? "Revertir" : $"Revertir {count}";
        // The warning appears only for a positive value; 2 gives the plural text.
        if (stillInFenrino > 0)
        {
            SentWarning.Text = stillInFenrino == 1
                ? "1 de las seleccionadas sigue registrada en FENRINO: se omitirá. Bórrala primero en FENRINO y pulsa Actualizar."
                : $"{stillInFenrino} de las seleccionadas siguen registradas en FENRINO: se omitirán. Bórralas primero en FENRINO y pulsa Actualizar.";
            SentWarning.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Read after the dialog closes; unchecked or indeterminate gives false.
    /// </summary>
    public bool ClearRule => ClearRuleCheck.IsChecked == true;
    public bool RemoveDocumentLinks => RemoveLinksCheck.IsChecked == true;

    /// <summary>
    /// Setting DialogResult closes the window and becomes the value ShowDialog returns.
    /// </summary>
    private void ConfirmButton_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
