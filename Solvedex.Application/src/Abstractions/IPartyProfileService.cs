/*
 * Contract for two kinds of per-party data, both addressed by party code. Accounting accounts can
 * be several per party and are deleted by Guid id. The tax profile is read and saved as a single
 * record per party code.
 */
using Solvedex.Application.Parties;

namespace Solvedex.Application.Abstractions;

public interface IPartyProfileService
{
    Task<IReadOnlyList<PartyAccountingAccountDto>> ListAccountsAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PartyAccountingAccountDto>> ListAccountsByPartyAsync(string partyCode, CancellationToken cancellationToken = default);
    Task<PartyAccountingAccountDto> SaveAccountAsync(SavePartyAccountingAccountRequest request, CancellationToken cancellationToken = default);
    Task DeleteAccountAsync(Guid id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PartyTaxProfileDto>> ListProfilesAsync(CancellationToken cancellationToken = default);
    Task<PartyTaxProfileDto> GetProfileAsync(string partyCode, CancellationToken cancellationToken = default);
    Task<PartyTaxProfileDto> SaveProfileAsync(SavePartyTaxProfileRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Refreshes a party's tax profile with SUNAT data such as name, state and condition. The
    /// retention and perception agent flags are nullable, so either can be passed as null.
    /// </summary>
    Task<PartyTaxProfileDto> UpdateFromSunatAsync(string partyCode, string partyName, string state, string condition, bool? isRetentionAgent, bool? isPerceptionAgent, CancellationToken cancellationToken = default);
}
