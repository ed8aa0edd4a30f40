/*
 * Immutable code-and-name pair; as a record it compares by value.
 */
namespace Solvedex.Application.Abstractions;

public sealed record ChartAccountCodeName(string Code, string Name);
