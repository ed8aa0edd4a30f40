using System.Text;

namespace Solvedex.Application.Banking;

/// <summary>
/// Construye variantes de una razón social (SUNAT o memorizada en Fenrino) para detectar, por nombre, empresas
/// que en el banco aparecen con una denominación distinta (sin la forma legal, o con una abreviatura).
/// </summary>
public static class CompanyNameVariants
{
    /// <summary>Formas legales con su variante abreviada, de la más larga a la más corta (en mayúsculas).</summary>
    private static readonly (string Long, string Short)[] LegalForms =
    {
        ("SOCIEDADCOMERCIALDERESPONSABILIDADLIMITADA", "SRL"),
        ("EMPRESAINDIVIDUALDERESPONSABILIDADLIMITADA", "EIRL"),
        ("SOCIEDADANONIMACERRADA", "SAC"),
        ("SOCIEDADANONIMAABIERTA", "SAA"),
        ("SOCIEDADCIVILDERESPONSABILIDADLIMITADA", "SCRL"),
        ("SOCIEDADANONIMA", "SA"),
    };

    /// <summary>
    /// Order matters because only the first matching suffix is removed: SCRL is tested before SRL,
    /// and SAC and SAA before SA.
    /// </summary>
    private static readonly string[] ShortForms = { "EIRL", "SCRL", "SRL", "SAC", "SAA", "SA" };

    /// <summary>Umbral mínimo del núcleo del nombre para construir variantes (evita nombres cortos demasiado genéricos).</summary>
    public const int MinCoreLength = 6;

    /// <summary>Normaliza a mayúsculas ASCII sin tildes, conservando sólo letras y dígitos.</summary>
    public static string Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // FormD splits accented letters into a base letter plus a combining mark; the filter below
        // drops the mark, so "Á" becomes "A". Spaces and punctuation are dropped as well.
        var decomposed = text.ToUpperInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (var c in decomposed)
        {
            if ((c is >= 'A' and <= 'Z') || (c is >= '0' and <= '9'))
            {
                sb.Append(c);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Returns the trimmed original, then the normalized name with legal forms abbreviated if that
    /// changes it, then that name without its trailing form. For example "Alfa Beta Sociedad
    /// Anónima Cerrada" gives "ALFABETASAC" and "ALFABETA". Blank input gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> For(string? razonSocial)
    {
        var variants = new List<string>();
        if (string.IsNullOrWhiteSpace(razonSocial))
        {
            return variants;
        }

        variants.Add(razonSocial.Trim());

        var normalized = Normalize(razonSocial);
        var core = normalized;
        // Longer forms are replaced first so that SOCIEDADANONIMA does not consume part of
        // SOCIEDADANONIMACERRADA.
        foreach (var (longForm, shortForm) in LegalForms)
        {
            core = core.Replace(longForm, shortForm, StringComparison.Ordinal);
        }

        if (core != normalized)
        {
            variants.Add(core);
        }

        var stripped = core;
        foreach (var shortForm in ShortForms)
        {
            // The suffix is removed only when at least MinCoreLength characters remain; "ACMESA"
            // keeps its "SA" because "ACME" is too short.
            if (stripped.EndsWith(shortForm, StringComparison.Ordinal)
                && stripped.Length - shortForm.Length >= MinCoreLength)
            {
                stripped = stripped[..^shortForm.Length];
                break;
            }
        }

        if (stripped != core && stripped.Length >= MinCoreLength)
        {
            variants.Add(stripped);
        }

        // Ordinal dedup keeps the first occurrence, so the original text stays first.
        return variants.Distinct(StringComparer.Ordinal).ToList();
    }
}
