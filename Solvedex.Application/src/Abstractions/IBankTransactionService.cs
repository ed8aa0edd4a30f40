/*
 * Bank movement contract scoped by bank account id. It imports a statement file, replaces
 * movements already present using audit items, and lists, reads or deletes movements. It sets a
 * manual glosa, or cash-flow and payment-method codes, on a single movement, and stores analysis
 * results in bulk, returning a count.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Solvedex.Application.Banking;

namespace Solvedex.Application.Abstractions;

public interface IBankTransactionService
{
    Task<ImportStatementResult> ImportStatementAsync(
        Guid bankAccountId,
        byte[] fileBytes,
        string fileName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// importBatchId is nullable, so a replacement need not be tied to an import batch.
    /// </summary>
    Task<ReplaceExistingMovementsResult> ReplaceExistingMovementsAsync(
        Guid bankAccountId,
        Guid? importBatchId,
        string fileName,
        IReadOnlyList<BankImportAuditItem> items,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<BankTransactionDto>> ListTransactionsAsync(Guid bankAccountId, CancellationToken cancellationToken = default);

    Task<BankTransactionDto> GetByIdAsync(Guid bankTransactionId, CancellationToken cancellationToken = default);

    Task<int> DeleteAllTransactionsAsync(Guid bankAccountId, CancellationToken cancellationToken = default);

    Task SetManualGlosaAsync(Guid bankTransactionId, string glosa, CancellationToken cancellationToken = default);

    /// <summary>
    /// manualExchangeRate is optional and stays null unless the caller supplies one.
    /// </summary>
    Task SetFlujoEfectivoAndMedioPagoAsync(
        Guid bankTransactionId,
        string flujoEfectivoCode,
        string medioPagoCode,
        decimal? manualExchangeRate = null,
        CancellationToken cancellationToken = default);

    Task<int> SaveAnalysisResultsAsync(IReadOnlyList<BankTransactionAnalysisResult> results, CancellationToken cancellationToken = default);
}
