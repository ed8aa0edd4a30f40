/*
 * Compares one bank account's movements against Fenrino and returns the matches keyed by Guid,
 * together with two counts, Marked and FenrinoMarked.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Solvedex.Application.Banking;

namespace Solvedex.Application.Abstractions;

public interface IBankFenrinoCheckService
{
    Task<(IReadOnlyDictionary<Guid, FenrinoMatch> Matches, int Marked, int FenrinoMarked)> CheckAsync(
        Guid bankAccountId,
        IReadOnlyList<BankTransactionDto> movements,
        CancellationToken cancellationToken = default);
}
