/*
 * Wraps a PermissionDto as a bindable row. Code and Group are copied once, and IsChecked starts
 * from the assignment state and notifies when it is toggled.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Solvedex.Application.Abstractions;

namespace Solvedex.Desktop.ViewModels;

/// <summary>Permiso con checkbox para la asignación de roles.</summary>
public partial class PermissionRow : ObservableObject
{
    [ObservableProperty] private bool isChecked;

    public PermissionRow(PermissionDto dto)
    {
        Code = dto.Code;
        Group = dto.Group;
        IsChecked = dto.IsAssigned;
    }

    public string Code { get; }
    public string Group { get; }
}
