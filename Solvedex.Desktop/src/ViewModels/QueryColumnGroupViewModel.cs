/*
 * Groups the column view models of one table under an alias and a title, with two commands that
 * set or clear each column's IsSelected. Both commands read Columns when they run, so columns
 * added after construction are included.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
namespace Solvedex.Desktop.ViewModels
{
    /// <summary>
    /// Las columnas de una tabla del selector, bajo un título, con comandos para marcarlas
    /// o desmarcarlas todas.
    /// </summary>
    public partial class QueryColumnGroupViewModel : ObservableObject
    {
        public ObservableCollection<QueryColumnViewModel> Columns { get; } = [];

        public QueryColumnGroupViewModel(string alias, string title)
        {
            Alias = alias;
            Title = title;
            SelectAllCommand = new RelayCommand(() =>
            {
                // Only visible columns get selected, so "select all" respects the selector's
                // search filter and never selects columns the search hides.
                foreach (var column in Columns.Where(c => c.IsVisible))
                {
                    column.IsSelected = true;
                }
            });
            SelectNoneCommand = new RelayCommand(() =>
            {
                // Clearing has no visibility filter, so hidden columns are deselected too.
                foreach (var column in Columns)
                {
                    column.IsSelected = false;
                }
            });
        }

        public string Alias { get; }
        public string Title { get; }
        public IRelayCommand SelectAllCommand { get; }
        public IRelayCommand SelectNoneCommand { get; }
    }
}
