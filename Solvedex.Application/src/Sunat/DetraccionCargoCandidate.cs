using System.Globalization;
using Solvedex.Application.Reconciliation;

namespace Solvedex.Application.Sunat;

/// <summary>Un cargo del banco que podría ser un pago de detracción.</summary>
public sealed record DetraccionCargoCandidate(
    TransactionCandidateDto Movement,
    bool LooksLikeDetraccion,
    string Reason)
{
    /// <summary>
    /// ReferenceText is appended directly after the description with no separator; amounts use
    /// invariant formatting, e.g. "1,234.50".
    /// </summary>
    public string Label => $"{Movement.TransactionDate.ToString("dd/MM", CultureInfo.InvariantCulture)} · {Movement.BankAccountLabel} · "
        + $"S/ {Movement.Remaining.ToString("N2", CultureInfo.InvariantCulture)} · {Movement.Description.Trim()}{Movement.ReferenceText}";
}
