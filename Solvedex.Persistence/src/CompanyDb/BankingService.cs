using System;
using Solvedex.Domain.Entities;
using Solvedex.Domain.Interfaces;
using Solvedex.Persistence.Routing;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.CompanyDb;

/// <summary>
/// Implementación de <see cref="Solvedex.Application.Abstractions.IBankingService"/> con EF sobre la BD de empresa.
/// </summary>
public class BankingService : Solvedex.Application.Abstractions.IBankingService
{
    private readonly ICompanyDbContextFactory _dbFactory;
    private readonly ICompanyContext _companyContext;
    private readonly Solvedex.Application.Abstractions.IIntegrationConfigurationService _integrationService;

    public BankingService(
        ICompanyDbContextFactory dbFactory,
        ICompanyContext companyContext,
        Solvedex.Application.Abstractions.IIntegrationConfigurationService integrationService)
    {
        _dbFactory = dbFactory;
        _companyContext = companyContext;
        _integrationService = integrationService;
    }

    /// <summary>Bancos conocidos por código corto (RUC / razón social oficiales): completan el RUC y la
    /// razón social de los bancos del catálogo que aún no los tienen.</summary>
    private static readonly Dictionary<string, (string Ruc, string LegalName)> KnownBankIdentities =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["BCP"]           = ("20100047218", "BANCO DE CREDITO DEL PERU"),
            ["BBVA"]          = ("20100130204", "BANCO BBVA PERU"),
            ["Interbank"]     = ("20100053455", "BANCO INTERNACIONAL DEL PERU - INTERBANK"),
            ["Scotiabank"]    = ("20100043140", "SCOTIABANK PERU S.A.A."),
            ["BN"]            = ("20100030595", "BANCO DE LA NACION"),
            ["Mibanco"]       = ("20382036655", "MIBANCO, BANCO DE LA MICROEMPRESA S.A."),
            ["BanBif"]        = ("20101036813", "BANCO INTERAMERICANO DE FINANZAS"),
            ["Falabella"]     = ("20330401991", "BANCO FALABELLA PERU S.A."),
            ["GNB"]           = ("20513074370", "BANCO GNB PERU S.A."),
            ["Pichincha"]     = ("20100105862", "BANCO PICHINCHA DEL PERU"),
            ["Caja Arequipa"] = ("20100209641", "CAJA MUNICIPAL DE AHORRO Y CREDITO DE AREQUIPA S.A."),
            ["Caja Ica"]      = ("20104888934", "CAJA MUNICIPAL DE AHORRO Y CREDITO DE ICA S.A."),
        };

    /// <summary>
    /// Bancos con lector de estados de cuenta en PDF: se agregan al catálogo si aún no existen
    /// (por nombre o código corto), sin levantar error, incluso en un catálogo ya poblado.
    /// </summary>
    private static readonly (string Name, string ShortCode, string? LegalName)[] EnsuredPdfBanks =
    {
        ("Caja Arequipa", "Caja Arequipa", "CAJA MUNICIPAL DE AHORRO Y CREDITO DE AREQUIPA S.A."),
        ("Caja Ica",      "Caja Ica",      "CAJA MUNICIPAL DE AHORRO Y CREDITO DE ICA S.A.")
    };

    public async Task<IReadOnlyList<Solvedex.Application.Banking.BankDto>> ListBanksAsync(
        CancellationToken cancellationToken = default)
    {
        // Each call opens its own context for the current company, so changes made by the listing
        // affect only that company's database.
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        // Total de cuentas bancarias por banco (para que la pantalla ofrezca "Eliminar" solo a bancos
        // sin cuentas vinculadas). Una consulta agrupada en vez de una por cada banco.
        var accountCounts = await db.BankAccounts
            .GroupBy(a => a.BankId)
            .Select(g => new { BankId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.BankId, x => x.Count, cancellationToken);

        var banks = await db.Banks
            .OrderBy(b => b.Name)
            .ToListAsync(cancellationToken);

        // Bancos con lector de PDF que aún no estén (por nombre o código corto, sin importar mayúsculas);
        // van en el mismo lote que el resto.
        var added = false;
        foreach (var (name, shortCode, legalName) in EnsuredPdfBanks)
        {
            // A PDF bank counts as present if its trimmed short code matches, or if the name
            // contains it as a substring. For example, an existing "Caja Ica Sucursal" suppresses
            // the "Caja Ica" entry.
            if (banks.Any(b => string.Equals(b.ShortCode?.Trim(), shortCode, StringComparison.OrdinalIgnoreCase)
                               || b.Name.Contains(name, StringComparison.OrdinalIgnoreCase)))
                continue;
            var missing = new Bank { Id = Guid.NewGuid(), Name = name, ShortCode = shortCode, LegalName = legalName, IsActive = true, CreatedAt = DateTime.UtcNow };
            db.Banks.Add(missing);
            banks.Add(missing);
            added = true;
        }
        if (added)
        {
            // Un fallo al agregar estos bancos NO debe tumbar toda la lista: se omiten y se continúa.
            try
            {
                await db.SaveChangesAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "No se pudieron agregar los bancos con lector de PDF (Caja Arequipa / Caja Ica)");
                // On a failed save, the pending Added entities are detached and dropped from the
                // returned list. The list then shows only what is really in the database, and the
                // second SaveChangesAsync below does not try to insert them again.
                foreach (var entry in db.ChangeTracker.Entries<Bank>().Where(x => x.State == EntityState.Added).ToList())
                {
                    banks.Remove(entry.Entity);
                    entry.State = EntityState.Detached;
                }
            }
            // The list is sorted again because the newly added banks were appended at the end,
            // after the database ordering by Name.
            banks = banks.OrderBy(b => b.Name).ToList();
        }

        // Completa el RUC (y la razón social, si falta) de los bancos conocidos que no lo tienen.
        var rucFilled = false;
        // This runs after the PDF banks are inserted, so newly added "Caja Arequipa" and "Caja
        // Ica" also get their RUC on the same call. Only banks with a blank RUC are changed; an
        // existing RUC is never overwritten, and a LegalName is filled only when it is blank too.
        foreach (var bank in banks.Where(b => string.IsNullOrWhiteSpace(b.Ruc)))
        {
            // The lookup uses the trimmed short code with case-insensitive keys, so "bcp " matches
            // "BCP". A bank with no short code falls back to an empty key and is simply skipped.
            if (!KnownBankIdentities.TryGetValue(bank.ShortCode?.Trim() ?? string.Empty, out var identity)) continue;
            bank.Ruc = identity.Ruc;
            if (string.IsNullOrWhiteSpace(bank.LegalName)) bank.LegalName = identity.LegalName;
            rucFilled = true;
        }
        if (rucFilled)
        {
            // A failure here is logged but does not stop the listing. The returned DTOs still
            // carry the values filled in memory, so the screen can show a RUC that was not
            // persisted.
            try { await db.SaveChangesAsync(cancellationToken); }
            catch (Exception ex) { Serilog.Log.Warning(ex, "No se pudo completar el RUC de los bancos principales"); }
        }

        return banks.Select(b => new Solvedex.Application.Banking.BankDto
        {
            Id = b.Id,
            Name = b.Name,
            ShortCode = b.ShortCode,
            Ruc = b.Ruc,
            LegalName = b.LegalName,
            IsActive = b.IsActive,
            AccountCount = accountCounts.GetValueOrDefault(b.Id, 0)
        }).ToList();
    }

    public async Task<Guid> SaveBankAsync(
        Solvedex.Application.Banking.SaveBankRequest request,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.ShortCode))
            throw new ArgumentException("El código corto es obligatorio (ej. BCP, BBVA, Scotiabank, Caja Ica).");
        var shortCode = request.ShortCode.Trim();
        // RUC: opcional, pero si se informa debe ser 11 dígitos. LegalName: opcional, recortado.
        var ruc = string.IsNullOrWhiteSpace(request.Ruc) ? null : request.Ruc.Trim();
        // The RUC is checked only for format: once trimmed it must be exactly 11 digits, so
        // "2010004721" (10) or "20100O47218" are rejected. A blank value is stored as null.
        if (ruc != null && (ruc.Length != 11 || !ruc.All(char.IsDigit)))
            throw new ArgumentException("El RUC del banco debe tener 11 dígitos.");
        var legalName = string.IsNullOrWhiteSpace(request.LegalName) ? null : request.LegalName.Trim();

        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        if (request.Id is { } id)
        {
            var bank = await db.Banks.FindAsync(new object[] { id }, cancellationToken)
                       ?? throw new InvalidOperationException("El banco no existe.");

            // The short code is compared exactly as stored, not case-insensitively, unlike the
            // listing. "bcp" and "BCP" can therefore coexist through this path, depending on the
            // database collation.
            if (await db.Banks.AnyAsync(b => b.Id != id && b.ShortCode == shortCode, cancellationToken))
                throw new ArgumentException($"Ya existe otro banco con el código corto '{shortCode}'.");

            // Ruc and LegalName are overwritten even when null, so saving without them clears the
            // values stored before.
            bank.Name = request.Name;
            bank.ShortCode = shortCode;
            bank.Ruc = ruc;
            bank.LegalName = legalName;
            bank.UpdatedAt = DateTime.UtcNow;
            await db.SaveChangesAsync(cancellationToken);
            return bank.Id;
        }
        else
        {
            // A name duplicate is only checked on create. Renaming an existing bank to another
            // bank's name is not blocked here.
            if (await db.Banks.AnyAsync(b => b.Name == request.Name, cancellationToken))
                throw new ArgumentException($"Ya existe un banco con el nombre '{request.Name}'.");
            if (await db.Banks.AnyAsync(b => b.ShortCode == shortCode, cancellationToken))
                throw new ArgumentException($"Ya existe un banco con el código corto '{shortCode}'.");

            var newBank = new Bank
            {
                Id = Guid.NewGuid(),
                Name = request.Name,
                ShortCode = shortCode,
                Ruc = ruc,
                LegalName = legalName,
                IsActive = true,
                CreatedAt = DateTime.UtcNow
            };
            db.Banks.Add(newBank);
            await db.SaveChangesAsync(cancellationToken);
            return newBank.Id;
        }
    }

    public async Task DeactivateBankAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        var bank = await db.Banks.FindAsync(new object[] { id }, cancellationToken)
                   ?? throw new InvalidOperationException("El banco no existe.");
        bank.IsActive = false;
        bank.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task ActivateBankAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var bank = await db.Banks.FindAsync(new object[] { id }, cancellationToken)
                   ?? throw new InvalidOperationException("El banco no existe.");
        bank.IsActive = true;
        bank.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteBankAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        var bank = await db.Banks.FindAsync(new object[] { id }, cancellationToken)
                   ?? throw new InvalidOperationException("El banco no existe.");

        // No romper la red de referencias: si el banco tiene cuentas bancarias, no se puede borrar —
        // hay que eliminarlas o cambiarlas de banco primero, o usar la desactivación (soft-delete) en su lugar.
        if (await db.BankAccounts.AnyAsync(a => a.BankId == id, cancellationToken))
            throw new ArgumentException(
                $"No se puede eliminar '{bank.Name}': tiene cuentas bancarias asociadas. Elimínalas o cámbialas de banco primero, o usa \"Desactivar\" en su lugar.");

        db.Banks.Remove(bank);
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<Solvedex.Application.Banking.BankAccountDto>> ListBankAccountsAsync(
        CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        var banks = await db.Banks.AsNoTracking().ToDictionaryAsync(b => b.Id, b => b, cancellationToken);
        var accounts = await db.BankAccounts.AsNoTracking().OrderBy(a => a.Alias).ToListAsync(cancellationToken);

        // Orígenes Fenrino (código + descripción), persistidos y editables en "Orígenes Fenrino".
        var origenes = await db.FenrinoOrigenes.AsNoTracking()
            .ToDictionaryAsync(o => o.Code, o => o, cancellationToken);

        // Nombre de la cuenta contable por código, en lotes de 100 códigos. Si no se encuentra,
        // ChartAccountName queda nulo.
        var chartCodes = accounts.Select(a => a.ChartAccountCode).Where(c => !string.IsNullOrEmpty(c)).Distinct().ToList();
        var chartAccounts = new Dictionary<string, (string Code, string Name)>();
        // Codes are sent in chunks of 100 so that each Contains becomes a bounded IN list. For
        // example, 250 distinct codes make 3 queries of 100, 100 and 50.
        foreach (var chunk in chartCodes.Chunk(100))
        {
            var chunkCodes = chunk.ToList();
            var rows = await db.ChartOfAccounts.AsNoTracking()
                .Where(c => chunkCodes.Contains(c.Code))
                .Select(c => new { c.Code, c.Name })
                .ToListAsync(cancellationToken);
            foreach (var r in rows)
                chartAccounts.TryAdd(r.Code, (r.Code, r.Name));
        }

        return accounts.Select(a => new Solvedex.Application.Banking.BankAccountDto
        {
            Id = a.Id,
            BankId = a.BankId,
            // Nombre del banco para que el usuario identifique la cuenta a la primera;
            // se conserva la clave técnica (BankId) aparte.
            BankName = banks.TryGetValue(a.BankId, out var bk) ? bk.Name : "(banco no encontrado)",
            AccountNumber = a.AccountNumber,
            Cci = a.Cci,
            Alias = a.Alias,
            AccountType = a.AccountType,
            Currency = a.Currency,
            IsActive = a.IsActive,
            ChartAccountCode = a.ChartAccountCode,
            ChartAccountName = (!string.IsNullOrEmpty(a.ChartAccountCode) &&
                                chartAccounts.TryGetValue(a.ChartAccountCode, out var ca))
                               ? ca.Name : null,
            FenrinoOrigenCode = a.FenrinoOrigenCode,
            FenrinoOrigenDescription = (!string.IsNullOrEmpty(a.FenrinoOrigenCode) &&
                                        origenes.TryGetValue(a.FenrinoOrigenCode, out var o))
                                       ? o.Description : null
        }).ToList();
    }

    public async Task<Guid> SaveBankAccountAsync(
        Solvedex.Application.Banking.SaveBankAccountRequest request,
        CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        // The bank must exist for both create and update. Updates also overwrite every editable
        // field with the request values, nulls included, but never touch FenrinoOrigenCode or
        // IsActive.
        if (!await db.Banks.AnyAsync(b => b.Id == request.BankId, cancellationToken))
            throw new ArgumentException("El banco seleccionado no existe.");

        if (request.Id is { } id)
        {
            var account = await db.BankAccounts.FindAsync(new object[] { id }, cancellationToken)
                          ?? throw new InvalidOperationException("La cuenta bancaria no existe.");

            account.BankId = request.BankId;
            account.AccountNumber = request.AccountNumber;
            account.Cci = request.Cci;
            account.Alias = request.Alias;
            account.AccountType = request.AccountType;
            account.Currency = request.Currency;
            account.ChartAccountCode = request.ChartAccountCode;
            account.UpdatedAt = DateTime.UtcNow;
            await db.SaveChangesAsync(cancellationToken);
            return account.Id;
        }
        else
        {
            // Account-number uniqueness is enforced only on create. An update may set a number
            // already used by another account.
            if (await db.BankAccounts.AnyAsync(a => a.AccountNumber == request.AccountNumber, cancellationToken))
                throw new ArgumentException($"Ya existe una cuenta bancaria con el número '{request.AccountNumber}'.");

            var newAccount = new BankAccount
            {
                Id = Guid.NewGuid(),
                BankId = request.BankId,
                AccountNumber = request.AccountNumber,
                Cci = request.Cci,
                Alias = request.Alias,
                AccountType = request.AccountType,
                Currency = request.Currency,
                ChartAccountCode = request.ChartAccountCode,
                IsActive = true,
                CreatedAt = DateTime.UtcNow
            };
            db.BankAccounts.Add(newAccount);
            await db.SaveChangesAsync(cancellationToken);
            return newAccount.Id;
        }
    }

    public async Task DeactivateBankAccountAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        var account = await db.BankAccounts.FindAsync(new object[] { id }, cancellationToken)
                      ?? throw new InvalidOperationException("La cuenta bancaria no existe.");
        account.IsActive = false;
        account.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task ActivateBankAccountAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var account = await db.BankAccounts.FindAsync(new object[] { id }, cancellationToken)
                      ?? throw new InvalidOperationException("La cuenta bancaria no existe.");
        account.IsActive = true;
        account.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteBankAccountConfigRowAsync(Guid bankAccountId, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        var account = await db.BankAccounts.FindAsync(new object[] { bankAccountId }, cancellationToken)
                      ?? throw new InvalidOperationException("La cuenta bancaria no existe.");

        // No romper la red de referencias: si la cuenta ya tiene movimientos bancarios o
        // lotes de importación amarrados, hay que usar el borrado suave (dejar de usarla)
        // en vez de eliminarla del todo.
        bool hasTransactions = await db.BankTransactions.AnyAsync(t => t.BankAccountId == bankAccountId, cancellationToken);
        bool hasImportBatches = await db.ImportBatches.AnyAsync(i => i.BankAccountId == bankAccountId, cancellationToken);
        if (hasTransactions || hasImportBatches)
            throw new ArgumentException(
                $"No se puede eliminar la vinculación de '{account.Alias}': tiene movimientos o " +
                "importaciones asociadas. Usa \"Desactivar\" en su lugar si ya no la vas a usar, o " +
                "elimina primero sus movimientos.");

        db.BankAccounts.Remove(account);
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>En cada lectura de la tabla de orígenes se verifica —una vez cada 15 minutos por empresa—
    /// el padrón en FENRINO: si agregaron uno nuevo allá, aparece solo; si quitaron uno, se
    /// quita (o se marca inactivo, si alguna cuenta bancaria lo usa). Falla en silencio si FENRINO
    /// no es alcanzable — se sigue viendo lo que ya hay en Solvedex.</summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, DateTime>
        OrigenesSyncedAt = new();
    private static readonly TimeSpan OrigenesSyncEvery = TimeSpan.FromMinutes(15);

    private async Task SyncOrigenesIfDueAsync(CancellationToken cancellationToken)
    {
        var companyId = _companyContext.CompanyId;
        var now = DateTime.UtcNow;
        if (OrigenesSyncedAt.TryGetValue(companyId, out var last)
            && now - last < OrigenesSyncEvery) return;
        // The timestamp is stored before the fetch starts. Concurrent reads for the same company
        // within the window therefore skip the sync instead of all calling FENRINO at once. The
        // check-then-set is not atomic, so two calls that arrive at the same instant can still
        // both run.
        OrigenesSyncedAt[companyId] = now;       // se marca antes de leer: evita lecturas simultáneas

        using var cts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Example: a FENRINO call still pending after 8 s is cancelled through the linked token,
        // while the caller's own token can still cancel it earlier.
        cts.CancelAfter(TimeSpan.FromSeconds(8));   // tope por lectura
        try
        {
            var result = await ImportFenrinoOrigenesAsync(cts.Token);
            if (result.AnyChange)
                Serilog.Log.Information(
                    "Orígenes sincronizados solos con FENRINO: {Created} nuevos, {Updated} actualizados, {Removed} quitados",
                    result.Created, result.Updated, result.Removed);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Clearing the mark lets the next read retry right away instead of waiting the full 15
            // minutes after a failed sync.
            OrigenesSyncedAt.TryRemove(companyId, out _);   // tras un fallo se reintenta en la siguiente lectura
            Serilog.Log.Warning(ex, "Orígenes: no se pudo sincronizar con FENRINO; se usan los que ya tiene Solvedex");
        }
    }

    public async Task<IReadOnlyList<Solvedex.Application.Banking.FenrinoOrigenDto>> ListFenrinoOrigenesAsync(
        CancellationToken cancellationToken = default)
    {
        await SyncOrigenesIfDueAsync(cancellationToken);
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        return await db.FenrinoOrigenes.AsNoTracking()
            .OrderBy(o => o.Code)
            .Select(o => new Solvedex.Application.Banking.FenrinoOrigenDto
            {
                Code = o.Code, Description = o.Description, IsActive = o.IsActive
            })
            .ToListAsync(cancellationToken);
    }

    /// <summary>Cuenta del Plan de Cuentas elegible para una cuenta bancaria: código bajo el prefijo 10,
    /// fuera del 101, y que admita movimientos (nunca una cuenta agrupadora).</summary>
    private static bool IsBankEligible(ChartOfAccount account) =>
        account.Code.StartsWith("10", StringComparison.Ordinal)
        && !account.Code.StartsWith("101", StringComparison.Ordinal)
        && account.PermiteMovimientos;

    public async Task<IReadOnlyList<Solvedex.Application.Banking.BankAccountConfigRowDto>> ListBankAccountConfigRowsAsync(
        CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        // Solo cuentas activas del Plan de Cuentas que sean elegibles (ver IsBankEligible);
        // se traen a memoria y se filtran allí.
        var eligibleAccounts = (await db.ChartOfAccounts.AsNoTracking()
                .Where(a => a.IsActive)
                .ToListAsync(cancellationToken))
            .Where(IsBankEligible)
            .OrderBy(a => a.Code)
            .ToList();

        // Cuenta bancaria vinculada a cada código contable (si hay varias, la más reciente).
        var bankAccountByCode = (await db.BankAccounts.AsNoTracking().ToListAsync(cancellationToken))
            .Where(a => !string.IsNullOrWhiteSpace(a.ChartAccountCode))
            .GroupBy(a => a.ChartAccountCode!)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(a => a.CreatedAt).First());

        var origenes = await db.FenrinoOrigenes.AsNoTracking()
            .ToDictionaryAsync(o => o.Code, o => o, cancellationToken);

        var rows = new List<Solvedex.Application.Banking.BankAccountConfigRowDto>(eligibleAccounts.Count);

        foreach (var account in eligibleAccounts)
        {
            bankAccountByCode.TryGetValue(account.Code, out var bankAccount);
            string? origenDesc = null;
            if (!string.IsNullOrEmpty(bankAccount?.FenrinoOrigenCode)
                && origenes.TryGetValue(bankAccount.FenrinoOrigenCode!, out var o))
                origenDesc = o.Description;

            rows.Add(new Solvedex.Application.Banking.BankAccountConfigRowDto
            {
                ChartAccountCode = account.Code,
                ChartAccountName = account.Name,
                BankAccountId = bankAccount?.Id,
                BankId = bankAccount?.BankId,
                AccountType = bankAccount?.AccountType ?? BankAccountType.Corriente,
                Currency = bankAccount?.Currency ?? "PEN",
                FenrinoOrigenCode = bankAccount?.FenrinoOrigenCode,
                FenrinoOrigenDescription = origenDesc,
                IsActive = bankAccount?.IsActive ?? true,
                AccountNumber = bankAccount?.AccountNumber ?? string.Empty,
                Cci = bankAccount?.Cci,
                Alias = bankAccount?.Alias ?? string.Empty
            });
        }

        return rows;
    }

    public async Task<Solvedex.Application.Banking.BankAccountConfigRowDto> SaveBankAccountConfigRowAsync(
        Solvedex.Application.Banking.SaveBankAccountConfigRowRequest request,
        CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        // La cuenta contable tiene que existir en el Plan de Cuentas: es lo que se guarda como ChartAccountCode.
        var chartAccount = await db.ChartOfAccounts
            .FirstOrDefaultAsync(a => a.Code == request.ChartAccountCode, cancellationToken)
            ?? throw new ArgumentException(
                $"La cuenta contable '{request.ChartAccountCode}' no existe en el Plan de Cuentas.");

        if (request.BankId is { } bankIdCheck
            && !await db.Banks.AnyAsync(b => b.Id == bankIdCheck, cancellationToken))
            throw new ArgumentException("El banco seleccionado no existe.");

        var origenCode = string.IsNullOrWhiteSpace(request.FenrinoOrigenCode)
            ? null
            : request.FenrinoOrigenCode.Trim();
        // An unknown origin code is created locally on the fly. Its description falls back to the
        // code itself, so for example "07" gets the description "07". A later FENRINO sync can
        // remove or deactivate it if FENRINO does not list it.
        if (origenCode is not null
            && await db.FenrinoOrigenes.FirstOrDefaultAsync(o => o.Code == origenCode, cancellationToken) is null)
        {
            db.FenrinoOrigenes.Add(new FenrinoOrigen
            {
                Id = Guid.NewGuid(),
                Code = origenCode,
                Description = string.IsNullOrWhiteSpace(request.FenrinoOrigenDescriptionIfNew)
                    ? origenCode
                    : request.FenrinoOrigenDescriptionIfNew.Trim(),
                IsActive = true,
                CreatedAt = DateTime.UtcNow
            });
        }

        // The row is identified by its chart account code. If several bank accounts share it,
        // the newest one is edited, the same one shown by the listing.
        var bankAccount = await db.BankAccounts
            .Where(a => a.ChartAccountCode == request.ChartAccountCode)
            .OrderByDescending(a => a.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken);

        var accountNumber = request.AccountNumber?.Trim();
        // CCI: se guarda sin espacios y con 20 caracteres como máximo.
        var cci = request.Cci is null ? null : new string(request.Cci.Where(c => !char.IsWhiteSpace(c)).ToArray());
        // Whitespace is removed before truncating. For example, "0021 9300 1234 5678 9012 34"
        // becomes 22 characters and is cut to its first 20.
        if (cci is not null && cci.Length > 20) cci = cci[..20];
        // Unicidad de AccountNumber: "" (sin # de cuenta) no tiene por qué ser única
        if (!string.IsNullOrEmpty(accountNumber))
        {
            var ownId = bankAccount?.Id;
            // ownId excludes the row being edited; on create it is null, and every account with
            // that number then counts as a conflict.
            if (await db.BankAccounts.AnyAsync(a => a.AccountNumber == accountNumber && a.Id != ownId, cancellationToken))
                throw new ArgumentException($"Ya existe otra cuenta bancaria con el número '{accountNumber}'.");
        }

        // Alias: null => no se toca; en blanco => el propio nombre de la cuenta contable.
        string? alias = request.Alias is null
            ? null
            : (string.IsNullOrWhiteSpace(request.Alias) ? chartAccount.Name : request.Alias.Trim());

        if (bankAccount is null)
        {
            // A bank is required only when a new account would be created. Updates keep the
            // current bank if BankId is null.
            if (request.BankId is null)
                throw new ArgumentException("Selecciona un banco antes de guardar.");

            bankAccount = new BankAccount
            {
                Id = Guid.NewGuid(),
                BankId = request.BankId.Value,
                AccountNumber = accountNumber ?? string.Empty,
                Cci = string.IsNullOrEmpty(cci) ? null : cci,
                Alias = alias ?? chartAccount.Name,
                AccountType = request.AccountType,
                Currency = request.Currency,
                ChartAccountCode = request.ChartAccountCode,
                FenrinoOrigenCode = origenCode,
                IsActive = true,
                CreatedAt = DateTime.UtcNow
            };
            db.BankAccounts.Add(bankAccount);
        }
        else
        {
            if (request.BankId is { } newBankId) bankAccount.BankId = newBankId;
            bankAccount.AccountType = request.AccountType;
            bankAccount.Currency = request.Currency;
            // Unlike the number, CCI and alias, the origin is always replaced, so omitting it
            // clears any existing link.
            bankAccount.FenrinoOrigenCode = origenCode;
            if (accountNumber is not null) bankAccount.AccountNumber = accountNumber;
            // A CCI of only spaces becomes "" after stripping, and that clears the stored CCI. A
            // null CCI leaves the stored one untouched.
            if (cci is not null) bankAccount.Cci = cci.Length == 0 ? null : cci;
            if (alias is not null) bankAccount.Alias = alias;
            bankAccount.UpdatedAt = DateTime.UtcNow;
        }

        await db.SaveChangesAsync(cancellationToken);

        string? returnedOrigenDesc = null;
        // This is read back after saving so that a newly created origin also returns its
        // description.
        if (origenCode is not null)
            returnedOrigenDesc = await db.FenrinoOrigenes
                .Where(o => o.Code == origenCode)
                .Select(o => o.Description)
                .FirstOrDefaultAsync(cancellationToken);

        return new Solvedex.Application.Banking.BankAccountConfigRowDto
        {
            ChartAccountCode = chartAccount.Code,
            ChartAccountName = chartAccount.Name,
            BankAccountId = bankAccount.Id,
            BankId = bankAccount.BankId,
            AccountType = bankAccount.AccountType,
            Currency = bankAccount.Currency,
            FenrinoOrigenCode = bankAccount.FenrinoOrigenCode,
            FenrinoOrigenDescription = returnedOrigenDesc,
            IsActive = bankAccount.IsActive,
            AccountNumber = bankAccount.AccountNumber,
            Cci = bankAccount.Cci,
            Alias = bankAccount.Alias
        };
    }

    public async Task<Solvedex.Application.Banking.ImportFenrinoOrigenesResult> ImportFenrinoOrigenesAsync(
        CancellationToken cancellationToken = default)
    {
        var rows = await _integrationService.FetchFenrinoOrigenesRowsAsync(cancellationToken);
        // An empty fetch returns before anything is touched. This means an unreachable or empty
        // FENRINO never wipes the local origins, even though the removal step below would
        // otherwise delete every unused row.
        if (rows.Count == 0)
            return new Solvedex.Application.Banking.ImportFenrinoOrigenesResult { Created = 0, Updated = 0 };

        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        var all = await db.FenrinoOrigenes.ToListAsync(cancellationToken);
        var existingByCode = new Dictionary<string, FenrinoOrigen>(StringComparer.OrdinalIgnoreCase);
        foreach (var o in all) existingByCode.TryAdd(o.Code.Trim(), o);

        int created = 0, updated = 0;
        var fenrinoCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (code, description) in rows)
        {
            var trimmed = (code ?? string.Empty).Trim();
            // Codes are compared trimmed and case-insensitively, so " bcp" and "BCP" from FENRINO
            // count as one code. Blank codes are dropped, and only the first row of a repeated
            // code is applied; its description wins over later repeats.
            if (trimmed.Length == 0 || !fenrinoCodes.Add(trimmed)) continue;

            if (existingByCode.TryGetValue(trimmed, out var existing))
            {
                // Matching rows are only marked as updated when something actually changes. This
                // keeps the Updated count, and the AnyChange log in SyncOrigenesIfDueAsync, quiet
                // when repeated syncs find nothing new. A code that was previously deactivated is
                // reactivated here once FENRINO returns it again.
                if (existing.Description != description || !existing.IsActive)
                {
                    existing.Description = description;
                    existing.IsActive = true;
                    existing.UpdatedAt = DateTime.UtcNow;
                    updated++;
                }
            }
            else
            {
                db.FenrinoOrigenes.Add(new FenrinoOrigen
                {
                    Id = Guid.NewGuid(),
                    Code = trimmed,
                    Description = description,
                    IsActive = true,
                    CreatedAt = DateTime.UtcNow
                });
                created++;
            }
        }

        // Sync: los que FENRINO ya no devuelve (y los duplicados del mismo código) no se quedan en
        // Solvedex. Si alguna cuenta bancaria aún los referencia, no se borran: los que ya no están en
        // FENRINO se marcan como inactivos.
        var usedCodes = (await db.BankAccounts.AsNoTracking()
            .Where(a => a.FenrinoOrigenCode != null && a.FenrinoOrigenCode != "")
            .Select(a => a.FenrinoOrigenCode!)
            .ToListAsync(cancellationToken))
            .Select(c => c.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        int removed = 0;
        var deactivated = new List<string>();
        foreach (var existing in all)
        {
            var ekey = existing.Code.Trim();
            // Sigue en FENRINO y es la fila vigente de su código: se conserva.
            if (fenrinoCodes.Contains(ekey) && ReferenceEquals(existingByCode[ekey], existing)) continue;
            // Use is checked against both the trimmed and the stored raw code, because usedCodes
            // holds trimmed values while an account may have been saved against the untrimmed
            // form. A referenced row is never deleted, so no bank account is left pointing at a
            // missing origin.
            if (usedCodes.Contains(ekey) || usedCodes.Contains(existing.Code))
            {
                // A duplicate that is still in use, where its code is still in FENRINO, is left
                // exactly as it is. Only in-use codes that FENRINO no longer returns are switched
                // to inactive, and each such code is deactivated once.
                if (!fenrinoCodes.Contains(ekey) && existing.IsActive)
                {
                    existing.IsActive = false;
                    existing.UpdatedAt = DateTime.UtcNow;
                    deactivated.Add(ekey);
                }
            }
            else
            {
                db.FenrinoOrigenes.Remove(existing);
                removed++;
            }
        }

        await db.SaveChangesAsync(cancellationToken);
        if (removed > 0 || deactivated.Count > 0)
            Serilog.Log.Information(
                "Orígenes: {Removed} quitados (ya no están en FENRINO), inactivos por estar en uso: {Codes}",
                removed, string.Join(", ", deactivated));
        return new Solvedex.Application.Banking.ImportFenrinoOrigenesResult
        {
            Created = created, Updated = updated, Removed = removed,
            Deactivated = deactivated.Count, DeactivatedCodes = deactivated
        };
    }
}
