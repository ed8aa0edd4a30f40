using System.Globalization;

namespace Solvedex.Desktop.Windows;

/// <summary>Montos en soles para los textos de las ventanas: «S/ 1,234.50».</summary>
public static class MonedaHelper
{
    public static string AbbreviateAmount(decimal? amount)
        => amount is { } value ? "S/ " + value.ToString("N2", CultureInfo.InvariantCulture) : string.Empty;
}
