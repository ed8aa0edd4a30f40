using System.Text.Json;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Accounting;
using Solvedex.Application.Banking;
using Solvedex.Application.Reconciliation;
using Solvedex.Domain.Entities;
using Solvedex.Domain.Interfaces;
using Solvedex.Persistence.Banking;
using Solvedex.Persistence.Routing;
using Serilog;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.CompanyDb;

public partial class JournalPreparationService : IJournalPreparationService
{
    /// <summary>
    /// Tipo de documento que se graba en la línea de banco del asiento FENRINO
    /// (y en las líneas que llegan sin documento). El número de operación del
    /// banco va en el número de documento.
    /// </summary>
    public const string BankDocumentTypeCode = "13";

    /// <summary>
    /// Códigos de catálogo FENRINO por defecto para el asiento de banco
    /// (Medio de Pago y Flujo Efectivo de ingreso / egreso).
    /// </summary>
    public const string DefaultMedioPago = "001";
    public const string DefaultFlujoIngreso = "O101";
    public const string DefaultFlujoEgreso = "O110";

    /// <summary>Sentinel "sin valor": omite el campo (Flujo Efectivo / Medio de Pago)
    /// en la línea de banco del asiento en vez de usar un predeterminado.</summary>
    public const string ExplicitEmptyCode = "-";

    /// <summary>Effective Flujo Efectivo: el código escrito manda (<see cref="ExplicitEmptyCode"/>
    /// "-" = sin valor); si está vacío, el predeterminado según la dirección del movimiento.</summary>
    public static string? EffectiveFlujoEfectivo(string? own, bool isIngreso)
    {
        // "-" is recognised even with surrounding spaces. Any other non-blank value is returned
        // untrimmed. Null, empty or whitespace-only input takes the default for the given
        // direction.
        if (own?.Trim() == ExplicitEmptyCode) return null;
        return string.IsNullOrWhiteSpace(own) ? FlujoEfectivoPorDefecto(isIngreso) : own!;
    }

    /// <summary>Effective Medio de Pago: el escrito manda (<see cref="ExplicitEmptyCode"/>
    /// "-" = sin valor); si está vacío, el predeterminado.</summary>
    public static string? EffectiveMedioPago(string? own)
    {
        // Same rule as Flujo Efectivo: "-" means no value and blank means the default. Medio de
        // Pago has no direction-specific default.
        if (own?.Trim() == ExplicitEmptyCode) return null;
        return string.IsNullOrWhiteSpace(own) ? MedioPagoPorDefecto() : own!;
    }

    // Los predeterminados vienen de CatalogDefaults (Application).
    public static string FlujoEfectivoPorDefecto(bool isIngreso) =>
        CatalogDefaults.FlujoEfectivoOr(null, isIngreso);

    public static string MedioPagoPorDefecto() =>
        CatalogDefaults.MedioPagoOr(null);

    private readonly ICompanyDbContextFactory _dbFactory;
    private readonly ICompanyContext _companyContext;
    private readonly IAccountingRuleService _accountingRuleService;
    private readonly IBankTransactionsChangeNotifier _changeNotifier;
    private readonly IIntegrationConfigurationService _integrationService;
    private readonly IDniLookupService _sunatService;

    public JournalPreparationService(
        ICompanyDbContextFactory dbFactory,
        ICompanyContext companyContext,
        IAccountingRuleService accountingRuleService,
        IBankTransactionsChangeNotifier changeNotifier,
        IIntegrationConfigurationService integrationService,
        IDniLookupService sunatService)
    {
        _integrationService = integrationService;
        _sunatService = sunatService;
        _dbFactory = dbFactory;
        _companyContext = companyContext;
        _accountingRuleService = accountingRuleService;
        _changeNotifier = changeNotifier;
    }

    public async Task<PrepareJournalResult> PrepareAsync(Guid bankTransactionId, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        var transaction = await db.BankTransactions.FindAsync([bankTransactionId], cancellationToken);

        if (transaction is null)
            return new PrepareJournalResult { Succeeded = false, ErrorMessage = "El movimiento bancario no existe." };
        // Un movimiento ya enviado no se vuelve a preparar.
        if (transaction.Status == BankTransactionStatus.Processed)
            return new PrepareJournalResult { Succeeded = false, ErrorMessage = "Este movimiento ya se envió a FENRINO — no se puede volver a preparar." };

        // La fecha del movimiento debe caer en un periodo abierto de FENRINO.
        var periodError = await FenrinoPeriodGuard.CheckConfiguredAsync(
            _integrationService, [transaction.TransactionDate], cancellationToken);
        if (periodError is not null)
            return new PrepareJournalResult { Succeeded = false, ErrorMessage = periodError };

        var effectiveGlosa = EffectiveGlosaFor(transaction);

        var idempotencyKey = $"bank-tx-{bankTransactionId}";
        // Un asiento anterior fallido se re-arma sin más; cualquier otro bloquea
        // si el movimiento ya está preparado/enviado o si el asiento se está enviando.
        var existing = await db.IntegrationOutboxes
            .FirstOrDefaultAsync(o => o.IdempotencyKey == idempotencyKey, cancellationToken);

        // The idempotency key depends only on the movement id, so each movement has at most one
        // outbox row. A Failed or PermanentlyFailed row skips these checks and is re-armed below.
        // Any other status blocks when the movement is prepared or processed, or while the row is
        // Sending. In every other case the row is rebuilt, and the log below records that.
        if (existing is not null
            && existing.Status is not (IntegrationOutboxStatus.Failed or IntegrationOutboxStatus.PermanentlyFailed))
        {
            if (transaction.Status == BankTransactionStatus.PreparedForJournal
                || transaction.Status == BankTransactionStatus.Processed)
                return new PrepareJournalResult
                {
                    Succeeded = false,
                    ErrorMessage = "Este movimiento ya tiene una operación preparada o enviada — revisa la cola de integración."
                };

            if (existing.Status == IntegrationOutboxStatus.Sending)
                return new PrepareJournalResult
                {
                    Succeeded = false,
                    ErrorMessage = "Este movimiento se está enviando a FENRINO en este momento: espera y revisa la Cola de Integración."
                };

            Log.Information(
                "Preparar: el movimiento {TransactionId} tenía un asiento anterior en estado {Status} (comprobante {Vou}) y ya no está en cola: se arma de nuevo",
                bankTransactionId, existing.Status, existing.ExternalVou);
        }

        var bankAccount = await db.BankAccounts.FindAsync([transaction.BankAccountId], cancellationToken);

        // An account with no chart account code is refused before any line is built, because the
        // bank line needs that account.
        if (bankAccount is null || string.IsNullOrWhiteSpace(bankAccount.ChartAccountCode))
            return new PrepareJournalResult
            {
                Succeeded = false,
                ErrorMessage = "La cuenta bancaria de este movimiento no tiene una cuenta contable asignada (Bancos → Configuración de Cuentas)."
            };

        // A build failure returns its message without saving anything, so the movement's status
        // and any existing outbox row stay as they were.
        var (built, error, journalLines) = await BuildJournalLinesAsync(
            db, transaction, bankAccount, effectiveGlosa, cancellationToken);
        if (!built)
            return new PrepareJournalResult { Succeeded = false, ErrorMessage = error };

        var outbox = new IntegrationOutbox
        {
            Id = Guid.NewGuid(),
            BankTransactionId = bankTransactionId,
            Status = IntegrationOutboxStatus.Draft,
            LinesJson = JsonSerializer.Serialize(journalLines),
            // La descripción se recorta a 250 caracteres.
            Description = transaction.Description.Length > 250
                ? transaction.Description[..250]
                : transaction.Description,
            IdempotencyKey = idempotencyKey,
            CreatedAt = DateTime.UtcNow
        };

        // Re-preparing reuses the existing row and keeps its Id and idempotency key. A second Add
        // would create another row with the same key. Every send-related field is cleared, so the
        // old voucher, timestamps and group key do not carry over into the new draft.
        if (existing is not null)
        {
            // Re-preparar: se re-arma el mismo asiento (mismo Id) con las líneas nuevas.
            existing.Status = IntegrationOutboxStatus.Draft;
            existing.LinesJson = outbox.LinesJson;
            existing.Description = outbox.Description;
            existing.ErrorMessage = null;
            existing.ExternalVou = null;
            existing.SentAt = null;
            existing.ProcessedAt = null;
            existing.GroupKey = null;
            existing.UpdatedAt = DateTime.UtcNow;

            // The movement is marked prepared in the same SaveChanges as the outbox row, so the
            // two are saved together. The notification is sent only after a successful save.
            transaction.Status = BankTransactionStatus.PreparedForJournal;
            transaction.UpdatedAt = DateTime.UtcNow;

            await db.SaveChangesAsync(cancellationToken);
            _changeNotifier.NotifyChanged(bankTransactionId);

            return new PrepareJournalResult { Succeeded = true, OutboxId = existing.Id };
        }

        db.IntegrationOutboxes.Add(outbox);

        transaction.Status = BankTransactionStatus.PreparedForJournal;
        transaction.UpdatedAt = DateTime.UtcNow;

        await db.SaveChangesAsync(cancellationToken);
        _changeNotifier.NotifyChanged(bankTransactionId);
        // The audit entry shows the credit amount when there is one, and otherwise the debit.
        const string auditTab = "Integracion.PrepararAsiento";
        Application.Auditing.AuditTrail.Record(auditTab, $"{transaction.TransactionDate:dd/MM/yyyy} {transaction.Description} · {(transaction.Credit > 0 ? transaction.Credit : transaction.Debit):N2}", bankTransactionId.ToString());

        return new PrepareJournalResult { Succeeded = true, OutboxId = outbox.Id };
    }

    /// <summary>
    /// Vista previa de las líneas que <see cref="PrepareAsync"/> generaría, sin guardar nada.
    /// </summary>
    public Task<JournalPreviewResult> PreviewAsync(
        Guid bankTransactionId, CancellationToken cancellationToken = default)
        => PreviewCoreAsync(bankTransactionId, null, cancellationToken);

    public Task<JournalPreviewResult> PreviewWithLinksAsync(
        Guid bankTransactionId, IReadOnlyList<CreateReconciliationLinkRequest> proposedLinks,
        CancellationToken cancellationToken = default)
        => PreviewWithLinksAsync(bankTransactionId, proposedLinks, null, cancellationToken);

    /// <summary>
    /// Vista previa de las líneas que <see cref="PrepareAsync"/> generaría, calculada
    /// además con los vínculos de conciliación propuestos (y sus deducciones) — sin
    /// guardar ninguno.
    /// </summary>
    public Task<JournalPreviewResult> PreviewWithLinksAsync(
        Guid bankTransactionId, IReadOnlyList<CreateReconciliationLinkRequest> proposedLinks,
        JournalPreviewOverrides? overrides,
        CancellationToken cancellationToken = default)
    {
        // Links for other movements and zero-amount links are dropped. Deductions without an
        // account or with an amount that is not positive are dropped too. The objects get fresh
        // ids and are never added to a context.
        var extra = proposedLinks
            .Where(p => p.BankTransactionId == bankTransactionId && p.Amount != 0m)
            .Select(p =>
            {
                var link = new BankReconciliationLink
                {
                    Id = Guid.NewGuid(),
                    BankTransactionId = p.BankTransactionId,
                    TargetType = p.TargetType,
                    DocumentId = p.DocumentId,
                    Amount = p.Amount,
                    Notes = p.Notes,
                    CreatedAt = DateTime.UtcNow
                };
                foreach (var d in p.Deductions.Where(d => !string.IsNullOrWhiteSpace(d.AccountCode) && d.Amount > 0m))
                    link.Deductions.Add(new BankReconciliationLinkDeduction
                    {
                        Id = Guid.NewGuid(),
                        BankReconciliationLinkId = link.Id,
                        AccountCode = d.AccountCode.Trim(),
                        Description = d.Description,
                        Amount = d.Amount,
                        IncludesIgv = d.IncludesIgv,
                        IgvRate = d.IncludesIgv ? d.IgvRate : null,
                        IsCredit = d.IsCredit
                    });
                return link;
            })
            .ToList();
        return PreviewCoreAsync(bankTransactionId, extra, cancellationToken, overrides);
    }

    private async Task<JournalPreviewResult> PreviewCoreAsync(
        Guid bankTransactionId, List<BankReconciliationLink>? extraLinks,
        CancellationToken cancellationToken, JournalPreviewOverrides? overrides = null)
    {
        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        var transaction = await db.BankTransactions.FindAsync([bankTransactionId], cancellationToken);

        if (transaction is null)
            return new JournalPreviewResult { Succeeded = false, ErrorMessage = "El movimiento bancario no existe." };

        // Los overrides de la pantalla solo valen para la vista previa: no se guardan.
        // Con un monto parcial se reemplaza el importe del movimiento.
        if (overrides?.PartialBankAmount is { } partial && partial > 0m)
        {
            if (transaction.Credit > 0m) transaction.Credit = partial;
            else transaction.Debit = partial;
        }
        // A partial amount given alone keeps the movement's own codes and manual rate.
        if (overrides is not null && (overrides.PartialBankAmount is not > 0m
            || overrides is not { FlujoEfectivoCode: null, MedioPagoCode: null, ManualExchangeRate: null }))
        {
            // Blank override codes become null, so the effective-code rules treat them as empty
            // and fall back to the defaults. "-" is kept as written and still means "no value".
            transaction.FlujoEfectivoCode = string.IsNullOrWhiteSpace(overrides.FlujoEfectivoCode) ? null : overrides.FlujoEfectivoCode.Trim();
            transaction.MedioPagoCode = string.IsNullOrWhiteSpace(overrides.MedioPagoCode) ? null : overrides.MedioPagoCode.Trim();
            transaction.ManualExchangeRate = overrides.ManualExchangeRate; // como ingresado (null = sin TC manual)
        }

        var effectiveGlosa = EffectiveGlosaFor(transaction);

        var bankAccount = await db.BankAccounts.FindAsync([transaction.BankAccountId], cancellationToken);
        if (bankAccount is null || string.IsNullOrWhiteSpace(bankAccount.ChartAccountCode))
            return new JournalPreviewResult
            {
                Succeeded = false,
                ErrorMessage = "La cuenta bancaria de este movimiento no tiene una cuenta contable asignada (Bancos → Configuración de Cuentas)."
            };

        var (built, error, journalLines) = await BuildJournalLinesAsync(
            db, transaction, bankAccount, effectiveGlosa, cancellationToken, extraLinks);
        if (!built)
            return new JournalPreviewResult { Succeeded = false, ErrorMessage = error };

        var lines = journalLines
            .Select(l => new JournalPreviewLineDto
            {
                AccountCode = l.AccountCode,
                Debit = l.Debit,
                Credit = l.Credit,
                Glosa = l.Glosa,
                PartyCode = l.PartyCode,
                DocumentNumber = l.DocumentNumber,
                DocumentTypeCode = l.DocumentTypeCode,
                ExchangeRate = l.ExchangeRate,
                Currency = l.Currency,
                Origen = l.MovementTypeCode,
                FlujoEfectivoCode = l.FlujoEfectivoCode,
                MedioPagoCode = l.MedioPagoCode,
            })
            .ToList();

        return new JournalPreviewResult { Succeeded = true, Lines = lines };
    }

    /// <summary>
    /// Glosa del asiento: la glosa manual del operador si la hay; si no, la que arma
    /// la plantilla de glosas (por regla de gasto directo o por movimiento) con el
    /// número de operación del banco.
    /// </summary>
    public static string EffectiveGlosaFor(BankTransaction transaction, string? documentNumber = null)
    {
        if (!string.IsNullOrWhiteSpace(transaction.ManualGlosa))
            return transaction.ManualGlosa;
        // An explicit document number from the caller takes priority over the one stored on the
        // direct-expense rule. A manual glosa above ignores both.
        documentNumber ??= transaction.DirectExpenseDocumentNumber;
        // El número de operación es la referencia ingresada; sin ella, el que se
        // extrae de la descripción.
        var isEgreso = transaction.Debit > 0 && transaction.Credit == 0;
        var op = !string.IsNullOrWhiteSpace(transaction.Reference)
            ? transaction.Reference.Trim()
            : BcpPdfStatementImporter.ExtractOperationNumber(transaction.Description);
        return transaction.DirectExpenseRuleId.HasValue
            ? Application.Banking.GlosaTemplates.ForRule(isEgreso, transaction.Description, op, transaction.TransactionDate, documentNumber)
            : Application.Banking.GlosaTemplates.ForMovement(isEgreso, transaction.Description, op, transaction.TransactionDate, documentNumber);
    }

    /// <summary>Número de operación del movimiento: la referencia, o el extraído de la
    /// descripción, o el número de documento, o "0000".</summary>
    public static string OperationNumberFor(BankTransaction transaction)
    {
        var opNumber = !string.IsNullOrWhiteSpace(transaction.Reference)
            ? transaction.Reference.Trim()
            : BcpPdfStatementImporter.ExtractOperationNumber(transaction.Description);
        // The extractor may return null. Only then is the stored document number used, and "0000"
        // when that is blank as well, so the result is never null.
        return opNumber ?? (string.IsNullOrWhiteSpace(transaction.DocumentNumber) ? "0000" : transaction.DocumentNumber.Trim());
    }

    /// <summary>
    /// Convención del asiento de banco para todos sus orígenes: la línea del banco
    /// lleva el tipo de documento <see cref="BankDocumentTypeCode"/>, el número de
    /// operación y el Flujo Efectivo / Medio de Pago efectivos; las demás líneas sin
    /// documento reciben el mismo tipo y número. Todas llevan el origen.
    /// </summary>
    public static void ApplyBankDocumentConventions(
        IList<IntegrationOutboxLine> lines, BankTransaction transaction, string origin, string? bankAccountCode)
    {
        // With no lines there is nothing to mark, and lines[0] below would throw.
        if (lines.Count == 0) return;
        var opNumber = OperationNumberFor(transaction);

        // La línea del banco: la primera con la cuenta contable del banco; si no
        // hay cuenta o ninguna coincide, la primera línea.
        var bankIndex = 0;
        if (!string.IsNullOrWhiteSpace(bankAccountCode)
            && !string.Equals(lines[0].AccountCode?.Trim(), bankAccountCode.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            for (var i = 0; i < lines.Count; i++)
            {
                if (string.Equals(lines[i].AccountCode?.Trim(), bankAccountCode.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    bankIndex = i;
                    break;
                }
            }
        }

        // A movement counts as income whenever its credit is positive, so a line with both sides
        // set gets the income default for Flujo Efectivo.
        var isIngreso = transaction.Credit > 0;
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            line.MovementTypeCode = origin;
            // Only the bank line gets its Flujo Efectivo and Medio de Pago filled in. A line's own
            // code wins, "-" clears the field, and blank takes the movement's effective code. That
            // effective code can itself be null when the movement holds "-".
            if (i == bankIndex)
            {
                line.DocumentTypeCode = BankDocumentTypeCode;
                line.DocumentNumber = opNumber;
                // Lo que ya trae la línea se respeta; "-" deja el campo sin valor;
                // vacío toma el efectivo del movimiento.
                if (line.FlujoEfectivoCode?.Trim() == ExplicitEmptyCode)
                    line.FlujoEfectivoCode = null;
                else if (string.IsNullOrWhiteSpace(line.FlujoEfectivoCode))
                    line.FlujoEfectivoCode = EffectiveFlujoEfectivo(transaction.FlujoEfectivoCode, isIngreso);

                if (line.MedioPagoCode?.Trim() == ExplicitEmptyCode)
                    line.MedioPagoCode = null;
                else if (string.IsNullOrWhiteSpace(line.MedioPagoCode))
                    line.MedioPagoCode = EffectiveMedioPago(transaction.MedioPagoCode);
            }
            else if (string.IsNullOrWhiteSpace(line.DocumentTypeCode) && string.IsNullOrWhiteSpace(line.DocumentNumber))
            {
                line.DocumentTypeCode = BankDocumentTypeCode;
                line.DocumentNumber = opNumber;
            }
        }
    }

    // Moneda FENRINO del título ("D" dólares / "S" soles) frente a la del movimiento bancario.
    private static bool IsCurrencyMismatch(string fenrinoCurrencyCode, string bankTransactionCurrency)
    {
        // Any currency other than USD, including null, counts as soles ("S"). The FENRINO code is
        // compared after trimming and ignoring case.
        var fenrinoCode = string.Equals(bankTransactionCurrency, "USD", StringComparison.OrdinalIgnoreCase)
            ? "D"
            : "S";
        return !string.Equals(fenrinoCurrencyCode.Trim(), fenrinoCode, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Líneas contables de las deducciones de un link, cada una con su cuenta, importe
    /// y glosa. Con IGV incluido se desdobla en la base y una línea a la 40111 por el
    /// IGV. Una deducción a crédito invierte el lado.
    /// </summary>
    private static void AddDeductionLines(
        List<IntegrationOutboxLine> counterLines, BankReconciliationLink link,
        string partyCode, string documentNumber, string documentTypeCode, string effectiveGlosa)
    {
        foreach (var d in link.Deductions)
        {
            // glosa por deducción: la propia, o las notas del link, o la del asiento.
            string LineGlosa() => !string.IsNullOrWhiteSpace(d.Description) ? d.Description!
                : (!string.IsNullOrWhiteSpace(link.Notes) ? link.Notes! : effectiveGlosa);

            // The split keeps the deduction total exact, because the IGV is the remainder of the
            // rounded base. For example, 118.00 at rate 0.18 gives a base of 100.00 and IGV of
            // 18.00. 100.00 at 0.18 gives 100 / 1.18 = 84.745…, rounded to a base of 84.75, and
            // IGV of 15.25; the two lines still add up to 100.00. A null or zero rate falls
            // through to the single-line branch below, so no IGV line is written.
            if (d.IncludesIgv && d.IgvRate is > 0m)
            {
                var baseAmt = Math.Round(d.Amount / (1m + d.IgvRate.Value), 2);
                var igv = d.Amount - baseAmt;
                counterLines.Add(new IntegrationOutboxLine
                {
                    AccountCode = d.AccountCode,
                    Debit = d.IsCredit ? 0m : baseAmt,
                    Credit = d.IsCredit ? baseAmt : 0m,
                    Glosa = LineGlosa(),
                    PartyCode = partyCode,
                    DocumentNumber = documentNumber,
                    DocumentTypeCode = documentTypeCode,
                });
                // The IGV part always goes to account 40111 and takes the same side as the base
                // line. A credit deduction puts both lines on the credit side.
                counterLines.Add(new IntegrationOutboxLine
                {
                    AccountCode = "40111",
                    Debit = d.IsCredit ? 0m : igv,
                    Credit = d.IsCredit ? igv : 0m,
                    Glosa = LineGlosa(),
                    PartyCode = partyCode,
                    DocumentNumber = documentNumber,
                    DocumentTypeCode = documentTypeCode,
                });
                continue;
            }

            counterLines.Add(new IntegrationOutboxLine
            {
                AccountCode = d.AccountCode,
                Debit = d.IsCredit ? 0m : d.Amount,
                Credit = d.IsCredit ? d.Amount : 0m,
                Glosa = LineGlosa(),
                PartyCode = partyCode,
                DocumentNumber = documentNumber,
                DocumentTypeCode = documentTypeCode,
            });
        }
    }
}
