namespace Solvedex.Desktop.ViewModels;

/// <summary>Un mes de la selección del periodo, con su número y su nombre.</summary>
public sealed record SireMonthOption(int Number, string Name)
{
    /// <summary>
    /// The name is what shows when bound without a template.
    /// </summary>
    public override string ToString() => Name;
}
