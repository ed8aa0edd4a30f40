using Solvedex.Domain.Entities;

namespace Solvedex.Application.Accounting;

/// <summary>
/// Resultado consolidado de <see cref="AutomaticAccountingService.RevertAppliedRuleAsync"/>: revierte
/// el definitivo (outbox → BankTransaction) y borra la regla persistida, en una sola operación.
/// El resumen es presentación y lo arma el caller.
/// </summary>
public sealed record OutboxRevertResult(
    bool Reverted,
    bool RuleRemoved,
    int LinksRemoved,
    string SkippedReason)
{
    /// <summary>
    /// A skipped result reports nothing reverted, no rule removed and zero links removed; only the
    /// reason is kept.
    /// </summary>
    public static OutboxRevertResult Skipped(string reason) => new(false, false, 0, reason);
}
