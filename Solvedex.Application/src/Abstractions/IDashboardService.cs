/*
 * Provides the dashboard summary as a single DTO, fetched asynchronously.
 */
using System.Threading;
using System.Threading.Tasks;
using Solvedex.Application.Dashboard;

namespace Solvedex.Application.Abstractions;

public interface IDashboardService
{
    Task<DashboardSummaryDto> GetSummaryAsync(CancellationToken cancellationToken = default);
}
