/*
 * Receivables counterpart of the payables contract, with the same shape: list vouchers, import
 * them from a file or from Fenrino, save a Glosa by id, and delete them all.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Solvedex.Application.Receivables;

namespace Solvedex.Application.Abstractions;

public interface IAccountReceivableService
{
    Task<IReadOnlyList<AccountReceivableDto>> ListAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the same parameters as the payables import: raw bytes, the file name, and forceImport
    /// off by default.
    /// </summary>
    Task<ImportAccountsResult> ImportFromFileAsync(
        byte[] fileBytes,
        string fileName,
        bool forceImport = false,
        CancellationToken cancellationToken = default);

    Task<ImportAccountsResult> ImportFromFenrinoAsync(CancellationToken cancellationToken = default);

    /// <summary>Guarda la Glosa de un comprobante.</summary>
    Task UpdateGlosaAsync(Guid id, string glosa, CancellationToken cancellationToken = default);

    Task DeleteAllAsync(CancellationToken cancellationToken = default);
}
