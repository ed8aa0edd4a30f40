namespace Solvedex.Application.Banking;

/// <summary>
/// Detecta cargos bancarios (ITF, portes, impuestos, comisiones, mantenimiento) por la
/// descripcion del movimiento. Es heuristica.
/// </summary>
public static class BankFeeHeuristics
{
    /// <summary>
    /// Matching is by substring on uppercased text, so "ITF" also fires inside longer words that
    /// contain those letters.
    /// </summary>
    private static readonly string[] Keywords =
    {
        "COMISION", "IMPUESTO A LOS DEBITOS", "IMPUESTO A LOS CREDITOS",
        "ITF", "PORTES", "MANT. CUENTA", "MANT CUENTA", "MANT TARJET", "MANTENIMIENTO",
    };

    /// <summary>Verdad si la descripcion sugiere un cargo bancario automatico.</summary>
    public static bool IsLikelyBankFee(string? description)
    {
        if (string.IsNullOrWhiteSpace(description))
        {
            return false;
        }

        // Uppercasing with the invariant culture keeps the keyword comparison independent of the
        // user's culture. Accented descriptions such as "COMISIÓN" do not match "COMISION".
        var normalized = description.ToUpperInvariant();
        return Keywords.Any(k => normalized.Contains(k));
    }
}
