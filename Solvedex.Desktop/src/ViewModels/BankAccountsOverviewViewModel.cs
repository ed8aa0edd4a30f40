/*
 * Pairs nullable filter values with display labels; a null value, as in the shared Any instances,
 * stands for choosing all banks or types.
 */
using System;
using Solvedex.Domain.Entities;

namespace Solvedex.Desktop.ViewModels;

public sealed record BankAccountFilterOption(Guid? Id, string Label);

public sealed record RuleBankOption(string? Code, string Label)
{
    public static RuleBankOption Any { get; } = new(null, "Todos los bancos");
}

public sealed record RuleAccountTypeOption(BankAccountType? Type, string Label)
{
    public static RuleAccountTypeOption Any { get; } = new(null, "Todos los tipos");
}
