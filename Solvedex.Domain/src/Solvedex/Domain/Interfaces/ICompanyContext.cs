/*
 * Gives the active company, user, period and fiscal year, and checks permissions by code or group.
 */
namespace Solvedex.Domain.Interfaces;

public interface ICompanyContext
{
    Guid CompanyId { get; }
    Guid CurrentUserId { get; }
    int? CurrentPeriodId { get; }
    int CurrentFiscalYear { get; }
    bool HasPermission(string codeOrGroup);
}
