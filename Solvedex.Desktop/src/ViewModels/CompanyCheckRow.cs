/*
 * Immutable labelled value carrying a check state and an optional note.
 */
namespace Solvedex.Desktop.ViewModels;

public sealed record CompanyCheckRow(
    string Label,
    string Value,
    CompanyCheckState State,
    string Note = "")
{
    /// <summary>
    /// These flags let bindings test State without comparing enum values.
    /// </summary>
    public bool IsOk => State == CompanyCheckState.Ok;
    public bool IsWarning => State == CompanyCheckState.Warning;
    public bool IsMissing => State == CompanyCheckState.Missing;
}
