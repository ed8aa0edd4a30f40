/*
 * Wraps one grid column so a visibility menu can bind a check state to it, with IsVisible reading
 * and writing the column's own Visibility.
 */
using System.Windows;
using System.Windows.Controls;

namespace Solvedex.Desktop.Views;

/// <summary>Opción de columna para el menú de visibilidad de la grilla Usuarios.</summary>
public sealed class PartyColumnChoice : System.ComponentModel.INotifyPropertyChanged
{
    private readonly DataGridColumn _column;

    public PartyColumnChoice(string header, DataGridColumn column)
    {
        Header = header;
        _column = column;
    }

    public string Header { get; }

    public bool IsVisible
    {
        get => _column.Visibility == Visibility.Visible;
        set
        {
            // Skipping unchanged values avoids redundant notifications. A Hidden column reads as
            // not visible, and unchecking collapses it.
            if (IsVisible == value) return;
            _column.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            OnPropertyChanged();
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(
        [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}
