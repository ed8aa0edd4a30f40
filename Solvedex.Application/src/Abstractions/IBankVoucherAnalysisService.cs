/*
 * Reads the voucher lines for one bank account, and the detail lines of one voucher chosen by
 * origen and vou.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Solvedex.Application.Banking;

namespace Solvedex.Application.Abstractions;

public interface IBankVoucherAnalysisService
{
    Task<IReadOnlyList<BankVoucherLineDto>> ListVoucherLinesAsync(Guid bankAccountId, CancellationToken cancellationToken = default);

    /// <summary>
    /// mesv comes after the cancellation token, so callers pass it by name.
    /// </summary>
    Task<IReadOnlyList<BankVoucherDetailLineDto>> GetVoucherDetailAsync(
        string origen,
        string vou,
        CancellationToken cancellationToken = default,
        string? mesv = null);
}
