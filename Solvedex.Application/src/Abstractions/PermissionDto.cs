/*
 * Exposes a permission's code and assignment state, with its group taken as the text before the
 * first dot.
 */
namespace Solvedex.Application.Abstractions;

public class PermissionDto
{
    public Guid Id { get; init; }

    public string Code { get; init; } = string.Empty;

    public string Group => Code.Contains('.') ? Code[..Code.IndexOf('.')] : Code;

    public bool IsAssigned { get; init; }
}
