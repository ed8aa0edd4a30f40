/*
 * Immutable records holding a menu target, a fetch query built around that target, and a fetch
 * result's status and text.
 */
namespace Solvedex.Desktop.Views;

public sealed record SolMenuTarget(string Label, string Code, string? MenuText = null);

/// <summary>
/// Key through Body are required; the rest default to POST, non-JSON pages, no script and a
/// 90-second script timeout.
/// </summary>
public sealed record SolFetchQuery(
    string Key,
    string Description,
    SolMenuTarget Target,
    string PagePath,
    string Endpoint,
    string Body,
    string? NextEndpoint = null,
    string Method = "POST",
    bool JsonPages = false,
    string? Script = null,
    int ScriptTimeoutSeconds = 90);

public sealed record SolFetchResult(int Status, string Text);
