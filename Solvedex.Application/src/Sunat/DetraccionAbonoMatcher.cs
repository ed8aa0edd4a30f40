using System.Globalization;
using Solvedex.Application.Reconciliation;

namespace Solvedex.Application.Sunat;

/// <summary>Un abono del banco que podría ser el depósito de detracción de un cliente.</summary>
public sealed record DetraccionAbonoCandidate(TransactionCandidateDto Movement, bool EnCuentaBn, string Reason);

/// <summary>Busca en Bancos el abono del depósito de detracción que hizo un cliente.</summary>
public static class DetraccionAbonoMatcher
{
    /// <summary>
    /// Abonos con el importe del depósito, del día antes al quinto día después de la fecha del
    /// depósito; primero los de la cuenta del Banco de la Nación.
    /// </summary>
    public static List<DetraccionAbonoCandidate> Find(
        decimal monto, DateTime fechaDeposito, IEnumerable<TransactionCandidateDto> movements)
    {
        var desde = fechaDeposito.Date.AddDays(-1);
        var hasta = fechaDeposito.Date.AddDays(5);
        return movements
            .Where(m => Math.Abs(m.Remaining - monto) < 0.01m && m.TransactionDate.Date >= desde && m.TransactionDate.Date <= hasta)
            .Select(m =>
            {
                var bn = IsCuentaBn(m);
                return new DetraccionAbonoCandidate(m, bn,
                    $"importe exacto S/ {monto.ToString("N2", CultureInfo.InvariantCulture)} del {m.TransactionDate:dd/MM}"
                    + (bn ? " · cuenta del Banco de la Nación" : string.Empty));
            })
            .OrderByDescending(c => c.EnCuentaBn)
            .ThenBy(c => Math.Abs((c.Movement.TransactionDate.Date - fechaDeposito.Date).TotalDays))
            .ToList();
    }

    /// <summary>El abono que se puede vincular solo: el único candidato, si es de la cuenta del Banco de la Nación.</summary>
    public static DetraccionAbonoCandidate? AutoPick(IReadOnlyList<DetraccionAbonoCandidate> candidates) =>
        candidates.Count == 1 && candidates[0].EnCuentaBn ? candidates[0] : null;

    private static bool IsCuentaBn(TransactionCandidateDto movement)
    {
        var label = DetraccionComparer.NormalizeName(movement.BankAccountLabel);
        return label.Contains("NACION", StringComparison.Ordinal)
            || label == "BN"
            || label.Contains("DETRAC", StringComparison.Ordinal);
    }
}
