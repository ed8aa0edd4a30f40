using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Serilog;

namespace Solvedex.Desktop.Views;

/// <summary>
/// Selector de columnas para los DataGrid (se registra junto con <see cref="DataGridHorizontalWheel"/>):
///  - Por variante (<c>Variant</c>): las columnas con <c>OnlyFor</c> salen solo en su variante y
///    <c>VariantOrder</c> indica qué columnas (por título) se ven y en qué orden.
///  - Click derecho sobre un encabezado → qué columnas ver, persistido local.
/// Solo actúa sobre DataGrid con <c>AutoGenerateColumns="False"</c>.
/// </summary>
public static class DataGridColumnChooser
{
    public static void Register()
    {
        // Class handlers cannot be unregistered, so a second call would attach every handler twice
        // and run each grid's Loaded and right-click logic twice.
        if (_registered) return;
        _registered = true;
        EventManager.RegisterClassHandler(typeof(DataGrid), FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnGridLoaded));
        EventManager.RegisterClassHandler(
            typeof(DataGridColumnHeader), UIElement.PreviewMouseRightButtonUpEvent,
            new MouseButtonEventHandler(OnHeaderRightClick));
    }

    /// <summary>DataGrid con columnas propias (AutoGenerate=False) y no excluido por nombre.</summary>
    private static bool Enabled(DataGrid grid) =>
        !grid.AutoGenerateColumns && !ExcludedGridNames.Contains(grid.Name);

    /// <summary>Variante activa del DataGrid (<c>Documentos</c>, <c>Periodos</c>...): al cambiar
    /// se vuelven a aplicar el orden, el ámbito de las columnas y la preferencia guardada.</summary>
    public static readonly DependencyProperty VariantProperty =
        DependencyProperty.RegisterAttached("Variant", typeof(object), typeof(DataGridColumnChooser),
            new PropertyMetadata(null, OnVariantChanged));

    public static object? GetVariant(DependencyObject element) => element.GetValue(VariantProperty);
    public static void SetVariant(DependencyObject element, object? value) => element.SetValue(VariantProperty, value);

    /// <summary>Esta columna sale <b>solo</b> cuando la variante del grid coincide con el valor
    /// (p. ej. <c>OnlyFor="Recibir"</c>); en las demás se oculta. Sin <c>OnlyFor</c>, la
    /// columna sale en todas.</summary>
    public static readonly DependencyProperty OnlyForProperty =
        DependencyProperty.RegisterAttached("OnlyFor", typeof(string), typeof(DataGridColumnChooser),
            new PropertyMetadata(null));

    public static string? GetOnlyFor(DependencyObject element) => (string?)element.GetValue(OnlyForProperty);
    public static void SetOnlyFor(DependencyObject element, string? value) => element.SetValue(OnlyForProperty, value);

    private static string VariantOf(DataGrid grid) => GetVariant(grid)?.ToString() ?? string.Empty;

    /// <summary>Orden de columnas POR VARIANTE: por variante, la secuencia de <b>títulos</b> de
    /// columna que debe seguir el DataGrid (<c>"Documentos=Fecha;Número;Tercero;"</c>, variantes
    /// separadas por <c>|</c>).</summary>
    public static readonly DependencyProperty VariantOrderProperty =
        DependencyProperty.RegisterAttached("VariantOrder", typeof(string), typeof(DataGridColumnChooser),
            new PropertyMetadata(null));

    public static string? GetVariantOrder(DependencyObject element) => (string?)element.GetValue(VariantOrderProperty);
    public static void SetVariantOrder(DependencyObject element, string? value) => element.SetValue(VariantOrderProperty, value);

    /// <summary>
    /// Returns the title list for the active variant, or null when there is no spec, no variant or
    /// no entry for it. Example: "Documentos=Fecha;Número|Periodos=Mes" with variant "documentos"
    /// gives [Fecha, Número]. Variant names are matched without case, and an entry with nothing
    /// before "=" is skipped.
    /// </summary>
    private static List<string>? OrderOf(DataGrid grid)
    {
        var spec = GetVariantOrder(grid);
        var variant = VariantOf(grid);
        if (string.IsNullOrWhiteSpace(spec) || variant.Length == 0) return null;
        foreach (var part in spec.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var idx = part.IndexOf('=');
            if (idx > 0 && string.Equals(part[..idx].Trim(), variant, StringComparison.OrdinalIgnoreCase))
                return part[(idx + 1)..].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }
        return null;
    }

    /// <summary>Repone el orden original del XAML y, si la variante declara un orden, muestra
    /// solo las columnas nombradas (en ese orden, tras las columnas sin título) y oculta las
    /// demás columnas con título del ámbito.</summary>
    private static void ApplyOrder(DataGrid grid, List<string>? order)
    {
        // Columns are sorted by the index captured the first time they were seen, so a repeat call
        // starts again from the XAML order and not from the previous variant's order. A column
        // with no captured index falls back to its current position in Columns.
        var original = grid.Columns
            .OrderBy(c => (int?)c.GetValue(OriginalIndexProperty) ?? grid.Columns.IndexOf(c))
            .ToList();
        List<DataGridColumn> target;
        if (order == null)
        {
            target = original;
        }
        else
        {
            // When two in-scope columns share a title, TryAdd keeps the first one, so only that
            // column can be listed. A listed title that matches no column is ignored.
            var byTitle = new Dictionary<string, DataGridColumn>(StringComparer.OrdinalIgnoreCase);
            foreach (var col in original.Where(c => InScope(grid, c)))
            {
                var title = Title(col);
                if (title.Length > 0) byTitle.TryAdd(title, col);
            }
            var listed = order.Where(byTitle.ContainsKey).Select(t => byTitle[t]).Distinct().ToList();
            // Only titled in-scope columns are shown or hidden here. Untitled columns keep their
            // visibility, and out-of-scope columns are hidden later by Apply.
            foreach (var col in original.Where(c => Title(c).Length > 0 && InScope(grid, c)))
                col.Visibility = listed.Contains(col) ? Visibility.Visible : Visibility.Collapsed;
            // The final order is untitled columns first, then the listed columns in spec order,
            // then the remaining titled columns in original order. Every column gets a slot, so
            // the display indices 0..n-1 stay a permutation.
            target = original.Where(c => Title(c).Length == 0)
                .Concat(listed)
                .Concat(original.Where(c => Title(c).Length > 0 && !listed.Contains(c)))
                .ToList();
        }
        // Setting a DisplayIndex can throw partway through, for example while the grid is still
        // generating columns. In that case the order is left partly applied and only a warning is
        // logged.
        try
        {
            for (var i = 0; i < target.Count; i++)
                if (target[i].DisplayIndex != i) target[i].DisplayIndex = i;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Columnas: no se pudo aplicar el orden de la variante");
        }
    }

    private static bool InScope(DataGrid grid, DataGridColumn column)
    {
        var onlyFor = GetOnlyFor(column);
        return string.IsNullOrEmpty(onlyFor)
            || string.Equals(onlyFor, VariantOf(grid), StringComparison.OrdinalIgnoreCase);
    }

    // Visibilidad e índice originales de cada columna (foto tomada la primera vez que se ve),
    // y variante aplicada por última vez a cada grid.
    private static readonly DependencyProperty DefaultVisibilityProperty =
        DependencyProperty.RegisterAttached("DefaultVisibility", typeof(Visibility?), typeof(DataGridColumnChooser),
            new PropertyMetadata(null));

    private static readonly DependencyProperty OriginalIndexProperty =
        DependencyProperty.RegisterAttached("OriginalIndex", typeof(int?), typeof(DataGridColumnChooser),
            new PropertyMetadata(null));

    private static readonly DependencyProperty AppliedVariantProperty =
        DependencyProperty.RegisterAttached("AppliedVariant", typeof(string), typeof(DataGridColumnChooser),
            new PropertyMetadata(null));

    /// <summary>
    /// The first value captured wins: later calls only fill columns added since. This keeps the
    /// XAML defaults even after Apply or the user has changed Visibility.
    /// </summary>
    private static void CaptureDefaults(DataGrid grid)
    {
        for (var i = 0; i < grid.Columns.Count; i++)
        {
            var column = grid.Columns[i];
            if (column.GetValue(DefaultVisibilityProperty) == null)
                column.SetValue(DefaultVisibilityProperty, column.Visibility);
            if (column.GetValue(OriginalIndexProperty) == null)
                column.SetValue(OriginalIndexProperty, i);
        }
    }

    private static void OnVariantChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Before Loaded the Columns collection and the ancestors used by KeyOf may not be ready.
        // OnGridLoaded does the first application instead.
        if (d is not DataGrid grid || !grid.IsLoaded || !Enabled(grid)) return;
        CaptureDefaults(grid); // captura las columnas aún sin foto
        Apply(grid);
    }

    private static void OnGridLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not DataGrid grid || !Enabled(grid)) return;
        CaptureDefaults(grid);
        Apply(grid);
    }

    /// <summary>
    /// The steps run in a fixed order: restore defaults on a variant change, then the variant
    /// order, then the OnlyFor scope, then the saved preference. Each later step overrides the
    /// earlier ones.
    /// </summary>
    private static void Apply(DataGrid grid)
    {
        var variant = VariantOf(grid);
        var applied = (string?)grid.GetValue(AppliedVariantProperty);

        // Defaults are restored only when a different variant was applied before. On the first
        // application, or on a reload with the same variant, the current visibility is left as it
        // is.
        if (applied != null && !string.Equals(applied, variant, StringComparison.Ordinal))
        {
            foreach (var c in grid.Columns)
                if (c.GetValue(DefaultVisibilityProperty) is Visibility dv) c.Visibility = dv;
        }
        grid.SetValue(AppliedVariantProperty, variant);

        // Orden de columnas por variante (se repone el orden original en cada aplicación).
        var order = OrderOf(grid);
        // A spec that exists but has no entry for this variant still calls ApplyOrder with null,
        // so the XAML order comes back. A grid with no spec is never reordered.
        if (order != null || GetVariantOrder(grid) != null)
            ApplyOrder(grid, order);

        // Ocultar las columnas de otras variantes (OnlyFor ≠ variante activa).
        foreach (var c in grid.Columns)
            if (!InScope(grid, c)) c.Visibility = Visibility.Collapsed;

        // Preferences are looked up by title under a key that includes the variant, so each
        // variant keeps its own choice.
        var hidden = Load();
        var key = KeyOf(grid);
        hidden.TryGetValue(key, out var hiddenTitles);
        hidden.TryGetValue(key + VisibleSuffix, out var visibleTitles);
        if ((hiddenTitles == null || hiddenTitles.Count == 0)
            && (visibleTitles == null || visibleTitles.Count == 0)) return;

        var titled = grid.Columns
            .Where(c => InScope(grid, c) && Title(c).Length > 0).ToList();
        foreach (var col in titled)
        {
            var title = Title(col);
            if (hiddenTitles?.Contains(title) == true)
                col.Visibility = Visibility.Collapsed;
            // "Visibles": las que figuran como visibles pasan a mostrarse aunque el defecto
            // las oculte. Sin entrada en ninguna lista → defectos.
            else if (visibleTitles?.Contains(title) == true)
                col.Visibility = Visibility.Visible;
        }
        // Nunca dejes el grid sin ninguna columna del contexto visible: si quedan todas ocultas
        // por la preferencia, se re-muestra la primera.
        if (titled.Count > 0 && titled.All(c => c.Visibility != Visibility.Visible))
            titled[0].Visibility = Visibility.Visible;
    }

    private static void OnHeaderRightClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGridColumnHeader header) return;
        // Que el click derecho sobre la caja de FILTRAR (TextBox del encabezado) no abra el menú de columnas.
        if (e.OriginalSource is DependencyObject src && FindAncestor<TextBoxBase>(src) != null) return;
        var grid = FindAncestor<DataGrid>(header);
        if (grid == null || !Enabled(grid)) return;

        var columns = grid.Columns
            .Where(c => InScope(grid, c) && Title(c).Length > 0)
            .OrderBy(c => c.DisplayIndex)
            .ToList();
        if (columns.Count == 0) return;

        var key = KeyOf(grid);
        var menu = new ContextMenu { PlacementTarget = header, Placement = PlacementMode.MousePoint };
        menu.Items.Add(new MenuItem
        {
            Header = "Columnas visibles",
            IsEnabled = false,
            FontWeight = FontWeights.SemiBold
        });
        foreach (var col in columns)
        {
            var item = new MenuItem
            {
                Header = Title(col),
                IsCheckable = true,
                IsChecked = col.Visibility == Visibility.Visible,
                StaysOpenOnClick = true
            };
            var column = col;
            item.Click += (_, _) =>
            {
                // Keeps at least one titled in-scope column visible. Untitled columns are not
                // counted.
                if (!item.IsChecked && columns.Count(c => c.Visibility == Visibility.Visible) <= 1)
                {
                    item.IsChecked = true; // nunca dejar el grid sin columnas
                    return;
                }
                column.Visibility = item.IsChecked ? Visibility.Visible : Visibility.Collapsed;
                // Every click saves the full state of all listed columns, both the hidden set and
                // the visible set.
                Save(key, columns);
            };
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        var reset = new MenuItem { Header = "Mostrar todas" };
        reset.Click += (_, _) =>
        {
            foreach (var c in columns) c.Visibility = Visibility.Visible;
            Save(key, columns);
        };
        menu.Items.Add(reset);
        menu.IsOpen = true;
        e.Handled = true;
    }

    /// <summary>
    /// For a composite header the title is the first non-empty TextBlock found depth-first in the
    /// logical tree. A header with no text gives "", which leaves the column out of ordering, the
    /// menu and persistence.
    /// </summary>
    private static string Title(DataGridColumn column) => column.Header switch
    {
        string s => s.Trim(),
        TextBlock tb => tb.Text.Trim(),
        DependencyObject dep => LogicalDescendants(dep).OfType<TextBlock>()
            .Select(t => t.Text.Trim()).FirstOrDefault(t => t.Length > 0) ?? string.Empty,
        _ => column.Header?.ToString()?.Trim() ?? string.Empty
    };

    private static IEnumerable<DependencyObject> LogicalDescendants(DependencyObject root)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            yield return child;
            foreach (var c in LogicalDescendants(child)) yield return c;
        }
    }

    /// <summary>UserControl (o ventana) + nombre del grid (sin nombre, los títulos de sus tres
    /// primeras columnas con título) + variante activa, marcada si declara orden propio.</summary>
    private static string KeyOf(DataGrid grid)
    {
        // When neither a UserControl nor a Window is found, the key starts with "?", so unrelated
        // grids without an owner can share one preference.
        var owner = FindAncestor<UserControl>(grid) ?? (DependencyObject?)FindAncestor<Window>(grid);
        var ownerName = owner?.GetType().Name ?? "?";
        var gridName = !string.IsNullOrEmpty(grid.Name)
            ? grid.Name
            : string.Join("|", grid.Columns.Select(Title).Where(t => t.Length > 0).Take(3));
        var variant = VariantOf(grid);
        // "#orden" gives a variant with its own order a separate key from the same variant without
        // an order.
        var ordered = OrderOf(grid) != null ? "#orden" : string.Empty;
        return $"{ownerName}/{gridName}{(variant.Length > 0 ? "@" + variant + ordered : string.Empty)}";
    }

    private static T? FindAncestor<T>(DependencyObject element) where T : DependencyObject
    {
        // Walks the visual tree where possible and falls back to the logical tree for non-visual
        // elements such as content inside a ContextMenu.
        var current = element is Visual || element is Visual3D
            ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
        while (current != null)
        {
            if (current is T match) return match;
            current = current is Visual || current is Visual3D
                ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
        }
        return null;
    }

    // --- persistencia ------------------------------------------------------

    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Solvedex", "columnas-ocultas.json");

    // Sufijo de la lista de columnas VISIBLES del usuario, hermana de cada lista de
    // columnas ocultas bajo la misma clave del grid (ver Load()/Save()).
    private const string VisibleSuffix = "#visibles";

    // Grids excluidos del selector de columnas.
    private static readonly HashSet<string> ExcludedGridNames =
        new(StringComparer.Ordinal) { "PartiesGrid" };

    // clave "{UserControl}/{Grid or Title}" → títulos de columna a ocultar
    private static Dictionary<string, System.Collections.Generic.HashSet<string>>? _hidden;
    private static bool _registered;

    private static Dictionary<string, System.Collections.Generic.HashSet<string>> Load()
    {
        // The file is read only once per process and cached. Later changes to the file on disk are
        // not seen.
        if (_hidden != null) return _hidden;
        try
        {
            _hidden = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, System.Collections.Generic.HashSet<string>>>(File.ReadAllText(FilePath))
                    ?? new Dictionary<string, System.Collections.Generic.HashSet<string>>()
                : new Dictionary<string, System.Collections.Generic.HashSet<string>>();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Columnas: no se pudo leer la preferencia");
            // If the file cannot be read or is invalid, it is treated as empty. The next Save then
            // overwrites it with only the in-memory entries.
            _hidden = new Dictionary<string, System.Collections.Generic.HashSet<string>>();
        }
        return _hidden;
    }

    private static void Save(string key, IEnumerable<DataGridColumn> columns)
    {
        var all = Load();
        var cols = columns.ToList();
        var hidden = cols.Where(c => c.Visibility != Visibility.Visible).Select(Title).ToHashSet(StringComparer.Ordinal);
        // Las columnas VISIBLES quedan registradas en su propia lista ("visibles"): así se
        // conserva lo que de verdad eligió el usuario y no solo los defectos.
        var shown = cols.Where(c => c.Visibility == Visibility.Visible).Select(Title).ToHashSet(StringComparer.Ordinal);
        // When nothing is hidden the hidden entry is removed, but the "#visibles" entry is still
        // written so the choice is kept.
        if (hidden.Count == 0) all.Remove(key);
        else all[key] = hidden;
        all[key + VisibleSuffix] = shown; // tomada en todos los casos (visibles suelen ser todas)
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(all));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Columnas: no se pudo guardar la preferencia");
        }
    }
}
