/*
 * Replaces the report rows in one pass, editing the inner list directly and then raising one Reset
 * instead of an event per row.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Data;
using Solvedex.Application.Sunat;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Las filas del reporte, de una sola vez (<see cref="ReplaceAll"/>).
/// </summary>
public sealed class SireRowCollection : ObservableCollection<SireComparisonRow>
{
    public void ReplaceAll(IEnumerable<SireComparisonRow> rows)
    {
        CheckReentrancy();
        Items.Clear();
        foreach (SireComparisonRow row in rows)
        {
            Items.Add(row);
        }

        // Writing to Items raises nothing, so Count, the indexer and a Reset are announced by
        // hand.
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs(Binding.IndexerName));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
