using CommunityToolkit.Mvvm.ComponentModel;
using Solvedex.Application.Sunat;
using Microsoft.Win32;
using System;
using System.Text.Json.Nodes;

namespace Solvedex.Desktop.ViewModels;

/// Chip de filtro del resumen, con su contador.
public sealed partial class IgvAgentChip : ObservableObject
{
    /// <summary>
    /// The predicate decides which rows this chip counts and shows; Count is kept up to date from
    /// outside, by whatever applies Matches.
    /// </summary>
    public IgvAgentChip(string label, Func<IgvAgentRow, bool> matches, string tone = "")
    {
        Label = label;
        Matches = matches;
        Tone = tone;
    }

    public string Label { get; }
    public Func<IgvAgentRow, bool> Matches { get; }
    /// Tono del punto: "", "diff" o "miss".
    public string Tone { get; }

    [ObservableProperty]
    private int count;

    [ObservableProperty]
    private bool isSelected;
}
