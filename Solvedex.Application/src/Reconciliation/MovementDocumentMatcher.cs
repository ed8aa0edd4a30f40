/*
 * Scores how well one bank movement fits one document by adding points from four independent
 * checks. Amount gives 3 if equal or 1 if within 10%. The party code in the text gives 3, the
 * document number or its trailing digits gives 3, and words from the party name give 2 or 1, so
 * the most a pair can reach is 11. Score returns a Match whose Reason joins the labels of the
 * checks that hit.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Solvedex.Application.Reconciliation;

// Puntúa qué tan probable es que UN movimiento bancario corresponda a UN documento,
// leyendo el texto del movimiento (RUC/DNI, nº de documento y nombre del tercero)
// y comparando el importe pendiente.
public static class MovementDocumentMatcher
{
    /// <summary>
    /// Builds the uppercase, normalized and tokenized forms of the description once, so scoring
    /// many documents against the same movement reuses them.
    /// </summary>
    public sealed class Movement
    {
        public Movement(string description, decimal remaining, string bankCurrency)
        {
            Description = description ?? string.Empty;
            Upper = Description.ToUpperInvariant();
            Normalized = MovementDocumentMatcher.Normalize(Description);
            Words = MovementDocumentMatcher.Tokenize(Description);
            Remaining = remaining;
            BankCurrency = bankCurrency;
        }

        public string Description { get; }
        public string Upper { get; }
        public string Normalized { get; }
        public HashSet<string> Words { get; }
        public decimal Remaining { get; }
        public string BankCurrency { get; }
    }

    public readonly record struct Match(int Score, string Reason)
    {
        /// <summary>
        /// Any single point counts, so one shared name word alone makes a match.
        /// </summary>
        public bool IsMatch => Score > 0;
    }

    public static Match Score(
        Movement movement,
        string? partyCode,
        string? partyName,
        string? documentNumber,
        decimal pending,
        string? documentCurrency)
    {
        var score = 0;
        var reasons = new List<string>(3);
        // Only the size of pending is compared. The 0.004 threshold below means a zero pending
        // never scores on amount.
        pending = Math.Abs(pending);

        // S/ con S/, US$ con US$: nunca contar un punto por un importe cruzado de monedas.
        if (!DocumentCurrency.Differs(documentCurrency, movement.BankCurrency) && pending > 0.004m)
        {
            var diff = Math.Abs(movement.Remaining - pending);
            // Example: pending 100.00 and remaining 100.003 give a diff of 0.003, worth 3 points.
            // A remaining of 92 gives a diff of 8, within 10.00, worth 1 point. A remaining of 89
            // gives no points.
            if (diff < 0.005m)
            {
                score += 3;
                reasons.Add("importe igual");
            }
            else if (diff <= pending * 0.10m)
            {
                score += 1;
                reasons.Add("importe parecido");
            }
        }

        var code = (partyCode ?? string.Empty).Trim();
        // Codes shorter than 8 characters never score. The search runs against the uppercase,
        // accent-stripped text.
        if (code.Length >= 8 && movement.Normalized.Contains(code, StringComparison.Ordinal))
        {
            score += 3;
            reasons.Add("RUC/DNI");
        }

        var number = (documentNumber ?? string.Empty).Trim().ToUpperInvariant();
        // Takes the trailing run of digits and drops its leading zeros, so "F001-00012345" yields
        // "12345". The regex lookarounds then require it to stand alone, so "912345" does not
        // count.
        var digits = new string(number.Reverse().TakeWhile(char.IsDigit).Reverse().ToArray()).TrimStart('0');
        if ((number.Length >= 4 && movement.Upper.Contains(number, StringComparison.Ordinal)) ||
            (digits.Length >= 4 && Regex.IsMatch(movement.Upper, @"(?<!\d)" + Regex.Escape(digits) + @"(?!\d)")))
        {
            score += 3;
            reasons.Add("número");
        }

        var tokens = Tokenize(partyName ?? string.Empty);
        var shared = tokens.Count == 0
            ? 0
            : tokens.Count(n => movement.Words.Contains(n) ||
                                movement.Words.Any(d => d.Length >= 4 && d.Length < n.Length && n.StartsWith(d, StringComparison.Ordinal)));
        if (shared >= 2)
        {
            score += 2;
            reasons.Add("nombre");
        }
        else if (shared == 1)
        {
            score += 1;
            reasons.Add("nombre (1 palabra)");
        }

        return new Match(score, string.Join(" + ", reasons));
    }

    // Palabras que aparecen en casi todos los terceros y en casi todos los movimientos.
    private static readonly HashSet<string> NoiseWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "SA", "SAC", "SRL", "EIRL", "SCRL", "SAA", "DEPOSITO", "DEPOSITOS", "ABONO", "ABONOS",
        "TRANSFERENCIA", "TRANSF", "PAGO", "PAGOS", "INMEDIATO", "EFECTIVO", "INGRESO", "RETIRO",
        "OFICINA", "CTA", "CUENTA", "VEN", "O", "P", "DE", "DEL", "LA", "EL", "Y"
    };

    private static readonly Regex WordSplitRegex = new(@"[^\p{L}0-9]+", RegexOptions.Compiled);

    /// <summary>
    /// Normalizes the text, then splits it on runs of anything that is not a letter or digit. It
    /// keeps words of 3 or more characters that are not noise words, so entries like "SA" or "DE"
    /// fall out on length alone.
    /// </summary>
    private static HashSet<string> Tokenize(string text)
    {
        return WordSplitRegex.Split(Normalize(text))
            .Where(w => w.Length >= 3 && !NoiseWords.Contains(w))
            .ToHashSet();
    }

    private static string Normalize(string text)
    {
        var upper = text.ToUpperInvariant().Replace('#', 'Ñ').Replace("Ñ", "\u0001");
        var decomposed = upper.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (var ch in decomposed)
        {
            if (char.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(ch);
        }
        return sb.ToString().Normalize(NormalizationForm.FormC).Replace("\u0001", "Ñ");
    }
}
