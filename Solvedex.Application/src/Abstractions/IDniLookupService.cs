using System.Threading;
using System.Threading.Tasks;
using Solvedex.Application.Parties;

namespace Solvedex.Application.Abstractions;

/// <summary>Autocompletado del nombre de un cliente a partir de su DNI o RUC.</summary>
public interface IDniLookupService
{
    /// <summary>Indica si la empresa activa tiene configurado el autocompletado.</summary>
    Task<bool> IsEnabledAsync(CancellationToken cancellationToken = default);

    /// <summary>Consulta el nombre completo asociado a un DNI.</summary>
    Task<DniLookupResult> ResolveAsync(string dni, CancellationToken cancellationToken = default);

    /// <summary>Consulta la razón social asociada a un RUC.</summary>
    Task<DniLookupResult> ResolveRucAsync(string ruc, CancellationToken cancellationToken = default);

    /// <summary>Consulta el tipo de cambio publicado por la SUNAT para una fecha especifica.</summary>
    Task<SunatExchangeRateResult> GetSunatExchangeRateAsync(System.DateTime date, CancellationToken cancellationToken = default);

    /// <summary>Consulta un documento de identidad (RUC o DNI) y devuelve los datos de la persona.</summary>
    Task<PartyLookupResult> LookupPartyAsync(string documentNumber, CancellationToken cancellationToken = default);
}
