/*
 * Builds bank voucher line lists and voucher detail lists from rows fetched through the
 * integration configuration service, adding names from the company database. Each public method
 * opens its own company DbContext for the current company. It batches lookups of account and party
 * names for the codes in the fetched rows, then projects each row into a DTO. A party name comes
 * from customers first, then suppliers, then banks matched on the trimmed Rut, and is passed
 * through TextEncodingRepair.Repair.
 */
using Solvedex.Application.Abstractions;
using Solvedex.Application.Banking;
using Solvedex.Application.Utilities;
using Solvedex.Domain.Entities;
using Solvedex.Domain.Interfaces;
using Solvedex.Persistence.Routing;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.CompanyDb;

public class BankVoucherAnalysisService : IBankVoucherAnalysisService
{
    private readonly ICompanyDbContextFactory _dbFactory;
    private readonly ICompanyContext _companyContext;
    private readonly IIntegrationConfigurationService _integrationService;

    public BankVoucherAnalysisService(
        ICompanyDbContextFactory dbFactory,
        ICompanyContext companyContext,
        IIntegrationConfigurationService integrationService)
    {
        _dbFactory = dbFactory;
        _companyContext = companyContext;
        _integrationService = integrationService;
    }

    public async Task<IReadOnlyList<BankVoucherLineDto>> ListVoucherLinesAsync(
        Guid bankAccountId,
        CancellationToken cancellationToken = default)
    {
        // The context is created per call for the company id read at call time and is disposed
        // when the method returns.
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        var bankAccount = await db.BankAccounts.FindAsync([bankAccountId], cancellationToken);
        // A missing bank account or a blank chart account code returns an empty list before any
        // integration call is made.
        if (bankAccount == null || string.IsNullOrWhiteSpace(bankAccount.ChartAccountCode))
            return Array.Empty<BankVoucherLineDto>();

        var vouchers = await _integrationService.FetchFenrinoVoucherLinesAsync(bankAccount.ChartAccountCode, cancellationToken);

        // Item1 is the catalog code and Item2 its name. ToDictionary throws if two codes differ
        // only in case, because the comparer ignores case.
        var flujoEfectivo = (await _integrationService.FetchFenrinoFlujoEfectivoRowsAsync(cancellationToken))
            .ToDictionary(x => x.Item1, x => x.Item2, StringComparer.OrdinalIgnoreCase);
        var medioPago = (await _integrationService.FetchFenrinoMedioPagoRowsAsync(cancellationToken))
            .ToDictionary(x => x.Item1, x => x.Item2, StringComparer.OrdinalIgnoreCase);

        // One account name, the bank's chart account, is shared by every returned line. It is null
        // when the code is not in ChartOfAccounts.
        var accountName = await db.ChartOfAccounts
            .Where(a => a.Code == bankAccount.ChartAccountCode)
            .Select(a => a.Name)
            .FirstOrDefaultAsync(cancellationToken);

        // Distinct is case-sensitive and does not trim, so customer and supplier lookups match the
        // code exactly as fetched.
        var ruts = vouchers.Where(r => !string.IsNullOrWhiteSpace(r.Rut)).Select(r => r.Rut).Distinct().ToList();
        var customers = await db.Customers.Where(c => ruts.Contains(c.Code)).Select(c => new { c.Code, c.Name }).ToListAsync(cancellationToken);
        // FirstByKey keeps one name per code, so duplicate codes in the query results do not
        // throw.
        var customerNames = FirstByKey(customers, c => c.Code, c => c.Name);
        var suppliers = await db.Suppliers.Where(s => ruts.Contains(s.Code)).Select(s => new { s.Code, s.Name }).ToListAsync(cancellationToken);
        var supplierNames = FirstByKey(suppliers, s => s.Code, s => s.Name);
        var bankNames = await GetBankNamesByRucAsync(db, ruts, cancellationToken);

        return vouchers.Select(r => new BankVoucherLineDto
        {
            Mes = r.Mesv,
            Origen = r.T,
            Vou = r.Vou,
            AccountCode = r.Cuenta,
            AccountName = accountName,
            Debe = r.Debe,
            Haber = r.Haber,
            Moneda = r.Moneda,
            Tc = r.Tc,
            Doc = r.Doc,
            Numero = r.Numero,
            Fecha = r.Fecha,
            Glosa = r.Glosa,
            Pre = r.Pre,
            Mpago = r.Mpago,
            PreLabel = FormatCatalogLabel(r.Pre, flujoEfectivo),
            MpagoLabel = FormatCatalogLabel(r.Mpago, medioPago),
            Rut = r.Rut,
            PartyName = r.Rut == null
                ? null
                : TextEncodingRepair.Repair(customerNames.GetValueOrDefault(r.Rut)
                    ?? supplierNames.GetValueOrDefault(r.Rut)
                    ?? bankNames.GetValueOrDefault(r.Rut.Trim())),
            IsFromSolvedex = r.IsFromSolvedex,
        }).ToList();
    }

    /// <summary>
    /// Turns a catalog code into a display label, matching the code case-insensitively through the
    /// catalogs built above. For example, "01" with a catalog entry "01" to "Caja" gives "01 -
    /// Caja". An unknown "09" gives "09", and a blank code gives null.
    /// </summary>
    private static string? FormatCatalogLabel(string? code, IReadOnlyDictionary<string, string> catalog)
    {
        if (string.IsNullOrWhiteSpace(code))
            return null;

        return catalog.TryGetValue(code, out var name) ? $"{code} - {name}" : code;
    }

    /// <summary>
    /// mesv is optional and passed through unchanged to the detail fetch.
    /// </summary>
    public async Task<IReadOnlyList<BankVoucherDetailLineDto>> GetVoucherDetailAsync(string origen, string vou, CancellationToken cancellationToken = default, string? mesv = null)
    {
        var rows = await _integrationService.FetchFenrinoVoucherDetailAsync(origen, vou, cancellationToken, mesv);
        // No database context is opened when the fetch returns no rows.
        if (rows.Count == 0)
            return Array.Empty<BankVoucherDetailLineDto>();

        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        // Unlike the list method, each detail row is named by its own account code.
        var accountCodes = rows.Select(r => r.Cuenta).Distinct().ToList();
        var accountNamesList = await db.ChartOfAccounts
            .Where(a => accountCodes.Contains(a.Code))
            .Select(a => new { a.Code, a.Name })
            .ToListAsync(cancellationToken);
        var accountNames = FirstByKey(accountNamesList, a => a.Code, a => a.Name);

        var ruts = rows.Where(r => !string.IsNullOrWhiteSpace(r.Rut)).Select(r => r.Rut).Distinct().ToList();
        var customers = await db.Customers.Where(c => ruts.Contains(c.Code)).Select(c => new { c.Code, c.Name }).ToListAsync(cancellationToken);
        var customerNames = FirstByKey(customers, c => c.Code, c => c.Name);
        var suppliers = await db.Suppliers.Where(s => ruts.Contains(s.Code)).Select(s => new { s.Code, s.Name }).ToListAsync(cancellationToken);
        var supplierNames = FirstByKey(suppliers, s => s.Code, s => s.Name);
        var bankNames = await GetBankNamesByRucAsync(db, ruts, cancellationToken);

        return rows.Select(r => new BankVoucherDetailLineDto
        {
            AccountCode = r.Cuenta,
            AccountName = accountNames.GetValueOrDefault(r.Cuenta),
            Debe = r.Debe,
            Haber = r.Haber,
            Moneda = r.Moneda,
            Tc = r.Tc,
            Doc = r.Doc,
            Numero = r.Numero,
            Rut = r.Rut,
            PartyName = r.Rut == null
                ? null
                : TextEncodingRepair.Repair(customerNames.GetValueOrDefault(r.Rut)
                    ?? supplierNames.GetValueOrDefault(r.Rut)
                    ?? bankNames.GetValueOrDefault(r.Rut.Trim())),
            Glosa = r.Glosa,
        }).ToList();
    }

    /// <summary>
    /// Builds a case-sensitive map that keeps the first non-empty value for each non-null key. For
    /// example, rows (A,""), (A,"X"), (A,"Y") give A mapped to X.
    /// </summary>
    private static Dictionary<string, string> FirstByKey<T>(IEnumerable<T> rows, Func<T, string> key, Func<T, string> value)
    {
        var map = new Dictionary<string, string>();
        foreach (var row in rows)
        {
            var k = key(row);
            var v = value(row);
            if (k is not null && !string.IsNullOrEmpty(v) && !map.ContainsKey(k))
                map[k] = v;
        }
        return map;
    }

    private static async Task<Dictionary<string, string>> GetBankNamesByRucAsync(
        CompanyDbContext db,
        IReadOnlyCollection<string> ruts,
        CancellationToken cancellationToken)
    {
        // Codes are trimmed, deduplicated and emptied ones dropped before the query.
        var trimmed = ruts.Select(r => r.Trim()).Distinct().Where(r => r.Length > 0).ToList();
        // The stored Ruc is compared as stored, so a Ruc saved with surrounding spaces does not
        // match a trimmed code.
        var names = await db.Banks
            .Where(b => b.Ruc != null && trimmed.Contains(b.Ruc))
            .Select(b => new { b.Ruc, b.LegalName, b.Name })
            .ToListAsync(cancellationToken);
        // Grouping by trimmed Ruc avoids duplicate keys. The first bank's LegalName wins, falling
        // back to its Name. Keys compare case-insensitively, and the callers look them up with
        // r.Rut.Trim().
        return names
            .GroupBy(b => b.Ruc!.Trim())
            .ToDictionary(g => g.Key, g => g.First().LegalName ?? g.First().Name, StringComparer.OrdinalIgnoreCase);
    }
}
