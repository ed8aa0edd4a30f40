using Solvedex.Application.Abstractions;
using Solvedex.Application.Auditing;
using Solvedex.Application.Banking;
using Solvedex.Domain.Entities;
using Solvedex.Domain.Interfaces;
using Solvedex.Persistence.CompanyDb;
using Solvedex.Persistence.Routing;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace Solvedex.Persistence.Banking;

public class BankTransactionService : IBankTransactionService
{
    private readonly ICompanyDbContextFactory _dbFactory;
    private readonly ICompanyContext _companyContext;
    private readonly ICompanyAdminService _companyAdminService;
    private readonly IEnumerable<IBankStatementImporter> _importers;

    public BankTransactionService(
        ICompanyDbContextFactory dbFactory,
        ICompanyContext companyContext,
        ICompanyAdminService companyAdminService,
        IEnumerable<IBankStatementImporter> importers)
    {
        _dbFactory = dbFactory;
        _companyContext = companyContext;
        _companyAdminService = companyAdminService;
        _importers = importers;
    }

    public async Task<ImportStatementResult> ImportStatementAsync(Guid bankAccountId, byte[] fileBytes, string fileName, CancellationToken cancellationToken = default)
    {
        // Every method opens its own context for the current company and disposes it on return, so
        // no tracked entity outlives a call.
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        // Se valida contra el banco de la CUENTA elegida, no por el nombre del archivo.
        var account = await db.BankAccounts.FindAsync([bankAccountId], cancellationToken)
                      ?? throw new ArgumentException("La cuenta bancaria no existe.");
        var bank = await db.Banks.FindAsync([account.BankId], cancellationToken)
                   ?? throw new ArgumentException("El banco de la cuenta no existe.");

        // Se valida que la cuenta tenga configurado su número de cuenta — sin eso no se puede verificar contra qué
        // cuenta corresponde realmente el archivo.
        if (string.IsNullOrWhiteSpace(account.AccountNumber))
        {
            return new ImportStatementResult
            {
                Succeeded = false,
                Message = "Esta cuenta todavía no tiene un Número de cuenta configurado — complétalo en \"Detalles\" " +
                          "(columna Acciones, ícono de engranaje, en Configuración de Cuentas) antes de importar. Sin ese " +
                          "dato no se puede verificar que el PDF corresponda a esta cuenta puntual.",
            };
        }

        // Se busca entre TODOS los lectores cuál reconoce (por nombre) el banco de esta cuenta — no se
        // usa "el primero que diga CanRead" sin filtro, porque eso podía caer en el lector equivocado.
        var compare = System.Globalization.CultureInfo.InvariantCulture.CompareInfo;
        // A reader is a candidate when the bank's short code, trimmed, equals its BankName, or
        // when the bank's full name contains its BankName. Both comparisons ignore case and
        // accents. The && binds tighter than ||, so the name test runs even when ShortCode is
        // blank. More than one reader can qualify.
        var candidatos = _importers
            .Where(i =>
                !string.IsNullOrWhiteSpace(bank.ShortCode)
                && compare.Compare(bank.ShortCode.Trim(), i.BankName, System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace) == 0
                || compare.IndexOf(bank.Name, i.BankName, System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace) >= 0)
            .ToList();

        if (candidatos.Count == 0)
        {
            Log.Warning("Importar: no hay lector para el banco «{Bank}» (código corto «{Short}»)", bank.Name, bank.ShortCode);
            return new ImportStatementResult
            {
                Succeeded = false,
                Message = $"Todavía no hay un lector de estados de cuenta para '{bank.Name}'. Si el nombre del banco no coincide con uno de " +
                          "los soportados (BCP, BBVA, Interbank, Scotiabank, Banco de la Nación, Caja Ica, Caja Arequipa), prueba completando el " +
                          "campo \"Código corto\" en Bancos con ese valor exacto.",
            };
        }

        // The first candidate that recognises the bytes wins. With several candidates for one
        // bank, their registration order decides which reader is used.
        var importer = candidatos.FirstOrDefault(i => i.CanRead(fileBytes));

        if (importer is null)
        {
            Log.Warning("Importar: ningún lector de «{Bank}» reconoce el archivo", bank.Name);
            // El archivo simplemente no es el formato que se esperaba para ESTA cuenta. Se revisa, como
            // último recurso, si en realidad calza con algún OTRO lector — solo para armar un mensaje más
            // claro ("parece un estado de <otro banco>") en vez del genérico.
            var otraCoincidencia = _importers.Except(candidatos).FirstOrDefault(i => i.CanRead(fileBytes));
            var esPdf = SpreadsheetStatementSupport.IsPdf(fileBytes);
            return new ImportStatementResult
            {
                Succeeded = false,
                Message = otraCoincidencia is not null
                    ? $"Este archivo parece un estado de cuenta de {otraCoincidencia.BankName}, pero la cuenta elegida es de {bank.Name}. " +
                      "Verifica la cuenta bancaria o el archivo."
                    : esPdf
                        ? $"Solvedex todavía no tiene un lector de PDF para '{bank.Name}'."
                        : $"Solvedex no reconoce este archivo como un estado de cuenta de {bank.Name}. " +
                          "Para Excel se aceptan, por ahora, los que exporta la banca por internet de BCP (.xlsx), " +
                          "Scotiabank (.xls) y BBVA (.xls). Si es de otro banco o formato, usa el PDF.",
            };
        }

        // The lowercase hex SHA-256 of the raw bytes identifies "the same file". A single changed
        // byte, such as a re-exported PDF, produces a new hash and a new batch.
        var fileHash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(fileBytes));

        // Se revisa si este mismo archivo (mismo SHA256) ya se importó ANTES en esta cuenta, y
        // en ese caso se REUTILIZA su lote en vez de crear uno nuevo cada vez.
        var existingBatch = await db.ImportBatches.FirstOrDefaultAsync(
            b => b.BankAccountId == bankAccountId && b.FileHash == fileHash, cancellationToken);

        // El RUC y el nombre de la empresa vienen de la identidad ya resuelta por el servidor, nunca de texto
        // tipeado por el usuario. Además se le pasa el número de cuenta, para descartar movimientos de otra
        // cuenta del mismo banco.
        var companyIdentifiers = await _companyAdminService.GetCompanyIdentifiersAsync(_companyContext.CompanyId, cancellationToken);
        // The first candidate is the RUC, followed by the name variants. Null or blank entries are
        // dropped, so the reader may get an empty list when the company has neither value.
        var variants = new[] { companyIdentifiers.Ruc }.Concat(CompanyNameVariants.For(companyIdentifiers.Name)).Where(v => !string.IsNullOrWhiteSpace(v)).Cast<string>().ToList();
        var targetAccountNumber = string.IsNullOrWhiteSpace(account.AccountNumber) ? null : account.AccountNumber;
        // The first parse uses no password. Only a result flagged RequiresPassword leads to the
        // retries below.
        var parseResult = await importer.ParseAsync(fileBytes, password: null, expectedCompanyNames: variants, expectedAccountNumber: targetAccountNumber, cancellationToken);

        // Si el archivo venía protegido con contraseña, se intenta desbloquear con el RUC de la empresa,
        // en silencio, sin pedirle nada al usuario.
        if (!parseResult.Succeeded && parseResult.RequiresPassword)
        {
            // Only the digits of the RUC are kept for the password. A RUC with no digits becomes
            // an empty string, and the loop then skips it.
            var rucDigits = companyIdentifiers.Ruc is null ? null : new string(companyIdentifiers.Ruc.Where(char.IsDigit).ToArray());

            // Para BCP se prueba primero con los últimos 8 dígitos y después con el RUC completo;
            // para los demás bancos, en el orden inverso.
            string? Last8(string? s) => s is { Length: >= 8 } ? s[^8..] : s;
            // The BCP check compares with the reader's BankName, not the account's bank. Order:
            // BCP tries the last 8 digits first, every other reader tries the full digits first.
            // Example: RUC 20123456789 gives "23456789" then "20123456789" for BCP.
            IEnumerable<string?> candidates = string.Equals(importer.BankName, "BCP", StringComparison.OrdinalIgnoreCase)
                ? [Last8(rucDigits), rucDigits]
                : [rucDigits, Last8(rucDigits)];

            foreach (var suggested in candidates)
            {
                if (string.IsNullOrWhiteSpace(suggested)) continue;
                // The retries pass no company name variants, only the password and the expected
                // account number.
                parseResult = await importer.ParseAsync(fileBytes, password: suggested, expectedCompanyNames: null, expectedAccountNumber: targetAccountNumber, cancellationToken);
                if (parseResult.Succeeded) break;
            }
        }

        // This check is repeated after the retries. It catches both "no RUC to try" and "every
        // candidate failed", and both cases report a password-specific message.
        if (!parseResult.Succeeded && parseResult.RequiresPassword)
        {
            // Estado de cuenta bloqueado con contraseña: el RUC de la empresa no lo abrió, o no hay RUC
            // registrado para intentarlo. Se le avisa claramente.
            var reason = string.IsNullOrWhiteSpace(companyIdentifiers.Ruc)
                ? "El archivo está protegido con contraseña, y esta empresa no tiene RUC registrado para intentar desbloquearlo automáticamente."
                : "El archivo está protegido con contraseña. Se intentó desbloquear automáticamente con el RUC de la empresa, pero no funcionó — verifica que el RUC en Solvedex sea el del titular real de esta cuenta bancaria.";
            return new ImportStatementResult
            {
                Succeeded = false,
                Message = reason,
            };
        }

        // Se compara el tipo de cuenta y la moneda detectados en el archivo con los de la cuenta elegida
        // en Solvedex; si no coinciden se bloquea la importación. Los formatos que no detectan esos datos
        // se dejan pasar sin comparar.
        if (parseResult.Succeeded)
        {
            // The type and currency checks run only on a successful parse, and only when the
            // reader reported the value. A null detection skips the check, so that field is not
            // validated.
            if (parseResult.DetectedAccountType is { } detectedType && detectedType != account.AccountType)
            {
                return new ImportStatementResult
                {
                    Succeeded = false,
                    Message = $"La cuenta configurada en Solvedex es de tipo {AccountTypeLabel(account.AccountType)}, " +
                              $"pero el PDF corresponde a una cuenta de {AccountTypeLabel(detectedType)}. " +
                              "Verifica que estés importando el estado de cuenta en la cuenta bancaria correcta, o corrige el tipo de cuenta en Bancos.",
                };
            }

            // The currency comparison ignores case, so "usd" in the file matches "USD" on the
            // account.
            if (parseResult.DetectedCurrency is { } detectedCurrency
                && !string.Equals(detectedCurrency, account.Currency, StringComparison.OrdinalIgnoreCase))
            {
                return new ImportStatementResult
                {
                    Succeeded = false,
                    Message = $"El archivo es de una cuenta en {CurrencyLabel(detectedCurrency)}, pero la cuenta elegida en Solvedex es en {CurrencyLabel(account.Currency)}. Verifica que estés importando en la cuenta bancaria correcta.",
                };
            }
        }

        if (!parseResult.Succeeded)
        {
            Log.Warning("Importar ({Bank}): no se importó — {Reason}", importer.BankName,
                parseResult.RequiresPassword ? "protegido con contraseña" : parseResult.ValidationWarning ?? parseResult.ErrorMessage ?? "sin detalle");
            return new ImportStatementResult
            {
                Succeeded = false,
                Message = parseResult.ValidationWarning ?? parseResult.ErrorMessage ?? "No se pudo leer el archivo.",
            };
        }

        // Se revisan, UNO POR UNO, cuáles de estos movimientos ya están en Solvedex: esos no se vuelven a
        // insertar y se quedan tal cual estaban; los demás sí se insertan.
        var existingInWindow = await LoadExistingMovementsAsync(db, bankAccountId, parseResult.Rows, cancellationToken);
        var pairing = PairExistingMovements(parseResult.Rows, existingInWindow);
        var toImport = new List<RawBankTransactionRow>();
        var matched = new List<(RawBankTransactionRow Row, Guid ExistingId)>();
        // Each file row goes to exactly one list, either new or already recorded, keeping the file
        // order. matched pairs the row with the id of the stored movement it consumed.
        for (var i = 0; i < parseResult.Rows.Count; i++)
        {
            if (pairing[i] < 0)
            {
                toImport.Add(parseResult.Rows[i]);
            }
            else
            {
                matched.Add((parseResult.Rows[i], existingInWindow[pairing[i]].Id));
            }
        }

        var duplicates = matched.Count;

        ImportBatch batch;
        // When the same file comes back, the batch row is reused. Only ImportedCount and UpdatedAt
        // change; RowCount, SkippedCount, Status, FileName and CreatedAt keep their first values.
        if (existingBatch is not null)
        {
            // Se reutiliza el lote que ya existía para este archivo, en vez de crear uno nuevo cada vez.
            batch = existingBatch;
            batch.ImportedCount += toImport.Count;
            batch.UpdatedAt = DateTime.UtcNow;
        }
        else
        {
            batch = new ImportBatch
            {
                Id = Guid.NewGuid(),
                BankAccountId = bankAccountId,
                FileName = fileName,
                FileHash = fileHash,
                RowCount = parseResult.Rows.Count,
                ImportedCount = toImport.Count,
                SkippedCount = duplicates,
                Status = ImportBatchStatus.Processing,
            };
            batch.CreatedAt = DateTime.UtcNow;
            db.ImportBatches.Add(batch);
        }

        foreach (var row in toImport)
        {
            // The sign of Amount decides the side. Example: -150.00 becomes Debit 150.00 and
            // Credit 0; +150.00 becomes Credit 150.00 and Debit 0. Zero counts as a credit of 0.
            // Amount keeps its sign.
            var isDebit = row.Amount < 0;
            db.BankTransactions.Add(new BankTransaction
            {
                Id = Guid.NewGuid(),
                BankAccountId = bankAccountId,
                ImportBatchId = batch.Id,
                TransactionDate = row.TransactionDate,
                ValueDate = row.ValueDate,
                Description = row.Description,
                Reference = row.Reference,
                DocumentNumber = row.DocumentNumber,
                Debit = isDebit ? Math.Abs(row.Amount) : 0m,
                Credit = isDebit ? 0m : row.Amount,
                Amount = row.Amount,
                Currency = account.Currency,
                Balance = row.Balance,
                ItfAmount = row.ItfAmount,
                SourceFile = fileName,
                SourceRow = row.SourceRow,
                Status = BankTransactionStatus.Unreconciled,
                CreatedAt = DateTime.UtcNow,
            });
        }

        // The batch and the new movements are written in one SaveChanges. The audit query runs
        // only after this, against the stored movements that were matched.
        await db.SaveChangesAsync(cancellationToken);

        // Solo se arma el detalle de auditoría cuando hubo movimientos que ya estaban en Solvedex.
        var audit = matched.Count > 0 ? await BuildImportAuditAsync(db, account.Currency, matched, cancellationToken) : [];

        // The per-state counts come from the audit list. Items dropped while building that list
        // are missing from these counts but still included in duplicates.
        AuditTrail.Record(
            "Bancos.Importar",
            $"{fileName} → {bank.Name} {account.AccountNumber}: {toImport.Count} movimiento(s) nuevo(s)"
            + (duplicates > 0
                ? $", {duplicates} ya estaban en Solvedex (sin procesar {audit.Count(a => a.State == BankImportAuditState.Untouched)}, " +
                  $"vinculados {audit.Count(a => a.State == BankImportAuditState.Linked)}, parcial {audit.Count(a => a.State == BankImportAuditState.PartiallyLinked)}, " +
                  $"en cola {audit.Count(a => a.State == BankImportAuditState.InCola)}, en FENRINO {audit.Count(a => a.State == BankImportAuditState.Imported)}) y no se duplicaron"
                : string.Empty)
            + (existingBatch is not null ? " · el mismo archivo ya se había importado antes" : string.Empty),
            bankAccountId.ToString());

        var message = existingBatch is not null ? "Este archivo ya se había importado antes. " : string.Empty;
        message += duplicates == 0
            ? $"Importados {toImport.Count} movimientos."
            : toImport.Count == 0
                ? $"Los {duplicates} movimientos del archivo ya estaban en Solvedex (de un PDF o Excel anterior): no se importó nada nuevo. " +
                  "Revisa el detalle en la ventana de auditoría."
                : $"Importados {toImport.Count} movimientos nuevos. Otros {duplicates} ya estaban en Solvedex y no se duplicaron " +
                  "(detalle en la ventana de auditoría).";

        return new ImportStatementResult
        {
            Succeeded = true,
            Message = message,
            Imported = toImport.Count,
            Duplicates = duplicates,
            BankAccountId = bankAccountId,
            ImportBatchId = batch.Id,
            FileName = fileName,
            Currency = account.Currency,
            SameFileImportedBefore = existingBatch is not null,
            AlreadyInSolvedex = audit,
        };
    }

    public sealed record ExistingMovement(DateTime Date, decimal Amount, string? Reference, Guid Id = default);

    /// <summary>
    /// Carga los movimientos ya existentes en la cuenta dentro del rango de fechas del archivo, para
    /// emparejarlos fila a fila con lo que se va a importar.
    /// </summary>
    private static async Task<List<ExistingMovement>> LoadExistingMovementsAsync(
        CompanyDbContext db,
        Guid bankAccountId,
        IReadOnlyList<RawBankTransactionRow> rows,
        CancellationToken cancellationToken)
    {
        // An empty file skips the query, and every row stays unmatched.
        if (rows.Count == 0) return new();

        // The window runs from midnight of the earliest row to midnight after the latest row, end
        // exclusive. Example: rows dated the 3rd through the 17th load stored movements from 00:00
        // on the 3rd to just before 00:00 on the 18th.
        var from = rows.Min(r => r.TransactionDate).Date;
        var to = rows.Max(r => r.TransactionDate).Date.AddDays(1);

        return await db.BankTransactions
            .Where(t => t.BankAccountId == bankAccountId && t.TransactionDate >= from && t.TransactionDate < to)
            .Select(t => new ExistingMovement(t.TransactionDate, t.Amount, t.Reference, t.Id))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Las filas del archivo que NO matchean con ningún movimiento ya existente de la cuenta — los únicos
    /// que se insertan. El emparejamiento se arma desde <see cref="PairExistingMovements"/>.
    /// </summary>
    public static List<RawBankTransactionRow> MatchExistingMovements(IReadOnlyList<RawBankTransactionRow> rows, IReadOnlyList<ExistingMovement> existing)
    {
        var pairing = PairExistingMovements(rows, existing);
        var result = new List<RawBankTransactionRow>();
        for (var i = 0; i < rows.Count; i++)
        {
            if (pairing[i] < 0) result.Add(rows[i]);
        }
        return result;
    }

    /// <summary>
    /// Para cada fila del archivo (en el mismo orden que <paramref name="rows"/>), el índice del
    /// movimiento ya existente en la cuenta con la que coincide, o -1 si no hay ninguno. Cada
    /// movimiento ya existente solo se usa UNA vez.
    ///
    /// Dos pasadas, en este orden: primero se emparejan las filas que traen número de operación con
    /// registros del mismo día y monto que traen el MISMO número; después, las filas restantes reciben
    /// lo que haya quedado disponible del mismo día y monto.
    /// </summary>
    public static int[] PairExistingMovements(IReadOnlyList<RawBankTransactionRow> rows, IReadOnlyList<ExistingMovement> existing)
    {
        // Existing movements are grouped by calendar day and by amount rounded to 2 decimals. Each
        // group keeps its own list of (operation key, index), and entries are removed from that
        // list as they are paired. That removal is what stops one stored movement from matching
        // two file rows.
        var byKey = existing
            .Select((e, index) => (E: e, Index: index))
            .GroupBy(x => (Date: x.E.Date.Date, Amount: Math.Round(x.E.Amount, 2)))
            .ToDictionary(g => g.Key, g => g.Select(x => (Op: OperationKey(x.E.Reference), Index: x.Index)).ToList());

        // The result starts as -1 for every row, meaning "no match". Both passes only overwrite a
        // slot with an index into the existing list.
        var used = new int[rows.Count];
        Array.Fill(used, -1);

        // Primera pasada: solo filas que traen un número de operación reconocible, y solo coincide con un
        // registro existente que TAMBIÉN traiga el MISMÍSIMO número — nunca cruza filas con registros
        // distintos, aunque sean del mismo día y monto.
        for (var i = 0; i < rows.Count; i++)
        {
            // Rows without a usable operation number are left for the second pass. Matching them
            // here could take a stored movement that carries the same number as a later row.
            var op = OperationKey(rows[i].Reference);
            if (op is null) continue;

            if (byKey.TryGetValue((rows[i].TransactionDate.Date, Math.Round(rows[i].Amount, 2)), out var candidates))
            {
                // Only the first candidate with an identical operation key is taken. Two file rows
                // with the same day, amount and operation number pair with two different stored
                // records, in list order.
                var candidateIndex = candidates.FindIndex(c => c.Op == op);
                if (candidateIndex >= 0)
                {
                    used[i] = candidates[candidateIndex].Index;
                    candidates.RemoveAt(candidateIndex);
                }
            }
        }

        // Segunda pasada: las filas que no se emparejaron reciben, del mismo día y monto, preferiblemente
        // un registro SIN número de operación; si la fila tampoco trae número, cualquiera que haya quedado.
        for (var i = 0; i < rows.Count; i++)
        {
            if (used[i] >= 0) continue;

            if (byKey.TryGetValue((rows[i].TransactionDate.Date, Math.Round(rows[i].Amount, 2)), out var candidates) &&
                candidates.Count > 0)
            {
                // A row that still has no partner prefers a stored record without an operation
                // number. This means a numbered row never takes a record whose different number
                // already marks it as another operation.
                var candidateIndex = candidates.FindIndex(c => c.Op is null);
                // The fallback to "any remaining candidate" applies only when the file row has no
                // operation number either. A numbered row whose number matched nothing stays
                // unmatched and gets imported. Example: file row ref "123" and stored ref "456",
                // same day and same amount, give no pair.
                if (candidateIndex < 0 && OperationKey(rows[i].Reference) is null) candidateIndex = 0;

                if (candidateIndex >= 0)
                {
                    used[i] = candidates[candidateIndex].Index;
                    candidates.RemoveAt(candidateIndex);
                }
            }
        }

        return used;
    }

    // Convierte la referencia (número de operación) en una clave comparable: sin espacios alrededor y
    // sin los ceros de relleno del principio ("9" y "0000000009" son el mismo número de operación).
    // null si no queda nada utilizable.
    private static string? OperationKey(string? reference)
    {
        if (string.IsNullOrWhiteSpace(reference)) return null;
        // Example: " 000123 " becomes "123". A reference made only of zeros gives null, the same
        // as an empty one.
        var digits = reference.Trim().TrimStart('0');
        return digits.Length == 0 ? null : digits;
    }

    // Etiqueta legible del estado de un movimiento ya existente.
    private static string SolvedexStatusLabel(BankTransactionStatus status, string? ruleName)
    {
        // Un Vinculado/Conciliado cuya regla es "No identificado" muestra esa leyenda en vez de su estado.
        if ((status == BankTransactionStatus.Linked || status == BankTransactionStatus.Reconciled) && string.Equals(ruleName, "No identificado", StringComparison.Ordinal))
        {
            return "No identificado";
        }

        return status switch
        {
            BankTransactionStatus.Unreconciled => "No vinculado",
            BankTransactionStatus.PendingReconciliation => "Pendiente",
            BankTransactionStatus.Linked => "Vinculado",
            BankTransactionStatus.PartiallyLinked => "Parcial",
            BankTransactionStatus.Reconciled => "Conciliado",
            BankTransactionStatus.QueuedIntegration => "En cola",
            BankTransactionStatus.Processed => "Procesado",
            BankTransactionStatus.ProcessedFailed => "Error",
            _ => status.ToString(),
        };
    }

    /// <summary>
    /// USD gets "US$ " and every other currency gets "S/ ". The number always uses invariant
    /// grouping with two decimals, for example 1,234.50.
    /// </summary>
    private static string Money(string currency, decimal amount) =>
        (string.Equals(currency, "USD", StringComparison.OrdinalIgnoreCase) ? "US$ " : "S/ ")
        + amount.ToString("#,##0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Null counts as empty, and surrounding spaces are ignored before an exact, case-sensitive
    /// comparison.
    /// </summary>
    private static bool SameText(string? a, string? b) =>
        string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.Ordinal);

    private static async Task<List<BankImportAuditItem>> BuildImportAuditAsync(
        CompanyDbContext db,
        string currency,
        IReadOnlyList<(RawBankTransactionRow Row, Guid ExistingId)> repeated,
        CancellationToken cancellationToken)
    {
        var items = new List<BankImportAuditItem>();
        var transactions = new Dictionary<Guid, BankTransaction>();

        // The ids are loaded in blocks of 100 to keep each IN clause bounded. The dictionary
        // removes repeats across blocks.
        foreach (var part in repeated.Select(x => x.ExistingId).Distinct().Chunk(100))
        {
            var ids = part.Distinct().ToList();
            foreach (var t in await db.BankTransactions.Where(t => ids.Contains(t.Id)).ToListAsync(cancellationToken))
            {
                transactions[t.Id] = t;
            }
        }

        // transactions.Keys is captured at this point. Links, direct-expense lines and outbox
        // entries are looked up only for the movements that were actually found.
        var links = (await db.BankReconciliationLinks.AsNoTracking()
            .Where(l => transactions.Keys.Contains(l.BankTransactionId))
            .ToListAsync(cancellationToken))
            .GroupBy(l => l.BankTransactionId)
            .ToDictionary(g => g.Key, g => g.ToList());

        var directLineIds = (await db.BankTransactionDirectExpenseLines.AsNoTracking()
            .Where(l => transactions.Keys.Contains(l.BankTransactionId))
            .Select(l => l.BankTransactionId)
            .ToListAsync(cancellationToken))
            .ToHashSet();

        // Se revisa también lo que ya está en la cola de integración (no cancelado): eso no se reemplaza
        // solo porque se volvió a importar el mismo movimiento, hay que cancelarlo en Cola de Integración primero.
        // La columna "Cola" muestra la entrada activa del movimiento, o si no la tiene la última cancelada.
        var outboxEntries = (await db.IntegrationOutboxes.AsNoTracking()
            .Where(o => transactions.Keys.Contains(o.BankTransactionId))
            .Select(o => new { o.BankTransactionId, o.Status, o.ExternalVou, o.CreatedAt })
            .ToListAsync(cancellationToken))
            .GroupBy(o => o.BankTransactionId)
            .ToDictionary(g => g.Key, g => g.OrderBy(o => o.Status == IntegrationOutboxStatus.Cancelled).ThenByDescending(o => o.CreatedAt).First());
        var outboxIds = outboxEntries.Values.Where(o => o.Status != IntegrationOutboxStatus.Cancelled).Select(o => o.BankTransactionId).ToHashSet();

        var documentIds = links.Values.SelectMany(x => x).Select(x => x.DocumentId).Distinct().ToHashSet();
        var documents = new Dictionary<Guid, string>();
        if (documentIds.Count > 0)
        {
            // The document label is its number. A link whose document is not found falls back to
            // "CxC" for receivables and "CxP" otherwise.
            documents = (await db.AccountsReceivable.AsNoTracking()
                    .Where(d => documentIds.Contains(d.Id))
                    .Select(d => new { d.Id, d.DocumentNumber })
                    .ToListAsync(cancellationToken))
                .Concat(await db.AccountsPayable.AsNoTracking()
                    .Where(d => documentIds.Contains(d.Id))
                    .Select(d => new { d.Id, d.DocumentNumber })
                    .ToListAsync(cancellationToken))
                .ToDictionary(d => d.Id, d => d.DocumentNumber);
        }

        string DocumentLabel(BankReconciliationLink l) =>
            documents.GetValueOrDefault(l.DocumentId, l.TargetType == ReconciliationTargetType.ReceivableDocument ? "CxC" : "CxP");

        // Etiqueta del estado actual de cada movimiento ya existente, derivada ahora en vez de copiada
        // del estado que se guardó al conciliarlo.
        string SolvedexStatus(BankTransactionStatus s, Guid txId)
        {
            // The label is derived from the current row, rule name and queue, not from a stored
            // label. A missing transaction falls back to a placeholder entity carrying the given
            // status.
            var hasRule = transactions.TryGetValue(txId, out var t) && !string.IsNullOrWhiteSpace(t.DirectExpenseRuleName);
            var hasQueue = outboxIds.Contains(txId);
            // A movement counts as final when it is processed, linked, partially linked, has a
            // rule name, or has a non-cancelled outbox entry. Only final movements get the
            // Completado-style labels.
            var isFinal = s is BankTransactionStatus.Processed or BankTransactionStatus.Linked
                              or BankTransactionStatus.PartiallyLinked || hasRule || hasQueue;
            // A final movement reads "Completado / " followed by its own status label.
            return isFinal
                ? "Completado / " + SolvedexStatusLabel(s, t?.DirectExpenseRuleName)
                : SolvedexStatusLabel(s, t?.DirectExpenseRuleName);
        }

        // Only items whose stored movement is found become audit rows. The sort by date and then source row keeps the file
        // order within a day.
        foreach (var item in repeated.Select(x => new
        {
            Row = x.Row,
            Id = x.ExistingId,
            Account = transactions.ContainsKey(x.ExistingId) ? x.ExistingId.ToString() : string.Empty
        }).Where(x => !string.IsNullOrEmpty(x.Account)).OrderBy(x => x.Row.TransactionDate).ThenBy(x => x.Row.SourceRow))
        {
            var tx = transactions[item.Id];
            links.TryGetValue(tx.Id, out var movementLinks);
            outboxEntries.TryGetValue(tx.Id, out var outbox);

            // “En cola” solo si el movimiento tiene una entrada activa en la cola y todavía no se procesó.
            var state = outboxIds.Contains(tx.Id) && tx.Status != BankTransactionStatus.Processed
                ? BankImportAuditState.InCola
                : tx.Status switch
                {
                    BankTransactionStatus.Unreconciled => BankImportAuditState.Untouched,
                    BankTransactionStatus.PendingReconciliation or BankTransactionStatus.PartiallyLinked => BankImportAuditState.PartiallyLinked,
                    BankTransactionStatus.Linked => BankImportAuditState.Linked,
                    _ => BankImportAuditState.Imported,
                };

            items.Add(new BankImportAuditItem
            {
                TransactionDate = item.Row.TransactionDate,
                ExistingTransactionId = tx.Id,
                Description = tx.Description,
                Reference = tx.Reference,
                FileDescription = item.Row.Description,
                FileReference = item.Row.Reference,
                FileDocumentNumber = item.Row.DocumentNumber,
                FileValueDate = item.Row.ValueDate,
                FileBalance = item.Row.Balance,
                FileItfAmount = item.Row.ItfAmount,
                FileSourceRow = item.Row.SourceRow,
                State = state,
                Advice = state switch
                {
                    BankImportAuditState.Untouched => "Ya existía y sigue sin procesar — se verificó contra los datos del archivo.",
                    BankImportAuditState.Linked => "Ya estaba vinculado; no se cambiaron enlaces ni documentos. " +
                        string.Join(", ", (movementLinks ?? []).Select(l => $"{DocumentLabel(l)} ({Money(currency, l.Amount)})")),
                    BankImportAuditState.PartiallyLinked => $"Estaba vinculado parcialmente ({Money(currency, movementLinks?.Sum(l => l.Amount) ?? 0m)}); " +
                        "no se volvió a importar como no vinculado ni cambió su monto existente.",
                    BankImportAuditState.InCola => "Ya estaba en la cola de integración — para cambiar los datos (fecha, monto, etc.) primero " +
                        "cancélalo en Cola de Integración y vuelve a importar, o confronta con Banco para ajustarlo.",
                    _ => "Ya estaba en Solvedex — se quedó tal cual, no se re-verificó contra el archivo. " +
                         "Para cambiarlo hay que borrarlo a mano en Importar Movimientos, y vuelve a importarse " +
                         "la próxima vez que se suba.",
                },
                SolvedexStatusLabel = SolvedexStatus(tx.Status, tx.Id),
                Amount = tx.Amount,
                StateLabel = state switch
                {
                    BankImportAuditState.Untouched => "Sin procesar",
                    BankImportAuditState.Linked => "Vinculado",
                    BankImportAuditState.PartiallyLinked => "Parcial",
                    BankImportAuditState.InCola => "En cola",
                    _ => "En FENRINO",
                },
                LinkSummary = string.Join(", ", (movementLinks ?? []).Select(DocumentLabel).Distinct()),
                LinkedAmount = movementLinks?.Sum(l => l.Amount) ?? 0m,
                OutboxStatusLabel = outbox is null ? null : OutboxStatusLabels.GetValueOrDefault(outbox.Status, outbox.Status.ToString()),
                ExternalVou = outbox?.ExternalVou,
                // Lo mismo que revisa ReplaceExistingMovementsAsync antes de reemplazar.
                CanReplace = IsSafeToReplace(tx, movementLinks is { Count: > 0 },
                    !string.IsNullOrWhiteSpace(tx.DirectExpenseAccountCode) || directLineIds.Contains(tx.Id), outboxIds.Contains(tx.Id)),
                // Los campos que el reemplazo copiaría del archivo (fecha y monto son la clave del emparejamiento).
                FileDataDiffers = !SameText(tx.Description, item.Row.Description) || !SameText(tx.Reference, item.Row.Reference)
                    || !SameText(tx.DocumentNumber, item.Row.DocumentNumber) || tx.ValueDate?.Date != item.Row.ValueDate?.Date
                    || tx.Balance != item.Row.Balance || tx.ItfAmount != item.Row.ItfAmount,
            });
        }
        // The final sort adds the existing id as a tie-breaker, so two items with the same date
        // and row always come out in the same order.
        return items.OrderBy(i => i.TransactionDate).ThenBy(i => i.FileSourceRow).ThenBy(i => i.ExistingTransactionId).ToList();
    }

    /// <summary>
    /// Solo se reemplaza lo que todavía no se tocó: sin procesar o pendiente, sin vínculos, sin regla
    /// y sin una entrada activa en la cola de integración.
    /// </summary>
    private static bool IsSafeToReplace(BankTransaction t, bool hasLinks, bool hasRule, bool hasActiveOutbox)
    {
        // Only Unreconciled or PendingReconciliation movements qualify. Any link, rule or active
        // outbox entry blocks the replace, even when the status qualifies.
        if (t.Status is not (BankTransactionStatus.Unreconciled or BankTransactionStatus.PendingReconciliation)) return false;
        if (hasLinks || hasRule || hasActiveOutbox) return false;
        return true;
    }

    public async Task<ReplaceExistingMovementsResult> ReplaceExistingMovementsAsync(
        Guid bankAccountId,
        Guid? importBatchId,
        string fileName,
        IReadOnlyList<BankImportAuditItem> items,
        CancellationToken cancellationToken = default)
    {
        // An empty request returns an empty result without opening a database.
        if (items.Count == 0) return new ReplaceExistingMovementsResult();

        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        // The batch is reassigned only when it exists and belongs to this account. Otherwise the
        // movement keeps its current batch.
        var batchExists = importBatchId is { } batchId && await db.ImportBatches.AnyAsync(b => b.Id == batchId && b.BankAccountId == bankAccountId, cancellationToken);

        var replaced = 0;
        var skipped = new List<string>();
        // Several audit items can point to the same stored movement. Only the first item per
        // movement is applied.
        var groups = items.GroupBy(i => i.ExistingTransactionId);

        // Each block of 100 is checked and saved on its own. A failure in a later block leaves
        // earlier replacements saved.
        foreach (var byExisting in groups.Select(g => g.First()).Chunk(100))
        {
            var ids = byExisting.Select(i => i.ExistingTransactionId).ToList();
            var rows = await db.BankTransactions.Where(t => ids.Contains(t.Id)).ToListAsync(cancellationToken);
            var hasLinks = (await db.BankReconciliationLinks.Where(l => ids.Contains(l.BankTransactionId)).Select(l => l.BankTransactionId).ToListAsync(cancellationToken)).ToHashSet();
            var hasLines = (await db.BankTransactionDirectExpenseLines.Where(l => ids.Contains(l.BankTransactionId)).Select(l => l.BankTransactionId).ToListAsync(cancellationToken)).ToHashSet();
            var hasOutbox = (await db.IntegrationOutboxes
                .Where(o => ids.Contains(o.BankTransactionId) && o.Status != IntegrationOutboxStatus.Cancelled)
                .Select(o => o.BankTransactionId)
                .ToListAsync(cancellationToken)).ToHashSet();

            foreach (var item in byExisting)
            {
                var label = $"{item.TransactionDate:dd/MM/yyyy} {item.Description}";
                var t = rows.FirstOrDefault(x => x.Id == item.ExistingTransactionId);
                // A movement that was deleted, or that belongs to another account, is reported as
                // skipped instead of failing the whole run.
                if (t is null || t.BankAccountId != bankAccountId) { skipped.Add($"{label}: ya no existe en esta cuenta."); continue; }

                // Here a rule means a direct-expense account code or any direct-expense line. The
                // audit view checks the rule name instead.
                var hasRule = !string.IsNullOrWhiteSpace(t.DirectExpenseAccountCode) || hasLines.Contains(t.Id);
                if (!IsSafeToReplace(t, hasLinks.Contains(t.Id), hasRule, hasOutbox.Contains(t.Id))) { skipped.Add($"{label}: ya no está sin procesar (se vinculó, tiene regla o está en la Cola)."); continue; }

                // Date and amount are never overwritten. They are the pairing key, so only
                // descriptive fields, balance and ITF are refreshed.
                t.Description = item.FileDescription;
                t.Reference = item.FileReference;
                t.DocumentNumber = item.FileDocumentNumber;
                t.ValueDate = item.FileValueDate;
                t.Balance = item.FileBalance;
                t.ItfAmount = item.FileItfAmount;
                t.SourceFile = fileName;
                t.SourceRow = item.FileSourceRow;
                if (batchExists) t.ImportBatchId = importBatchId!.Value;
                // Earlier analysis results are cleared because they were based on the old data.
                t.ClearAnalysis();
                t.UpdatedAt = DateTime.UtcNow;
                replaced++;
            }

            await db.SaveChangesAsync(cancellationToken);
        }

        var account = await db.BankAccounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == bankAccountId, cancellationToken);
        AuditTrail.Record(
            "Bancos.Importar",
            $"{fileName} → cuenta {account?.AccountNumber}: {replaced} movimiento(s) ya existente(s) reemplazado(s) con los datos del archivo"
            + (skipped.Count > 0 ? $", {skipped.Count} omitido(s)" : string.Empty),
            bankAccountId.ToString());
        foreach (var s in skipped) Log.Information("Reemplazar movimientos importados — omitido: {Detalle}", s);

        return new ReplaceExistingMovementsResult { Replaced = replaced, Skipped = skipped };
    }

    /// <summary>
    /// PEN and USD get readable names. Any other code is shown as given, and null reads "otra
    /// moneda".
    /// </summary>
    private static string CurrencyLabel(string? currency) => currency?.ToUpperInvariant() switch
    {
        "PEN" => "soles",
        "USD" => "dólares",
        _ => currency ?? "otra moneda",
    };

    public async Task<IReadOnlyList<BankTransactionDto>> ListTransactionsAsync(Guid bankAccountId, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        // Newest first, with the creation time breaking ties between movements of the same date.
        return await db.BankTransactions
            .Where(t => t.BankAccountId == bankAccountId)
            .OrderByDescending(t => t.TransactionDate)
            .ThenByDescending(t => t.CreatedAt)
            .Select(t => new BankTransactionDto
            {
                Id = t.Id,
                TransactionDate = t.TransactionDate,
                Description = t.Description,
                Reference = t.Reference,
                ManualGlosa = t.ManualGlosa,
                FlujoEfectivoCode = t.FlujoEfectivoCode,
                MedioPagoCode = t.MedioPagoCode,
                ManualExchangeRate = t.ManualExchangeRate,
                Debit = t.Debit,
                Credit = t.Credit,
                Balance = t.Balance,
                ItfAmount = t.ItfAmount,
                SourceFile = t.SourceFile,
                Status = t.Status,
                DirectExpenseRuleName = t.DirectExpenseRuleName,
                AnalyzedAt = t.AnalyzedAt,
                AnalysisSummary = t.AnalysisSummary,
            })
            .ToListAsync(cancellationToken);
    }

    public async Task<BankTransactionDto?> GetByIdAsync(Guid bankTransactionId, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        // Returns null when the id does not exist.
        return await db.BankTransactions
            .Where(t => t.Id == bankTransactionId)
            .Select(t => new BankTransactionDto
            {
                Id = t.Id,
                TransactionDate = t.TransactionDate,
                Description = t.Description,
                Reference = t.Reference,
                ManualGlosa = t.ManualGlosa,
                FlujoEfectivoCode = t.FlujoEfectivoCode,
                MedioPagoCode = t.MedioPagoCode,
                ManualExchangeRate = t.ManualExchangeRate,
                Debit = t.Debit,
                Credit = t.Credit,
                Balance = t.Balance,
                ItfAmount = t.ItfAmount,
                SourceFile = t.SourceFile,
                Status = t.Status,
                DirectExpenseRuleName = t.DirectExpenseRuleName,
                AnalyzedAt = t.AnalyzedAt,
                AnalysisSummary = t.AnalysisSummary,
            })
            .FirstOrDefaultAsync(cancellationToken);
    }

    public async Task<int> SaveAnalysisResultsAsync(IReadOnlyList<BankTransactionAnalysisResult> results, CancellationToken cancellationToken = default)
    {
        if (results.Count == 0) return 0;

        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        // For duplicate ids, the last result in the input wins.
        var byId = results
            .GroupBy(r => r.BankTransactionId)
            .ToDictionary(g => g.Key, g => g.Last());

        var now = DateTime.UtcNow;
        var marked = 0;

        foreach (var ids in byId.Keys.Chunk(100))
        {
            var idList = ids.ToList();
            var transactions = await db.BankTransactions
                .Where(t => idList.Contains(t.Id))
                .ToListAsync(cancellationToken);

            foreach (var t in transactions)
            {
                // Solo se marcan los movimientos que siguen abiertos: sin procesar, pendientes, parciales
                // o con error. Si el estado cambió mientras se analizaba, se omite en silencio.
                if (t.Status is not (BankTransactionStatus.Unreconciled
                    or BankTransactionStatus.PendingReconciliation
                    or BankTransactionStatus.ProcessedFailed
                    or BankTransactionStatus.PartiallyLinked))
                    continue;

                // A result with a DocumentId stores the candidate. A result without one clears
                // only a previous marking, and only on a movement that is still open.
                if (byId[t.Id] is { DocumentId: { } documentId } r)
                {
                    t.AnalyzedAt = now;
                    t.AnalysisDocumentId = documentId;
                    t.AnalysisTargetType = r.TargetType;
                    t.AnalysisAmount = r.Amount;
                    // Se guarda el resumen del análisis, recortado a 250 caracteres.
                    var summary = r.Summary?.Trim();
                    // Blank summaries are stored as null. Longer ones are cut to their first 250
                    // characters.
                    t.AnalysisSummary = string.IsNullOrEmpty(summary) ? null : summary.Length > 250 ? summary[..250] : summary;
                    marked++;
                }
                else if (t.AnalyzedAt is not null)
                {
                    // El análisis ya no tiene candidata: se limpia la marca anterior.
                    t.ClearAnalysis();
                }
            }

            // Se guarda por cada bloque de 100, para no perder todo si el proceso se interrumpe a mitad.
            await db.SaveChangesAsync(cancellationToken);
        }

        return marked;
    }

    public async Task<int> DeleteAllTransactionsAsync(Guid bankAccountId, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var account = await db.BankAccounts.FindAsync([bankAccountId], cancellationToken);

        // Se conservan los lotes cuyos movimientos ya se enviaron todos a la cola; el resto se borra.
        var sentStatuses = Enum.GetValues<IntegrationOutboxStatus>().Where(s => s != IntegrationOutboxStatus.Pending).ToArray();
        var activeOr = (await db.IntegrationOutboxes
            .Where(o => sentStatuses.Contains(o.Status))
            .Select(o => o.BankTransactionId).Distinct()
            .Select(id => new { Id = id, Batch = db.BankTransactions.Where(t => t.Id == id).Select(t => (Guid?)t.ImportBatchId).FirstOrDefault() })
            .ToListAsync(cancellationToken));
        // En FENRINO = TODOS los movimientos del lote ya se enviaron.
        var keep = (await db.BankTransactions
            .Select(t => new { t.Id, t.ImportBatchId })
            .ToListAsync(cancellationToken))
            .GroupBy(x => x.ImportBatchId)
            .Where(g => g.Key != Guid.Empty
                && g.Select(x => x.Id).All(id => activeOr.Any(e => e.Id == id)))
            .SelectMany(g => g.Select(x => x.Id))
            .ToHashSet();
        // Batches referenced by a Pending outbox entry or by any reconciliation link are never
        // deleted, even when they end up empty.
        var usedBatchIds = await db.BankTransactions
            .Where(t => db.IntegrationOutboxes.Any(o => o.BankTransactionId == t.Id && !sentStatuses.Contains(o.Status))
                        || db.BankReconciliationLinks.Any(l => l.BankTransactionId == t.Id))
            .Select(t => t.ImportBatchId).Distinct()
            .ToListAsync(cancellationToken);
        // Only this account's movements are deleted. Direct-expense lines go first in each block
        // of 100 so that no line is left pointing to a deleted movement.
        var removable = await db.BankTransactions.Where(t => t.BankAccountId == bankAccountId && !keep.Contains(t.Id)).Select(t => t.Id).ToListAsync(cancellationToken);
        foreach (var chunk in removable.Chunk(100))
        {
            // ExecuteDeleteAsync runs straight in the database, outside SaveChanges and the change
            // tracker. Each block is committed as it runs.
            await db.BankTransactionDirectExpenseLines.Where(l => chunk.Contains(l.BankTransactionId)).ExecuteDeleteAsync(cancellationToken);
            await db.BankTransactions.Where(t => chunk.Contains(t.Id)).ExecuteDeleteAsync(cancellationToken);
        }

        // Lotes que quedaron sin ningún movimiento y que no están siendo usados por nada se eliminan.
        var emptyBatches = await db.ImportBatches
            .Where(b => b.BankAccountId == bankAccountId && !db.BankTransactions.Any(t => t.ImportBatchId == b.Id) && !usedBatchIds.Contains(b.Id))
            .ToListAsync(cancellationToken);
        // Each removed batch gets its own audit entry after the save, in addition to the summary
        // entry below.
        if (emptyBatches.Count > 0)
        {
            db.ImportBatches.RemoveRange(emptyBatches);
            await db.SaveChangesAsync(cancellationToken);
            foreach (var batch in emptyBatches)
                AuditTrail.Record("Bancos.EliminarImportado", $"Lote vacío eliminado (quedó sin movimientos): {batch.FileName}", batch.Id.ToString());
        }

        AuditTrail.Record("Bancos.EliminarTodo", $"Se eliminaron todos los movimientos importados de la cuenta {account?.AccountNumber} ({account?.Alias})", bankAccountId.ToString());
        // The count is the number of movements selected for deletion, not the number of batches.
        return removable.Count;
    }

    public async Task SetManualGlosaAsync(Guid bankTransactionId, string? glosa, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var transaction = await db.BankTransactions.FindAsync([bankTransactionId], cancellationToken)
                          ?? throw new InvalidOperationException("El movimiento bancario no existe.");
        // A blank annotation is stored as null and any other text is trimmed, so spaces alone
        // never count as an annotation.
        transaction.ManualGlosa = string.IsNullOrWhiteSpace(glosa) ? null : glosa.Trim();
        transaction.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task SetFlujoEfectivoAndMedioPagoAsync(Guid bankTransactionId, string? flujoEfectivoCode, string? medioPagoCode, decimal? manualExchangeRate, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        var transaction = await db.BankTransactions.FindAsync([bankTransactionId], cancellationToken)
                          ?? throw new InvalidOperationException("El movimiento bancario no existe.");

        // Un movimiento ya en la Cola (o ya procesado) se queda con la cabecera contable que le tocó:
        // hay que cancelarlo antes de cambiar estos campos.
        if (transaction.Status is BankTransactionStatus.QueuedIntegration or BankTransactionStatus.Processed)
            throw new InvalidOperationException("Este movimiento ya está en la Cola de Integración (o ya se envió al sistema contable) — cancélalo en Cola de Integración antes de cambiar Flujo Efectivo/Medio de Pago, para que el asiento se vuelva a armar con los cambios.");

        transaction.FlujoEfectivoCode = string.IsNullOrWhiteSpace(flujoEfectivoCode) ? null : flujoEfectivoCode.Trim();
        transaction.MedioPagoCode = string.IsNullOrWhiteSpace(medioPagoCode) ? null : medioPagoCode.Trim();
        // A rate of zero, a negative rate or null clears the manual rate. Only a positive value is
        // stored.
        transaction.ManualExchangeRate = manualExchangeRate is > 0m ? manualExchangeRate : null;
        transaction.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken);
    }

    private static string AccountTypeLabel(BankAccountType type) => type switch
    {
        BankAccountType.Corriente => "Cuenta Corriente",
        BankAccountType.Ahorros => "Ahorros",
        BankAccountType.CTS => "CTS",
        _ => "otro tipo",
    };

    /// <summary>
    /// Display text for every outbox status, including Cancelled.
    /// </summary>
    private static readonly Dictionary<IntegrationOutboxStatus, string> OutboxStatusLabels = new()
    {
        [IntegrationOutboxStatus.NotSynchronized] = "No sincronizado",
        [IntegrationOutboxStatus.Pending] = "Pendiente de envío",
        [IntegrationOutboxStatus.Sent] = "Enviado",
        [IntegrationOutboxStatus.Processing] = "Procesando",
        [IntegrationOutboxStatus.Processed] = "Procesado",
        [IntegrationOutboxStatus.Failed] = "Error",
        [IntegrationOutboxStatus.Rejected] = "Rechazado",
        [IntegrationOutboxStatus.Cancelled] = "Cancelado",
    };
}
