using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Solvedex.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Solvedex.Desktop.Views;

/// <summary>
/// Vista de Reglas Contables.
/// </summary>
public partial class AccountingRulesView : UserControl
{
    // Checkbox de la cabecera "Seleccionar visibles" de cada card, mantenido en
    // sincronía manual con el flag del grupo (AllVisibleSelected) mediante
    // SetCurrentValue y el PropertyChanged del grupo.
    private readonly Dictionary<RuleMatchGroupViewModel, CheckBox> _headerChecks = new();

    public AccountingRulesView(
        AccountingRulesViewModel viewModel,
        IServiceScopeFactory scopeFactory)
    {
        InitializeComponent();

        DataContext = viewModel;

        // The view model gets a confirm callback that opens a dialog owned by this view, so the
        // prompt appears over this window.
        viewModel.Confirm = message => AppDialog.Confirm(this, message, "Solvedex ERP");
    }

    private AccountingRulesViewModel ViewModel =>
        (AccountingRulesViewModel)DataContext;

    private async void AccountingRulesView_Loaded(object sender, RoutedEventArgs e)
    {
        await ViewModel.LoadBankAccountsAsync();
        await ViewModel.LoadCommand.ExecuteAsync(null);
        // Catalogs load after bank accounts and the main list, each call awaited, so every step
        // starts only once the one before it has finished.
        await ViewModel.LoadCatalogsCommand.ExecuteAsync(null);
        // Regla corporativa (compartidas): actualizar la cartera al entrar a
        // Reglas Contables.
        await ViewModel.AutoSyncSharedRulesAsync();
    }

    private void DirectExpenseLineAccountComboBox_KeyUp(object sender, KeyEventArgs e)
    {
        if (!ComboSearchKeys.ChangesText(e.Key))
        {
            return;
        }

        if (sender is ComboBox { DataContext: DirectExpenseLineInputRow row } comboBox)
        {
            row.UpdateAccountSearch(comboBox.Text);
        }
    }

    // Al cargar el combo, muestra la etiqueta de la cuenta ya seleccionada en la fila.
    private void DirectExpenseLineAccountComboBox_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is ComboBox { DataContext: DirectExpenseLineInputRow row } comboBox &&
            row.SelectedAccountLabel is { } label)
        {
            comboBox.Text = label;
        }
    }

    // Al cambiar la selección, reescribe el texto con la etiqueta de la cuenta de la fila.
    private void DirectExpenseLineAccountComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox { DataContext: DirectExpenseLineInputRow row } comboBox &&
            row.SelectedAccountLabel is { } label)
        {
            comboBox.Text = label;
        }
    }

    // -- Card de cruces (agrupada por documento de referencia): cabecera con
    //    "seleccionar visibles" y desglose por desembolso parcial --------------

    // Cada card (DataGrid) está dentro de su propio RuleMatchGroupViewModel
    // (DataContext). El CheckBox de cabecera de esa card maneja SU grupo.
    private static RuleMatchGroupViewModel? FindGroup(DependencyObject start)
    {
        // Walks up the visual tree from the header checkbox to the first DataGrid whose
        // DataContext is a group; that is the card the header belongs to. Returns null when no
        // such ancestor exists, and the click or load is then ignored.
        for (var current = start; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is DataGrid { DataContext: RuleMatchGroupViewModel group })
            {
                return group;
            }
        }

        return null;
    }

    private void SelectAllCheckBox_Click(object sender, RoutedEventArgs e)
    {
        // Escribe AllVisibleSelected del grupo de la card y fija el IsChecked
        // efectivo de la cabecera con el valor resultante del flag.
        if (sender is CheckBox checkBox && FindGroup(checkBox) is { } group)
        {
            // Setting the flag may not leave it at the requested value, so the header is then set
            // again from the flag as it stands after the write.
            group.AllVisibleSelected = checkBox.IsChecked == true;
            // SetCurrentValue changes the effective value without replacing any binding or style
            // on IsChecked.
            checkBox.SetCurrentValue(ToggleButton.IsCheckedProperty, group.AllVisibleSelected);
        }
    }

    private void SelectAllCheckBox_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox checkBox || FindGroup(checkBox) is not { } group)
        {
            return;
        }

        // Inicializa manualmente IsChecked al Loaded y escucha los cambios del flag.
        // Al descargarse la cabecera se da de baja el handler para evitar fugas y
        // que un cambio del flag toque una cabecera desechada.
        checkBox.SetCurrentValue(ToggleButton.IsCheckedProperty, group.AllVisibleSelected);
        // Removing first keeps one subscription per group when Loaded fires more than once for the
        // same header, for example after the card is recycled or shown again.
        group.PropertyChanged -= Group_PropertyChanged;
        group.PropertyChanged += Group_PropertyChanged;
        // Tag keeps the group so Unloaded can unsubscribe even if the DataContext has already
        // changed or the visual parent is gone.
        checkBox.Tag = group;
        // One header per group: a later Loaded for the same group replaces the entry.
        _headerChecks[group] = checkBox;
    }

    private void SelectAllCheckBox_Unloaded(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox { Tag: RuleMatchGroupViewModel group } checkBox)
        {
            // Without this, the group would keep the view's handler alive and would keep updating
            // a header that is no longer shown.
            group.PropertyChanged -= Group_PropertyChanged;
            _headerChecks.Remove(group);
        }
    }

    private void Group_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Every other property change of the group is ignored; only the select-visible flag
        // affects the header.
        if (e.PropertyName != nameof(RuleMatchGroupViewModel.AllVisibleSelected))
        {
            return;
        }

        if (sender is RuleMatchGroupViewModel group &&
            _headerChecks.TryGetValue(group, out var checkBox))
        {
            // Sincroniza la cabecera con el estado real del grupo cuando algún otro
            // flujo cambia AllVisibleSelected (nuevas filas, acciones fuera de esta card...).
            checkBox.SetCurrentValue(ToggleButton.IsCheckedProperty, group.AllVisibleSelected);
        }
    }

    // Cada fila del cruce tiene un ToggleButton (chip de % pagado) que alterna
    // RuleMatchCandidateRow.IsPopupOpen.
    private void DesglosarToggle_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is ToggleButton { DataContext: RuleMatchCandidateRow row } toggle)
        {
            // Only the popup state is set here; opening or closing the popup itself is left to
            // whatever binds IsPopupOpen.
            row.IsPopupOpen = true;

            // Seleccionar la fila al abrir el popup. Cerrar el popup NO
            // deselecciona. La fila YA procesada no se selecciona.
            if (!row.IsProcessed)
            {
                row.IsSelected = true;
            }
        }
    }

    private void DesglosarToggle_Unchecked(object sender, RoutedEventArgs e)
    {
        if (sender is ToggleButton { DataContext: RuleMatchCandidateRow row } toggle)
        {
            // Unchecking only closes the popup and leaves IsSelected as it is.
            row.IsPopupOpen = false;
        }
    }

    /// <summary>
    /// Cierra el desglose desde el botón explícito del popup.
    /// </summary>
    private void CerrarDesglosePopup_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: RuleMatchCandidateRow row })
        {
            // Only the row's flag is cleared here; the toggle's own checked state is not touched.
            row.IsPopupOpen = false;
        }
    }
}
