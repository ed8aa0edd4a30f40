/*
 * Tracks whether the detail column of a list/detail grid is open or closed and which optional grid
 * columns are shown, and stores both in one JSON file in the user's application data folder, under
 * this screen's key. The constructor restores the saved state without saving or raising events.
 * Open, Close and the columns menu change the UI first; then Save reads every key from the file,
 * replaces only this key's entry and writes the file back.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace Solvedex.Desktop.Views;

/// <summary>
/// Lista + detalle de las bandejas de documentos (CxC, CxP): abre y cierra la columna del detalle y
/// ofrece el menú de columnas visibles de la grilla. Lo elegido se recuerda por pantalla (clave)
/// en ApplicationData\Solvedex\document-layout.json.
/// </summary>
public sealed class DocumentDetailLayout
{
    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Solvedex", "document-layout.json");

    private readonly ColumnDefinition _spacerColumn;
    private readonly ColumnDefinition _detailColumn;
    private readonly FrameworkElement _detailCard;
    private readonly string _key;
    private readonly (string Header, DataGridColumn Column)[] _columns;
    /// <summary>
    /// Captured once from the XAML width; only the detail width changes later, when the user
    /// resizes the column.
    /// </summary>
    private readonly GridLength _spacerWidth;
    private GridLength _detailWidth;

    public event EventHandler? ClosedChanged;

    public bool IsClosed { get; private set; }

    public DocumentDetailLayout(
        Grid listDetailGrid,
        DataGrid documentsGrid,
        ColumnDefinition spacerColumn,
        ColumnDefinition detailColumn,
        FrameworkElement detailCard,
        string key,
        params (string Header, DataGridColumn Column)[] columns)
    {
        _spacerColumn = spacerColumn;
        _detailColumn = detailColumn;
        _detailCard = detailCard;
        _key = key;
        _columns = columns;
        _spacerWidth = spacerColumn.Width;
        _detailWidth = detailColumn.Width;

        // With no entry for this key, the columns stay as declared in XAML and the detail stays
        // open.
        var saved = LoadAll().GetValueOrDefault(key);
        if (saved is null)
            return;
        // Columns are matched by header text, so a renamed header loses its saved state, and saved
        // headers with no matching column are ignored.
        foreach (var (header, column) in columns)
            column.Visibility = saved.HiddenColumns.Contains(header) ? Visibility.Collapsed : Visibility.Visible;
        // Apply is called instead of SetClosed, so restoring neither rewrites the file nor raises
        // ClosedChanged.
        if (saved.Closed)
            Apply(closed: true);
    }

    public void Open() => SetClosed(false);

    public void Close() => SetClosed(true);

    /// <summary>Menú con una casilla por columna opcional; desmarcarla oculta la columna.</summary>
    public void ShowColumnsMenu(FrameworkElement anchor)
    {
        var menu = new ContextMenu { PlacementTarget = anchor };
        foreach (var (header, column) in _columns)
        {
            // StaysOpenOnClick lets several columns be toggled while the menu stays open; each
            // click saves immediately.
            var item = new MenuItem { Header = header, IsCheckable = true, IsChecked = column.Visibility == Visibility.Visible, StaysOpenOnClick = true };
            item.Click += (_, _) =>
            {
                column.Visibility = item.IsChecked ? Visibility.Visible : Visibility.Collapsed;
                Save();
            };
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    private void SetClosed(bool closed)
    {
        // Repeated Open or Close calls do nothing, so no save and no event.
        if (IsClosed == closed)
            return;
        Apply(closed);
        Save();
        ClosedChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Apply(bool closed)
    {
        // The width the user left is kept, so reopening restores it.
        if (closed && _detailColumn.Width.Value > 0)
            _detailWidth = _detailColumn.Width;
        _detailColumn.Width = closed ? new GridLength(0) : _detailWidth;
        _spacerColumn.Width = closed ? new GridLength(0) : _spacerWidth;
        _detailCard.Visibility = closed ? Visibility.Collapsed : Visibility.Visible;
        IsClosed = closed;
    }

    private void Save()
    {
        // The file is reloaded first so that entries saved by other screens are kept.
        var all = LoadAll();
        all[_key] = new LayoutState(IsClosed,
            _columns.Where(c => c.Column.Visibility != Visibility.Visible).Select(c => c.Header).ToList());
        // A failed write is only logged; the layout on screen stays as the user left it.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(all));
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "No se pudo guardar la disposición de {Key}", _key);
        }
    }

    private static Dictionary<string, LayoutState> LoadAll()
    {
        try
        {
            // A missing file, or a file holding JSON null, gives an empty dictionary.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, LayoutState>>(File.ReadAllText(FilePath)) ?? []
                : [];
        }
        catch (Exception)
        {
            // Un archivo ilegible deja la disposición por defecto.
            return [];
        }
    }

    private sealed record LayoutState(bool Closed, List<string> HiddenColumns);
}
