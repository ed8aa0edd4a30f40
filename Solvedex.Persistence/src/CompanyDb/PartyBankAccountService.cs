/*
 * Keeps a per-company catalogue of customer and supplier bank accounts and reports how a supplier
 * document was paid. Each public method opens its own database context for the current company id
 * and disposes it before returning, so calls share no state beyond the two injected dependencies.
 * Saving trims and validates the request, rejects numbers already held by another row, then
 * inserts or updates. The payment lookup finds a payable by supplier code and series/number,
 * gathers its reconciliation links and bank transactions, and marks movements whose description
 * matches one of the supplier's registered accounts.
 */
using Solvedex.Application.Abstractions;
using Solvedex.Application.Parties;
using Solvedex.Domain.Entities;
using Solvedex.Domain.Interfaces;
using Solvedex.Persistence.Routing;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.CompanyDb;

/// <summary>
/// Catálogo de cuentas registradas de clientes y proveedores.
/// </summary>
public class PartyBankAccountService : IPartyBankAccountService
{
    private readonly ICompanyDbContextFactory _dbFactory;
    private readonly ICompanyContext _companyContext;

    public PartyBankAccountService(ICompanyDbContextFactory dbFactory, ICompanyContext companyContext)
    {
        _dbFactory = dbFactory;
        _companyContext = companyContext;
    }

    public async Task<IReadOnlyList<PartyBankAccountDto>> ListAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        // The whole table is loaded and sorted in memory after ToListAsync, so ordering follows
        // .NET string comparison rather than database collation.
        var rows = await db.PartyBankAccounts.AsNoTracking().ToListAsync(cancellationToken);

        return rows
            .OrderBy(a => a.PartyCode).ThenBy(a => a.BankName)
            .Select(ToDto)
            .ToList();
    }

    public async Task<IReadOnlyList<PartyBankAccountDto>> ListByPartyAsync(string partyCode, CancellationToken cancellationToken = default)
    {
        // A null code becomes empty, so the query then returns only rows whose PartyCode is empty.
        var code = (partyCode ?? string.Empty).Trim();

        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        var rows = await db.PartyBankAccounts.AsNoTracking()
            .Where(a => a.PartyCode == code)
            .ToListAsync(cancellationToken);

        return rows
            .OrderBy(a => a.BankName).ThenBy(a => a.Currency)
            .Select(ToDto)
            .ToList();
    }

    public async Task<PartyBankAccountDto> SaveAsync(SavePartyBankAccountRequest request, CancellationToken cancellationToken = default)
    {
        var partyCode = (request.PartyCode ?? string.Empty).Trim();
        var bank = (request.BankName ?? string.Empty).Trim();
        var accountNo = (request.AccountNumber ?? string.Empty).Trim();
        // Clean turns a blank or whitespace-only CCI into null, so the check below treats it as
        // missing.
        var cci = Clean(request.Cci);

        if (partyCode.Length == 0)
            throw new InvalidOperationException("Falta el RUC/DNI del cliente o proveedor.");
        if (bank.Length == 0)
            throw new InvalidOperationException("Escribe o elige el banco.");
        if (accountNo.Length == 0 && cci is null)
            throw new InvalidOperationException("Escribe el n.º de cuenta o el CCI.");
        // The 30-character limit applies to the trimmed text, including any separators, not just
        // its digits.
        if (accountNo.Length > 30)
            throw new InvalidOperationException("El n.º de cuenta no puede tener más de 30 caracteres.");
        if (cci is not null)
        {
            // The CCI is replaced by its DigitsOnly form, which must be exactly 20 characters
            // long, so it is stored and compared in that form.
            var digits = PartyBankAccountMatcher.DigitsOnly(cci);
            if (digits.Length != 20)
                throw new InvalidOperationException($"El CCI debe tener 20 dígitos (tiene {digits.Length}).");
            cci = digits;
        }

        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        // El número solo puede figurar una vez en todo el catálogo.
        var cleanNumber = PartyBankAccountMatcher.DigitsOnly(accountNo);
        // Every other row of the company is fetched, excluding the one being edited, because the
        // digit normalisation below runs in memory. For a new row request.Id is Guid.Empty, so no
        // stored row is excluded.
        var others = await db.PartyBankAccounts.AsNoTracking()
            .Where(a => a.Id != request.Id)
            .Select(a => new { a.PartyCode, a.AccountNumber, a.Cci })
            .ToListAsync(cancellationToken);

        foreach (var o in others)
        {
            // Account numbers count as duplicates only when the normalised number has at least 6
            // characters, so "12345" is never flagged. CCIs are compared exactly, which works
            // because this method stores them already normalised.
            var dup = (cleanNumber.Length >= 6 && PartyBankAccountMatcher.DigitsOnly(o.AccountNumber) == cleanNumber)
                      || (cci is not null && o.Cci == cci);

            if (dup)
                throw new InvalidOperationException(
                    o.PartyCode == partyCode
                        ? "Esa cuenta ya está registrada para este cliente/proveedor."
                        : $"Esa cuenta ya está registrada para el RUC/DNI {o.PartyCode}.");
        }

        PartyBankAccount entity;

        // Guid.Empty marks a new account. Any other id must exist, or the update below throws.
        if (request.Id == Guid.Empty)
        {
            entity = new PartyBankAccount { Id = Guid.NewGuid(), CreatedAt = DateTime.UtcNow };
            db.PartyBankAccounts.Add(entity);
        }
        else
        {
            entity = await db.PartyBankAccounts.FirstOrDefaultAsync(a => a.Id == request.Id, cancellationToken)
                     ?? throw new InvalidOperationException("La cuenta ya no existe (puede que otro usuario la haya borrado).");
            entity.UpdatedAt = DateTime.UtcNow;
        }

        entity.PartyCode = partyCode;
        // A blank name keeps the value the entity already holds, whereas a blank AccountType or
        // Notes below clears it to null.
        entity.PartyName = Clean(request.PartyName) is { } nm ? Truncate(nm, 250) : entity.PartyName;
        entity.BankName = Truncate(bank, 100);
        // Only the exact string "USD" keeps dollars. Anything else, including "usd" or null, is
        // stored as PEN.
        entity.Currency = request.Currency == "USD" ? "USD" : "PEN";
        entity.AccountType = Clean(request.AccountType) is { } at ? Truncate(at, 30) : null;
        // The account number is stored as trimmed text with its separators, unlike the CCI, which
        // is stored as digits only.
        entity.AccountNumber = accountNo;
        entity.Cci = cci;
        entity.Notes = Clean(request.Notes) is { } n ? Truncate(n, 250) : null;

        await db.SaveChangesAsync(cancellationToken);

        return ToDto(entity);
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        // A missing id is silently ignored, so deleting twice is harmless.
        var row = await db.PartyBankAccounts.FirstOrDefaultAsync(a => a.Id == id, cancellationToken);

        if (row is not null)
        {
            db.PartyBankAccounts.Remove(row);
            await db.SaveChangesAsync(cancellationToken);
        }
    }

    public async Task<SupplierPaymentInfoDto> GetPaymentInfoAsync(
        string supplierCode, string? serie, string? numero, CancellationToken cancellationToken = default)
    {
        var ruc = (supplierCode ?? string.Empty).Trim();
        // An empty supplier code returns a default DTO without opening the database.
        if (ruc.Length == 0)
            return new SupplierPaymentInfoDto();

        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        // All payables of the supplier are loaded because document matching is done in memory by
        // SameDocument.
        var payables = await db.AccountsPayable.AsNoTracking()
            .Where(p => p.SupplierCode == ruc)
            .Select(p => new { p.Id, p.DocumentNumber, p.Amount, p.Balance, p.CurrencyCode })
            .ToListAsync(cancellationToken);

        var wantSerie = (serie ?? string.Empty).Trim().ToUpperInvariant();
        // Leading zeros are dropped, so "000123" becomes "123". A null or digitless number gives
        // an empty string, which SameDocument never matches, so the result is then FoundInPayables
        // = false.
        var wantNumber = TrimZeros(PartyBankAccountMatcher.DigitsOnly(numero));

        // If several payables match, the first one returned by the query is used.
        var doc = payables.FirstOrDefault(p => SameDocument(p.DocumentNumber, wantSerie, wantNumber));

        if (doc is null)
            return new SupplierPaymentInfoDto { FoundInPayables = false };

        // Operaciones bancarias enlazadas a este documento por el módulo Bancos.
        var links = await db.BankReconciliationLinks.AsNoTracking()
            .Where(l => (int)l.TargetType == 1 && l.DocumentId == doc.Id)
            .Select(l => new { l.BankTransactionId, l.Amount })
            .ToListAsync(cancellationToken);

        var movements = new List<SupplierPaymentMovementDto>();

        if (links.Count > 0)
        {
            // Distinct ids keep the query small, but every link still produces its own movement
            // below.
            var txIds = links.Select(l => l.BankTransactionId).Distinct().ToList();

            var txs = await db.BankTransactions.AsNoTracking()
                .Where(t => txIds.Contains(t.Id))
                .Select(t => new { t.Id, t.TransactionDate, t.Description, t.BankAccountId })
                .ToListAsync(cancellationToken);

            var accountIds = txs.Select(t => t.BankAccountId).Distinct().ToList();

            var accounts = await db.BankAccounts.AsNoTracking()
                .Where(a => accountIds.Contains(a.Id))
                .Select(a => new { a.Id, a.Alias })
                .ToDictionaryAsync(a => a.Id, a => a.Alias, cancellationToken);

            // Cuentas registradas de este proveedor: las marco en el detalle.
            var registered = await PartyBankAccountMatcher.LoadAsync(db, cancellationToken);
            // Only registered entries whose Item2 equals this supplier's code are used for marking
            // movements.
            var registeredCcis = registered.Where(r => r.Item2 == ruc).ToList();

            foreach (var link in links)
            {
                var tx = txs.FirstOrDefault(t => t.Id == link.BankTransactionId);
                // A link whose transaction was not found adds no movement, but its amount is still
                // counted in LinkedAmount.
                if (tx is null) continue;

                // ToRegisteredAccount is true when PartiesInDescription finds at least one of this
                // supplier's registered entries in the transaction description.
                movements.Add(new SupplierPaymentMovementDto
                {
                    Date = tx.TransactionDate,
                    Amount = link.Amount,
                    Description = tx.Description,
                    BankAccountLabel = accounts.GetValueOrDefault(tx.BankAccountId) ?? string.Empty,
                    ToRegisteredAccount = PartyBankAccountMatcher.PartiesInDescription(tx.Description, registeredCcis).Count > 0
                });
            }
        }

        // LinkedAmount sums every link amount, and movements are returned in ascending date order.
        return new SupplierPaymentInfoDto
        {
            FoundInPayables = true,
            DocumentNumber = doc.DocumentNumber,
            Amount = doc.Amount,
            Balance = doc.Balance,
            CurrencyCode = doc.CurrencyCode,
            LinkedAmount = links.Sum(l => l.Amount),
            Movements = movements.OrderBy(m => m.Date).ToList()
        };
    }

    /// <summary>Compara el número de un documento guardado ("F-0123", "F005-123") con el que escribió la facturadora.</summary>
    private static bool SameDocument(string documentNumber, string serie, string number)
    {
        // A blank stored number, or an empty requested number, never matches.
        if (string.IsNullOrWhiteSpace(documentNumber) || number.Length == 0) return false;

        var raw = documentNumber.Trim().ToUpperInvariant();

        // Separa serie y número. Puede venir con guion ("F-0123") o pegado ("F0123").
        string docSerie;
        string docNumber;
        // Only a dash after the first character splits the series, so "F005-123" gives series
        // "F005" and number "123", while "-123" falls to the other branches.
        var dash = raw.IndexOf('-');

        if (dash > 0)
        {
            docSerie = raw[..dash].Trim();
            docNumber = raw[(dash + 1)..];
        }
        else if (serie.Length > 0 && raw.StartsWith(serie, StringComparison.Ordinal))
        {
            docSerie = serie;
            docNumber = raw[serie.Length..];
        }
        else
        {
            docSerie = string.Empty;
            docNumber = raw;
        }

        // Numbers are compared after the same zero trimming as the request. Series then matter
        // only when both sides have one: stored "F-0123" fails against series "F005", while a
        // stored "123" matches any series.
        if (TrimZeros(PartyBankAccountMatcher.DigitsOnly(docNumber)) != number) return false;

        // Si ambos traen serie, han de coincidir; si el documento guardado no la trae, basta el número.
        return docSerie.Length == 0 || serie.Length == 0 || docSerie == serie;
    }

    /// <summary>"000123" ↔ "123".</summary>
    private static string TrimZeros(string digits)
    {
        // An all-zero value such as "000" becomes "0" instead of empty, and an empty input stays
        // empty.
        var t = digits.TrimStart('0');
        return t.Length == 0 && digits.Length > 0 ? "0" : t;
    }

    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Cuts from the end, so a 300-character note keeps its first 250 characters.
    /// </summary>
    private static string Truncate(string value, int max) => value.Length <= max ? value : value[..max];

    /// <summary>
    /// Shared by the list methods and SaveAsync; the timestamps are not copied.
    /// </summary>
    private static PartyBankAccountDto ToDto(PartyBankAccount a) => new()
    {
        Id = a.Id,
        PartyCode = a.PartyCode,
        PartyName = a.PartyName,
        BankName = a.BankName,
        Currency = a.Currency,
        AccountType = a.AccountType,
        AccountNumber = a.AccountNumber,
        Cci = a.Cci,
        Notes = a.Notes
    };
}
