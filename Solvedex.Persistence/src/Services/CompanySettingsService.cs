/*
 * Reads and writes the company's single settings row, the one with Id 1, in the database of the
 * company given by ICompanyContext. Each public method opens its own context through the factory
 * and disposes it when done. Both saving methods create the row when it is missing. The static
 * UsesExchangeRateAsync overload lets callers reuse an already open context.
 */
using Solvedex.Application.Abstractions;
using Solvedex.Application.Auditing;
using Solvedex.Domain.Entities;
using Solvedex.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;
using Solvedex.Persistence.CompanyDb;
using Solvedex.Persistence.Routing;

namespace Solvedex.Persistence.Services;

/// <summary>
/// Lee y guarda la configuración de la compañía.
/// </summary>
public class CompanySettingsService : ICompanySettingsService
{
    private readonly ICompanyDbContextFactory _dbFactory;
    private readonly ICompanyContext _companyContext;

    public CompanySettingsService(ICompanyDbContextFactory dbFactory, ICompanyContext companyContext)
    {
        _dbFactory = dbFactory;
        _companyContext = companyContext;
    }

    public async Task<CompanySettingsDto> GetAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        // A missing row is not an error: each field falls back below, to PEN and to the current
        // UTC year.
        var settings = await db.Settings.FindAsync([1], cancellationToken);
        return new CompanySettingsDto
        {
            BaseCurrency = settings?.BaseCurrency ?? "PEN",
            CurrentFiscalYear = settings?.CurrentFiscalYear ?? DateTime.UtcNow.Year,
            UseExchangeRate = ExchangeRateSources.UsesExchangeRate(settings?.ExchangeRateSource),
        };
    }

    public async Task SaveExchangeRateAsync(bool useExchangeRate, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var settings = await db.Settings.FindAsync([1], cancellationToken);
        if (settings == null)
        {
            // A row created here gets the current UTC year as its fiscal year, since only the
            // exchange-rate source is set afterwards.
            settings = new CompanySettings { Id = 1, CurrentFiscalYear = DateTime.UtcNow.Year };
            db.Settings.Add(settings);
        }

        settings.ExchangeRateSource = useExchangeRate ? "FENRINO" : "NINGUNO";
        await db.SaveChangesAsync(cancellationToken);
        // The audit entry is written only after SaveChangesAsync succeeds, and it carries the
        // stored source string.
        AuditTrail.Record(AuditActions.ConfigTipoCambio, $"Tipo de cambio: {settings.ExchangeRateSource}");
    }

    public async Task<bool> UsesExchangeRateAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        return await UsesExchangeRateAsync(db, cancellationToken);
    }

    public static async Task<bool> UsesExchangeRateAsync(CompanyDbContext db, CancellationToken cancellationToken = default)
    {
        try
        {
            // Projects just the source column, so a missing row yields null, which
            // ExchangeRateSources.UsesExchangeRate then evaluates.
            var source = await db.Settings
                .Where(s => s.Id == 1)
                .Select(s => s.ExchangeRateSource)
                .FirstOrDefaultAsync(cancellationToken);
            return ExchangeRateSources.UsesExchangeRate(source);
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, is logged and answered with true instead of
            // being rethrown.
            Serilog.Log.Warning(ex, "No se pudo leer la configuración de tipo de cambio; se usa el de FENRINO.");
            return true;
        }
    }

    public async Task SaveAsync(SaveCompanySettingsRequest request, CancellationToken cancellationToken = default)
    {
        // Validation runs before a context is opened: " pen " becomes "PEN" and passes, while
        // "EURO" or an all-blank value throws ArgumentException.
        var currency = request.BaseCurrency.Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(currency) || currency.Length != 3)
            throw new ArgumentException("La moneda debe ser un código de 3 letras (ej. PEN, USD).");

        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var settings = await db.Settings.FindAsync([1], cancellationToken);
        if (settings == null)
        {
            // No fiscal-year default is needed here because the request's value is assigned just
            // below.
            settings = new CompanySettings { Id = 1 };
            db.Settings.Add(settings);
        }

        settings.BaseCurrency = currency;
        settings.CurrentFiscalYear = request.CurrentFiscalYear;
        await db.SaveChangesAsync(cancellationToken);
    }
}
