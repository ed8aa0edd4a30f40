namespace Solvedex.Application.Reconciliation;

// Moneda del DOCUMENTO frente a la moneda del BANCO, y conversión de importes
// entre ambas.
public static class DocumentCurrency
{
    /// <summary>
    /// Several spellings count as dollars. Anything else, empty included, is treated as soles.
    /// </summary>
    public static bool IsDollar(string? documentCurrencyCode)
    {
        var code = (documentCurrencyCode ?? string.Empty).Trim().ToUpperInvariant();
        return code is "D" or "USD" or "US$" or "$";
    }

    public static bool IsDollarBank(string? bankCurrency) =>
        string.Equals((bankCurrency ?? string.Empty).Trim(), "USD", StringComparison.OrdinalIgnoreCase);

    // Sin moneda de documento no se considera que difiera.
    public static bool Differs(string? documentCurrencyCode, string? bankCurrency)
    {
        // With no document currency, amounts are compared and passed through as if both sides used
        // the same currency.
        if (string.IsNullOrWhiteSpace(documentCurrencyCode))
        {
            return false;
        }

        return IsDollar(documentCurrencyCode) != IsDollarBank(bankCurrency);
    }

    // Convierte un importe del banco a la moneda del documento. El tipo de
    // cambio multiplica cuando el documento está en soles y divide cuando está
    // en dólares. Sin tipo de cambio válido no convierte.
    public static decimal ToDocument(decimal bankAmount, string? documentCurrencyCode, string? bankCurrency, decimal? exchangeRate)
    {
        // A missing, zero or negative rate returns the amount unchanged rather than failing.
        if (!Differs(documentCurrencyCode, bankCurrency) || !exchangeRate.HasValue || exchangeRate.Value <= 0)
        {
            return bankAmount;
        }

        // With a rate of 3.70, a bank amount of S/ 370.00 on a dollar document becomes US$ 100.00,
        // and US$ 100.00 on a soles document becomes S/ 370.00. Math.Round uses banker's rounding
        // to 2 decimals.
        return IsDollar(documentCurrencyCode)
            ? Math.Round(bankAmount / exchangeRate.Value, 2)
            : Math.Round(bankAmount * exchangeRate.Value, 2);
    }

    public static decimal ToBank(decimal documentAmount, string? documentCurrencyCode, string? bankCurrency, decimal? exchangeRate)
    {
        if (!Differs(documentCurrencyCode, bankCurrency) || !exchangeRate.HasValue || exchangeRate.Value <= 0)
        {
            return documentAmount;
        }

        return IsDollar(documentCurrencyCode)
            ? Math.Round(documentAmount * exchangeRate.Value, 2)
            : Math.Round(documentAmount / exchangeRate.Value, 2);
    }

    public static string Symbol(bool dollars) => dollars ? "US$" : "S/";
}
