using Solvedex.Application.Abstractions;
using Solvedex.Domain.Interfaces;
using Solvedex.Persistence.Routing;

namespace Solvedex.Persistence.CompanyDb;

/// <summary>
/// <see cref="IExchangeRateService"/> de la empresa abierta: el T.C. venta del libro de FENRINO,
/// si no la página de la SUNAT y por último Decolecta (ver <see cref="FenrinoExchangeRates"/>).
/// </summary>
public class ExchangeRateService : IExchangeRateService
{
    private readonly ICompanyDbContextFactory _dbFactory;
    private readonly ICompanyContext _companyContext;
    private readonly IIntegrationConfigurationService _integrationService;
    private readonly IDniLookupService _sunatService;

    public ExchangeRateService(
        ICompanyDbContextFactory dbFactory,
        ICompanyContext companyContext,
        IIntegrationConfigurationService integrationService,
        IDniLookupService sunatService)
    {
        _dbFactory = dbFactory;
        _companyContext = companyContext;
        _integrationService = integrationService;
        _sunatService = sunatService;
    }

    public async Task<ExchangeRateLookup> GetSellRateAsync(DateTime date, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var result = await FenrinoExchangeRates.FindSellRateAsync(db, _integrationService, _sunatService, date, cancellationToken);
        return new ExchangeRateLookup(result.Rate, result.RateDate, result.Source, result.Error);
    }
}
