/*
 * Decides whether an update may change a given column of a given table: blocked, sensitive
 * (allowed but flagged) or free, each with the Spanish reason shown to the user. Classify and
 * Reason both go through Evaluate, which applies its rules in a fixed order so the first match
 * wins: blocked tables, declared key columns, voucher-table rules, plan and origin regexes, the
 * exchange-rate table, then tables unknown to the catalog. Table and column names are matched
 * without regard to case throughout.
 */
using System.Text.RegularExpressions;
using Solvedex.Application.Utilities.Queries;

namespace Solvedex.Application.Utilities.Updates;

public static partial class FenrinoUpdatePolicy
{
    /// <summary>Tablas cuyo mantenimiento no es de Solvedex.</summary>
    private static readonly Dictionary<string, string> BlockedTables = new(StringComparer.OrdinalIgnoreCase)
    {
        ["MDH_VAR"] = "Es la configuración de la empresa en FENRINO: se cambia desde FENRINO.",
        ["MDH_USER"] = "Son los usuarios y claves de FENRINO: se administran desde FENRINO.",
    };

    /// <summary>
    /// Identifier columns per table; Evaluate checks these before any table-specific rule, so a
    /// listed column is blocked even where a later rule would call it free.
    /// </summary>
    private static readonly Dictionary<string, string[]> KeyColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        ["MDH_VOU"] = ["MTV"],
        ["MDH_PLAN"] = ["CUENTA"],
        ["MDH_PC"] = ["RUT", "CODIGO"],
        ["MDH_TC"] = ["FECHA"],
        ["MDH_TD"] = ["TD"],
        ["MDH_TO"] = ["TOV"],
        ["MDH_CC"] = ["CODIGO"],
        ["MDH_FE"] = ["CUENTA"],
        ["MDH_PAGO"] = ["CODIGO"],
        ["MDH_PRE"] = ["CODIGO"],
        ["MDH_PRE1"] = ["CODIGO"],
        ["MDH_ICG"] = ["ICG"],
        ["MDH_EPG"] = ["CUENTA"],
        ["MDH_FB"] = ["CUENTA"],
        ["MDH_AF"] = ["ACODARTI"],
        ["MDH_AAF"] = ["ACODARTI"],
    };

    /// <summary>
    /// Voucher columns that are always blocked; those starting with A, plus MESC, get the audit
    /// reason, while T and VOU get the numbering reason.
    /// </summary>
    private static readonly HashSet<string> VoucherIdentity = new(StringComparer.OrdinalIgnoreCase)
    {
        "T", "VOU", "AUSER", "AFECHA", "AHORA", "MESC",
    };

    /// <summary>
    /// Voucher columns that only make a change sensitive, together with any column matching
    /// AmountColumn.
    /// </summary>
    private static readonly HashSet<string> VoucherBalanceColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        "CUENTA", "FECHA", "MESV", "MONEDA", "TC",
    };

    /// <summary>Columnas de identificación que vienen declaradas por la tabla.</summary>
    public static IReadOnlyList<string> KeyColumnsOf(string table) =>
        KeyColumns.TryGetValue(table, out var keys) ? keys : Array.Empty<string>();

    public static string? TableBlockReason(string table) => BlockedTables.TryGetValue(table, out var reason) ? reason : null;

    public static bool IsCatalogTable(string table) => FenrinoCatalog.FindTable(table) is not null;

    /// <summary>
    /// Classify and Reason each run the full evaluation, so a caller needing both evaluates twice
    /// with the same result.
    /// </summary>
    public static ColumnProtection Classify(string table, string column) => Evaluate(table, column).protection;

    public static string? Reason(string table, string column) => Evaluate(table, column).reason;

    private static (ColumnProtection protection, string? reason) Evaluate(string table, string column)
    {
        if (TableBlockReason(table) is { } block)
        {
            return (ColumnProtection.Blocked, block);
        }

        // For example, MDH_PC with column "codigo" matches CODIGO and is blocked.
        if (KeyColumns.TryGetValue(table, out var keys) && keys.Contains(column, StringComparer.OrdinalIgnoreCase))
        {
            return (ColumnProtection.Blocked, "Es el identificador de la fila: otras tablas apuntan a este valor.");
        }

        // Every path inside this block returns, so the plan, origin, exchange-rate and catalog
        // checks below never apply to MDH_VOU.
        if (table.Equals("MDH_VOU", StringComparison.OrdinalIgnoreCase))
        {
            if (VoucherIdentity.Contains(column))
            {
                return (
                    ColumnProtection.Blocked,
                    column.StartsWith('A') || column.Equals("MESC", StringComparison.OrdinalIgnoreCase)
                        ? "Es un dato de auditoría que registra FENRINO."
                        : "Identifica el voucher (origen / número): cambiarlo rompe la numeración de FENRINO."
                );
            }

            // AmountColumn is anchored only at the start, so DEBE, HABER1 or DEBEX all count as
            // amounts.
            if (VoucherBalanceColumns.Contains(column) || AmountColumn().IsMatch(column))
            {
                return (ColumnProtection.Sensitive, "Afecta saldos: después de actualizar hay que reprocesar los saldos en FENRINO.");
            }

            return (ColumnProtection.Free, "Se puede actualizar.");
        }

        // DEBE01 matches because a digit follows the prefix; plain DEBE has no digit, does not
        // match and falls through to the later checks.
        if (table.Equals("MDH_PLAN", StringComparison.OrdinalIgnoreCase) && PlanBalanceColumn().IsMatch(column))
        {
            return (ColumnProtection.Blocked, "Es un saldo acumulado del mes: lo calcula FENRINO al reprocesar.");
        }

        // Only NUMERO followed by digits alone, such as NUMERO3, is a counter; NUMERO or NUMEROX
        // are not.
        if (table.Equals("MDH_TO", StringComparison.OrdinalIgnoreCase) && OriginCounterColumn().IsMatch(column))
        {
            return (ColumnProtection.Blocked, "Es el contador de vouchers del mes: lo lleva FENRINO.");
        }

        // Every MDH_TC column other than its FECHA key, already blocked above, ends here as
        // sensitive.
        if (table.Equals("MDH_TC", StringComparison.OrdinalIgnoreCase))
        {
            return (ColumnProtection.Sensitive, "Cambiar el tipo de cambio no recalcula los asientos ya registrados con él.");
        }

        // Tables that FenrinoCatalog.FindTable does not find are allowed, but always flagged as
        // sensitive.
        if (!IsCatalogTable(table))
        {
            return (ColumnProtection.Sensitive, "Tabla sin descripción en Solvedex: revisa bien qué significa esta columna antes de cambiarla.");
        }

        return (ColumnProtection.Free, "Se puede actualizar.");
    }

    [GeneratedRegex(@"^(DEBE|HABER)", RegexOptions.IgnoreCase)]
    private static partial Regex AmountColumn();

    [GeneratedRegex(@"^(DEBE|HABER|REI)\w*\d", RegexOptions.IgnoreCase)]
    private static partial Regex PlanBalanceColumn();

    [GeneratedRegex(@"^NUMERO\d+$", RegexOptions.IgnoreCase)]
    private static partial Regex OriginCounterColumn();
}
