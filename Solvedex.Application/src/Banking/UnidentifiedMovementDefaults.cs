namespace Solvedex.Application.Banking;


/// <summary>
/// Con que cuenta y que glosa se contabilizan los movimientos de banco
/// no identificados de la empresa abierta.
///
/// REGLA: hay una cuenta y una glosa para ingresos y otras para egresos.
/// Si la empresa no las trae, no se inventa nada.
/// </summary>
public static class UnidentifiedMovementDefaults
{
    /// <summary>Nombre de la regla de cuenta de los movimientos no identificados.</summary>
    public const string RuleName = "No identificado";

    /// <summary>
    /// Empty means the company has no account set; AccountFor then returns empty.
    /// </summary>
    public static string IncomeAccount { get; set; } = string.Empty;

    public static string IncomeGlosa { get; set; } = string.Empty;

    public static string ExpenseAccount { get; set; } = string.Empty;

    public static string ExpenseGlosa { get; set; } = string.Empty;

    /// <summary>
    /// Plain suggestion texts; none are marked as defaults here.
    /// </summary>
    public static readonly IReadOnlyList<string> IncomeSuggestions =
    [
        "INGRESO NO IDENTIFICADO",
        "Ingreso no identificado {OP}",
        "Ingreso no identificado {DESC}",
        "Ingreso no identificado {OP} - {DESC}",
        "Ingreso no identificado {FECHA}",
        "No identificado {OP} {DESC}",
    ];

    public static readonly IReadOnlyList<string> ExpenseSuggestions =
    [
        "EGRESO NO IDENTIFICADO",
        "Egreso no identificado {OP}",
        "Egreso no identificado {DESC}",
        "Egreso no identificado {OP} - {DESC}",
        "Egreso no identificado {FECHA}",
        "No identificado {OP} {DESC}",
    ];

    /// <summary>
    /// Trimmed so a whitespace-only setting counts as missing.
    /// </summary>
    public static string AccountFor(bool isIngreso) =>
        (isIngreso ? IncomeAccount : ExpenseAccount).Trim();

    public static string GlosaFor(bool isIngreso) =>
        (isIngreso ? IncomeGlosa : ExpenseGlosa).Trim();

    /// <summary>
    /// La glosa que se le pone al movimiento no identificado de la empresa,
    /// armada con su plantilla y los datos del banco. Sin plantilla, queda vacia.
    /// </summary>
    public static string BuildGlosa(bool isIngreso, string? description, string? operation, DateTime date)
    {
        // Whitespace-only templates trim to empty and produce no glosa.
        var template = GlosaFor(isIngreso);

        // Build takes isCargo, so the income flag is inverted; an expense maps to "Egreso" for
        // {TIPO}.
        return template.Length == 0
            ? string.Empty
            : GlosaTemplates.Build(template, !isIngreso, description, operation, date);
    }
}
