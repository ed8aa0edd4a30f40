namespace Solvedex.Domain.Entities;

/// <summary>
/// Singleton (id = 1) que guarda el modo contable activo y configuración activa.
/// </summary>
public class CompanySettings
{
    /// <summary>
    /// Always 1, since only one settings row exists.
    /// </summary>
    public int Id { get; set; }
    public int CurrentFiscalYear { get; set; }

    /// <summary>
    /// Base currency code (e.g. "PEN"). Reserved — not yet enforced in transaction logic.
    /// FENRINO stores amounts in soles by default; this field lets SOLVEDEX flag transactions
    /// denominated in a foreign currency so a provee-level override can trigger exchange-rate
    /// lookup (via IExchangeRateProvider) when preparing the accounting entry.
    /// Default = "PEN"; change only before any live entries are generated.
    /// </summary>
    public string BaseCurrency { get; set; } = "PEN";

    /// <summary>
    /// Controls whether exchange rates are applied when generating FENRINO entries.
    /// Possible values: ExchangeRateSources.Fenrino (read from EXCHANGE_RATES_QL_QUANTUM)
    ///                  ExchangeRateSources.None     (SOUR_EXRATE=0, no foreign-currency conversion)
    /// </summary>
    public string? ExchangeRateSource { get; set; }

    /// <summary>Comma-separated list of module keys hidden by the user in Configuración.</summary>
    public string HiddenModuleKeys { get; set; } = string.Empty;
}

/// <summary>Known values for CompanySettings.ExchangeRateSource.</summary>
public static class ExchangeRateSources
{
    /// <summary>
    /// Stored text values; comparisons ignore case and surrounding spaces.
    /// </summary>
    public const string Fenrino = "FENRINO";
    public const string None    = "NINGUNO";

    /// <summary>
    /// Any value other than "NINGUNO", including null or empty, counts as using exchange rates. For
    /// example, null gives true and " ninguno " gives false.
    /// </summary>
    public static bool UsesExchangeRate(string? source) =>
        !string.Equals(source?.Trim(), None, StringComparison.OrdinalIgnoreCase);
}
