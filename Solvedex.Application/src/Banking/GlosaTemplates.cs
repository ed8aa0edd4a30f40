namespace Solvedex.Application.Banking;

using System.Text.RegularExpressions;

/// <summary>
/// Que glosa lleva cada movimiento de banco al contabilizarlo.
///
/// REGLA: sin plantilla no hay glosa. Si no se indica como quiere que salga
/// la glosa, queda tal y como la trae el banco. No se cambia nada por defecto.
///
/// Si se indica plantilla, se arma sobre la glosa del movimiento reemplazando
/// sus marcas ({DESC}, {OP}, {FECHA}, {DOC}, {TIPO}) por los datos del
/// movimiento.
///
/// Hay una plantilla para los cargos, otra para los abonos y, si se define,
/// una para las reglas de nombre.
/// </summary>
public static class GlosaTemplates
{
    /// <summary>Plantilla por defecto al cargo, si no se ha definido una.</summary>
    public static string DefaultCargo => CargoSuggestions[^1];

    /// <summary>Plantilla por defecto al abono, si no se ha definido una.</summary>
    public static string DefaultAbono => AbonoSuggestions[^1];

    /// <summary>Plantilla por defecto para las reglas de nombre.</summary>
    public static string DefaultReglas => RuleSuggestions[^1];

    /// <summary>Sugerencias de plantilla para el cargo.</summary>
    public static readonly IReadOnlyList<string> CargoSuggestions =
    [
        "{DESC}",
        "Egreso {DESC}",
        "Egreso {OP}",
        "Egreso {OP} {DESC}",
        "Egreso {OP} - {DESC}",
        "Egreso {DESC} {FECHA}",
        "Egreso {DOC}",
        "Egreso {DOC} {OP}",
    ];

    /// <summary>
    /// Each list is ordered so its last entry is the default: DefaultAbono reads
    /// AbonoSuggestions[^1], so the list must never be empty and appending changes the default.
    /// </summary>
    public static readonly IReadOnlyList<string> AbonoSuggestions =
    [
        "{DESC}",
        "Ingreso {DESC}",
        "Ingreso {OP}",
        "Ingreso {OP} {DESC}",
        "Ingreso {OP} - {DESC}",
        "Ingreso {DESC} {FECHA}",
        "Ingreso {DOC}",
        "Ingreso {DOC} {OP}",
    ];

    /// <summary>
    /// The last entry becomes DefaultReglas; {TIPO} turns into "Egreso" or "Ingreso" according to
    /// the movement, so one rule template serves both directions.
    /// </summary>
    public static readonly IReadOnlyList<string> RuleSuggestions =
    [
        "{DESC}",
        "{TIPO} {DESC}",
        "{TIPO} {OP}",
        "{TIPO} {OP} {DESC}",
        "{TIPO} {OP} - {DESC}",
        "{TIPO} {DESC} {FECHA}",
    ];

    /// <summary>
    /// Empty means no template, and Build then returns the bank description trimmed. Volatile lets
    /// another thread swap in a template and readers see the new reference.
    /// </summary>
    public static volatile string Cargo = string.Empty;

    public static volatile string Abono = string.Empty;

    /// <summary>
    /// Only used when it is not whitespace; otherwise rule glosas fall back to the cargo or abono
    /// template.
    /// </summary>
    public static volatile string Reglas = string.Empty;

    /// <summary>
    /// Las plantillas antiguas empezaban con la palabra del sentido:
    /// "Cargo " o "Abono ".
    /// </summary>
    private static readonly Regex OldCargo = new(@"^\s*Cargo\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// The \b keeps "Abonos..." from matching, and only a leading occurrence is rewritten, so
    /// "Abono" later in the text stays.
    /// </summary>
    private static readonly Regex OldAbono = new(@"^\s*Abono\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex Spaces = new(@"\s{2,}", RegexOptions.Compiled);
    /// <summary>
    /// Collapses a literal OP label before the marker ("OP: {OP}", "op#{OP}") into just {OP},
    /// because opText already carries "OP "; without it the result would read "OP OP 123".
    /// </summary>
    private static readonly Regex OpPrefixed = new(@"\bOP\s*[:#\-_.]?\s*\{OP\}",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// After an empty marker is dropped, separators can stack, e.g. "Egreso - - x"; this keeps only
    /// the first " -".
    /// </summary>
    private static readonly Regex DoubleSeparator = new(@"(\s[-–:/])(\s[-–:/])+", RegexOptions.Compiled);

    /// <summary>
    /// Adapta una plantilla guardada a la forma actual: "Cargo" al inicio pasa
    /// a ser "Egreso" y "Abono" pasa a ser "Ingreso".
    /// </summary>
    public static string Normalize(string template)
    {
        // Null becomes empty so the regexes never see null.
        var t = template ?? string.Empty;
        t = OldCargo.Replace(t, "Egreso");
        return OldAbono.Replace(t, "Ingreso");
    }

    /// <summary>
    /// Plantilla que corresponde a un movimiento: la de las reglas si es una
    /// regla que decide, en cualquier otro caso la del sentido del movimiento
    /// (cargo o abono).
    /// </summary>
    public static string TemplateFor(bool isCargo, bool byRule) =>
        byRule && !string.IsNullOrWhiteSpace(Reglas) ? Reglas : (isCargo ? Cargo : Abono);

    /// <summary>Si la plantilla usa el numero de documento.</summary>
    public static bool UsesDocument(bool isCargo, bool byRule) =>
        TemplateFor(isCargo, byRule).Contains("{DOC}", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Arma la glosa. Reemplaza cada marca por el dato del banco; lo que no
    /// aplique se quita junto con el espacio y el separador que lo acompanaban.
    /// Sin plantilla, la glosa queda intacta.
    /// </summary>
    public static string Build(string? template, bool isCargo, string? description, string? operation,
        DateTime date, string? documentNumber = null)
    {
        // Trimmed before the template check, so even the no-template result is trimmed.
        var desc = (description ?? string.Empty).Trim();

        if (string.IsNullOrWhiteSpace(template))
        {
            return desc;
        }

        var op = (operation ?? string.Empty).Trim();
        // An empty operation yields an empty replacement, not a bare "OP ".
        var opText = op.Length == 0 ? string.Empty : "OP " + op;

        // OpPrefixed must run before the {OP} replacement, or the literal label would no longer
        // sit next to a marker. {DESC} is replaced first, so a description containing "{OP}" would
        // also be filled in.
        var result = OpPrefixed.Replace(template, "{OP}")
            .Replace("{DESC}", desc, StringComparison.OrdinalIgnoreCase)
            .Replace("{OP}", opText, StringComparison.OrdinalIgnoreCase)
            .Replace("{FECHA}", date.ToString("dd/MM/yyyy"), StringComparison.OrdinalIgnoreCase)
            .Replace("{DOC}", (documentNumber ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
            .Replace("{TIPO}", isCargo ? "Egreso" : "Ingreso", StringComparison.OrdinalIgnoreCase);

        // Example: "Egreso {OP} - {DESC}" with no operation gives "Egreso  - x"; spaces collapse
        // to "Egreso - x".
        result = Spaces.Replace(result, " ");
        result = DoubleSeparator.Replace(result, "$1");
        // Strips separators left at either end, e.g. "Egreso {DESC} -" style remnants.
        result = result.Trim([' ', '-', '–', ':', '/']);

        // If every marker was empty the template leaves nothing, so the bank description is kept.
        return result.Length == 0 ? desc : result;
    }

    /// <summary>La glosa que lleva el movimiento al contabilizarlo.</summary>
    public static string ForMovement(bool isCargo, string? description, string? operation, DateTime date,
        string? documentNumber = null) =>
        Build(isCargo ? Cargo : Abono, isCargo, description, operation, date, documentNumber);

    /// <summary>La glosa que se propone en las reglas de nombre.</summary>
    public static string ForRule(bool isCargo, string? description, string? operation, DateTime date,
        string? documentNumber = null) =>
        !string.IsNullOrWhiteSpace(Reglas)
            ? Build(Reglas, isCargo, description, operation, date, documentNumber)
            : ForMovement(isCargo, description, operation, date, documentNumber);
}
