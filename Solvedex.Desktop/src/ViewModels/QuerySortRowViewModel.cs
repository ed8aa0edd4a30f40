using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Fila de orden del generador de consultas: <c>[columna ▾] [↑/↓]</c>.
/// </summary>
public partial class QuerySortRowViewModel : ObservableObject
{
    [ObservableProperty] private QueryFieldOption field = null!;
    /// <summary>
    /// False means ascending, so a new row sorts up until toggled.
    /// </summary>
    [ObservableProperty] private bool descending;

    /// <summary>
    /// The parent passes the callback that removes this row from its list.
    /// </summary>
    public QuerySortRowViewModel(Action<QuerySortRowViewModel> remove)
        => RemoveCommand = new RelayCommand(() => remove(this));

    public IRelayCommand RemoveCommand { get; }
}
