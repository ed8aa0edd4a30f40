/*
 * Pairs a role's id with its name, which defaults to empty.
 */
namespace Solvedex.Application.Abstractions;

public class RoleSummary
{
    public Guid Id { get; init; }

    public string Name { get; init; } = string.Empty;
}
