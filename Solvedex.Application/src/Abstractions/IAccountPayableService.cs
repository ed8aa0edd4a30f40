/*
 * Payables contract: list vouchers, import them from an uploaded file or from Fenrino, save one
 * voucher's Glosa by id, and delete them all. Both import paths return ImportAccountsResult.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Solvedex.Application.Receivables;

namespace Solvedex.Application.Abstractions;

/// <summary>Servicio de cuentas por pagar: lista, importa y elimina comprobantes.</summary>
public interface IAccountPayableService
{
    Task<IReadOnlyList<AccountPayableDto>> ListAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The file content arrives as raw bytes with its name passed separately, and forceImport stays
    /// false unless the caller sets it.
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
