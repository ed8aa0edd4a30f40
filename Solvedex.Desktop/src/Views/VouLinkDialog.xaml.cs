using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Solvedex.Application.Reconciliation;
using Solvedex.Desktop.ViewModels;

namespace Solvedex.Desktop.Views;

public partial class VouLinkDialog
{
    private readonly ReconciliationLinkViewModel _viewModel;
    private readonly OpenDocumentSearchResultDto _candidate;

    public VouLinkDialog(ReconciliationLinkViewModel viewModel, OpenDocumentSearchResultDto candidate,
        Window? owner)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _candidate = candidate;
        DataContext = viewModel;
        Owner = owner;
        // La caja nace ajustada al área de trabajo de la pantalla, para que el
        // botón Aceptar y los selectores sean siempre visibles.
        Rect workArea = SystemParameters.WorkArea;
        // Example: with a work area 700 high, the height is Min(720, Max(400, 660)) = 660. With a
        // work area 400 high, Max(400, 360) gives 400, so MinHeight wins even if that is taller
        // than the space left after the 40 margin.
        Height = Math.Min(Height, Math.Max(MinHeight, workArea.Height - 40));
        Width = Math.Min(Width, Math.Max(MinWidth, workArea.Width - 40));
        MaxHeight = workArea.Height;
        _viewModel.PropertyChanged += ViewModel_PropertyChanged;
        // Esc cierra la caja.
        PreviewKeyDown += (_, e) =>
        {
            // Handled in the preview phase, so Escape closes the dialog before a TextBox or
            // ComboBox sees the key. This only closes and does not confirm; Dialog_Closed then
            // clears the selection.
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        };
        Loaded += (_, _) =>
        {
            SolesTextBox.Focus();
            SolesTextBox.SelectAll();
            // Genera la vista previa del asiento en cuanto la caja queda en pantalla.
            _viewModel.StartVouPreview();
        };
        Closed += Dialog_Closed;
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Si el candidato seleccionado deja de ser el de esta caja, se cierra.
        if (e.PropertyName == nameof(ReconciliationLinkViewModel.SelectedVouCandidate)
            && !ReferenceEquals(_viewModel.SelectedVouCandidate, _candidate))
        {
            // The close is deferred so it does not run inside the PropertyChanged notification.
            // IsLoaded skips it if the dialog has already closed.
            Dispatcher.BeginInvoke(() =>
            {
                if (IsLoaded)
                {
                    Close();
                }
            });
        }
    }

    private void Dialog_Closed(object? sender, EventArgs e)
    {
        // Unsubscribing stops the view model from keeping this closed window referenced and
        // calling back into it.
        _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
        _viewModel.StopVouPreview();
        // La selección solo se retira cuando esta caja sigue siendo la dueña,
        // p. ej. cerrada con la X.
        if (ReferenceEquals(_viewModel.SelectedVouCandidate, _candidate))
        {
            _viewModel.SelectedVouCandidate = null;
        }
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void AccountComboBox_KeyUp(object sender, KeyEventArgs e)
    {
        // Only keys that change the text refresh the search, so arrow or navigation keys do not
        // re-filter the list while the user browses it.
        if (!ComboSearchKeys.ChangesText(e.Key))
        {
            return;
        }

        if (sender is ComboBox comboBox
            && comboBox.DataContext is DeductionInputRow row)
        {
            row.UpdateAccountSearch(comboBox.Text);
        }
    }

    private void AccountComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox comboBox
            && comboBox.DataContext is DeductionInputRow row)
        {
            // A null label leaves whatever the user typed in the editable text as it is.
            string? label = row.SelectedAccountLabel;
            if (label is not null)
            {
                comboBox.Text = label;
            }
        }
    }

    private async void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        // La caja de texto enfocada vuelca su valor antes de confirmar, para
        // que el número ya tecleado cuente aunque no haya perdido el foco.
        if (Keyboard.FocusedElement is TextBox focusedTextBox)
        {
            focusedTextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }

        // El botón queda desactivado mientras se procesa la confirmación.
        ConfirmButton.IsEnabled = false;
        try
        {
            await _viewModel.ConfirmVouLinkCommand.ExecuteAsync(null);
        }
        finally
        {
            // The dialog may have closed during the await, through Enter or a candidate change. In
            // that case the button is not re-enabled.
            if (IsLoaded)
            {
                ConfirmButton.IsEnabled = true;
            }
        }
    }
}
