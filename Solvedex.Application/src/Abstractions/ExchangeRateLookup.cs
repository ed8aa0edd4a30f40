/*
 * Result of a rate lookup; Found is false when Rate is null, zero or negative.
 */
namespace Solvedex.Application.Abstractions;

public sealed record ExchangeRateLookup(decimal? Rate, DateTime? RateDate, string? Source, string? Error)
{
    public bool Found => Rate is > 0;
}
