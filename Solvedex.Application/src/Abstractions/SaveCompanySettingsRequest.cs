/*
 * Save payload; required makes callers set both the currency and the fiscal year.
 */
namespace Solvedex.Application.Abstractions;

public class SaveCompanySettingsRequest
{
    public required string BaseCurrency { get; init; }

    public required int CurrentFiscalYear { get; init; }
}
