/*
 * Describes one report as data: its key, display texts, filter fields, default period, navigation
 * path and whether it embeds a screen.
 */
namespace Solvedex.Application.Reports;

public sealed record ReportDefinition(
    string Key,
    string Title,
    string Description,
    string Category,
    string Module,
    string Icon,
    ReportFilterFields Filters,
    ReportDefaultPeriod DefaultPeriod,
    bool UsesFenrino,
    string[] RequiredNavPath,
    bool EmbedsScreen = false);
