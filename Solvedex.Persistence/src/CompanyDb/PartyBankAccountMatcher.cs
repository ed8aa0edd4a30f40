using Solvedex.Domain.Common;
using Solvedex.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Serilog;
using System.Text.RegularExpressions;

namespace Solvedex.Persistence.CompanyDb;

/// <summary>
/// Identifica clientes/proveedores por las cuentas o la CCI que tienen cargadas
/// (<see cref="PartyBankAccount"/>, importadas del *.cta desde el módulo
/// Equivalencias). Es la pista más fuerte para sugerir un match: el número
/// impreso en la descripción del movimiento es muy confiable —el cliente depositó
/// o debitó a esa cuenta.
/// </summary>
internal static class PartyBankAccountMatcher {
    /// <summary>
    /// Mínimo de dígitos para considerar un número: descarta correlativos cortos
    /// de competencia ("OP: 123") o fechas. Una cuenta real (Interbank con
    /// cobranzas, Scotia, etc.) es más larga que esto.
    /// </summary>
    private const int MinDigits = 8;

    /// <summary>Corridas de dígitos con puntos, guiones o espacios internos.</summary>
    private static readonly Regex DigitRunRegex = new(
        @"\d(?:[\d\-\. ]*\d)?",
        RegexOptions.Compiled);

    /// <summary>
    /// Null or empty input gives an empty string, which always falls below MinDigits.
    /// </summary>
    public static string DigitsOnly(string? text)
        => string.IsNullOrEmpty(text) ? string.Empty : new string(text.Where(char.IsDigit).ToArray());

    /// <summary>
    /// Devuelve (número de cuenta o CCI en sus propios dígitos, código de
    /// cliente/proveedor al que pertenece). Se llama una sola vez por
    /// conciliación, no por línea de extracto.
    /// </summary>
    public static async Task<IReadOnlyList<(string Digits, string PartyCode)>> LoadAsync(
        CompanyDbContext db,
        CancellationToken cancellationToken)
    {
        try
        {
            var rows = await db.PartyBankAccounts
                .AsNoTracking()
                .Select(a => new { a.PartyCode, a.AccountNumber, a.Cci })
                .ToListAsync(cancellationToken);

            var result = new List<(string, string)>();
            foreach (var row in rows)
            {
                var account = DigitsOnly(row.AccountNumber);
                if (account.Length >= MinDigits)
                {
                    // An account and a CCI for the same party produce two entries with the same
                    // code.
                    result.Add((account, row.PartyCode.Trim()));
                }

                var cci = DigitsOnly(row.Cci);
                if (cci.Length >= MinDigits)
                {
                    result.Add((cci, row.PartyCode.Trim()));
                }
            }

            return result;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "No se pudieron leer las cuentas bancarias de clientes/proveedores");
            // On failure matching simply finds nothing, and the reconciliation continues without
            // these hints.
            return Array.Empty<(string, string)>();
        }
    }

    /// <summary>
    /// Busca, en la descripción del movimiento, los códigos de cliente/proveedor
    /// cuya cuenta/CCI figura ahí. Toma cada corrida de dígitos completa y además
    /// sus tramos separados por espacios, porque hay descripciones que pegan el
    /// número impreso a otros bloques de dígitos; una cuenta coincide si es igual
    /// al candidato, si está contenida en él o si termina con él.
    /// </summary>
    public static HashSet<string> PartiesInDescription(
        string? description,
        IReadOnlyList<(string Digits, string PartyCode)> accounts)
    {
        var found = new HashSet<string>(StringComparer.Ordinal);
        if (accounts.Count == 0 || string.IsNullOrWhiteSpace(description))
        {
            return found;
        }

        // Example: "CTA 191-2345 6789012" yields the whole run "19123456789012" plus the pieces
        // "191-2345" and "6789012"; only "19123456789012" keeps 8 or more digits.
        var candidates = DigitRunRegex.Matches(description)
            .SelectMany(m => new[] { m.Value }.Concat(m.Value.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
            .Select(DigitsOnly)
            .Where(t => t.Length >= MinDigits)
            .Distinct()
            .ToList();

        if (candidates.Count == 0)
        {
            return found;
        }

        foreach (var (accountDigits, partyCode) in accounts)
        {
            foreach (var candidate in candidates)
            {
                // Containment needs an account of at least 10 digits, and the suffix rule needs a
                // candidate of at least 10 digits, so short 8–9 digit numbers only ever match
                // exactly.
                if (candidate == accountDigits || (accountDigits.Length >= 10 && candidate.Contains(accountDigits, StringComparison.Ordinal))
                    || (candidate.Length >= 10 && accountDigits.EndsWith(candidate, StringComparison.Ordinal)))
                {
                    found.Add(partyCode);
                    // One matching candidate is enough for an account; the set already removes
                    // duplicate parties.
                    break;
                }
            }
        }

        return found;
    }
}
