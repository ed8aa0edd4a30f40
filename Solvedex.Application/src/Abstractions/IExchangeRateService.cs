using System;
using System.Threading;
using System.Threading.Tasks;

namespace Solvedex.Application.Abstractions;

/// <summary>Obtiene el tipo de cambio de venta de una fecha (ver ExchangeRateLookup).</summary>
public interface IExchangeRateService
{
    /// <summary>
    /// Returns an ExchangeRateLookup rather than a bare decimal, so callers must inspect it for the
    /// outcome.
    /// </summary>
    Task<ExchangeRateLookup> GetSellRateAsync(DateTime date, CancellationToken cancellationToken = default);
}
