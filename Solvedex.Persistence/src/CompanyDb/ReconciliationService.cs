using System.Diagnostics;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Auditing;
using Solvedex.Application.Reconciliation;
using Solvedex.Domain.Entities;
using Solvedex.Domain.Interfaces;
using Solvedex.Persistence.Routing;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace Solvedex.Persistence.CompanyDb;

public partial class ReconciliationService : IReconciliationService
{
    private readonly ICompanyDbContextFactory _dbFactory;
    private readonly ICompanyContext _companyContext;
    private readonly IBankTransactionsChangeNotifier _changeNotifier;
    private readonly IIntegrationConfigurationService? _integrationService;

    /// <summary>La invalidación de la caché de cobertura ya está enganchada (1 vez por proceso).</summary>
    private static int _cacheSubscribed;

    public ReconciliationService(
        ICompanyDbContextFactory dbFactory,
        ICompanyContext companyContext,
        IBankTransactionsChangeNotifier changeNotifier,
        IIntegrationConfigurationService? integrationService = null)
    {
        _integrationService = integrationService;
        _dbFactory = dbFactory;
        _companyContext = companyContext;
        _changeNotifier = changeNotifier;

        // Engancha la invalidación una sola vez (el servicio se crea muchas veces).
        if (Interlocked.Exchange(ref _cacheSubscribed, 1) == 0)
        {
            // The handler clears coverage for every company, not only the one whose movement
            // changed.
            changeNotifier.Changed += _ => OpenDocumentCaches.ClearCoverage();
        }
    }

    /// <summary>Días de cercanía para el ranqueo «Vincular»: un documento cuyo monto/nombre coincide con el movimiento
    /// pero cuya fecha cae muy lejos (ej. una venta del año pasado con el mismo monto y la misma razón social que
    /// abonó un movimiento de este mes) baja del puesto #1 con tal de caer dentro de esa ventana, si hay algún otro
    /// documento cerca — si no hay ninguno, igual se muestra todo en orden normal.</summary>
    private const int SuggestionNearDays = 7;

    /// <param name="issuedBefore">Fecha exclusiva de emisión: solo devuelve documentos emitidos ANTES de esa fecha —
    /// solo «Vincular» (SuggestForTransactionAsync) la usa, para no traerse el documento del mismo día/semana que el
    /// propio movimiento abonó (que casi siempre es el que el usuario va a ver al abrir el modal). Null = sin corte
    /// (lo que usan el buscador manual y el resto de los llamadores).</param>
    public async Task<IReadOnlyList<OpenDocumentSearchResultDto>> SearchOpenDocumentsAsync(
        string? searchText,
        ReconciliationTargetType? restrictToType = null,
        CancellationToken cancellationToken = default,
        DateTime? issuedBefore = null)
    {
        // Lista de documentos abiertos cacheada por empresa (ver OpenDocumentCaches).
        CompanyDbContext db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        try
        {
            // With no cut-off, the date 9999-01-01 acts as an upper bound that every real issue
            // date falls below. Documents without an issue date are always kept.
            DateTime cut = issuedBefore ?? new DateTime(9999, 1, 1);
            // Without a type filter both receivables and payables are searched.
            var types = restrictToType is { } only
                ? new[] { only }
                : new[] { ReconciliationTargetType.Receivable, ReconciliationTargetType.Payable };
            List<OpenDocumentSearchResultDto> all = new();
            foreach (var type in types)
            {
                all.AddRange((await OpenDocumentCaches.GetDocumentsAsync(db, _companyContext.CompanyId, type, cancellationToken))
                    .Rows.Where(a => !a.IssueDate.HasValue || a.IssueDate.Value < cut));
            }
            // The early return avoids loading the beneficiary rows when there are no documents to
            // filter.
            if (all.Count == 0)
            {
                return all;
            }
        // A blank search means no filter, so the 500 most recently issued documents are returned.
        string? normalized = string.IsNullOrWhiteSpace(searchText) ? null : NormalizeForMatching(searchText.Trim());

            // Una sola consulta de cuentas bancarias de terceros para todos los documentos: un número
            // de cuenta escrito en la búsqueda trae los documentos de su titular.
            IReadOnlyList<(string Digits, string PartyCode)> accountRows =
                await PartyBankAccountMatcher.LoadAsync(db, cancellationToken);
            var partiesByAccount = PartyBankAccountMatcher.PartiesInDescription(searchText, accountRows);

            return all
                .Where(d => normalized is null ||
                            NormalizeForMatching(d.DocumentNumber).Contains(normalized) ||
                            NormalizeForMatching(d.PartyName).Contains(normalized) ||
                            // Aun cuando la razón social no contenga lo que escribió, también se busca por
                            // las cuentas bancarias del tercero.
                            partiesByAccount.Contains(d.PartyCode))
                .OrderByDescending(d => d.IssueDate)
                .Take(500)
                .ToList();
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    public async Task<IReadOnlyDictionary<Guid, string>> GetDocumentCurrencyCodesAsync(
        IReadOnlyCollection<Guid> receivableIds, IReadOnlyCollection<Guid> payableIds, CancellationToken cancellationToken = default)
    {
        var codes = new Dictionary<Guid, string>();
        if (receivableIds.Count == 0 && payableIds.Count == 0)
        {
            return codes;
        }

        CompanyDbContext db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        try
        {
            if (receivableIds.Count > 0)
            {
                List<Guid> arIds = receivableIds as List<Guid> ?? receivableIds.ToList();
                List<AccountReceivable> receivables = (await db.AccountsReceivable.Where(a => arIds.Contains(a.Id))
                    .ToListAsync(cancellationToken)).ToList();
                foreach (AccountReceivable r in receivables)
                {
                    // If an id is in both lists, the payable's currency overwrites this entry.
                    codes[r.Id] = r.CurrencyCode;
                }
            }

            if (payableIds.Count > 0)
            {
                List<Guid> apIds = payableIds as List<Guid> ?? payableIds.ToList();
                List<AccountPayable> payables = (await db.AccountsPayable.Where(a => apIds.Contains(a.Id))
                    .ToListAsync(cancellationToken)).ToList();
                foreach (AccountPayable p in payables)
                {
                    codes[p.Id] = p.CurrencyCode;
                }
            }
        }
        finally
        {
            await db.DisposeAsync();
        }

        return codes;
    }

    public async Task<IReadOnlyList<OpenDocumentSearchResultDto>> SearchOpenDocumentsRankedAsync(
        ReconciliationTargetType targetType, decimal amount, string? bankDescription, int max = 500, CancellationToken cancellationToken = default, DateTime? issuedBefore = null)
    {
        var watch = Stopwatch.StartNew();
        CompanyDbContext db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        try
        {
            // Solo se consideran documentos emitidos antes del corte (sin corte si no se indica).
            DateTime cut = issuedBefore ?? new DateTime(9999, 1, 1);
            List<OpenDocumentSearchResultDto> allDocuments = (await OpenDocumentCaches
                .GetDocumentsAsync(db, _companyContext.CompanyId, targetType, cancellationToken))
                .Rows
                .Where(a => !a.IssueDate.HasValue || a.IssueDate.Value < cut)
                .ToList();
            if (allDocuments.Count == 0)
            {
                return allDocuments;
            }

            // Monto ya vinculado por documento — una sola consulta agrupada y cacheada.
            Dictionary<Guid, decimal> linkedByDoc = (await OpenDocumentCaches
                .GetCoverageAsync(db, _companyContext.CompanyId, targetType, cancellationToken))
                .ToDictionary(x => x.Key.DocumentId, x => x.Value);

            // Terceros nombrados en la descripción a través de los beneficiarios de sus cuentas bancarias.
            string description = bankDescription ?? string.Empty;
            string normalizedDescription = NormalizeForMatching(description);
            IReadOnlyList<(string Digits, string PartyCode)> beneficiaryRows =
                string.IsNullOrWhiteSpace(description) ? [] : await PartyBankAccountMatcher.LoadAsync(db, cancellationToken);
            HashSet<string> accountParties = string.IsNullOrWhiteSpace(description)
                ? new HashSet<string>() : PartyBankAccountMatcher.PartiesInDescription(description, beneficiaryRows);
            HashSet<string> descriptionWords = TokenizeMeaningfulWords(description);
            decimal target = Math.Abs(amount);

            List<OpenDocumentSearchResultDto> results = allDocuments
                .Select(d =>
                {
                    linkedByDoc.TryGetValue(d.DocumentId, out decimal linked);
                    // This is the remaining open amount. For example, a balance of -1,200 with 200
                    // linked gives 1,000.
                    decimal balance = Math.Abs(d.Balance) - linked;

                    // Señales de "es ESTE el documento": código del tercero (RUC/DNI) en la descripción, o su razón
                    // social (palabras en común — una sola palabra no basta, una razón social compartiría "los" con
                    // mucho cliente).
                    string partyCode = (d.PartyCode ?? string.Empty).Trim();
                    // A code of fewer than 8 characters counts only through a beneficiary-account
                    // match. This stops short codes from matching fragments of text by chance.
                    bool partyMentions = (partyCode.Length >= 8 && normalizedDescription.Contains(partyCode, StringComparison.Ordinal)) ||
                                         (partyCode.Length > 0 && accountParties.Contains(partyCode));
                    int partyWordHits = descriptionWords.Count == 0 ? 0 : CountNameOverlap(TokenizeMeaningfulWords(d.PartyName ?? string.Empty), descriptionWords);
                    // The identity strength is 2 for a code or account match, or for two or more
                    // shared name words. One shared word gives 1, and none gives 0.
                    int identity = partyMentions || partyWordHits >= 2 ? 2 : partyWordHits == 1 ? 1 : 0;

                    // Exacto = diferencia menor a medio céntimo.
                    decimal delta = Math.Abs(balance - target);
                    // For example, a balance of 1,000.004 against a target of 1,000.00 counts as
                    // exact.
                    bool exact = delta < 0.005m;

                    // Entre dos exactos gana el que delata su identidad (código/nombre del mismo tercero).
                    // Esto solo ORDENA las sugerencias, no vincula.
                    int rank = exact
                        ? (identity > 0 ? 0 : 1)
                        : 2;
                    // This is the relative gap, with a bonus of 0.15 for each identity level. For
                    // example, a gap of 50 on 1,000 with identity 2 scores 0.05 - 0.30 = -0.25.
                    // When the target is zero, the gap is used in absolute terms.
                    decimal score = (target > 0 ? delta / target : delta) - 0.15m * identity;
                    return (dto: d, linked, balance, rank, score, delta);
                })
                // Documentos ya cubiertos (saldo restante ínfimo) no son sugerencia.
                .Where(x => x.balance > 0.004m)
                // Jerarquía de tres niveles: exacto con identidad propia > exacto > cercano; luego por puntaje y diferencia.
                .OrderBy(x => x.rank)
                .ThenBy(x => x.score)
                .ThenBy(x => x.delta)
                .Take(max)
                .Select(x => OpenDocumentCaches.Copy(x.dto, x.linked)) // copia: el caché no se modifica
                .ToList();

            Log.Information("Vincular: {Count} de {Total} pendientes ({Type}) ordenados por monto {Amount} y descripción en {Ms} ms",
                results.Count, allDocuments.Count, targetType, target, watch.ElapsedMilliseconds);
            return results;
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    public async Task<IReadOnlyDictionary<Guid, decimal>> GetLinkedAmountsByDocumentAsync(ReconciliationTargetType targetType, CancellationToken cancellationToken = default)
    {
        CompanyDbContext db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        try
        {
            // La misma cobertura de vínculos que usan el modal y el «Pendiente por vincular» de la Lista.
            var amounts = await PendingLinkCoverage.SumAsync(db, targetType, null, null, cancellationToken);
            return amounts.ToDictionary(x => x.Key.DocumentId, x => x.Value);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    public async Task CreateLinkAsync(CreateReconciliationLinkRequest request, CancellationToken cancellationToken = default)
    {
        // Zero and negative amounts are rejected here, before any database work. This keeps the
        // later balance arithmetic from running in the opposite direction.
        if (request.Amount <= 0)
        {
            throw new ArgumentException("El monto a vincular debe ser mayor a cero.");
        }

        CompanyDbContext db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
        try
        {
            BankTransaction transaction = await db.BankTransactions.FindAsync([request.BankTransactionId], cancellationToken)
                ?? throw new InvalidOperationException("El movimiento bancario no existe.");

            // Sin cuenta contable asignada en Configuración de Cuentas, PreviewMovementEntryAsync no genera
            // ninguna línea del lado de Disponible: el asiento completo queda INCOMPLETO (descuadre solo con la
            // contrapartida) hasta CreateEntryAsync al confirmar en el modal.
            BankAccount? bankAccount = await db.BankAccounts.FindAsync([transaction.BankAccountId], cancellationToken);
            // A missing account and an account without a chart code are rejected in the same way.
            if (bankAccount is null || string.IsNullOrWhiteSpace(bankAccount.ChartAccountCode))
            {
                throw new InvalidOperationException(
                    "Esta cuenta bancaria no tiene \"Cuenta contable\" asignada (Bancos → Configuración de Cuentas) — asígnala antes de vincular.");
            }

            // Movements that are already queued or processed are final for linking. Adding a link
            // afterwards would change an entry that has already left this system.
            if (transaction.Status == BankTransactionStatus.SentToIntegration || transaction.Status == BankTransactionStatus.Processed)
            {
                throw new InvalidOperationException(
                    "Este movimiento ya está en la Cola de Integración (o ya se envió al sistema contable) — no se puede volver a vincular.");
            }

            // Si FENRINO ya cerró el período, debe verse ANTES de montar el asiento.
            await EnsureFenrinoPeriodAsync(transaction, cancellationToken);

            // A direct-expense code blocks linking unless the movement is marked as unidentified.
            // In that case the unidentified assignment is removed so the document link can take
            // its place.
            if (!string.IsNullOrWhiteSpace(transaction.DirectExpenseAccountCode) && IsUnidentified(transaction))
            {
                RemoveUnidentified(transaction);
            }
            else if (!string.IsNullOrWhiteSpace(transaction.DirectExpenseAccountCode))
            {
                throw new InvalidOperationException(
                    "Este movimiento ya tiene un Gasto Directo asignado (pestaña Gasto Directo) — quítalo primero si quieres vincularlo a un documento en su lugar.");
            }

            decimal documentBalance;
            string documentCurrency;
            string documentLabel;
            if (request.TargetType == ReconciliationTargetType.AccountReceivable)
            {
                AccountReceivable document = await db.AccountsReceivable.FindAsync([request.DocumentId], cancellationToken)
                    ?? throw new InvalidOperationException("El documento de Cuentas por Cobrar no existe.");
                documentBalance = document.Balance;
                documentCurrency = document.CurrencyCode;
                documentLabel = $"CxC {document.DocumentTypeCode} {document.DocumentNumber} {document.CustomerName}";
            }
            else
            {
                AccountPayable document = await db.AccountsPayable.FindAsync([request.DocumentId], cancellationToken)
                    ?? throw new InvalidOperationException("El documento de Cuentas por Pagar no existe.");
                documentBalance = document.Balance;
                documentCurrency = document.CurrencyCode;
                documentLabel = $"CxP {document.DocumentTypeCode} {document.DocumentNumber} {document.SupplierName}";
            }

            bool currencyDiffers = DocumentCurrency.Differs(documentCurrency, transaction.Currency);
            decimal? exchangeRate = null;
            if (currencyDiffers)
            {
                // El T.C. indicado en el modal prevalece sobre el guardado en el movimiento.
                exchangeRate = request.ExchangeRate is > 0 ? request.ExchangeRate : transaction.ManualExchangeRate;
                if (exchangeRate is null or <= 0)
                {
                    throw new InvalidOperationException(
                        "Este documento está en otra moneda que la cuenta bancaria: indica el tipo de cambio para convertir el monto.");
                }
            }

            bool dollar = DocumentCurrency.IsDollar(documentCurrency);
            string docSymbol = currencyDiffers ? DocumentCurrency.Symbol(dollar) + " " : string.Empty;

            // Cuánto queda efectivamente por vincular en el documento: su saldo menos lo ya vinculado en OTROS
            // vínculos — NO el saldo entero, o este documento quedaría "pagado" aunque falte vincular lo que
            // traigan otros movimientos (p. ej. un saldo de 30.908 tiene ya vinculado 19.866,58 en otro vínculo:
            // aún quedan 11.041,42 por vincular).
            decimal consideredSoFar = await PendingLinkCoverage.ForDocumentAsync(db, request.TargetType, request.DocumentId, null, cancellationToken);
            // The balance is taken as an absolute value because its sign depends on the document
            // side. What has already been linked is then subtracted from that magnitude. A balance
            // of -30,908.00 with 19,866.58 covered leaves 11,041.42 to link.
            decimal documentRemaining = Math.Abs(documentBalance) - consideredSoFar;

            // Cobra POSITIVO / paga NEGATIVO — ver LinkDeductionMath.
            decimal adjustment = request.Deductions.Sum(d => LinkDeductionMath.Signed(request.TargetType, d.IsCredit, d.Amount));

            // Cada deducción debe traer cuenta, monto positivo y, si incluye IGV, una tasa válida.
            foreach (DeductionRequestDto ded in request.Deductions)
            {
                if (string.IsNullOrWhiteSpace(ded.AccountCode))
                {
                    throw new InvalidOperationException("Cada deducción necesita una cuenta contable.");
                }
                if (ded.Amount <= 0)
                {
                    throw new InvalidOperationException("El monto de cada deducción debe ser mayor a 0.");
                }
                // The tax rate is required only when tax is included. It is stored as null
                // otherwise, even if a rate was sent.
                if (ded.IncludesIgv && ded.IgvRate is null or <= 0)
                {
                    throw new InvalidOperationException(
                        "La deducción \"" + (ded.Description ?? ded.AccountCode) + "\" marca IGV incluido pero no tiene una tasa de IGV válida.");
                }
            }

            // Convierte el monto del vínculo más los ajustes (moneda del movimiento) a moneda del documento para
            // comparar con lo que le queda por vincular.
            decimal totalNeededInDocCurrency = request.Amount + adjustment;
            decimal consideredInDocCurrency = DocumentCurrency.ToDocument(totalNeededInDocCurrency, documentCurrency, transaction.Currency, exchangeRate);

            // Con moneda distinta se tolera un céntimo por el redondeo del tipo de cambio.
            decimal effectiveToleranceDocCurrency = currencyDiffers ? 0.01m : 0m;
            // When the currencies match, the tolerance is zero, so any excess at all is rejected.
            // When they differ, up to 0.01 of rounding is allowed. For example, 500.00 USD at
            // 3.7512 is checked against the remainder plus one cent.
            if (consideredInDocCurrency > documentRemaining + effectiveToleranceDocCurrency)
            {
                throw new InvalidOperationException(
                    $"Solo quedan {docSymbol}{documentRemaining:N2} disponibles para vincular en este documento " +
                    $"(Saldo {docSymbol}{documentBalance:N2}, ya vinculado {docSymbol}{consideredSoFar:N2})" +
                    (currencyDiffers ? $"; con el T.C. {exchangeRate:0.000####} este vínculo cubre {docSymbol}{consideredInDocCurrency:N2}" : string.Empty) +
                    ". Si el banco trae más, usa «Agregar línea» para registrar el excedente" +
                    (currencyDiffers ? " o ajusta el tipo de cambio." : "."));
            }

            // Recién ACÁ (ya pasó el guard del documento) se persiste el T.C. elegido en el modal de vincular.
            if (currencyDiffers && request.ExchangeRate is > 0)
            {
                transaction.ManualExchangeRate = request.ExchangeRate;
            }

            var existingLinksTotal = await db.BankReconciliationLinks
                .Where(l => l.BankTransactionId == request.BankTransactionId)
                .SumAsync(l => l.Amount, cancellationToken);

            // Only one of Debit or Credit is expected to be non-zero. The movement size is
            // whichever is set, taken as an absolute value, so outflows and inflows compare the
            // same way against positive link amounts. For example, Debit 0 and Credit -1,250.00
            // give 1,250.00.
            decimal transactionAmount = Math.Abs(transaction.Debit != 0 ? transaction.Debit : transaction.Credit);
            // This total counts only link amounts, not deductions. A movement of 1,250.00 that
            // already has 800.00 linked leaves 450.00, so a new link of up to 450.00 passes the
            // next check.
            decimal remaining = transactionAmount - existingLinksTotal;
            // A movement that is already fully linked gets its own message, separate from the one
            // for an oversized request.
            if (remaining <= 0)
            {
                throw new InvalidOperationException(
                    $"Este movimiento ya está vinculado por el monto completo ({transactionAmount:N2}) — no se puede vincular otro documento.");
            }

            if (request.Amount > remaining)
            {
                throw new InvalidOperationException(
                    $"Solo quedan {remaining:N2} disponibles para vincular en este movimiento " +
                    $"(Monto {transactionAmount:N2}, ya vinculado {existingLinksTotal:N2}).");
            }

            var link = new BankReconciliationLink
            {
                Id = Guid.NewGuid(),
                BankTransactionId = request.BankTransactionId,
                TargetType = request.TargetType,
                DocumentId = request.DocumentId,
                Amount = request.Amount,
                Notes = request.Notes,
                CreatedAt = DateTime.UtcNow,
            };
            foreach (DeductionRequestDto ded in request.Deductions)
            {
                link.Deductions.Add(new BankReconciliationLinkDeduction
                {
                    Id = Guid.NewGuid(),
                    AccountCode = ded.AccountCode,
                    Description = ded.Description,
                    Amount = ded.Amount,
                    IncludesIgv = ded.IncludesIgv,
                    IgvRate = ded.IncludesIgv ? ded.IgvRate : null,
                    IsCredit = ded.IsCredit,
                });
            }

            db.BankReconciliationLinks.Add(link);
            // The link is saved first so that RecomputeTransactionStatusAsync can see it when it
            // reads the movement's links. The status change is then persisted by the second
            // SaveChangesAsync.
            await db.SaveChangesAsync(cancellationToken);
            await RecomputeTransactionStatusAsync(db, request.BankTransactionId, cancellationToken);
            await db.SaveChangesAsync(cancellationToken);
            // The notification comes after both saves, and it also clears the shared coverage
            // cache through the handler attached in the constructor. If it ran earlier, readers
            // could rebuild the cache without the new link.
            _changeNotifier.NotifyChanged(request.BankTransactionId);
            AuditTrail.Record("Bancos.Vincular", $"{transaction.TransactionDate:dd/MM/yyyy} {transaction.Description} → {documentLabel} por {request.Amount:N2}" + (request.Deductions.Count > 0 ? $" (con {request.Deductions.Count} ajuste/s)" : string.Empty), request.BankTransactionId.ToString());
        }
        finally
        {
            await db.DisposeAsync();
        }
    }
}
