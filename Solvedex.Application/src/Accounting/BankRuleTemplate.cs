/*
 * Immutable rule template record; Priority defaults to 50, BulkAdd to true.
 */
namespace Solvedex.Application.Accounting;

public sealed record BankRuleTemplate(string Group, string Name, string Keyword, string AccountPrefix, string NameHint = "", int Priority = 50, bool BulkAdd = true);
