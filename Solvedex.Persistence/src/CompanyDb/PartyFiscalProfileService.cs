using Microsoft.EntityFrameworkCore;
using Solvedex.Application.Abstractions;
using Solvedex.Domain.Entities;
using Solvedex.Domain.Interfaces;
using Solvedex.Persistence.Routing;

namespace Solvedex.Persistence.CompanyDb;

/// <summary>
/// El perfil fiscal de un RUC son sus datos tributarios (<see cref="PartyTaxProfile"/>, los mismos de
/// Clientes y Proveedores): código, porcentaje y cuenta de detracción. Las firmas de las fuentes van en
/// <see cref="Domain.Common.AuditableEntity.UpdatedBy"/>. Lo demás del perfil no se toca.
/// </summary>
public sealed class PartyFiscalProfileService : IPartyFiscalProfileService
{
    private readonly ICompanyDbContextFactory _dbFactory;
    private readonly ICompanyContext _companyContext;

    public PartyFiscalProfileService(ICompanyDbContextFactory dbFactory, ICompanyContext companyContext)
    {
        _dbFactory = dbFactory;
        _companyContext = companyContext;
    }

    public async Task<PartyFiscalProfile?> FindAsync(string ruc, CancellationToken cancellationToken = default)
    {
        var code = ruc.Trim();
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var p = await db.PartyTaxProfiles.AsNoTracking().FirstOrDefaultAsync(x => x.PartyCode == code, cancellationToken);
        return p is null ? null : new PartyFiscalProfile
        {
            Ruc = p.PartyCode,
            RazonSocial = p.PartyName,
            DetraccionCodigo = p.DetraccionCode,
            DetraccionPorcentaje = p.DetraccionPercent,
            BancoNacionCuenta = p.DetraccionAccountNumber,
            Fuentes = p.UpdatedBy,
        };
    }

    /// <summary>Con código de detracción, el perfil queda marcado como sujeto a detracción.</summary>
    public async Task SaveAsync(PartyFiscalProfile profile, CancellationToken cancellationToken = default)
    {
        var code = profile.Ruc.Trim();
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var entity = await db.PartyTaxProfiles.FirstOrDefaultAsync(x => x.PartyCode == code, cancellationToken);
        if (entity is null)
        {
            entity = new PartyTaxProfile { Id = Guid.NewGuid(), PartyCode = code, CreatedAt = DateTime.UtcNow };
            db.PartyTaxProfiles.Add(entity);
        }
        else
        {
            entity.UpdatedAt = DateTime.UtcNow;
        }

        entity.PartyName = profile.RazonSocial;
        entity.DetraccionCode = profile.DetraccionCodigo;
        entity.DetraccionPercent = profile.DetraccionPorcentaje;
        entity.DetraccionAccountNumber = profile.BancoNacionCuenta;
        entity.IsDetraccionSubject |= !string.IsNullOrWhiteSpace(profile.DetraccionCodigo);
        entity.UpdatedBy = profile.Fuentes;
        await db.SaveChangesAsync(cancellationToken);
    }
}
