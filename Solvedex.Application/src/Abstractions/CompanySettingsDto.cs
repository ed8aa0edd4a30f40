/*
 * Settings read model; if unset: currency "PEN", exchange rate on, fiscal year 0.
 */
namespace Solvedex.Application.Abstractions;

public class CompanySettingsDto
{
    public string BaseCurrency { get; init; } = "PEN";

    public bool UseExchangeRate { get; init; } = true;

    public int CurrentFiscalYear { get; init; }
}
