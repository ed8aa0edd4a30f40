/*
 * Keeps a company's chart of accounts in that company's own database and serves it as a coded
 * tree. Each public call opens a fresh database context for the current company and disposes it
 * before returning. Listings either build the full tree, with each depth found by walking the
 * parent codes, or return active code/name pairs from a static cache that lasts ten minutes.
 * Manual edits, activation changes, deletes and imports all write through the same entity set.
 * Every write then clears that whole cache. CSV, Excel and integration rows become one row shape
 * and go through one upsert path keyed by account code.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using ClosedXML.Excel;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Accounting;
using Solvedex.Domain.Entities;
using Solvedex.Domain.Interfaces;
using Solvedex.Persistence.Routing;
using Microsoft.EntityFrameworkCore;
using Serilog;
using System.Text;

namespace Solvedex.Persistence.CompanyDb;

public class ChartOfAccountService(
    ICompanyDbContextFactory dbFactory,
    ICompanyContext companyContext,
    IIntegrationConfigurationService integrationService) : IChartOfAccountService
{
    /// <summary>
    /// Only the factory and the current company id reach the database, so each method works on
    /// exactly one company's data.
    /// </summary>
    private readonly ICompanyDbContextFactory _dbFactory = dbFactory;
    private readonly ICompanyContext _companyContext = companyContext;
    private readonly IIntegrationConfigurationService _integrationService = integrationService;

    /// <summary>
    /// Returns every account, active or not, ordered by code, and computes each depth in memory
    /// against the full set just loaded.
    /// </summary>
    public async Task<IReadOnlyList<ChartOfAccountDto>> ListAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var all = await db.ChartOfAccounts.OrderBy(a => a.Code).ToListAsync(cancellationToken);
        // ToDictionary throws if two accounts share a Code, so this listing depends on the code
        // uniqueness that SaveAsync and the import keep.
        var byCode = all.ToDictionary(a => a.Code);
        return all.Select(a => new ChartOfAccountDto
        {
            Id = a.Id,
            Code = a.Code,
            ParentCode = a.ParentCode,
            Name = a.Name,
            Nature = a.Nature,
            IsActive = a.IsActive,
            Source = a.Source,
            Depth = ComputeDepth(a.Code, byCode),
            FenrinoLevelCode = a.FenrinoLevelCode,
            FenrinoTypeCode = a.FenrinoTypeCode,
            PermiteMovimientos = a.PermiteMovimientos,
            TipoCuenta = a.TipoCuenta,
            Presentacion = a.Presentacion
        }).ToList();
    }

    /// <summary>
    ///     Solo código y nombre de cuentas activas, con caché por empresa (10 min).
    ///     No lee niveles, naturaleza ni montos.
    /// </summary>
    public async Task<IReadOnlyList<ChartAccountCodeName>> ListActiveCodeNamesAsync(CancellationToken cancellationToken = default)
    {
        // The cache key is the company id, so each company has its own entry and its own expiry
        // time.
        var companyId = _companyContext.CompanyId;
        // An entry is served only while it is younger than CodeNameTtl; an older entry falls
        // through and is rebuilt from the database.
        if (CodeNameCache.TryGetValue(companyId, out var cached) &&
            DateTime.UtcNow - cached.Cachy < CodeNameTtl)
        {
            return cached.Data;
        }

        var watch = Stopwatch.StartNew();
        await using var db = await _dbFactory.CreateAsync(companyId, cancellationToken);

        // Only active accounts are read, and only their two columns, without tracking, so the
        // query stays light on large charts.
        var rows = await Task.Run(() => db.ChartOfAccounts
            .AsNoTracking()
            .Where(a => a.IsActive)
            .Select(a => new { a.Code, a.Name })
            .ToList(), cancellationToken);
        // Sorting happens in memory with ordinal comparison, so the order is fixed by character
        // codes and not by database collation; for example "1.10" sorts before "1.2".
        var result = rows
            .OrderBy(r => r.Code, StringComparer.Ordinal)
            .Select(r => new ChartAccountCodeName(r.Code, r.Name ?? string.Empty))
            .ToList();
        // The timestamp is taken after the read, so the ten minutes count from when the data was
        // loaded.
        CodeNameCache[companyId] = (DateTime.UtcNow, result);
        Log.Information("Plan de cuentas (código y nombre): {Count} cuentas leídas en {Ms} ms", result.Count, watch.ElapsedMilliseconds);
        return result;
    }

    /// <summary>
    ///     Profundidad del plan de cuentas según el ancestro de cada cuenta
    ///     (se recorre la cadena <see cref="ChartOfAccount.ParentCode" />).
    /// </summary>
    private static int ComputeDepth(string code, Dictionary<string, ChartOfAccount> byCode, int guard = 0)
    {
        // If a parent chain loops, the recursion stops at the 22nd call, which returns 21; the 21
        // calls above it add one each, so a cyclic account reports a depth of 42.
        if (guard > 20) return guard; // evita ciclos de datos corruptos
        // A root account has depth 0, and so does a parent code with no matching row, so a
        // dangling parent counts as one level: "1.1.01" whose parent "1.1" has parent "1" with no
        // parent gives 2.
        if (!byCode.TryGetValue(code, out var account) || string.IsNullOrEmpty(account.ParentCode)) return 0;
        return 1 + ComputeDepth(account.ParentCode, byCode, guard + 1);
    }

    public async Task<Guid> SaveAsync(SaveChartOfAccountRequest request, CancellationToken cancellationToken = default)
    {
        // Code and name are checked before any database work, so blank input fails without opening
        // a context.
        if (string.IsNullOrWhiteSpace(request.Code))
        {
            throw new ArgumentException("El código de cuenta es obligatorio.");
        }

        if (string.IsNullOrWhiteSpace(request.Name))
        {
            throw new ArgumentException("El nombre de la cuenta es obligatorio.");
        }

        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        // The parent is checked in both the create and edit paths; a null or empty ParentCode
        // saves the account as a root.
        if (!string.IsNullOrEmpty(request.ParentCode))
        {
            if (request.ParentCode == request.Code)
            {
                throw new ArgumentException("Una cuenta no puede ser padre de sí misma.");
            }

            // The parent only has to exist, whatever its IsActive flag.
            var parentExists = await db.ChartOfAccounts.AnyAsync(a => a.Code == request.ParentCode, cancellationToken);

            if (!parentExists)
            {
                throw new ArgumentException($"La cuenta padre '{request.ParentCode}' no existe.");
            }
        }

        // A request with an Id edits that account; a request without one creates a new account.
        if (request.Id.HasValue)
        {
            var existingId = request.Id.Value;
            var account = await db.ChartOfAccounts.FindAsync([existingId], cancellationToken) ?? throw new InvalidOperationException("La cuenta a editar no existe.");
            // The code must be free among the other accounts, so keeping the account's own code
            // passes this check.
            var codeTaken = await db.ChartOfAccounts.AnyAsync(a => a.Code == request.Code && a.Id != existingId, cancellationToken);
            if (codeTaken) throw new ArgumentException($"Ya existe otra cuenta con el código '{request.Code}'.");
            // Children are looked up by the old code before account.Code is overwritten, and their
            // ParentCode is moved to the new code in the same SaveChanges, so a rename keeps the
            // hierarchy connected.
            if (account.Code != request.Code)
            {
                var children = await db.ChartOfAccounts.Where(a => a.ParentCode == account.Code).ToListAsync(cancellationToken);
                foreach (var child in children) child.ParentCode = request.Code;
            }
            account.Code = request.Code;
            account.ParentCode = request.ParentCode;
            account.Name = request.Name;
            account.Nature = request.Nature;
            account.TipoCuenta = request.TipoCuenta;
            // Presentacion is never taken from the request; it is always derived from TipoCuenta,
            // so the two stay consistent.
            account.Presentacion = DecodePresentation(request.TipoCuenta);
            account.PermiteMovimientos = request.PermiteMovimientos;
            account.UpdatedAt = DateTime.UtcNow;
            await db.SaveChangesAsync(cancellationToken);
            // Clearing the cache after the save makes the next code/name lookup, for any company,
            // read fresh data.
            CodeNameCache.Clear();
            return account.Id;
        }
        else
        {
            // On create the code must not exist at all, whether the holder is active or inactive.
            var codeTaken = await db.ChartOfAccounts.AnyAsync(a => a.Code == request.Code, cancellationToken);
            if (codeTaken) throw new ArgumentException($"Ya existe una cuenta con el código '{request.Code}'.");
            // New manual accounts always start active with Source Manual; the Fenrino columns are
            // left unset.
            var account = new ChartOfAccount
            {
                Id = Guid.NewGuid(),
                Code = request.Code,
                ParentCode = request.ParentCode,
                Name = request.Name,
                Nature = request.Nature,
                TipoCuenta = request.TipoCuenta,
                Presentacion = DecodePresentation(request.TipoCuenta),
                PermiteMovimientos = request.PermiteMovimientos,
                Source = DataSource.Manual,
                IsActive = true,
                CreatedAt = DateTime.UtcNow
            };
            db.ChartOfAccounts.Add(account);
            await db.SaveChangesAsync(cancellationToken);
            CodeNameCache.Clear();
            return account.Id;
        }
    }

    /// <summary>
    ///     Desactivar (no borrar) la cuenta mantiene la integridad de ParentCode.
    /// </summary>
    public async Task DeactivateAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var account = await db.ChartOfAccounts.FindAsync([id], cancellationToken) ?? throw new InvalidOperationException("La cuenta no existe.");
        account.IsActive = false;
        account.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken);
        CodeNameCache.Clear();
    }

    /// <summary>
    /// Reactivation only flips the flag; it does not check whether the account's parent is active.
    /// </summary>
    public async Task ActivateAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var account = await db.ChartOfAccounts.FindAsync([id], cancellationToken) ?? throw new InvalidOperationException("La cuenta no existe.");
        account.IsActive = true;
        account.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken);
        CodeNameCache.Clear();
    }

    /// <summary>
    /// Sets the posting flag directly, whatever the account's level code would imply during an
    /// import.
    /// </summary>
    public async Task SetPermiteMovimientosAsync(Guid id, bool permiteMovimientos, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var account = await db.ChartOfAccounts.FindAsync([id], cancellationToken) ?? throw new InvalidOperationException("La cuenta no existe.");
        account.PermiteMovimientos = permiteMovimientos;
        account.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken);
        CodeNameCache.Clear();
    }

    /// <summary>
    ///     Elimina la cuenta por completo (a diferencia de <see cref="DeactivateAsync" />). Falla si tiene subcuentas, para no
    ///     dejar referencias colgantes en ParentCode.
    /// </summary>
    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var account = await db.ChartOfAccounts.FindAsync([id], cancellationToken) ?? throw new InvalidOperationException("La cuenta no existe.");
        // The child check uses the code and counts inactive children too, so an account with only
        // deactivated subaccounts still cannot be deleted.
        var hasChildren = await db.ChartOfAccounts.AnyAsync(a => a.ParentCode == account.Code, cancellationToken);
        if (hasChildren)
        {
            throw new ArgumentException($"No se puede eliminar '{account.Code}': tiene subcuentas. Elimina primero las subcuentas, o usa \"Desactivar\" en vez de \"Eliminar\" si quieres conservar la jerarquía.");
        }

        db.ChartOfAccounts.Remove(account);
        await db.SaveChangesAsync(cancellationToken);
        CodeNameCache.Clear();
    }

    public async Task<int> DeleteAllAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        // ExecuteDeleteAsync runs a set-based delete in the database, skipping the change tracker
        // and SaveChanges, and returns the number of rows removed.
        var deleted = await db.ChartOfAccounts.ExecuteDeleteAsync(cancellationToken);
        CodeNameCache.Clear();
        return deleted;
    }

    public Task<ImportChartOfAccountsResult> ImportFromCsvAsync(Stream csvStream, CancellationToken cancellationToken = default)
    {
        // The whole file is parsed and its header checked before any database work starts, so a
        // bad header leaves the data untouched.
        return ImportRowsAsync(ParseCsv(csvStream), cancellationToken);
    }

    public Task<ImportChartOfAccountsResult> ImportFromExcelAsync(Stream excelStream, CancellationToken cancellationToken = default)
    {
        return ImportRowsAsync(ParseExcel(excelStream), cancellationToken);
    }

    public async Task<ImportChartOfAccountsResult> ImportFromFenrinoAsync(CancellationToken cancellationToken = default)
    {
        // Rows from the integration bring only code, name, level and type. The other FENRINO
        // columns stay null when these rows are imported.
        var rows = (await _integrationService.FetchFenrinoChartOfAccountsRowsAsync(cancellationToken))
            .Select(r => new AccountRow(r.Code, r.Name, r.LevelCode, r.TypeCode))
            .ToList();
        return await ImportRowsAsync(rows, cancellationToken);
    }

    /// <summary>
    ///     La columna CUENTA del Excel/CSV ya trae el código completo con puntos
    ///     (ej. "4.51.47.00.000.00.0.000"), tal como se completa en FENRINO. No se
    ///     reconstruye nada aquí. Naturaleza derivada del tipo de cuenta; nivel y
    ///     permite-movimientos se guardan para reportes/validación.
    /// </summary>
    private async Task<ImportChartOfAccountsResult> ImportRowsAsync(List<AccountRow> rows, CancellationToken cancellationToken)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        // All existing accounts are loaded once and tracked, so updates during the loop are just
        // property changes saved in the batches.
        var existingByCode = await db.ChartOfAccounts.ToDictionaryAsync(a => a.Code, cancellationToken);
        var warnings = new List<string>();
        var imported = 0;
        var updated = 0;
        var processed = 0;

        // A code that appears twice in the file is stored only once in this set.
        var incomingCodes = new HashSet<string>(rows.Select(r => r.Code));
        // Known codes include the incoming ones, so a parent that appears later in the same file
        // can still be chosen for an account listed earlier.
        var knownCodes = new HashSet<string>(existingByCode.Keys.Concat(incomingCodes));

        foreach (var row in rows)
        {
            var type = DecodeAccountTypeCode(row.TypeCode);
            // Level "3" or "R" gives true, "1", "2", "B" or "S" give false, and any other value,
            // including null, gives true; matching trims and ignores case, so " r" also counts as
            // "R".
            var permiteMovimientos = row.LevelCode?.Trim().ToUpperInvariant() is "3" or "R"
                || (row.LevelCode?.Trim().ToUpperInvariant() is "1" or "2" or "B" or "S"
                    ? false
                    : true);

            // Matching existing accounts are overwritten from the row but keep their Code,
            // ParentCode, IsActive and Source; Fenrino columns missing from the row are set to
            // null.
            if (existingByCode.TryGetValue(row.Code, out var existing))
            {
                existing.Name = row.Name;
                existing.Nature = DecodeNature(type);
                existing.FenrinoLevelCode = row.LevelCode;
                existing.FenrinoTypeCode = row.TypeCode;
                existing.FenrinoColumnECode = row.ColumnECode;
                existing.FenrinoAmarreDebeCode = row.AmarreDebeCode;
                existing.FenrinoAmarreHaberCode = row.AmarreHaberCode;
                existing.FenrinoBComp = row.BComp;
                existing.FenrinoAmeCode = row.AmeCode;
                existing.FenrinoCuentaE = row.CuentaE;
                existing.PermiteMovimientos = permiteMovimientos;
                existing.TipoCuenta = type;
                existing.Presentacion = DecodePresentation(type);
                existing.UpdatedAt = DateTime.UtcNow;
                updated++;
            }
            else
            {
                // Only new accounts get a ParentCode, chosen by FindParentCode from the known code
                // set.
                var account = new ChartOfAccount
                {
                    Id = Guid.NewGuid(),
                    Code = row.Code,
                    ParentCode = Application.Accounting.ChartOfAccountHierarchy.FindParentCode(row.Code, knownCodes),
                    Name = row.Name,
                    Nature = DecodeNature(type),
                    Source = DataSource.Manual,
                    IsActive = true,
                    CreatedAt = DateTime.UtcNow,
                    FenrinoLevelCode = row.LevelCode,
                    FenrinoTypeCode = row.TypeCode,
                    FenrinoColumnECode = row.ColumnECode,
                    FenrinoAmarreDebeCode = row.AmarreDebeCode,
                    FenrinoAmarreHaberCode = row.AmarreHaberCode,
                    FenrinoBComp = row.BComp,
                    FenrinoAmeCode = row.AmeCode,
                    FenrinoCuentaE = row.CuentaE,
                    PermiteMovimientos = permiteMovimientos,
                    TipoCuenta = type,
                    Presentacion = DecodePresentation(type),
                };
                db.ChartOfAccounts.Add(account);
                existingByCode[row.Code] = account; // dictionary para hijos que se agregan después en el mismo lote
                imported++;
            }

            // Changes are saved every 200 rows, so with 450 rows the saves happen after rows 200
            // and 400, and the final 50 are saved below; a failure in a later batch leaves the
            // earlier batches committed.
            if (++processed >= 200)
            {
                await db.SaveChangesAsync(cancellationToken);
                CodeNameCache.Clear();
                processed = 0;
            }
        }

        // This saves the leftover rows after the last full batch; with exactly 400 rows nothing is
        // left and no extra save runs.
        if (processed > 0)
        {
            await db.SaveChangesAsync(cancellationToken);
            CodeNameCache.Clear();
        }

        // Counts come from the loop, so a code repeated in the file counts once as imported and
        // then once as updated.
        return new ImportChartOfAccountsResult { Imported = imported, Updated = updated, Skipped = 0, Warnings = warnings };
    }

    /// <summary>
    /// Input is trimmed and upper-cased, so "a" maps to Activo; null, empty or unknown letters give
    /// Unspecified.
    /// </summary>
    private static AccountTypeCode DecodeAccountTypeCode(string? raw)
        => raw?.Trim().ToUpperInvariant() switch
        {
            "A" => AccountTypeCode.Activo,
            "P" => AccountTypeCode.Pasivo,
            "R" => AccountTypeCode.Resultado,
            "N" => AccountTypeCode.GastoPorNaturaleza,
            "F" => AccountTypeCode.GastoPorFuncion,
            "O" => AccountTypeCode.SoloSaldosDeMayor,
            "M" => AccountTypeCode.CuentaDeOrden,
            _ => AccountTypeCode.Unspecified,
        };

    /// <summary>
    /// Any type not listed, including SoloSaldosDeMayor, CuentaDeOrden and Unspecified, is treated
    /// as debtor.
    /// </summary>
    private static AccountNature DecodeNature(AccountTypeCode type) => type switch
    {
        AccountTypeCode.Activo or AccountTypeCode.GastoPorNaturaleza or AccountTypeCode.GastoPorFuncion => AccountNature.Debtor,
        AccountTypeCode.Pasivo or AccountTypeCode.Resultado => AccountNature.Creditor,
        _ => AccountNature.Debtor,
    };

    /// <summary>
    ///     Sección de los estados financieros (<see cref="ChartOfAccount.Presentacion" />) en que se presenta una cuenta
    ///     según su tipo. Un tipo desconocido cae en <see cref="FinancialStatementPresentation.None" />
    ///     , que no aparece en ningún reporte.
    /// </summary>
    private static FinancialStatementPresentation DecodePresentation(AccountTypeCode type) => type switch
    {
        AccountTypeCode.Activo or AccountTypeCode.Pasivo => FinancialStatementPresentation.FinancialSituation,
        AccountTypeCode.GastoPorNaturaleza => FinancialStatementPresentation.StatementOfOperations,
        AccountTypeCode.SoloSaldosDeMayor => FinancialStatementPresentation.EquityChange,
        AccountTypeCode.Resultado => FinancialStatementPresentation.Revenue,
        AccountTypeCode.GastoPorFuncion => FinancialStatementPresentation.Expense,
        AccountTypeCode.CuentaDeOrden => FinancialStatementPresentation.Memo,
        _ => FinancialStatementPresentation.None,
    };


    /// <summary>
    /// CSV and Excel rows fill only the first four fields; the later Fenrino fields stay null for
    /// them.
    /// </summary>
    private sealed record AccountRow(string Code, string Name, string? LevelCode = null, string? TypeCode = null, string? ColumnECode = null, string? AmarreDebeCode = null, string? AmarreHaberCode = null, string? BComp = null, string? AmeCode = null, string? CuentaE = null);

    /// <summary>
    ///     Encabezado exacto que se exige al importar. Si el archivo no trae este encabezado, se rechaza.
    /// </summary>
    private static readonly string[] ExpectedHeader = ["CUENTA", "NOMBRE", "BD", "RNF"];

    /// <summary>
    /// Only the first four columns are compared, trimmed and case-insensitively, so any extra
    /// columns to the right are allowed.
    /// </summary>
    private static void ValidateHeader(IReadOnlyList<string> actualHeader, string formatName)
    {
        for (var i = 0; i < ExpectedHeader.Length; i++)
        {
            // A missing column compares as empty, so a header of "Cuenta;Nombre;BD" fails at
            // column 4 with an empty value shown.
            var actual = i < actualHeader.Count ? actualHeader[i].Trim() : string.Empty;
            if (!string.Equals(actual, ExpectedHeader[i], StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(
                    $"El archivo {formatName} no tiene el formato de la plantilla de FENRINO (CUENTA;NOMBRE;BD;RNF). " +
                    $"En la columna {i + 1} se esperaba \"{ExpectedHeader[i]}\" y el archivo tiene \"{actual}\". " +
                    "Descarga la plantilla con el botón \"Descargar plantilla\" y usa exactamente esas columnas, en ese orden.");
            }
        }
    }

    /// <summary>
    ///     Exige que el archivo sea exactamente de la forma CUENTA;NOMBRE;BD;RNF.
    /// </summary>

    private static List<AccountRow> ParseCsv(Stream csvStream)
    {
        // The file is read as Latin-1, so UTF-8 accented names would be decoded wrongly.
        using var reader = new StreamReader(csvStream, Encoding.Latin1);
        var rows = new List<AccountRow>();
        string? line;
        var isFirst = true;
        while ((line = reader.ReadLine()) != null)
        {
            if (isFirst)
            {
                isFirst = false;
                // An empty stream never reaches this point, so it returns no rows without a header
                // check.
                var header = line.Split(';').Select(h => h.Trim()).ToArray();
                ValidateHeader(header, "CSV");
                continue;
            }

            if (string.IsNullOrWhiteSpace(line)) continue;
            // Fields are split on bare semicolons with no quoting, so a semicolon inside a name
            // moves the columns after it.
            var parts = line.Split(';');
            // Lines with fewer than two fields, or a blank code or name, are dropped without any
            // warning.
            if (parts.Length < 2) continue;
            var code = parts[0].Trim();
            var name = parts[1].Trim();
            if (code.Length == 0 || name.Length == 0) continue;
            // Level and type columns may be missing or blank; both become null and later decode as
            // Unspecified and as allowing postings.
            var levelCode = parts.Length > 2 ? NullIfEmpty(parts[2]) : null;
            var typeCode = parts.Length > 3 ? NullIfEmpty(parts[3]) : null;
            rows.Add(new AccountRow(code, name, levelCode, typeCode));
        }

        return rows;
    }

    private static List<AccountRow> ParseExcel(Stream excelStream)
    {
        using var workbook = new XLWorkbook(excelStream);
        // Only the first worksheet is read; any other sheets are ignored.
        var ws = workbook.Worksheets.First();
        var header = new List<string>();
        for (var c = 1; c <= ExpectedHeader.Length; c++)
        {
            header.Add(ws.Row(1).Cell(c).GetString().Trim());
        }

        ValidateHeader(header, "Excel");

        var rows = new List<AccountRow>();
        // RowsUsed skips blank rows, and Skip(1) drops the header, which is always a used row once
        // the validation above has passed.
        foreach (var row in ws.RowsUsed().Skip(1))
        {
            var code = row.Cell(1).GetString().Trim();
            var name = row.Cell(2).GetString().Trim();
            if (code.Length == 0 || name.Length == 0) continue;
            // Cells are read as strings, so a numeric level 3 comes through as "3".
            var levelCode = NullIfEmpty(row.Cell(3).GetString());
            var typeCode = NullIfEmpty(row.Cell(4).GetString());
            rows.Add(new AccountRow(code, name, levelCode, typeCode));
        }

        return rows;
    }

    /// <summary>
    /// Whitespace-only values become null, and real values come back trimmed.
    /// </summary>
    private static string? NullIfEmpty(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    #region Code+Name cache

    // Caché en memoria, por empresa, del plan de cuentas (código+nombre).
    // Solo lectura; se invalida en cualquier Save/Deactivate/Activate/SetPermiteMovimientos/Delete/
    // DeleteAll/Import para que los buscadores de la UI siempre muestren el
    // plan de cuentas del día.
    private static readonly ConcurrentDictionary<Guid, (DateTime Cachy, IReadOnlyList<ChartAccountCodeName> Data)> CodeNameCache = new();
    /// <summary>
    /// Entries older than ten minutes are reloaded on the next lookup, compared against
    /// DateTime.UtcNow; the cache is static, so every instance of the service shares it.
    /// </summary>
    private static readonly TimeSpan CodeNameTtl = TimeSpan.FromMinutes(10);
    #endregion
}
