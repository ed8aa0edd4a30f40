using System.Globalization;

namespace Solvedex.Application.Sunat;

/// <summary>Importes en soles escritos cortos, para resúmenes y avisos.</summary>
public static class MonedaHelper
{
    /// <summary>Por ejemplo 850 → «S/ 850», 12 340 → «S/ 12.3 mil», 1 500 000 → «S/ 1.5 M».</summary>
    public static string AbbreviateAmount(decimal amount)
    {
        var abs = Math.Abs(amount);
        var text = abs >= 1_000_000m ? (amount / 1_000_000m).ToString("0.#", CultureInfo.InvariantCulture) + " M"
            : abs >= 1_000m ? (amount / 1_000m).ToString("0.#", CultureInfo.InvariantCulture) + " mil"
            : amount.ToString("0.##", CultureInfo.InvariantCulture);
        return "S/ " + text;
    }
}
