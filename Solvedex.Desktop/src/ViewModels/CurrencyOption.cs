/*
 * Immutable pair of a currency code and a display name, whose text form is "Code — Name".
 */
namespace Solvedex.Desktop.ViewModels;

public sealed record CurrencyOption(string Code, string Name)
{
    public override string ToString() => $"{Code} — {Name}";
}
