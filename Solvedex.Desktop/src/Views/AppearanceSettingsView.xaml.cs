/*
 * Code-behind for a settings view whose account combo boxes each have a DirectExpenseLineInputRow
 * as DataContext. Typing refilters a row's options, and leaving a combo commits a recognised code
 * or label or restores the stored one. Picking an item shows its label. The Save-and-restart
 * button asks for confirmation, saves theme and font through the view model, starts a new instance
 * of the executable and then shuts the current application down. Catalogs load when the control
 * raises Loaded.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Solvedex.Desktop.ViewModels;
using Serilog;

namespace Solvedex.Desktop.Views;

public partial class AppearanceSettingsView : UserControl
{
    public AppearanceSettingsView(AppearanceSettingsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        // Nothing guards this handler, so every Loaded event runs LoadCatalogsAsync again.
        Loaded += async (_, _) => await viewModel.LoadCatalogsAsync();
    }

    /// <summary>
    /// Throws InvalidCastException if DataContext is ever replaced with another type.
    /// </summary>
    private AppearanceSettingsViewModel ViewModel => (AppearanceSettingsViewModel)DataContext;

    // ---- "Valores predeterminados de cuenta" ------------------------------------------------

    private void AccountComboBox_KeyUp(object sender, KeyEventArgs e)
    {
        // Only keys for which ComboSearchKeys.ChangesText returns true refilter; all other key
        // releases do nothing.
        if (!ComboSearchKeys.ChangesText(e.Key)) return;

        if (sender is not ComboBox combo) return;
        if (combo.DataContext is not DirectExpenseLineInputRow rowItem) return;

        // Passes the untrimmed text; trimming only matters for the blank check below.
        rowItem.UpdateAccountSearch(combo.Text);

        // Borrar el texto entero es la accion de "desmarcar".
        if (combo.Text.Trim().Length == 0)
        {
            // Because of the Trim, whitespace-only text such as "   " also counts as clearing.
            rowItem.ClearRequestedByUser = true;
            rowItem.AccountCode = string.Empty;
        }
    }

    private void AccountComboBox_FocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Runs only when keyboard focus leaves the combo and its children; gaining focus returns
        // at once.
        if (e.NewValue is bool gotFocus && gotFocus) return;
        if (sender is not ComboBox combo || combo.DataContext is not DirectExpenseLineInputRow row) return;

        // Al salir del ComboBox no hay nada que hacer si lo que se ve ya es el valor guardado
        // en la fila.
        var currentText = (combo.Text ?? string.Empty).Trim();
        // Blank text is left alone here, because KeyUp already cleared the account.
        if (currentText.Length == 0 || currentText == row.SelectedAccountLabel) return;

        // Only CatalogOption items in the row's current filtered list are candidates.
        var catalogs = row.FilteredAccountOptions.OfType<CatalogOption>().ToList();
        // Codes compare case-insensitively and labels exactly, and the first match wins. For
        // example, "abc" matches code "ABC", but a label typed in a different case does not.
        var match = catalogs.FirstOrDefault(o =>
            string.Equals(o.Code, currentText, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(o.Label, currentText, StringComparison.Ordinal));

        if (match is null)
        {
            // Unica opcion => fijarla.
            var distinct = catalogs.Where(o => o.Code != row.AccountCode).ToList();
            if (distinct.Count == 1) match = distinct[0];
        }

        if (match is not null)
        {
            row.AccountCode = match.Code;
            combo.Text = match.Label;
            return;
        }

        // No se reconocio el texto: dejar lo ya valido.
        combo.Text = row.SelectedAccountLabel ?? string.Empty;
    }

    private void AccountComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Colapsar el texto a la etiqueta elegida.
        if (sender is ComboBox combo && combo.DataContext is DirectExpenseLineInputRow rowItem)
        {
            var selectedLabel = rowItem.SelectedAccountLabel;
            // A null label keeps whatever text is typed.
            if (selectedLabel is not null) combo.Text = selectedLabel;
        }
    }

    // ---- Tema y fuente (boton Guardar y reiniciar) -------------------------------------------

    private void SaveAndRestartButton_Click(object sender, RoutedEventArgs e)
    {
        var message = ViewModel.HasOtherUnsavedChanges
            ? "Solvedex se va a cerrar y volver a abrir para aplicar el tema y el tamaño de letra.\n\n" +
              "Hay cambios sin guardar en otras secciones de Apariencia: se van a perder " +
              "(usa el botón «Guardar» de cada sección). ¿Continuar?"
            : "Solvedex se va a cerrar y volver a abrir para aplicar el tema y el tamaño de letra. ¿Continuar?";

        // Cancelling returns before anything is saved.
        if (!AppDialog.Confirm(this, message, "Solvedex ERP"))
        {
            return;
        }

        try
        {
            // If saving throws, the error is logged, the user is told, and the method returns
            // before any restart.
            ViewModel.SaveThemeAndFont();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Apariencia: no se pudo guardar el tema");
            AppDialog.Info(this, "No se pudo guardar el tema. Vuelve a intentarlo.", "Solvedex ERP");
            return;
        }

        // Reabrir antes de cerrar: si falla al reiniciar, al menos el tema quedo guardado.
        try
        {
            // Environment.ProcessPath is the running executable, and the new instance gets
            // "--restarted" as its argument. Any failure to start it, including a null path, lands
            // in the catch below.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo
                {
                    FileName = Environment.ProcessPath!,
                    Arguments = "--restarted",
                    UseShellExecute = true,
                });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al reiniciar Solvedex después de cambiar el tema");
            AppDialog.Info(this,
                "El tema se guardó, pero no se pudo reiniciar Solvedex automáticamente — cerrala y " +
                "volvela a abrir a mano para verlo aplicado.",
                "Solvedex ERP");
            return;
        }

        // Reached only after the new process started, so the old and new instances briefly
        // overlap.
        System.Windows.Application.Current.Shutdown();
    }
}
