/*
 * Wraps an audit action definition as a bindable row that calls its owner's callback whenever
 * IsEnabled changes.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Solvedex.Application.Auditing;

namespace Solvedex.Desktop.ViewModels;

public partial class AuditActionRow : ObservableObject
{
    readonly Action _onChanged;
    public AuditActionRow(AuditActionDefinition definition, bool isEnabled, Action onChanged)
    {
        Definition = definition;
        // Setting the backing field directly skips OnIsEnabledChanged, so building a row never
        // fires the callback.
        this.isEnabled = isEnabled;
        _onChanged = onChanged;
    }
    public AuditActionDefinition Definition { get; }
    public string Code => Definition.Code;
    public string Group => Definition.Group;
    public string Description => Definition.Description;
    [ObservableProperty]
    private bool isEnabled;
    /// <summary>
    /// The generated setter calls this only when the value really changes.
    /// </summary>
    partial void OnIsEnabledChanged(bool value)
    {
        _onChanged();
    }
}
