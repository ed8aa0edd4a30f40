using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Specialized;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// <see cref="ObservableCollection{T}"/> que permite actualizar todo su contenido con UNA sola notificación
/// (<see cref="NotifyCollectionChangedAction.Reset"/>), en lugar de disparar un evento por cada
/// Add/Clear.
/// </summary>
public class BulkObservableCollection<T> : ObservableCollection<T>
{
    public void ReplaceAll(IEnumerable<T> items)
    {
        // Throws if a CollectionChanged handler is modifying the collection, just as the
        // single-item operations do.
        CheckReentrancy();
        // Editing the inner Items list directly raises no per-item events; the three notifications
        // below replace them.
        Items.Clear();
        foreach (var item in items)
            Items.Add(item);
        OnPropertyChanged(new PropertyChangedEventArgs("Count"));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
