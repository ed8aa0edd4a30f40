/*
 * Imports accounts-receivable documents for the current company, either from an uploaded
 * open-items file or from the FENRINO integration, and also lists them, edits their glosa and
 * deletes them all. Both import paths turn their input into NormalizedPartyDocumentRow values and
 * hand them to ImportRowsAsync. ImportRowsAsync creates or updates customers and documents and
 * writes everything in a single SaveChanges. Only the file path checks the file's customers
 * against the company master, and only the FENRINO path closes stored documents that did not come
 * back. Each public method opens its own company context through the factory using
 * companyContext.CompanyId, and every successful write clears OpenDocumentCaches.
 */
using Solvedex.Application.Abstractions;
using Solvedex.Application.Auditing;
using Solvedex.Application.Integrations;
using Solvedex.Application.Receivables;
using Solvedex.Domain.Entities;
using Solvedex.Domain.Interfaces;
using Solvedex.Persistence.Routing;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.CompanyDb;

public class AccountReceivableService(
    ICompanyDbContextFactory dbFactory,
    ICompanyContext companyContext,
    IIntegrationConfigurationService integrationService) : IAccountReceivableService
{
    /// <summary>
    /// Adds up Debe and Haber in the document's currency. A line whose currency differs is scaled
    /// by its Tc: divided when the document is "D", multiplied otherwise. For example, with
    /// document "D", a line in "S" with Debe 370 and Tc 3.70 contributes 100. Converted turns true
    /// once any line has been scaled.
    /// </summary>
    internal static DocumentSums SumInDocumentCurrency(IReadOnlyList<FenrinoOpenItemRow> lines, string documentCurrency)
    {
        var doc = Normalize(documentCurrency);
        decimal debe = 0m, haber = 0m;
        var converted = false;
        foreach (var l in lines)
        {
            var factor = 1m;
            if (Normalize(l.Moneda) != doc)
            {
                // Tc that is null, zero or negative stops conversion for the whole document. Raw
                // unconverted totals are returned with Converted false, and those use Math.Round's
                // default to-even midpoint rule rather than AwayFromZero.
                if (l.Tc is not > 0m)
                    return new(Math.Round(lines.Sum(x => x.Debe), 2), Math.Round(lines.Sum(x => x.Haber), 2), false);
                factor = doc == "D" ? 1m / l.Tc.Value : l.Tc.Value;
                converted = true;
            }
            debe += l.Debe * factor;
            haber += l.Haber * factor;
        }
        return new(Math.Round(debe, 2, MidpointRounding.AwayFromZero),
                   Math.Round(haber, 2, MidpointRounding.AwayFromZero), converted);
    }

    /// <summary>
    /// Amount comes from Debe, and Balance(true) gives the debit-nature balance used for
    /// receivables. The 0.02 tolerance applies only when some line was actually converted.
    /// </summary>
    internal readonly record struct DocumentSums(decimal Debe, decimal Haber, bool Converted)
    {
        /// <summary>
        /// Saldo con la naturaleza de la cuenta. Si hubo conversión de moneda, una
        /// diferencia de hasta 2 centavos se toma como redondeo y el saldo queda en cero.
        /// </summary>
        public decimal Balance(bool debitNature)
        {
            var balance = debitNature ? Debe - Haber : Haber - Debe;
            return Converted && Math.Abs(balance) <= 0.02m ? 0m : balance;
        }
    }

    /// <summary>
    /// Maps a currency code onto two values only: "D" (trimmed, any case) stays "D", and anything
    /// else becomes "S", including null and empty.
    /// </summary>
    internal static string Normalize(string? m)
        => string.Equals((m ?? string.Empty).Trim(), "D", StringComparison.OrdinalIgnoreCase) ? "D" : "S";

    /// <summary>
    /// Projects stored documents to DTOs in the database query itself, latest due date first.
    /// </summary>
    public async Task<IReadOnlyList<AccountReceivableDto>> ListAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateAsync(companyContext.CompanyId, cancellationToken);
        return await db.AccountsReceivable
            .OrderByDescending(a => a.DueDate)
            .Select(a => new AccountReceivableDto
            {
                Id = a.Id,
                CustomerCode = a.CustomerCode,
                CustomerName = a.CustomerName,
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
                ChartAccountCode = a.ChartAccountCode
            })
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Picks the Excel parser by the ".xlsx" extension and treats every other name as CSV. Only
    /// ArgumentException from parsing becomes a failed result; any other exception propagates to
    /// the caller.
    /// </summary>
    public Task<ImportAccountsResult> ImportFromFileAsync(byte[] fileBytes, string fileName, bool forceImport = false, CancellationToken cancellationToken = default)
    {
        List<RawOpenItemCsvRow> rows;
        try
        {
            using var stream = new MemoryStream(fileBytes);
            rows = fileName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)
                ? FenrinoOpenItemsParser.ParseExcel(stream)
                : FenrinoOpenItemsParser.ParseCsv(stream);
        }
        catch (ArgumentException ex)
        {
            return Task.FromResult(new ImportAccountsResult { Succeeded = false, ErrorMessage = ex.Message });
        }

        var warnings = new List<string>();

        // Rows whose account does not start with '1' are kept and only produce a warning. An empty
        // account code also counts here, because StartsWith is false on an empty string.
        var nonReceivableCount = rows.Count(r => !r.ChartAccountCode.StartsWith('1'));
        if (nonReceivableCount > 0)
            warnings.Add($"{nonReceivableCount} fila(s) tienen una cuenta contable que no empieza con \"1\" " +
                         "(no parecen Cuentas por Cobrar) — se importaron igual, revísalas.");

        // File rows carry no amount or currency, so both are null, and the file's own balance is
        // used as is.
        var normalized = rows
            .Select(r => new NormalizedPartyDocumentRow(r.PartyCode, r.PartyName, r.ChartAccountCode,
                r.DocumentTypeCode, r.DocumentNumber, r.IssueDate, r.DueDate, r.VoucherDate, r.VoucherNumber, r.Glosa,
                null, r.Balance, null))
            .ToList();

        // The file path is checked against the customer master unless forceImport is set, and it
        // never closes missing documents.
        return ImportRowsAsync(normalized, warnings, validateAgainstMaster: true, forceImport, cancellationToken);
    }

    /// <summary>
    /// Tipos de documento FENRINO que no se importan como cuentas por cobrar.
    /// </summary>
    internal static readonly HashSet<string> ExcludedFenrinoDocTypes = new(StringComparer.Ordinal)
    {
        "07", "08", "97", "98"
    };

    /// <summary>
    /// Blank codes are never excluded. Padding makes "7" match "07", while codes of three or more
    /// characters are compared unchanged.
    /// </summary>
    internal static bool IsExcludedFenrinoDocType(string? docType)
    {
        var code = docType?.Trim() ?? string.Empty;
        return code.Length != 0 && ExcludedFenrinoDocTypes.Contains(code.PadLeft(2, '0'));
    }

    /// <summary>
    /// Glosa por defecto al traer un documento: el texto original seguido del número de
    /// documento, recortada a 250 caracteres. El usuario puede reescribirla después; una
    /// glosa editada a mano no se sobreescribe al volver a importar.
    /// </summary>
    internal static string ComposeDefaultGlosa(string? sourceGlosa, string documentNumber)
    {
        // For example, glosa "Venta" and number "F-12" give "Venta | NDoc: F-12". Truncation to
        // 250 characters applies after the number is appended, so a long source text can cut the
        // number off.
        var numero = "NDoc: " + documentNumber;
        var text = string.IsNullOrWhiteSpace(sourceGlosa) ? numero : sourceGlosa.Trim() + " | " + numero;
        return text.Length <= 250 ? text : text[..250];
    }

    /// <summary>
    /// Cuántos entre los clientes de un archivo ya existen en el maestro de la empresa.
    /// Un archivo de cartera es de un conjunto casi fijo de clientes propios; que muy
    /// pocos de esa lista coincidan es la huella de haber elegido el archivo de otra
    /// empresa — lo que el reporte no trae identificador suyo para confrontar.
    /// </summary>
    internal static (int Donde, int Total) ComputePartyMatch(
        IEnumerable<string> fileCodes, IReadOnlySet<string> existingCodes)
    {
        // File codes are trimmed, blanks are dropped and duplicates are merged ignoring case, so
        // Total counts distinct customers. Whether a match ignores case depends on the comparer of
        // existingCodes; the caller passes an OrdinalIgnoreCase set.
        var set = fileCodes.Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return (set.Count(c => existingCodes.Contains(c)), set.Count);
    }

    public async Task<ImportAccountsResult> ImportFromFenrinoAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlyList<FenrinoOpenItemRow> rawRows;
        try
        {
            // The account filter string is passed to the integration service exactly as written.
            rawRows = await integrationService.FetchFenrinoOpenItemsRowsAsync("12,13,14,16,17,!167", cancellationToken);
        }
        catch (Exception ex)
        {
            // Any failure while fetching, including cancellation, is turned into an unsuccessful
            // result that names the configured accounting system.
            var sysName = await integrationService.GetAccountingSystemDisplayNameAsync(cancellationToken);
            return new ImportAccountsResult { Succeeded = false, ErrorMessage = $"No se pudo leer {sysName}: {ex.Message}" };
        }

        // An empty fetch fails instead of continuing, because continuing with closeMissing would
        // close every open stored document.
        if (rawRows.Count == 0)
        {
            var sysName = await integrationService.GetAccountingSystemDisplayNameAsync(cancellationToken);
            return new ImportAccountsResult
            {
                Succeeded = false,
                ErrorMessage = $"No se encontraron filas para cuentas por cobrar (12, 13, 14, 16, 17) — revisa que la integración {sysName} esté habilitada y bien configurada en Integraciones."
            };
        }

        // Tipo de cambio y CC de cada documento, tomados de las líneas de FENRINO.
        var fenrinoTcCc = await DocumentOverrideFile.BuildFenrinoValuesAsync(
            integrationService, ReconciliationTargetType.Receivable, rawRows, cancellationToken);
        try
        {
            // Uses its own short-lived context, so a failure here never leaves pending changes in
            // the import context. The exception filter lets cancellation escape, while other
            // errors are only logged.
            await using var tcDb = await dbFactory.CreateAsync(companyContext.CompanyId, cancellationToken);
            await DocumentOverrideFile.SaveFenrinoAsync(tcDb, companyContext.CompanyId,
                ReconciliationTargetType.Receivable, fenrinoTcCc, cancellationToken);
        }
        // Best-effort: el ajuste TC/CC sigue pudiéndose hacer a mano; un apagón de red no
        // debe perder el cobro ya sincronizado.
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Serilog.Log.Warning(ex, "No se pudieron guardar los TC/CC de FENRINO de los documentos");
        }

        // Cada documento viene en varias líneas, una por apunte contable: se agrupan por
        // RUT, cuenta y número, y los importes se suman en la moneda del documento. Los
        // documentos sin saldo y los tipos excluidos no se importan.
        var normalized = rawRows
            .GroupBy(r => (r.Rut, r.Cuenta, r.Numero))
            .Select(g =>
            {
                // Lines are ordered by Fecha, with undated lines last. The first line supplies
                // currency, document type, voucher and dates, while name, due date and glosa come
                // from the first line that has a value.
                var lines = g.OrderBy(r => r.Fecha ?? DateTime.MaxValue).ToList();
                var first = lines[0];
                var partyName = lines.Select(r => r.RazonSocial)
                    .FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? g.Key.Rut;
                var currency = first.Moneda;
                // Every line of the document is summed in the first line's currency. If that is
                // "D", lines in any other currency are divided by their Tc.
                var sums = SumInDocumentCurrency(lines, currency);
                return new NormalizedPartyDocumentRow(
                    PartyCode: g.Key.Rut,
                    PartyName: partyName,
                    ChartAccountCode: g.Key.Cuenta,
                    DocumentTypeCode: first.Doc ?? string.Empty,
                    DocumentNumber: g.Key.Numero,
                    IssueDate: first.FechaDoc ?? first.Fecha,
                    DueDate: lines.Select(r => r.FechaVenc).FirstOrDefault(d => d.HasValue),
                    VoucherDate: first.Fecha,
                    VoucherNumber: first.Vou,
                    Glosa: lines.Select(r => r.Glosa).FirstOrDefault(gl => !string.IsNullOrWhiteSpace(gl)),
                    Amount: sums.Debe,
                    Balance: sums.Balance(true),
                    CurrencyCode: currency);
            })
            .Where(r => r.Balance != 0)
            .Where(r => !IsExcludedFenrinoDocType(r.DocumentTypeCode))
            .ToList();

        // Documents whose balance summed to zero were filtered out above, so they are absent from
        // the rows. ImportRowsAsync therefore treats them as missing and closes any stored copy
        // that still has a balance.
        return await ImportRowsAsync(normalized, new List<string>(), validateAgainstMaster: false, forceImport: false, cancellationToken, closeMissing: true);
    }

    /// <summary>
    /// Loads all customers and all documents of the company into memory and tracks every change.
    /// Nothing is written until the single SaveChangesAsync near the end.
    /// </summary>
    private async Task<ImportAccountsResult> ImportRowsAsync(List<NormalizedPartyDocumentRow> rows, List<string> warnings, bool validateAgainstMaster, bool forceImport, CancellationToken cancellationToken, bool closeMissing = false)
    {
        await using var db = await dbFactory.CreateAsync(companyContext.CompanyId, cancellationToken);

        // Lookups below ignore case, the same way the match check does. Of two stored customers
        // whose codes differ only in case, the first is used.
        var customersByCode = (await db.Customers.ToListAsync(cancellationToken))
            .GroupBy(c => c.Code, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Both checks return RequiresConfirmation without writing anything, and the caller can
        // retry with forceImport.
        if (validateAgainstMaster && !forceImport)
        {
            var sysName = await integrationService.GetAccountingSystemDisplayNameAsync(cancellationToken);
            if (customersByCode.Count == 0)
            {
                return new ImportAccountsResult
                {
                    Succeeded = false,
                    RequiresConfirmation = true,
                    ErrorMessage = $"Todavía no hay ningún Cliente sincronizado para esta empresa, " +
                                   $"así que no se puede verificar si este archivo le corresponde. " +
                                   $"Abre primero Contabilidad → \"Clientes y Proveedores\" (al leer " +
                                   $"{sysName} se sincronizan solos) antes de importar, o continúa " +
                                   $"igual si estás seguro."
                };
            }

            var knownCodes = customersByCode.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var (matchCount, totalParties) = ComputePartyMatch(rows.Select(r => r.PartyCode), knownCodes);
            // Needs at least half of the distinct customers to be known. For example, with 10
            // customers, 4 matches ask for confirmation and 5 matches proceed.
            if (totalParties > 0 && matchCount < totalParties * 0.5)
            {
                return new ImportAccountsResult
                {
                    Succeeded = false,
                    RequiresConfirmation = true,
                    ErrorMessage = $"Solo {matchCount} de {totalParties} clientes de este archivo " +
                                   $"coinciden con los Clientes ya conocidos de esta empresa — " +
                                   $"podría ser el archivo de otra empresa. " +
                                   $"Abre Contabilidad → \"Clientes y Proveedores\" para sincronizarlos " +
                                   $"desde {sysName} antes de continuar."
                };
            }
        }

        // Documents are keyed by customer code, account and number. Of stored duplicates of that
        // key, the first is used.
        var existingByKey = (await db.AccountsReceivable.ToListAsync(cancellationToken))
            .GroupBy(a => (CustomerCode: a.CustomerCode.ToUpperInvariant(), a.ChartAccountCode, a.DocumentNumber))
            .ToDictionary(g => g.Key, g => g.First());

        int imported = 0, updated = 0;
        foreach (var row in rows)
        {
            // A new customer is put into the dictionary right away, so later rows with the same
            // code reuse it instead of adding a duplicate.
            if (!customersByCode.TryGetValue(row.PartyCode, out var customer))
            {
                customer = new Customer
                {
                    Id = Guid.NewGuid(),
                    Code = row.PartyCode,
                    Name = row.PartyName,
                    IsActive = true,
                    Source = DataSource.Imported,
                    LastSyncedAt = DateTime.UtcNow,
                    CreatedAt = DateTime.UtcNow
                };
                db.Customers.Add(customer);
                customersByCode[row.PartyCode] = customer;
            }
            else if (!customer.NameEditedManually && !string.IsNullOrWhiteSpace(row.PartyName)
                     && customer.Name != row.PartyName)
            {
                customer.Name = row.PartyName;
                customer.UpdatedAt = DateTime.UtcNow;
            }

            // A hand-edited name wins on the document as well. Otherwise the file or FENRINO name
            // is copied.
            var customerName = customer.NameEditedManually ? customer.Name : row.PartyName;

            // Only the customer code is made case-insensitive, by upper-casing it. Account and
            // number must match exactly.
            var key = (row.PartyCode.ToUpperInvariant(), row.ChartAccountCode, row.DocumentNumber);
            // An update overwrites every synced field with the incoming row, including null dates
            // and amounts from file rows. The glosa is the only field kept when it was edited by
            // hand.
            if (existingByKey.TryGetValue(key, out var existing))
            {
                existing.CustomerName = customerName;
                existing.CustomerId = customer.Id;
                existing.DocumentTypeCode = row.DocumentTypeCode;
                existing.IssueDate = row.IssueDate;
                existing.DueDate = row.DueDate;
                existing.VoucherDate = row.VoucherDate;
                existing.VoucherNumber = row.VoucherNumber;
                // La glosa por defecto se actualiza al re-bajar la cuenta; lo que el
                // usuario ya editó a mano se respeta (GlosaEditedManually).
                if (!existing.GlosaEditedManually)
                    existing.Glosa = ComposeDefaultGlosa(row.Glosa, row.DocumentNumber);
                existing.Amount = row.Amount;
                existing.Balance = row.Balance;
                existing.CurrencyCode = row.CurrencyCode;
                existing.LastSyncedAt = DateTime.UtcNow;
                existing.UpdatedAt = DateTime.UtcNow;
                updated++;
            }
            else
            {
                var ar = new AccountReceivable
                {
                    Id = Guid.NewGuid(),
                    CustomerId = customer.Id,
                    CustomerCode = row.PartyCode,
                    CustomerName = customerName,
                    ChartAccountCode = row.ChartAccountCode,
                    DocumentTypeCode = row.DocumentTypeCode,
                    DocumentNumber = row.DocumentNumber,
                    IssueDate = row.IssueDate,
                    DueDate = row.DueDate,
                    VoucherDate = row.VoucherDate,
                    VoucherNumber = row.VoucherNumber,
                    Glosa = ComposeDefaultGlosa(row.Glosa, row.DocumentNumber),
                    Amount = row.Amount,
                    Balance = row.Balance,
                    CurrencyCode = row.CurrencyCode,
                    Source = DataSource.Imported,
                    LastSyncedAt = DateTime.UtcNow,
                    CreatedAt = DateTime.UtcNow
                };
                db.AccountsReceivable.Add(ar);
                // Registering the new document under its key means a later row with the same key
                // in the same import updates it and counts as updated.
                existingByKey[key] = ar;
                imported++;
            }
        }

        // Carga completa desde FENRINO: lo que existía antes con saldo y ya no vino se
        // cierra — saldo en cero si tiene conciliaciones, o se elimina si no las tiene.
        int closed = 0;
        if (closeMissing)
        {
            // Keys are built the same way as the dictionary keys, so documents added in this run
            // are always counted as seen and never closed.
            var seen = rows.Select(r => (r.PartyCode.ToUpperInvariant(), r.ChartAccountCode, r.DocumentNumber)).ToHashSet();
            var reconciled = (await db.BankReconciliationLinks.AsNoTracking()
                .Where(l => l.TargetType == ReconciliationTargetType.Receivable)
                .Select(l => l.DocumentId)
                .ToListAsync(cancellationToken)).ToHashSet();
            // Documents that already have a zero balance are left alone, so each run closes only
            // those that still showed a balance.
            foreach (var (key, ar) in existingByKey.ToList())
            {
                if (seen.Contains((key.CustomerCode, key.ChartAccountCode, key.DocumentNumber))) continue;
                if (ar.Balance == 0) continue;

                // Only links whose target type is Receivable count. A linked document keeps its
                // row with a zero balance, and an unlinked one is deleted.
                if (reconciled.Contains(ar.Id))
                {
                    // Tiene conciliaciones: el saldo en cero lo conserva; borrarlo botaría
                    // el enlace bancario sin avisar.
                    ar.Balance = 0;
                    ar.LastSyncedAt = DateTime.UtcNow;
                    ar.UpdatedAt = DateTime.UtcNow;
                }
                else
                    db.AccountsReceivable.Remove(ar);
                closed++;
            }
        }

        try
        {
            // Inserts, updates, closes and deletes are all committed together, so a failure leaves
            // none of them stored.
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException ex)
        {
            // Logs the state, entity type and every current property value of each failing entry,
            // then rethrows. No audit entry is written and the caches are not cleared.
            foreach (var entry in ex.Entries)
                Serilog.Log.Error("Importar CxC: no se pudo guardar {Estado} {Entidad}: {Valores}",
                    entry.State, entry.Metadata.ClrType.Name,
                    string.Join(", ", entry.Properties.Select(pr => $"{pr.Metadata.Name}={pr.CurrentValue}")));
            throw;
        }

        // The audit entry and the cache clearing happen only after a successful save.
        AuditTrail.Record("Cuentas.Importar", $"CxC: {imported} nuevo(s), {updated} actualizado(s), {closed} cerrado(s)");
        OpenDocumentCaches.ClearAll();

        return new ImportAccountsResult { Succeeded = true, Imported = imported, Updated = updated, Closed = closed, Warnings = warnings };
    }

    /// <summary>
    /// Throws when the id does not exist. A blank glosa is stored as null, and longer text is cut
    /// to 250 characters.
    /// </summary>
    public async Task UpdateGlosaAsync(Guid id, string? glosa, CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateAsync(companyContext.CompanyId, cancellationToken);
        var entity = await db.AccountsReceivable.FindAsync([id], cancellationToken)
            ?? throw new InvalidOperationException("El documento no existe.");
        var trimmed = glosa?.Trim();
        entity.Glosa = string.IsNullOrEmpty(trimmed)
            ? null
            : (trimmed.Length > 250 ? trimmed[..250] : trimmed);
        // The flag is set even when the glosa is cleared, so later imports also keep an emptied
        // glosa instead of regenerating it.
        entity.GlosaEditedManually = true;
        entity.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken);
        OpenDocumentCaches.ClearAll();
    }

    public async Task DeleteAllAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateAsync(companyContext.CompanyId, cancellationToken);
        // ExecuteDeleteAsync runs a single bulk delete in the database at once, without loading or
        // tracking the rows. The returned row count goes into the audit entry.
        var deleted = await db.AccountsReceivable.ExecuteDeleteAsync(cancellationToken);
        OpenDocumentCaches.ClearAll();
        AuditTrail.Record("Cuentas.EliminarTodo", $"CxC: {deleted} documento(s) eliminado(s)");
    }
}
