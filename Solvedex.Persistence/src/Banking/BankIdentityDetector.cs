/*
 * Decides whether pre-normalized document text belongs to a bank by searching it for that bank's
 * marker substrings.
 */
namespace Solvedex.Persistence.Banking;

public static class BankIdentityDetector
{
    public static bool MatchesBank(string normalizedText, string bankName)
    {
        var bank = KnownBanks.FirstOrDefault(b => string.Equals(b.Name, bankName, StringComparison.OrdinalIgnoreCase));
        // An unlisted name yields the default tuple with null Markers, so the normalized name
        // itself is searched instead.
        if (bank.Markers is null)
            return normalizedText.Contains(NormalizeForCompare(bankName));
        return bank.Markers.Any(m => normalizedText.Contains(m));
    }

    public static string? DetectBankName(string normalizedText)
    {
        // The first bank in table order with any matching marker wins, so text containing both
        // BBVA and INTERBANK returns BBVA.
        foreach (var (name, markers) in KnownBanks)
        {
            if (markers.Any(m => normalizedText.Contains(m)))
                return name;
        }
        return null;
    }

    /// <summary>
    /// Uppercases and drops every non-alphanumeric character, so "Caja Ica" becomes "CAJAICA".
    /// </summary>
    private static string NormalizeForCompare(string text)
        => new(text.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// Markers are uppercase without spaces, so they match only text normalized the same way.
    /// </summary>
    private static readonly (string Name, string[] Markers)[] KnownBanks =
    {
        ("BCP",               new[] { "BANCODECREDITODELPERU", "BCP" }),
        ("BBVA",              new[] { "BBVA", "BANCOCONTINENTAL" }),
        ("Interbank",         new[] { "INTERBANK" }),
        ("Scotiabank",        new[] { "SCOTIABANK", "SCOTIA", "RUC20100043140", "CCI009" }),
        ("Banco de la Nación", new[] { "BANCODELANACION", "DLEG940", "ESTADODECTACTEAL" }),
        ("Caja Ica",          new[] { "CAJAMUNICIPALICA", "CMACICA" }),
        ("Caja Arequipa",     new[] { "CAJAAREQUIPA", "CMACAREQUIPA" }),
    };
}
