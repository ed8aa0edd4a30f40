/*
 * Lists the predefined report definitions and bank accounts for filters, then runs one report by
 * key with a filter.
 */
namespace Solvedex.Application.Reports;

/// <summary>Reportes predefinidos del área Reportes.</summary>
public interface IReportService
{
    IReadOnlyList<ReportDefinition> Definitions { get; }
    Task<IReadOnlyList<ReportOption>> GetBankAccountsAsync(CancellationToken cancellationToken = default);
    Task<ReportResult> RunAsync(string key, ReportFilter filter, CancellationToken cancellationToken = default);
}
