/*
 * Administration contract for banking master data: banks and bank accounts with save, activate and
 * deactivate, the Fenrino origen list and its import, and configuration rows per bank account.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Solvedex.Application.Banking;

namespace Solvedex.Application.Abstractions;

public interface IBankingService
{
    Task<IReadOnlyList<BankDto>> ListBanksAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Saving returns the Guid of the bank that was saved.
    /// </summary>
    Task<Guid> SaveBankAsync(SaveBankRequest request, CancellationToken cancellationToken = default);
    Task DeactivateBankAsync(Guid id, CancellationToken cancellationToken = default);
    Task ActivateBankAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Banks can be deleted as well as deactivated, while bank accounts here offer only deactivate
    /// and activate.
    /// </summary>
    Task DeleteBankAsync(Guid id, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<BankAccountDto>> ListBankAccountsAsync(CancellationToken cancellationToken = default);
    Task<Guid> SaveBankAccountAsync(SaveBankAccountRequest request, CancellationToken cancellationToken = default);
    Task DeactivateBankAccountAsync(Guid id, CancellationToken cancellationToken = default);
    Task ActivateBankAccountAsync(Guid id, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<FenrinoOrigenDto>> ListFenrinoOrigenesAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<BankAccountConfigRowDto>> ListBankAccountConfigRowsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Configuration rows are addressed by bank account id, and saving one returns the stored row
    /// rather than an id.
    /// </summary>
    Task DeleteBankAccountConfigRowAsync(Guid bankAccountId, CancellationToken cancellationToken = default);
    Task<BankAccountConfigRowDto> SaveBankAccountConfigRowAsync(SaveBankAccountConfigRowRequest request, CancellationToken cancellationToken = default);

    Task<ImportFenrinoOrigenesResult> ImportFenrinoOrigenesAsync(CancellationToken cancellationToken = default);
}
