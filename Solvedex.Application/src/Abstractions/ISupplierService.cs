using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Solvedex.Application.Parties;

namespace Solvedex.Application.Abstractions;

public interface ISupplierService
{
    /// <summary>
    /// Returns a read-only list of SupplierDto.
    /// </summary>
    Task<IReadOnlyList<SupplierDto>> ListAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes no input. The outcome comes back as ImportPartiesResult.
    /// </summary>
    Task<ImportPartiesResult> ImportFromFenrinoAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Changes only the name of the supplier with the given id.
    /// </summary>
    Task UpdateNameAsync(Guid id, string name, CancellationToken cancellationToken = default);
}
