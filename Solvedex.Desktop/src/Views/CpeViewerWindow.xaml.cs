using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Solvedex.Desktop.ViewModels;

namespace Solvedex.Desktop.Views;

/// <summary>
/// Ventana no modal del visor SIRE: formulario del documento (arriba), líneas (abajo),
/// PDF y XML en pestañas. Se queda abierta mientras se navega por el período; se cierra
/// con la X, la tecla Esc o el botón de cierre. Exige Microsoft Edge WebView2 para el PDF.
/// </summary>
public partial class CpeViewerWindow : Window
{
    /// <summary>
    /// _browserStarting blocks a second initialisation while the first is still awaiting; such a
    /// caller gets false and shows nothing.
    /// </summary>
    private bool _browserReady;
    private bool _browserStarting;
    private string? _shownPdf;

    public CpeViewerWindow(CpeViewerViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        // Tamaño y posición en coordenadas de trabajo (sin tapar la barra de tareas).
        var area = SystemParameters.WorkArea;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Width = Math.Max(MinWidth, Math.Min(1280, area.Width * 0.85));
        Height = Math.Max(MinHeight, area.Height * 0.88);
        Left = area.Left + (area.Width - Width) / 2;
        Top = area.Top + (area.Height - Height) / 2;
        viewModel.PropertyChanged += ViewModel_PropertyChanged;

        // Los cuadros de las celdas usan la vista estándar de WPF: al cerrar se quita el
        // foco para que su texto en edición se confirme (LostFocus) antes de desenganchar.
        Closing += (_, _) => Keyboard.ClearFocus();
        // The returned tasks are discarded, so closing never waits for either save to finish.
        Closing += (_, _) => _ = viewModel.SavePendingGlosaAsync();   // por si quedó texto sin confirmar

        Closing += (_, _) =>
        {
            _ = viewModel.SavePendingItemsAsync(); // líneas editadas y no guardadas
        };

        viewModel.PropertyChanged += (_, e) =>
        {
            if(e.PropertyName == nameof(CpeViewerViewModel.ShowItemAccounts))
            {
                ItemAccountColumn.Visibility = viewModel.ShowItemAccounts ? Visibility.Visible : Visibility.Collapsed;
                ItemCostCenterColumn.Visibility = ItemAccountColumn.Visibility;
                ItemGlosaColumn.Visibility = ItemAccountColumn.Visibility;
            }

        };

        ItemAccountColumn.Visibility = viewModel.ShowItemAccounts ? Visibility.Visible : Visibility.Collapsed;
        ItemCostCenterColumn.Visibility = ItemAccountColumn.Visibility;
        ItemGlosaColumn.Visibility = ItemAccountColumn.Visibility;

        Closed += (_, _) =>
        {
            // The inline handlers stay attached to the view model, but they only touch this
            // window's columns.
            viewModel.PropertyChanged -= ViewModel_PropertyChanged;
            PdfBrowser.Dispose();
        };
    }

    private CpeViewerViewModel ViewModel => (CpeViewerViewModel)DataContext;

    /// <summary>Las líneas afectadas por el aplicador: las seleccionadas si hay varias,
    /// o todas cuando hay una o ninguna seleccionada.</summary>
    private IReadOnlyList<CpeItemRow> BulkTargets()
    {
        // A single selected row counts as no selection, so one accidental click does not narrow
        // the target to that line.
        var selected = ItemsGrid.SelectedItems.OfType<CpeItemRow>().ToList();
        return selected.Count >= 2 ? selected : ViewModel.ItemRows.ToList();
    }

    private void ItemsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        int selected = ItemsGrid.SelectedItems.OfType<CpeItemRow>().Count();
        BulkTargetText.Text = selected >= 2
            ? $"Se aplica a las {selected} líneas seleccionadas"
            : "Se aplica a todas las líneas";
    }

    // ---------------------------------------------------------------------
    // Tabulación de la hoja de líneas (estándar de hoja de cálculo):
    // Tab y Enter cruzan las celdas de izquierda a derecha y saltan a la siguiente fila
    // al llegar al final; Mayús+Tab retrocede; al final del todo (o al principio) sale
    // de la grilla en lugar de quedarse atrapado.
    // ---------------------------------------------------------------------

    private DataGridColumn[] EditableColumns => new[] { ItemAccountColumn, ItemCostCenterColumn, ItemGlosaColumn };

    private void ItemsGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if(e.Key != Key.Tab && e.Key != Key.Enter) { return; }
        if(!ViewModel.ShowItemAccounts) { return; }
        if(e.OriginalSource is not DependencyObject source) { return; }

        var cell = FindAncestor<DataGridCell>(source);
        if(cell?.DataContext is not CpeItemRow row) { return; }

        // Only the three editable columns take part; Tab or Enter in any other cell keeps its
        // default behaviour.
        int col = Array.IndexOf(EditableColumns, cell.Column);
        int current = ViewModel.ItemRows.IndexOf(row);
        if(col < 0 || current < 0) { return; }

        // Confirma lo que se está escribiendo antes de saltar a la siguiente celda.
        FindAncestor<AccountPicker>(source)?.CommitPending();

        // Enter solo avanza desde el buscador o un cuadro de texto; en otro control se deja pasar.
        if(e.Key == Key.Enter && FindAncestor<AccountPicker>(source) is null && source is not TextBox) { return; }

        // Shift only reverses Tab; Shift+Enter still moves forward.
        bool back = e.Key == Key.Tab && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        // Wrapping example with three columns: forward from column 2 of row 4 gives column 0 of
        // row 5, and back from column 0 of row 4 gives column 2 of row 3.
        col += back ? -1 : 1;
        if(col >= EditableColumns.Length)
        {
            col = 0;
            current++;
        }

        if(col < 0)
        {
            col = EditableColumns.Length - 1;
            current--;
        }

        // The key is consumed before the boundary checks, so the DataGrid never moves focus itself
        // once it reaches this point.
        e.Handled = true;

        // Terminó la hoja: suelta el foco y deja el puntero en la cuenta de cabecera
        // del aplicador. Al retroceder desde la primera celda se va al botón del aplicador.
        if(current >= ViewModel.ItemRows.Count)
        {
            Keyboard.ClearFocus();
            BulkCuentaPicker.FocusAndSelectAll();
            return;
        }

        if(current < 0)
        {
            BulkClearButton.Focus();
            return;
        }

        FocusEditor(current, col);
    }

    /// <summary>
    /// Tab desde el botón del aplicador entra en la primera celda editable de la hoja.
    /// </summary>
    private void BulkClear_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only a plain forward Tab is taken over; Shift+Tab, an empty sheet or hidden account
        // columns keep normal navigation.
        if(e.Key != Key.Tab || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)
            || ViewModel.ItemRows.Count == 0 || !ViewModel.ShowItemAccounts) { return; }

        e.Handled = true;
        FocusEditor(0, 0);
    }

    private void FocusEditor(int row, int col)
    {
        var item = ViewModel.ItemRows[row];
        var column = EditableColumns[col];
        // ScrollIntoView plus UpdateLayout makes the row and cell containers exist under
        // virtualization; otherwise GetCellContent returns null for off-screen rows.
        ItemsGrid.ScrollIntoView(item, column);
        ItemsGrid.UpdateLayout();

        var content = column.GetCellContent(item);
        // With no generated content, focus stays where it was and the key has already been
        // consumed.
        if(content is null) { return; }

        // La cuenta es un buscador: deja el cuadro listo para que el siguiente dictado
        // lo reemplace sin tener que borrar el valor anterior primero.
        if((content as AccountPicker ?? FindDescendant<AccountPicker>(content)) is { } picker)
        {
            picker.FocusAndSelectAll();
            return;
        }

        if((content as TextBox ?? FindDescendant<TextBox>(content)) is { } box)
        {
            box.Focus();
            box.SelectAll();
        }
    }

    private static T? FindAncestor<T>(DependencyObject? node) where T : DependencyObject
    {
        // Walks the visual tree where possible and falls back to the logical parent for non-visual
        // nodes such as text content elements, which have no visual parent.
        while(node is not null and not T)
        {
            node = node is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        }

        return node as T;
    }

    /// <summary>
    /// Depth-first; it returns the first match in child order, not the nearest one by depth.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject node) where T : DependencyObject
    {
        for(int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(node); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(node, i);
            if(child is T match) { return match; }

            if(FindDescendant<T>(child) is { } deeper) { return deeper; }
        }

        return null;
    }

    private async void BulkApply_Click(object sender, RoutedEventArgs e)
    {
        Keyboard.ClearFocus(); // pasa por los LostFocus para guardar la glosa en edición
        await ViewModel.ApplyBulkAsync(BulkTargets());
    }

    private async void BulkClear_Click(object sender, RoutedEventArgs e)
    {
        Keyboard.ClearFocus(); // al confirmar la edición la fila se guarda sola
        await ViewModel.ClearBulkAsync(BulkTargets());
    }

    private async void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only reloads while the PDF tab (index 1) is selected; otherwise the tab's own selection
        // handler loads it when opened.
        if(e.PropertyName == nameof(CpeViewerViewModel.Row) && ViewModel.SelectedTab == CpeViewerViewModel.TabPdf)
        {
            await ShowPdfAsync();
        }
    }

    private async void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles, so a DataGrid or ComboBox inside a tab would otherwise trigger
        // a PDF reload.
        if(e.OriginalSource != Tabs) { return; } // ignora el SelectionChanged que sube de los controles hijos

        if(Tabs.SelectedIndex == CpeViewerViewModel.TabPdf)
        {
            await ShowPdfAsync();
        }
    }

    private async Task ShowPdfAsync()
    {
        string? path = ViewModel.PdfPath;
        // A missing or deleted file leaves the previous PDF on screen rather than clearing it.
        if(string.IsNullOrEmpty(path) || !File.Exists(path)) { return; }
        if(!await EnsureBrowserAsync()) { return; }
        path = ViewModel.PdfPath;
        if(string.IsNullOrEmpty(path) || !File.Exists(path)) { return; }

        // Navigation is skipped when the same file is already shown; the comparison ignores case,
        // as Windows paths do.
        if(string.Equals(_shownPdf, path, StringComparison.OrdinalIgnoreCase)) { return; }
        _shownPdf = path;
        PdfBrowser.CoreWebView2.Navigate(new Uri(path).AbsoluteUri);
    }

    private async Task<bool> EnsureBrowserAsync()
    {
        // Once ready, the browser is reused for every document shown in this window.
        if(_browserReady) { return true; }
        if(_browserStarting) { return false; }

        _browserStarting = true;
        try
        {
            string userData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Solvedex", "WebView2");

            var environment = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(userDataFolder: userData);
            await PdfBrowser.EnsureCoreWebView2Async(environment);
            PdfBrowser.CoreWebView2.Settings.AreDevToolsEnabled = false;
            PdfBrowser.CoreWebView2.Settings.IsStatusBarEnabled = false;

            _browserReady = true;
            PdfStatus.Visibility = Visibility.Collapsed;
            return true;
        }
        catch(Exception ex)
        {
            Serilog.Log.Error(ex, "SIRE: no se pudo iniciar el navegador WebView2 para el PDF");
            PdfStatus.Text = "No se pudo mostrar el PDF aquí (falta Microsoft Edge WebView2). Usa «Abrir aparte».";
            PdfStatus.Visibility = Visibility.Visible;
            return false;
        }
        finally
        {
            // Reset on success and failure alike, so a failed start can be retried the next time
            // the PDF tab is opened.
            _browserStarting = false;
        }
    }

    private void CopyXml_Click(object sender, RoutedEventArgs e)
    {
        if(ViewModel.XmlText.Length == 0) { return; }

        try
        {
            System.Windows.Clipboard.SetText(ViewModel.XmlText);
        }
        catch(Exception ex)
        {
            Serilog.Log.Warning(ex, "SIRE: no se pudo copiar el XML");
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Dentro de un cuadro de texto solo se atiende Esc; el resto de teclas quedan para el cuadro.
        if(e.Key != Key.Escape && e.OriginalSource is TextBox) { return; }

        switch(e.Key)
        {
            case Key.Escape:
                Close();
                e.Handled = true;
                break;

            // RePág: documento previo / AvPág: documento siguiente.
            case Key.PageUp:
                if(ViewModel.PreviousCommand.CanExecute(null))
                {
                    ViewModel.PreviousCommand.Execute(null);
                    e.Handled = true;
                }
                break;

            case Key.PageDown:
                if(ViewModel.NextCommand.CanExecute(null))
                {
                    ViewModel.NextCommand.Execute(null);
                    e.Handled = true;
                }
                break;
        }
    }

    private void GlosaBox_KeyDown(object sender, KeyEventArgs e)
    {
        if(e.Key != Key.Enter) { return; }

        if(ViewModel.UseGlosaCommand.CanExecute(null))
        {
            ViewModel.UseGlosaCommand.Execute(null);
        }

        // Enter is consumed even when the command cannot run, so it never reaches the window or a
        // default button.
        e.Handled = true;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is pressed, hence the check.
        if(e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
}
