/*
 * Immutable records that pair a party account usage or currency code with a display name.
 */
using Solvedex.Domain.Entities;

namespace Solvedex.Desktop.ViewModels;

public sealed record PartyUsageOption(PartyAccountUsage Usage, string Name);
public sealed record LedgerCurrencyOption(string Code, string Name);
