using CommunityToolkit.Mvvm.ComponentModel;
using Solvedex.Application.Sunat;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Un filtro de las observaciones del reporte ("Todas", "Solo en SIRE", las diferencias, ...)
/// con el número de filas que reúne en el reporte en curso.
/// </summary>
public sealed partial class SireStatusFilter : ObservableObject
{
    public SireStatusFilter(string label, SireMatchStatus? status, bool onlyObservations = false, string tone = "")
    {
        Label = label;
        Status = status;
        OnlyObservations = onlyObservations;
        Tone = tone;
    }

    public string Label { get; }

    public SireMatchStatus? Status { get; }

    public bool OnlyObservations { get; }

    public string Tone { get; }

    /// <summary>
    /// OnlyObservations takes precedence over Status; a null Status matches every row.
    /// </summary>
    public bool Matches(SireComparisonRow row) => OnlyObservations
        ? row.HasObservaciones
        : Status is not { } status || row.Status == status;

    /// <summary>
    /// Count is set from outside for the current report; this class never recalculates it.
    /// </summary>
    [ObservableProperty]
    private int count;

    [ObservableProperty]
    private bool isSelected;

    public override string ToString() => Label;
}
