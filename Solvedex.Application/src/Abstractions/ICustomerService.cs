/*
 * Customer contract: list customers, import them from Fenrino with an ImportPartiesResult summary,
 * and change one customer's name by id.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Solvedex.Application.Parties;

namespace Solvedex.Application.Abstractions;

public interface ICustomerService
{
    Task<IReadOnlyList<CustomerDto>> ListAsync(CancellationToken cancellationToken = default);
    Task<ImportPartiesResult> ImportFromFenrinoAsync(CancellationToken cancellationToken = default);
    Task UpdateNameAsync(Guid id, string name, CancellationToken cancellationToken = default);
}
