/*
 * Turns a DataGrid's column headers into live filters and applies them to the grid's items-source
 * view. When IsEnabled becomes true, Build runs once per grid. It replaces the header of each
 * column with a Kind with a title and a text box. Each keystroke stores the box text in that
 * column's ColumnFilter and restarts a 250 ms debounce timer that calls Apply. Apply installs one
 * predicate on the default view: it passes an item only if the view's earlier filter passes it and
 * every non-empty column matches. Matches reads the column's dotted property path by reflection
 * and hands the value to date, amount or plain-text matching. Per-grid state lives in a private
 * attached property, and replacing ItemsSource or reloading the grid runs Apply again.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Solvedex.Application.Filtering;
using FontAwesome6;

namespace Solvedex.Desktop.Views;

/// <summary>
/// Adds inline filter inputs to the header of any column of a DataGrid.
///
/// Date columns expect one of the formats documented in <see cref="DateFilter"/>,
/// and money columns one of <see cref="AmountFilter"/>. Other columns are matched
/// by plain text (case-insensitive).
///
/// Usage (IsEnabled on the grid, Kind and Path on each column):
/// <code>
/// xmlns:solvedex="clr-namespace:Solvedex.Desktop.Views"
/// &lt;DataGrid solvedex:GridFilter.IsEnabled="True"&gt;
///     &lt;DataGridTextColumn solvedex:GridFilter.Kind="Date"
///                         solvedex:GridFilter.Path="Fecha" /&gt;
/// </code>
/// The filter is applied to the grid's items-source view, so it composes with
/// any filtering the view-model already does (company, currency, status, …).
/// </summary>
public static class GridFilter
{
    /// <summary>
    /// Shown as the tooltip on the filter box of Date columns.
    /// </summary>
    public const string DateHint =
        "Filtrar fecha: 30/09/2026 · >30/09/2026 · <=15/10 · 01/09-30/09 (entre) · 09/2026 (mes) · vencidos";

    /// <summary>
    /// Shown as the tooltip on the filter box of Amount columns.
    /// </summary>
    public const string AmountHint =
        "Filtrar importe: 586 (contiene) · >500 · >=500 · <100 · <=100 · =0 · 500-800 (entre)";

    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(GridFilter),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static readonly DependencyProperty KindProperty =
        DependencyProperty.RegisterAttached(
            "Kind",
            typeof(GridFilterKind),
            typeof(GridFilter),
            new PropertyMetadata(GridFilterKind.None));

    public static readonly DependencyProperty PathProperty =
        DependencyProperty.RegisterAttached(
            "Path",
            typeof(string),
            typeof(GridFilter),
            new PropertyMetadata(null));

    /// <summary>
    /// Holds the grid's GridState; once it is set, Build treats the grid as already built.
    /// </summary>
    private static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached(
            "State",
            typeof(GridState),
            typeof(GridFilter),
            new PropertyMetadata(null));

    /// <summary>
    /// Reflection cache keyed by runtime type and segment name, shared by all grids. A missing
    /// property is cached as null, so later lookups for it also give null.
    /// </summary>
    private static readonly ConcurrentDictionary<(Type Type, string Property), PropertyInfo?> Properties = new();

    public static bool GetIsEnabled(DependencyObject o) => (bool)o.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject o, bool value) => o.SetValue(IsEnabledProperty, value);

    public static GridFilterKind GetKind(DependencyObject o) => (GridFilterKind)o.GetValue(KindProperty);
    public static void SetKind(DependencyObject o, GridFilterKind value) => o.SetValue(KindProperty, value);

    public static string? GetPath(DependencyObject o) => (string?)o.GetValue(PathProperty);
    public static void SetPath(DependencyObject o, string? value) => o.SetValue(PathProperty, value);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only enabling is handled; non-grids and a false value return at once.
        if (d is not DataGrid grid || e.NewValue is not true)
        {
            return;
        }

        // Headers are rebuilt only after the grid has loaded, so an unloaded grid defers Build to
        // its first Loaded.
        if (grid.IsLoaded)
        {
            Build(grid);
        }
        else
        {
            grid.Loaded += OnGridLoaded;
        }

        // The view model re-assigns ItemsSource on every setting/row change, which
        // drops our view filter; re-attach whenever the collection is replaced.
        var descriptor = DependencyPropertyDescriptor.FromProperty(ItemsControl.ItemsSourceProperty, typeof(DataGrid));
        // Removing before adding keeps a single subscription if the property is set to true again.
        descriptor.RemoveValueChanged(grid, OnItemsSourceChanged);
        descriptor.AddValueChanged(grid, OnItemsSourceChanged);
        // Unloaded drops the ItemsSource handler, so each Loaded subscribes again through
        // OnGridAttached and reapplies the filter.
        grid.Loaded -= OnGridAttached;
        grid.Loaded += OnGridAttached;
        grid.Unloaded -= OnGridDetached;
        grid.Unloaded += OnGridDetached;
    }

    private static void OnItemsSourceChanged(object? sender, EventArgs e)
    {
        if (sender is DataGrid grid)
        {
            Apply(grid);
        }
    }

    /// <summary>
    /// On the first load Build may not have run yet; Apply then finds no state and returns.
    /// </summary>
    private static void OnGridAttached(object sender, RoutedEventArgs e)
    {
        var grid = (DataGrid)sender;
        var descriptor = DependencyPropertyDescriptor.FromProperty(ItemsControl.ItemsSourceProperty, typeof(DataGrid));
        descriptor.RemoveValueChanged(grid, OnItemsSourceChanged);
        descriptor.AddValueChanged(grid, OnItemsSourceChanged);
        Apply(grid);
    }

    private static void OnGridDetached(object sender, RoutedEventArgs e)
    {
        DependencyPropertyDescriptor
            .FromProperty(ItemsControl.ItemsSourceProperty, typeof(DataGrid))
            .RemoveValueChanged((DataGrid)sender, OnItemsSourceChanged);
    }

    private static void OnGridLoaded(object sender, RoutedEventArgs e)
    {
        var grid = (DataGrid)sender;
        // One-shot: later Loaded events are handled only by OnGridAttached.
        grid.Loaded -= OnGridLoaded;
        Build(grid);
    }

    private static void Build(DataGrid grid)
    {
        // Guard against wrapping already-built headers a second time.
        if (grid.GetValue(StateProperty) is GridState)
        {
            return;
        }

        var state = new GridState();
        grid.SetValue(StateProperty, state);

        foreach (var column in grid.Columns)
        {
            var kind = GetKind(column);
            if (kind == GridFilterKind.None)
            {
                continue;
            }

            // The path is the explicit Path, else the bound column's binding path, else
            // SortMemberPath. A column with none of these gets no filter. For example,
            // Binding="{Binding Cliente.Nombre}" with no Path gives "Cliente.Nombre".
            var path = GetPath(column);
            if (string.IsNullOrWhiteSpace(path) && column is DataGridBoundColumn bound &&
                bound.Binding is Binding binding && !string.IsNullOrWhiteSpace(binding.Path?.Path))
            {
                path = binding.Path.Path;
            }

            if (string.IsNullOrWhiteSpace(path))
            {
                path = column.SortMemberPath;
            }

            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }

            var filter = new ColumnFilter
            {
                Column = column,
                Kind = kind,
                Path = path
            };

            state.Columns.Add(filter);
            // The header is replaced by the built panel. Edits go through ScheduleApply, so typing
            // is debounced.
            column.Header = BuildHeader(grid, column.Header, filter, () => ScheduleApply(grid));
        }
    }

    private static object BuildHeader(DataGrid grid, object? header, ColumnFilter filter, Action changed)
    {
        // The old header becomes the title through ToString, so a non-string header shows its
        // ToString text.
        var title = new TextBlock
        {
            Text = header?.ToString() ?? string.Empty,
            FontWeight = FontWeights.SemiBold,
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 6),
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        // Sits under the transparent box in the same Grid cell and shows the hint text until
        // something is typed.
        var placeholder = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            IsHitTestVisible = false
        };

        if (CreateFilterIcon() is { } icon)
        {
            placeholder.Children.Add(icon);
        }

        placeholder.Children.Add(new TextBlock
        {
            Text = filter.Kind switch
            {
                GridFilterKind.Date => "dd/mm/aaaa",
                GridFilterKind.Amount => "Ej. >500",
                _ => "Filtrar"
            },
            Foreground = grid.TryFindResource("TextSecondaryBrush") as Brush ?? Brushes.Gray,
            FontWeight = FontWeights.Normal,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        });

        var box = new TextBox
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            // Extra left padding keeps the text clear of the filter icon.
            Padding = new Thickness(24, 5, 7, 5),
            FontWeight = FontWeights.Normal,
            MaxWidth = 2000,
            HorizontalContentAlignment = filter.Kind == GridFilterKind.Amount
                ? HorizontalAlignment.Right
                : HorizontalAlignment.Left
        };
        // Each edit stores the raw text, hides the placeholder while the box is non-empty, and
        // restarts the debounce.
        box.TextChanged += (_, _) =>
        {
            filter.Text = box.Text;
            placeholder.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            changed();
        };

        return new StackPanel
        {
            MinWidth = 70,
            Children =
            {
                title,
                new Border
                {
                    Background = grid.TryFindResource("SurfaceCardBrush") as Brush ?? Brushes.White,
                    BorderBrush = grid.TryFindResource("BorderBrush") as Brush ?? Brushes.LightGray,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(5),
                    SnapsToDevicePixels = true,
                    ToolTip = filter.Kind switch
                    {
                        GridFilterKind.Date => DateHint,
                        GridFilterKind.Amount => AmountHint,
                        _ => "Filtrar (contiene)"
                    },
                    Child = new Grid
                    {
                        Children = { placeholder, box }
                    }
                }
            }
        };
    }

    /// <summary>
    /// FontAwesome filter glyph, parsed at runtime. Returns null (icon omitted)
    /// if the icon cannot be created.
    /// </summary>
    private static FrameworkElement? CreateFilterIcon()
    {
        try
        {
            // Any exception while parsing or casting is caught, so the header is still built
            // without the glyph.
            var icon = (FrameworkElement)XamlReader.Parse(
                "<fa:ImageAwesome xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                "xmlns:fa='http://schemas.fontawesome.com/icons/fonts' " +
                "Icon='Solid_Filter' Width='10' Height='10' PrimaryColor='#8A94A6' />");
            icon.Margin = new Thickness(7, 0, 5, 0);
            return icon;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Nothing happens until Build has stored state.
    /// </summary>
    private static void ScheduleApply(DataGrid grid)
    {
        if (grid.GetValue(StateProperty) is not GridState state)
        {
            return;
        }

        (state.Debounce ??= CreateDebounce(grid)).Stop();
        // The timer is created once per grid and restarted on each call. Typing "500" quickly
        // therefore gives one Apply 250 ms after the last key.
        state.Debounce.Start();
    }

    private static DispatcherTimer CreateDebounce(DataGrid grid)
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        timer.Tick += (_, _) =>
        {
            // Stopping in the tick makes each burst of typing apply the filter once.
            timer.Stop();
            Apply(grid);
        };

        return timer;
    }

    private static void Apply(DataGrid grid)
    {
        // Nothing is done before Build or when no column got a filter.
        var state = grid.GetValue(StateProperty) as GridState;
        if (state is null || state.Columns.Count == 0)
        {
            return;
        }

        // The default view of ItemsSource is used, and a view that cannot filter is left
        // untouched.
        if (grid.ItemsSource is null || CollectionViewSource.GetDefaultView(grid.ItemsSource) is not { } view ||
            !view.CanFilter)
        {
            return;
        }

        // A new view (ItemsSource was replaced) takes its current filter as the original. The
        // combined predicate reads OriginalFilter and each column's Text on every call, so later
        // changes to them need no rebuild.
        if (view != state.View)
        {
            state.View = view;
            state.OriginalFilter = view.Filter;
            state.OwnFilter = item =>
                (state.OriginalFilter?.Invoke(item) ?? true)
                && state.Columns.All(c => c.Text.Trim().Length == 0 || Matches(item, c));
        }
        else if (!ReferenceEquals(view.Filter, state.OwnFilter) && view.Filter is not null)
        {
            // Another filter was assigned to the same view since our last run. It becomes the
            // original, so the next assignment combines with it instead of dropping it. A null
            // filter is not adopted.
            state.OriginalFilter = view.Filter;
        }

        try
        {
            // With all boxes blank the original filter is restored, or the view is refreshed if
            // ours is not installed. With text, ours is refreshed when installed, or else
            // assigned, which makes the view re-evaluate.
            if (state.Columns.All(c => c.Text.Trim().Length == 0))
            {
                if (ReferenceEquals(view.Filter, state.OwnFilter))
                {
                    view.Filter = state.OriginalFilter;
                }
                else
                {
                    view.Refresh();
                }
            }
            else if (ReferenceEquals(view.Filter, state.OwnFilter))
            {
                view.Refresh();
            }
            else
            {
                view.Filter = state.OwnFilter;
            }
        }
        catch (InvalidOperationException ex)
        {
            // The view refused the filter change (e.g. the DataGrid has an active edit);
            // retry later rather than crashing the app.
            Serilog.Log.Debug(ex, "GridFilter: se reintenta aplicar el filtro");
            // The whole Apply runs again at Background priority, repeating for as long as the view
            // refuses.
            grid.Dispatcher.BeginInvoke(() => Apply(grid),
                System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Dates: a DateTimeOffset is converted to local time and a DateOnly to midnight. Other values
    /// are parsed with es-PE culture, and if that fails the text is searched as a substring.
    /// Amounts: numeric types are passed on directly. Other values keep only digits, '.' and '-'
    /// and are parsed invariantly, so "S/ 1,234.50" becomes 1234.50. Every other kind is a trimmed,
    /// case-insensitive substring test on ToString.
    /// </summary>
    private static bool Matches(object? item, ColumnFilter filter)
    {
        var value = ReadValue(item, filter.Path);

        return filter.Kind switch
        {
            GridFilterKind.Date => value switch
            {
                DateTime dt => DateFilter.Matches(dt, filter.Text),
                DateTimeOffset dto => DateFilter.Matches(dto.LocalDateTime, filter.Text),
                DateOnly d => DateFilter.Matches(d.ToDateTime(TimeOnly.MinValue), filter.Text),
                null => DateFilter.Matches(null, filter.Text),
                _ => DateTime.TryParse(value.ToString(), CultureInfo.GetCultureInfo("es-PE"), DateTimeStyles.None, out var parsed)
                    ? DateFilter.Matches(parsed, filter.Text)
                    : (value.ToString() ?? string.Empty).Contains(filter.Text.Trim(), StringComparison.OrdinalIgnoreCase)
            },
            GridFilterKind.Amount => value switch
            {
                decimal dec => AmountFilter.Matches(dec, filter.Text),
                double dbl => AmountFilter.Matches(dbl, filter.Text),
                float fl => AmountFilter.Matches((double)fl, filter.Text),
                int i => AmountFilter.Matches((decimal)i, filter.Text),
                long l => AmountFilter.Matches((decimal)l, filter.Text),
                null => AmountFilter.Matches((decimal?)null, filter.Text),
                _ => decimal.TryParse(System.Text.RegularExpressions.Regex.Replace(value.ToString()!, @"[^0-9.\-]", string.Empty),
                         NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed)
                     ? AmountFilter.Matches(parsed, filter.Text)
                     : (value.ToString() ?? string.Empty).Contains(filter.Text.Trim(), StringComparison.OrdinalIgnoreCase)
            },
            _ => (value?.ToString() ?? string.Empty).Contains(filter.Text.Trim(), StringComparison.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Walks the path one dotted segment at a time through public properties. A null along the way,
    /// or a segment the runtime type lacks, gives null.
    /// </summary>
    private static object? ReadValue(object? item, string path)
    {
        foreach (var segment in path.Split('.'))
        {
            if (item is null)
            {
                return null;
            }

            // The key uses each item's runtime type, so different item classes keep separate
            // entries.
            var property = Properties.GetOrAdd((item.GetType(), segment), key => key.Type.GetProperty(key.Property));
            if (property is null)
            {
                return null;
            }

            item = property.GetValue(item);
        }

        return item;
    }

    /// <summary>
    /// Per-grid filter state: the column filters in column order, the view last seen, the filter
    /// found on it, the combined predicate, and the lazily created debounce timer.
    /// </summary>
    private sealed class GridState
    {
        public List<ColumnFilter> Columns { get; } = new();
        public ICollectionView? View { get; set; }
        public Predicate<object>? OriginalFilter { get; set; }
        public Predicate<object>? OwnFilter { get; set; }
        public DispatcherTimer? Debounce { get; set; }
    }

    private sealed class ColumnFilter
    {
        public required DataGridColumn Column { get; init; }
        public required GridFilterKind Kind { get; init; }
        public required string Path { get; init; }
        /// <summary>
        /// Raw box text; empty or whitespace-only means the column is not filtering.
        /// </summary>
        public string Text { get; set; } = string.Empty;
    }
}
