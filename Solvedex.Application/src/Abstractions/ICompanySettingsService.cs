using System.Threading;
using System.Threading.Tasks;

namespace Solvedex.Application.Abstractions;

public interface ICompanySettingsService
{
    Task<CompanySettingsDto> GetAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The exchange-rate option has its own SaveExchangeRateAsync.
    /// </summary>
    Task SaveAsync(SaveCompanySettingsRequest request, CancellationToken cancellationToken = default);

    /// <summary>Indica si la empresa está configurada para registrar diferencia de cambio.</summary>
    Task<bool> UsesExchangeRateAsync(CancellationToken cancellationToken = default);

    /// <summary>Guarda la opción de diferencia de cambio.</summary>
    Task SaveExchangeRateAsync(bool useExchangeRate, CancellationToken cancellationToken = default);
}
