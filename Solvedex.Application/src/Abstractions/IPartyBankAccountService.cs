/*
 * Contract for bank accounts recorded for parties. Accounts are listed in full or by party code,
 * saved from a request, and deleted by Guid id.
 */
using Solvedex.Application.Parties;

namespace Solvedex.Application.Abstractions;

public interface IPartyBankAccountService
{
    Task<IReadOnlyList<PartyBankAccountDto>> ListAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PartyBankAccountDto>> ListByPartyAsync(string partyCode, CancellationToken cancellationToken = default);
    Task<PartyBankAccountDto> SaveAsync(SavePartyBankAccountRequest request, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Payment details for one supplier document, found by the supplier code together with its
    /// series and number.
    /// </summary>
    Task<SupplierPaymentInfoDto> GetPaymentInfoAsync(string supplierCode, string serie, string numero, CancellationToken cancellationToken = default);
}
