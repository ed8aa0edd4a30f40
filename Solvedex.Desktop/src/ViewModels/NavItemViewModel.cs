using System.Collections.ObjectModel;
using System.Collections.Specialized;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Solvedex.Desktop.ViewModels;

public partial class NavItemViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public string Title { get; }
    public string Icon { get; }
    /// <summary>
    /// Defaults to the title through the constructor; an init value replaces it.
    /// </summary>
    public string Key  { get; init; } = default!;
    public string? LicenseModule { get; init; }
    public string? Submodule { get; init; }
    public string? AlsoLicensedBy { get; init; }

    /// <summary>
    /// Título corto opcional para el strip narrow (rail colapsado).
    /// Por defecto es el <see cref="Title"/>.
    /// </summary>
    public string ShortTitle { get; init; } = default!;

    public NavItemViewModel? Parent { get; private set; }

    public ObservableCollection<NavItemViewModel> Children { get; } = new();
    public bool HasChildren => Children.Count > 0;

    /// <summary>
    /// Toggle de visibilidad configurable por el admin. El default es
    /// <c>true</c>; cuando es false <see cref="ShowInBar"/> y
    /// <see cref="ShowInMore"/> devuelven false.
    /// </summary>
    [ObservableProperty] private bool isVisible = true;

    /// <summary>
    /// Preferencia user-level: apunta este topbar button al bucket "mas"
    /// (ver <see cref="ShowInMore"/>).
    /// </summary>
    [ObservableProperty] private bool isOverflow;

    /// <summary>
    /// Visible y no enviado al bucket "mas".
    /// </summary>
    public bool ShowInBar  => IsVisible && !IsOverflow;

    public bool ShowInMore => IsVisible && IsOverflow;

    public NavItemViewModel(string title, string icon, Action? action = null)
    {
        Title = title;
        Key   = title;
        ShortTitle = title;
        Icon  = icon;
        _action = action;
        // Parent is assigned only through this handler, so a child gets its parent only by being
        // added to Children after construction.
        Children.CollectionChanged += OnChildrenChanged;
    }

    private void OnChildrenChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Remove and Reset carry no NewItems, so this returns early and removed children keep
        // their old Parent.
        if (e.NewItems == null) return;
        foreach (NavItemViewModel c in e.NewItems)
            c.Parent = this;
    }

    /// <summary>
    /// ShowInBar and ShowInMore are computed, so bindings must be told to re-read them whenever
    /// either input flag changes.
    /// </summary>
    partial void OnIsVisibleChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowInBar));
        OnPropertyChanged(nameof(ShowInMore));
    }

    partial void OnIsOverflowChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowInBar));
        OnPropertyChanged(nameof(ShowInMore));
    }

    private readonly Action? _action;

    public event Action<NavItemViewModel>? Selected;

    [ObservableProperty] private bool isExpanded;

    /// <summary>
    /// Hija directa del stage actualmente abierto. Solo esa marca se pinta en
    /// gradiente verde; los demás items no cambian su apariencia visual.
    /// </summary>
    [ObservableProperty] private bool isSelected;

    /// <summary>
    /// Ancestro de la hija seleccionada.
    /// </summary>
    [ObservableProperty] private bool isInActivePath;

    [RelayCommand]
    private void Activate()
    {
        // Nodes with children only toggle open or closed. They never raise Selected or run the
        // action.
        if (HasChildren)
        {
            IsExpanded = !IsExpanded;
        }
        else
        {
            // Selected fires before the action, so listeners see the selection before the action's
            // effects.
            Selected?.Invoke(this);
            _action?.Invoke();

            // Recorremos la cadena padre y colapsamos el nodo raíz
            NavItemViewModel? curr = Parent;
            // Walks up to the root and collapses only that node. Intermediate ancestors keep their
            // IsExpanded state.
            while (curr != null)
            {
                if (curr.Parent == null) curr.IsExpanded = false;
                curr = curr.Parent;
            }
        }
    }
}
