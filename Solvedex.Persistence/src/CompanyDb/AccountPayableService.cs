/*
 * Imports accounts-payable documents into the current company's database, either from an uploaded
 * CSV/Excel file or from open items read through the integration service, and also lists, edits
 * and deletes them. Both import paths reduce their input to NormalizedPartyDocumentRow records and
 * pass them to ImportRowsAsync. That method creates missing suppliers and upserts documents keyed
 * by supplier code (ignoring case), chart account and document number. On the online path it also
 * closes or removes documents that no longer appear. It then saves once, records an audit entry
 * and clears OpenDocumentCaches. Each public method opens and disposes its own context for
 * companyContext.CompanyId.
 */
using System.Data.Common;
using System.Text.Json;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Auditing;
using Solvedex.Application.Receivables;
using Solvedex.Application.Reconciliation;
using Solvedex.Domain.Entities;
using Solvedex.Domain.Interfaces;
using Solvedex.Persistence.Routing;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace Solvedex.Persistence.CompanyDb;

/// <summary>
/// Keeps no state between calls beyond the injected services; the company id is read from
/// companyContext on every call, so each operation targets whichever company is current at that
/// moment.
/// </summary>
public class AccountPayableService(
    ICompanyDbContextFactory dbFactory,
    ICompanyContext companyContext,
    IIntegrationConfigurationService integrationService) : IAccountPayableService
{
    public async Task<IReadOnlyList<AccountPayableDto>> ListAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateAsync(companyContext.CompanyId, cancellationToken);
        // The Select runs inside the query, so only the DTO columns are read and no entities are
        // tracked; results come back with the latest due date first.
        return await db.AccountsPayable
            .OrderByDescending(a => a.DueDate)
            .Select(a => new AccountPayableDto
            {
                Id = a.Id,
                SupplierCode = a.SupplierCode,
                SupplierName = a.SupplierName,
                DocumentTypeCode = a.DocumentTypeCode,
                DocumentNumber = a.DocumentNumber,
                IssueDate = a.IssueDate,
                DueDate = a.DueDate,
                VoucherDate = a.VoucherDate,
                VoucherNumber = a.VoucherNumber,
                Glosa = a.Glosa,
                Amount = a.Amount,
                Balance = a.Balance,
                CurrencyCode = a.CurrencyCode,
                ChartAccountCode = a.ChartAccountCode,
            })
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Parsing runs synchronously and only ArgumentException from the parser becomes a failed
    /// result; any other exception reaches the caller.
    /// </summary>
    public Task<ImportAccountsResult> ImportFromFileAsync(byte[] fileBytes, string fileName, bool forceImport = false, CancellationToken cancellationToken = default)
    {
        List<RawOpenItemCsvRow> rows;
        try
        {
            using var stream = new MemoryStream(fileBytes);
            // Only names ending in ".xlsx", in any case, go to the Excel parser; for example
            // "cxp.XLSX" is read as Excel, while "cxp.xls" or a name with no extension is read as
            // CSV.
            rows = fileName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)
                ? FenrinoOpenItemsParser.ParseExcel(stream)
                : FenrinoOpenItemsParser.ParseCsv(stream);
        }
        catch (ArgumentException ex)
        {
            return Task.FromResult(new ImportAccountsResult { Succeeded = false, ErrorMessage = ex.Message });
        }

        var warnings = new List<string>();
        // Rows are counted here but never dropped; for example, three rows with accounts starting
        // "1" give one warning reporting 3 rows, and all rows are still imported.
        var nonPayableAccountCount = rows.Count(r => !r.ChartAccountCode.StartsWith('4'));
        if (nonPayableAccountCount > 0)
        {
            warnings.Add(
                $"{nonPayableAccountCount} fila(s) tienen una cuenta contable que no empieza con \"4\" " +
                "(no parecen Cuentas por Pagar) — se importaron igual, revísalas.");
        }

        // The file supplies only a balance, so Amount and CurrencyCode are passed as null; this
        // path checks suppliers against the stored master list and never closes documents missing
        // from the file.
        var normalized = rows.Select(r => new NormalizedPartyDocumentRow(
            r.PartyCode, r.PartyName, r.ChartAccountCode, r.DocumentTypeCode, r.DocumentNumber,
            r.IssueDate, r.DueDate, r.VoucherDate, r.VoucherNumber, r.Glosa, null, r.Balance, null)).ToList();
        return ImportRowsAsync(normalized, warnings, validateAgainstMaster: true, forceImport, cancellationToken);
    }

    /// <summary>
    /// Lee las partidas abiertas del sistema contable configurado y las
    /// agrupa a un renglón por documento.
    /// </summary>
    public async Task<ImportAccountsResult> ImportFromFenrinoAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlyList<Solvedex.Application.Integrations.FenrinoOpenItemRow> rawRows;
        try
        {
            // Any failure of the fetch is turned into a failed result carrying the exception
            // message and the system's display name, so nothing is written.
            rawRows = await integrationService.FetchFenrinoOpenItemsRowsAsync("42,43,44,45,46,47", cancellationToken);
        }
        catch (Exception ex)
        {
            var displayName = await integrationService.GetAccountingSystemDisplayNameAsync(cancellationToken);
            return new ImportAccountsResult { Succeeded = false, ErrorMessage = $"No se pudo leer {displayName}: {ex.Message}" };
        }

        // An empty fetch is treated as an error rather than an import of nothing; otherwise the
        // closeMissing pass would close or delete every open payable.
        if (rawRows.Count == 0)
        {
            var displayName = await integrationService.GetAccountingSystemDisplayNameAsync(cancellationToken);
            return new ImportAccountsResult
            {
                Succeeded = false,
                ErrorMessage = $"No se encontraron filas para cuentas por pagar (42 a 47) — revisa que la integración {displayName} esté habilitada y bien configurada en Integraciones.",
            };
        }

        // The per-document TC/CC values are saved in their own context before the documents
        // themselves. A failure there, other than cancellation, is only logged, so the import
        // still goes ahead.
        var fenrinoTcCc = await DocumentOverrideFile.BuildFenrinoValuesAsync(
            integrationService, ReconciliationTargetType.AccountPayable, rawRows, cancellationToken);
        try
        {
            await using var tcDb = await dbFactory.CreateAsync(companyContext.CompanyId, cancellationToken);
            await DocumentOverrideFile.SaveFenrinoAsync(
                tcDb, companyContext.CompanyId, ReconciliationTargetType.AccountPayable, fenrinoTcCc, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warning(ex, "No se pudieron guardar los TC/CC de FENRINO de los documentos");
        }

        // Raw rows collapse to one row per (Rut, Cuenta, Numero). For example, two rows for one
        // invoice dated the 10th and the 20th give a single document whose type, voucher and
        // currency come from the row of the 10th.
        var normalized = rawRows
            .GroupBy(r => (Code: r.Rut, RawAccount: r.Cuenta, RawNumber: r.Numero))
            .Select(g =>
            {
                // Rows without Fecha sort last through DateTime.MaxValue, so a dated row is always
                // chosen as "first" when the group has one.
                var sorted = g.OrderBy(r => r.Fecha ?? DateTime.MaxValue).ToList();
                var first = sorted[0];
                // Name, due date and glosa each take the first non-empty value in date order, so a
                // blank on the earliest row is filled from a later one. The name falls back to the
                // supplier code when every row is blank.
                var name = sorted.Select(r => r.RazonSocial)
                    .FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? g.Key.Code;
                return new NormalizedPartyDocumentRow(
                    PartyCode: g.Key.Code,
                    PartyName: name,
                    ChartAccountCode: g.Key.RawAccount,
                    DocumentTypeCode: first.Doc ?? string.Empty,
                    DocumentNumber: g.Key.RawNumber,
                    IssueDate: first.FechaDoc ?? first.Fecha,
                    DueDate: sorted.Select(r => r.FechaVenc).FirstOrDefault(d => d.HasValue),
                    VoucherDate: first.Fecha,
                    VoucherNumber: first.Vou,
                    Glosa: sorted.Select(r => r.Glosa).FirstOrDefault(gl => !string.IsNullOrWhiteSpace(gl)),
                    Amount: AccountReceivableService.SumInDocumentCurrency(sorted, first.Moneda).Haber,
                    Balance: AccountReceivableService.SumInDocumentCurrency(sorted, first.Moneda).Balance(false),
                    CurrencyCode: first.Moneda);
            })
            .Where(r => r.Balance != 0m)
            .Where(r => !AccountReceivableService.IsExcludedFenrinoDocType(r.DocumentTypeCode))
            .ToList();

        // The online path skips the master-list check, carries no warnings and sets closeMissing,
        // so stored documents absent from this fetch are closed or removed.
        return await ImportRowsAsync(normalized, [], validateAgainstMaster: false, forceImport: false, cancellationToken, closeMissing: true);
    }

    private async Task<ImportAccountsResult> ImportRowsAsync(List<NormalizedPartyDocumentRow> rows, List<string> warnings, bool validateAgainstMaster, bool forceImport, CancellationToken cancellationToken, bool closeMissing = false)
    {
        await using var db = await dbFactory.CreateAsync(companyContext.CompanyId, cancellationToken);
        // Suppliers are keyed by Code ignoring case, the same way the match check below compares
        // codes. Of two stored suppliers whose codes differ only in case, the first is used.
        var suppliersByCode = (await db.Suppliers.ToListAsync(cancellationToken))
            .GroupBy(s => s.Code, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // With forceImport the checks are skipped. Otherwise a failed check returns
        // RequiresConfirmation without saving anything, so the caller can ask the user and call
        // again with forceImport set.
        if (validateAgainstMaster && !forceImport)
        {
            var systemName = await integrationService.GetAccountingSystemDisplayNameAsync(cancellationToken);
            if (suppliersByCode.Count == 0)
            {
                return new ImportAccountsResult
                {
                    Succeeded = false,
                    RequiresConfirmation = true,
                    ErrorMessage = "Todavía no hay ningún Proveedor sincronizado para esta empresa, así que no " +
                                   "se puede verificar si este archivo le corresponde. Abre primero " +
                                   "Contabilidad → \"Clientes y Proveedores\" (al leer " + systemName + " se sincronizan " +
                                   "solos) antes de importar, o continúa igual si estás seguro."
                };
            }

            var knownCodes = suppliersByCode.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var (matched, total) = AccountReceivableService.ComputePartyMatch(
                rows.Select(r => r.PartyCode), knownCodes);
            // At least half the distinct codes must be known. For example, 4 matches out of 10 is
            // below 5 and asks for confirmation, 5 out of 10 passes, and a total of 0 passes.
            if (total > 0 && matched < total * 0.5)
            {
                return new ImportAccountsResult
                {
                    Succeeded = false,
                    RequiresConfirmation = true,
                    ErrorMessage = $"Solo {matched} de {total} proveedores de este archivo coinciden con los Proveedores ya " +
                                   "conocidos de esta empresa — podría ser el archivo de otra empresa. Abre Contabilidad → \"Clientes y Proveedores\" para sincronizarlos desde " + systemName + " antes de continuar."
                };
            }
        }

        // All existing documents are loaded and tracked, so updates need only property changes
        // before SaveChangesAsync. Of stored duplicates of a key, the first is used.
        var existingByKey = (await db.AccountsPayable.ToListAsync(cancellationToken))
            .GroupBy(a => (SupplierCode: a.SupplierCode.ToUpperInvariant(), a.ChartAccountCode, a.DocumentNumber))
            .ToDictionary(g => g.Key, g => g.First());

        var imported = 0;
        var updated = 0;
        foreach (var r in rows)
        {
            // The lookup ignores case. A supplier created here is added to the dictionary, so
            // later rows with the same code reuse it instead of adding a duplicate.
            if (!suppliersByCode.TryGetValue(r.PartyCode, out var supplier))
            {
                supplier = new Supplier
                {
                    Id = Guid.NewGuid(),
                    Code = r.PartyCode,
                    Name = r.PartyName,
                    IsActive = true,
                    Source = DataSource.OdbcImport,
                    LastSyncedAt = DateTime.UtcNow,
                    CreatedAt = DateTime.UtcNow,
                };
                db.Suppliers.Add(supplier);
                suppliersByCode[r.PartyCode] = supplier;
            }
            else if (!supplier.NameEditedManually
                     && !string.IsNullOrWhiteSpace(r.PartyName) && supplier.Name != r.PartyName)
            {
                supplier.Name = r.PartyName;
                supplier.UpdatedAt = DateTime.UtcNow;
            }

            // A manually edited supplier name wins over the name in the row, both for new
            // documents and for updated ones.
            var displayName = supplier.NameEditedManually ? supplier.Name : r.PartyName;

            // The code is upper-cased to match how existingByKey was built; chart account and
            // document number must match exactly, including case.
            var key = (r.PartyCode.ToUpperInvariant(), r.ChartAccountCode, r.DocumentNumber);
            if (existingByKey.TryGetValue(key, out var existing))
            {
                existing.SupplierName = displayName;
                existing.SupplierId = supplier.Id;
                existing.DocumentTypeCode = r.DocumentTypeCode;
                existing.IssueDate = r.IssueDate;
                existing.DueDate = r.DueDate;
                existing.VoucherDate = r.VoucherDate;
                existing.VoucherNumber = r.VoucherNumber;
                // A glosa edited by a user is kept; otherwise it is rebuilt from the source glosa
                // and document number on every import.
                if (!existing.GlosaEditedManually)
                    existing.Glosa = AccountReceivableService.ComposeDefaultGlosa(r.Glosa, r.DocumentNumber);
                existing.Amount = r.Amount;
                existing.Balance = r.Balance;
                existing.CurrencyCode = r.CurrencyCode;
                existing.LastSyncedAt = DateTime.UtcNow;
                existing.UpdatedAt = DateTime.UtcNow;
                updated++;
            }
            else
            {
                var payable = new AccountPayable
                {
                    Id = Guid.NewGuid(),
                    SupplierId = supplier.Id,
                    SupplierCode = r.PartyCode,
                    SupplierName = displayName,
                    ChartAccountCode = r.ChartAccountCode,
                    DocumentTypeCode = r.DocumentTypeCode,
                    DocumentNumber = r.DocumentNumber,
                    IssueDate = r.IssueDate,
                    DueDate = r.DueDate,
                    VoucherDate = r.VoucherDate,
                    VoucherNumber = r.VoucherNumber,
                    Glosa = AccountReceivableService.ComposeDefaultGlosa(r.Glosa, r.DocumentNumber),
                    Amount = r.Amount,
                    Balance = r.Balance,
                    CurrencyCode = r.CurrencyCode,
                    Source = DataSource.OdbcImport,
                    LastSyncedAt = DateTime.UtcNow,
                    CreatedAt = DateTime.UtcNow,
                };
                db.AccountsPayable.Add(payable);
                // Registering the new document under its key makes a repeated key later in the
                // same batch update this entity rather than insert a second one.
                existingByKey[key] = payable;
                imported++;
            }
        }

        // Solo la ruta online (closeMissing): cualquier documento que estaba
        // abierto y ya no sale en FENRINO deja de estarlo, para que la
        // pantalla coincida con lo que dice FENRINO.
        // Se CIERRA (Balance = 0) si ya tiene conciliaciones bancarias, para
        // conservar ese rastro; si no, se BORRA del todo.
        // La ruta por archivo subido (closeMissing = false) nunca cierra
        // nada por no aparecer.
        var closed = 0;
        if (closeMissing)
        {
            // Uses the same upper-cased key as existingByKey, so presence is judged exactly as the
            // upsert matched documents.
            var seen = rows.Select(r => (r.PartyCode.ToUpperInvariant(), r.ChartAccountCode, r.DocumentNumber)).ToHashSet();
            // Loads the ids of every payable that has a bank reconciliation link, so each unseen
            // document can be checked without a query per document.
            var openWithHistory = (await db.BankReconciliationLinks
                    .AsNoTracking()
                    .Where(l => l.TargetType == ReconciliationTargetType.AccountPayable)
                    .Select(l => l.DocumentId)
                    .ToListAsync(cancellationToken))
                .ToHashSet();
            // Documents already at zero balance are skipped, so a document closed on an earlier
            // run is not counted again. Documents inserted or updated in this run are in "seen",
            // so they are never closed.
            foreach (var (key, doc) in existingByKey.ToList())
            {
                if (seen.Contains((key.SupplierCode, key.ChartAccountCode, key.DocumentNumber))
                    || doc.Balance == 0m)
                    continue;

                if (openWithHistory.Contains(doc.Id))
                {
                    doc.Balance = 0m;
                    doc.LastSyncedAt = DateTime.UtcNow;
                    doc.UpdatedAt = DateTime.UtcNow;
                }
                else
                {
                    db.AccountsPayable.Remove(doc);
                }
                // The count covers both outcomes: balances set to zero and documents removed.
                closed++;
            }
        }

        // Inserts, updates, closes and removals are written in a single SaveChangesAsync. If it
        // fails, each failing entry's state, type and current values are logged and the exception
        // is rethrown, so no audit entry is written and the caches are not cleared.
        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException ex)
        {
            foreach (var failed in ex.Entries)
                Log.Error("Importar CxP: no se pudo guardar {Estado} {Entidad}: {Valores}",
                    failed.State, failed.Metadata.ClrType.Name,
                    string.Join(", ", failed.Properties.Select(p => $"{p.Metadata.Name}={p.CurrentValue}")));
            throw;
        }
        // The audit and cache clearing happen only after a successful save, so the cached
        // open-document views reflect the committed data.
        AuditTrail.Record("Cuentas.Importar", $"CxP: {imported} nuevo(s), {updated} actualizado(s), {closed} cerrado(s)");
        OpenDocumentCaches.ClearAll();
        return new ImportAccountsResult
        {
            Succeeded = true,
            Imported = imported,
            Updated = updated,
            Closed = closed,
            Warnings = warnings,
        };
    }

    public async Task UpdateGlosaAsync(Guid id, string? glosa, CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateAsync(companyContext.CompanyId, cancellationToken);
        // FindAsync looks up the key within this fresh context; an unknown id throws instead of
        // silently doing nothing.
        var doc = await db.AccountsPayable.FindAsync([id], cancellationToken)
                  ?? throw new InvalidOperationException("El documento no existe.");
        // The text is trimmed, blank becomes null, and anything longer than 250 characters is cut;
        // for example a 300-character glosa keeps its first 250. Clearing the glosa still sets the
        // manual flag below, so later imports leave it null.
        var normalized = glosa?.Trim();
        doc.Glosa = string.IsNullOrEmpty(normalized)
            ? null
            : (normalized.Length > 250 ? normalized[..250] : normalized);
        // Una vez editada a mano, la importación nunca la sobrescribe otra vez.
        doc.GlosaEditedManually = true;
        doc.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken);
        OpenDocumentCaches.ClearAll();
    }

    public async Task DeleteAllAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateAsync(companyContext.CompanyId, cancellationToken);
        // ExecuteDeleteAsync issues one set-based delete in the database without loading or
        // tracking entities. The statement targets only the current company's AccountsPayable set;
        // suppliers are left in place. The returned row count feeds the audit entry.
        var count = await db.AccountsPayable.ExecuteDeleteAsync(cancellationToken);
        OpenDocumentCaches.ClearAll();
        AuditTrail.Record("Cuentas.EliminarTodo", $"CxP: {count} documento(s) eliminado(s)");
    }
}
