/*
 * Manages the current company's integration outbox: it lists queue entries, cancels or reverts
 * them, and checks sent entries against the external system. Every public method opens its own
 * company database context through the factory, keyed by the company id. All cancellations go
 * through CancelOutboxAsync, which saves the new status, writes an audit entry and then hands the
 * bank transaction to the reconciliation service. CheckSentAgainstFenrinoAsync looks up each sent
 * voucher remotely. In check mode it writes a note on entries whose voucher is gone, and the
 * listing methods later filter on that note; in apply mode it cancels those entries.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Accounting;
using Solvedex.Application.Reconciliation;
using Solvedex.Domain.Entities;
using Solvedex.Domain.Interfaces;
using Solvedex.Persistence.Routing;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.CompanyDb;

public partial class IntegrationOutboxService : IIntegrationOutboxService
{
	/// <summary>
	/// Each method creates and disposes its own context from this factory. No context outlives a
	/// call.
	/// </summary>
	private readonly ICompanyDbContextFactory _dbFactory;
	private readonly ICompanyContext _companyContext;

	/// <summary>
	/// Used after a cancel to revert the bank transaction's processed state, and by RevertAsync to
	/// read and remove the rule and the document links.
	/// </summary>
	private readonly IReconciliationService _reconciliationService;
	private readonly IIntegrationConfigurationService _integrationConfigurationService;
	private readonly IBankTransactionsChangeNotifier _changeNotifier;
	private readonly IDniLookupService _sunatService;

	/// <summary>
	/// Prefix of the note written on a sent entry whose voucher was not found remotely.
	/// ListDeletedInFenrinoAsync and the check routine match it with StartsWith, so the note must
	/// begin with this exact text.
	/// </summary>
	private const string DeletedInFenrinoNote = "ya no existe en FENRINO";

	public IntegrationOutboxService(
		ICompanyDbContextFactory dbFactory,
		ICompanyContext companyContext,
		IReconciliationService reconciliationService,
		IIntegrationConfigurationService integrationConfigurationService,
		IBankTransactionsChangeNotifier changeNotifier,
		IDniLookupService sunatService)
	{
		_sunatService = sunatService;
		_dbFactory = dbFactory;
		_companyContext = companyContext;
		_reconciliationService = reconciliationService;
		_integrationConfigurationService = integrationConfigurationService;
		_changeNotifier = changeNotifier;
	}

	public async Task<IReadOnlyList<IntegrationOutboxDto>> ListAsync(CancellationToken cancellationToken = default)
	{
		await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

		// Lo pendiente y lo fallido se muestran siempre. Lo enviado solo se
		// muestra si se detectó que ya estaba en FENRINO, durante 30 días.
		var detectedSince = DateTime.UtcNow.AddDays(-30);
		// Sent items appear only when their note marks them as already in FENRINO and they were
		// updated in the last 30 days. Cancelled items never appear.
		var items = await db.IntegrationOutboxes
			.Where(o => o.Status != IntegrationOutboxStatus.Cancelled
				&& (o.Status != IntegrationOutboxStatus.Sent
					|| (o.ErrorMessage != null && o.ErrorMessage.StartsWith("Ya estaba en FENRINO")
						&& o.UpdatedAt >= detectedSince)))
			.OrderByDescending(o => o.CreatedAt)
			.ToListAsync(cancellationToken);

		// Each status label comes from StatusLabels, falling back to the enum name when it has no
		// entry. Times are converted from UTC to local time for display.
		return items.Select(o => new IntegrationOutboxDto
		{
			Id = o.Id,
			BankTransactionId = o.BankTransactionId,
			Status = StatusLabels.GetValueOrDefault(o.Status, o.Status.ToString()),
			Description = o.Description,
			ExternalVou = o.ExternalVou,
			ErrorMessage = o.ErrorMessage,
			CreatedAt = o.CreatedAt.ToLocal(),
			SentAt = o.SentAt.ToLocal()
		}).ToList();
	}

	/// <summary>
	/// An unknown id does nothing and raises no error. A Sent or Confirmed entry makes
	/// CancelOutboxAsync throw.
	/// </summary>
	public async Task CancelAsync(Guid id, CancellationToken cancellationToken = default)
	{
		await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
		var outbox = await db.IntegrationOutboxes.FindAsync(new object[] { id }, cancellationToken);
		if (outbox != null) await CancelOutboxAsync(db, outbox, cancellationToken);
	}

	public async Task CancelByBankTransactionIdAsync(Guid bankTransactionId, CancellationToken cancellationToken = default)
	{
		await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);
		// The newest still-open item is picked. Items already in FENRINO are excluded here, so the
		// throw in CancelOutboxAsync is not reached from this path.
		var outbox = await db.IntegrationOutboxes
			.Where(o => o.BankTransactionId == bankTransactionId
				&& o.Status != IntegrationOutboxStatus.Sent
				&& o.Status != IntegrationOutboxStatus.Confirmed
				&& o.Status != IntegrationOutboxStatus.Cancelled)
			.OrderByDescending(o => o.CreatedAt)
			.FirstOrDefaultAsync(cancellationToken);
		if (outbox != null) await CancelOutboxAsync(db, outbox, cancellationToken);
	}

	/// <summary>
	/// goneFromFenrino is only true from the apply path of the check routine, and only when the
	/// remote query said the voucher does not exist.
	/// </summary>
	private async Task CancelOutboxAsync(CompanyDbContext db, IntegrationOutbox outbox, CancellationToken cancellationToken, bool goneFromFenrino = false)
	{
		// Sent and Confirmed items are already in FENRINO. Cancelling them here would leave the
		// voucher there with no queue entry, unless FENRINO confirmed the voucher is gone.
		if (!goneFromFenrino && (outbox.Status == IntegrationOutboxStatus.Sent || outbox.Status == IntegrationOutboxStatus.Confirmed))
			throw new InvalidOperationException("No se puede cancelar una operación que ya se envió a FENRINO.");

		outbox.Status = IntegrationOutboxStatus.Cancelled;
		// Clearing GroupKey detaches the cancelled entry from whatever group it was queued with.
		outbox.GroupKey = null;
		outbox.UpdatedAt = DateTime.UtcNow;
		// The cancellation is saved before the transaction is read and reconciliation is called.
		// If those later steps fail, the entry still stays Cancelled.
		await db.SaveChangesAsync(cancellationToken);

		// Read without tracking and only for the audit text. A missing transaction yields an audit
		// line with empty date and description instead of an error.
		var transaction = await db.BankTransactions.AsNoTracking()
			.FirstOrDefaultAsync(t => t.Id == outbox.BankTransactionId, cancellationToken);

		Solvedex.Application.Auditing.AuditTrail.Record("Integracion.CancelarEnvio",
			$"{transaction?.TransactionDate:dd/MM/yyyy} {transaction?.Description}", outbox.BankTransactionId.ToString());

		await _reconciliationService.RevertProcessedAsync(outbox.BankTransactionId, cancellationToken);
	}

	/// <summary>
	/// Cancels the entry if needed, recomputes the movement's status, and then, as asked, removes
	/// the rule or account set on it and its document links. A refused item returns Skipped with a
	/// reason and changes nothing.
	/// </summary>
	public async Task<OutboxRevertResult> RevertAsync(Guid outboxId, bool clearRule, bool removeDocumentLinks, CancellationToken cancellationToken = default)
	{
		Guid bankTransactionId;
		string movementText;

		await using (var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken))
		{
			var outbox = await db.IntegrationOutboxes.FindAsync(new object[] { outboxId }, cancellationToken);
			if (outbox is null)
				return OutboxRevertResult.Skipped("La operación ya no existe.");

			// These are refused instead of thrown so the caller can show a reason for each item.
			// The voucher has to be deleted in FENRINO first.
			if (outbox.Status is IntegrationOutboxStatus.Sent or IntegrationOutboxStatus.Confirmed)
				return OutboxRevertResult.Skipped($"Sigue registrada en FENRINO (comprobante {outbox.ExternalVou}). Bórrala en FENRINO y pulsa Actualizar.");
			if (outbox.Status == IntegrationOutboxStatus.Processing)
				return OutboxRevertResult.Skipped("Se está enviando en este momento.");

			bankTransactionId = outbox.BankTransactionId;

			// An entry that is already Cancelled is not cancelled again, so reverting can be
			// repeated to clear a rule or links left from an earlier cancel.
			if (outbox.Status != IntegrationOutboxStatus.Cancelled)
				await CancelOutboxAsync(db, outbox, cancellationToken);

			var transaction = await db.BankTransactions.FindAsync(new object[] { bankTransactionId }, cancellationToken);
			if (transaction is null)
				return new OutboxRevertResult(Reverted: true, RuleRemoved: false, LinksRemoved: 0, SkippedReason: string.Empty);

			// Only these three statuses are recomputed. A movement in any other status keeps it
			// unchanged.
			if (transaction.Status is BankTransactionStatus.ConfirmedOnly
				or BankTransactionStatus.Validating
				or BankTransactionStatus.ReadyForFenrino)
			{
				// The status is derived from the movement's current data in this same context,
				// after the cancel above has been saved.
				transaction.Status = await BankTransactionRealStatus.ComputeAsync(db, transaction, cancellationToken);
				transaction.UpdatedAt = DateTime.UtcNow;
				await db.SaveChangesAsync(cancellationToken);
			}

			// Captured before the context is disposed, because the audit entries below are written
			// after the using block ends.
			movementText = $"{transaction.TransactionDate:dd/MM/yyyy} {transaction.Description}";
		}

		// La regla y los enlaces vuelven a cargarse con sus propias conexiones.
		var ruleRemoved = false;
		// The rule is removed only when one exists. ruleRemoved stays false if there was nothing
		// to clear, even though clearRule was requested.
		if (clearRule)
		{
			var directExpense = await _reconciliationService.GetDirectExpenseAsync(bankTransactionId, cancellationToken);
			if (directExpense is not null)
			{
				await _reconciliationService.ClearDirectExpenseAsync(bankTransactionId, cancellationToken);
				ruleRemoved = true;
				Solvedex.Application.Auditing.AuditTrail.Record("Integracion.RevertirCola",
					$"{movementText} · se quitó la regla / cuenta definida {directExpense.RuleName ?? directExpense.AccountCode}", bankTransactionId.ToString());
			}
		}

		var linksRemoved = 0;
		// Links are deleted one call at a time. If a deletion fails partway, the earlier ones stay
		// deleted and the count is never returned.
		if (removeDocumentLinks)
		{
			var links = await _reconciliationService.GetLinksForTransactionAsync(bankTransactionId, cancellationToken);
			foreach (var link in links)
			{
				await _reconciliationService.DeleteLinkAsync(link.Id, cancellationToken);
				linksRemoved++;
			}
		}

		// Listeners are notified only on the reverted path. Every Skipped return above exits
		// before this line.
		_changeNotifier.NotifyChanged();
		return new OutboxRevertResult(Reverted: true, RuleRemoved: ruleRemoved, LinksRemoved: linksRemoved, SkippedReason: string.Empty);
	}

	/// <summary>
	/// Returns entries carrying the gone-remotely note that are not cancelled, optionally limited
	/// to one bank account. SentAt is not filled in here.
	/// </summary>
	public async Task<IReadOnlyList<IntegrationOutboxDto>> ListDeletedInFenrinoAsync(Guid? bankAccountId, CancellationToken cancellationToken = default)
	{
		await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

		var query = db.IntegrationOutboxes
			.Where(o => o.ErrorMessage != null && o.ErrorMessage.StartsWith(DeletedInFenrinoNote)
				&& o.Status != IntegrationOutboxStatus.Cancelled);

		if (bankAccountId.HasValue)
		{
			var accountId = bankAccountId.Value;
			// The account filter is a correlated subquery on BankTransactions, because the outbox
			// entry holds only the transaction id.
			query = query.Where(o => db.BankTransactions.Any(t => t.Id == o.BankTransactionId && t.BankAccountId == accountId));
		}

		var items = await query.OrderByDescending(o => o.CreatedAt).ToListAsync(cancellationToken);

		return items.Select(o => new IntegrationOutboxDto
		{
			Id = o.Id,
			BankTransactionId = o.BankTransactionId,
			Status = StatusLabels.GetValueOrDefault(o.Status, o.Status.ToString()),
			Description = o.Description,
			ExternalVou = o.ExternalVou,
			ErrorMessage = o.ErrorMessage,
			CreatedAt = o.CreatedAt.ToLocal()
		}).ToList();
	}

	/// <summary>
	/// Runs the check without cancelling anything, so it only writes notes, and then calls
	/// RemoveAlreadyInFenrinoAsync. The count includes entries whose check failed as well as those
	/// confirmed missing.
	/// </summary>
	public async Task<int> VerifySentOperationsAsync(CancellationToken cancellationToken = default)
	{
		var (found, _) = await CheckSentAgainstFenrinoAsync(apply: false, only: null, cancellationToken);
		await RemoveAlreadyInFenrinoAsync(cancellationToken);
		return found.Count;
	}

	public async Task<IReadOnlyList<FenrinoMissingOperation>> FindMissingInFenrinoAsync(Guid? bankAccountId, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
	{
		var (found, lastFailure) = await CheckSentAgainstFenrinoAsync(apply: false, only: null, cancellationToken, progress);
		if (found.Count == 0 && lastFailure is not null)
			// Sin esta distinción, "hubo un problema al consultar FENRINO"
			// y "ya revisé todo y no falta nada" eran la misma lista vacía.
			throw new InvalidOperationException("FENRINO respondió con un error al revisar los asientos enviados (" + lastFailure + ").");
		if (found.Count == 0) return [];

		// Los datos legibles de cada movimiento (su descripción, su fecha y su
		// cuenta) van aparte: la cola solo guarda el id de la transacción.
		await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

		// Several entries can share one movement, so ids are de-duplicated before loading.
		var transactionIds = found.Select(f => f.Outbox.BankTransactionId).Distinct().ToList();
		var transactions = new Dictionary<Guid, BankTransaction>();
		// Loads transactions in batches of 100 ids to keep each IN list bounded. For example, 250
		// ids take three queries of 100, 100 and 50.
		foreach (var part in transactionIds.Chunk(100))
		{
			var ids = part.ToList();
			foreach (var t in await db.BankTransactions.AsNoTracking()
				.Where(t => ids.Contains(t.Id))
				.ToListAsync(cancellationToken))
			{
				transactions[t.Id] = t;
			}
		}

		// Entries whose movement no longer exists are dropped. The account filter is applied after
		// loading, so the remote check still covers every account.
		return found
			.Where(f => transactions.ContainsKey(f.Outbox.BankTransactionId))
			.Select(f => new
			{
				Item = f,
				Transaction = transactions[f.Outbox.BankTransactionId]
			})
			.Where(x => bankAccountId is null || x.Transaction.BankAccountId == bankAccountId)
			.Select(x => new FenrinoMissingOperation(
				x.Item.Outbox.Id,
				x.Transaction.Id,
				x.Transaction.BankAccountId,
				x.Transaction.TransactionDate,
				x.Transaction.Description ?? string.Empty,
				x.Transaction.Credit > 0 ? x.Transaction.Credit : -x.Transaction.Debit,
				x.Item.Voucher,
				x.Item.Reason))
			.OrderBy(m => m.Date)
			.ToList();
	}

	public async Task<int> RevertMissingInFenrinoAsync(IReadOnlyList<Guid> outboxIds, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
	{
		// An empty selection returns before FENRINO is contacted. A null set would instead mean
		// all sent items.
		if (outboxIds.Count == 0) return 0;
		// Only the selected ids are checked again remotely before cancelling, so an entry whose
		// voucher has reappeared since the list was built is left alone.
		var (found, _) = await CheckSentAgainstFenrinoAsync(apply: true, only: outboxIds.ToHashSet(), cancellationToken, progress);
		return found.Count(f => f.Reverted);
	}

	/// <summary>
	/// Checks every Sent or Confirmed entry that has a voucher number, or only those in `only`. It
	/// returns each entry not confirmed present and the reason for the last one. With apply false
	/// it records notes; with apply true it cancels.
	/// </summary>
	private async Task<(List<MissingFound> Found, string? LastFailure)> CheckSentAgainstFenrinoAsync(bool apply, IReadOnlySet<Guid>? only, CancellationToken cancellationToken, IProgress<string>? progress = null)
	{
		var found = new List<MissingFound>();
		string? lastFailure = null;

		await using (var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken))
		{
			var sent = await db.IntegrationOutboxes
				.Where(o => (o.Status == IntegrationOutboxStatus.Sent || o.Status == IntegrationOutboxStatus.Confirmed) && o.ExternalVou != null)
				.ToListAsync(cancellationToken);

			// The `only` filter is applied in memory after loading all sent entries.
			if (only is not null) sent = sent.Where(o => only.Contains(o.Id)).ToList();

			// The voucher is identified by FENRINO's origin, the month of the bank movement and
			// ExternalVou.
			var movementIds = sent.Select(o => o.BankTransactionId).Distinct().ToList();
			// Maps each movement id to its date, because the date supplies the month part of the
			// voucher key.
			var dates = await db.BankTransactions.AsNoTracking()
				.Where(t => movementIds.Contains(t.Id))
				.ToDictionaryAsync(t => t.Id, t => t.TransactionDate, cancellationToken);

			var step = 0;
			var statusChanged = false;
			foreach (var o in sent)
			{
				// Only entries with an origin and a bank movement are checked; any other is skipped
				// and never reported or reverted.
				var origen = OriginOf(o);
				// Skipped entries do not advance step, so the progress counter counts only the
				// entries actually checked.
				if (string.IsNullOrEmpty(origen) || !dates.TryGetValue(o.BankTransactionId, out var date)) continue;
				// The `!` relies on the query above, which excludes a null ExternalVou. Invariant
				// culture keeps the digits free of separators.
				var number = o.ExternalVou!.Value.ToString(CultureInfo.InvariantCulture);
				// For origin X, a movement dated in March and ExternalVou 123, Text is "X-03-123",
				// Month is "03" and Number is "123".
				var vou = new List<(string Text, string Year, string Month, string Number)>
				{
					($"{origen}-{date:MM}-{number}", date.Year.ToString(CultureInfo.InvariantCulture), date.ToString("MM", CultureInfo.InvariantCulture), number)
				};

				for (var i = 0; i < vou.Count; i++)
				{
					if (progress is not null)
						progress.Report(vou.Count == 1 ? $"Consultando operaciones… ({step})" : $"Consultando operaciones… ({step}.{(char)('A' + i)})");

					bool? exists;
					string? checkFailure = null;
					try
					{
						var keys = await _integrationConfigurationService.FetchExistingFenrinoVoucherKeysAsync(origen, [vou[i].Number], cancellationToken);
						// The voucher counts as present only if the key built from origin, month
						// and number is returned. The same number in another month does not match.
						exists = keys.Contains(IIntegrationConfigurationService.VoucherKey(origen, vou[i].Month, vou[i].Number));
					}
					catch (Exception ex) when (ex is not OperationCanceledException)
					{
						exists = null;
						checkFailure = ex.Message;
					}

					if (exists is not true)
					{
						// Only the last failure is kept. FindMissingInFenrinoAsync uses it solely
						// when nothing was found, so it can tell an empty result from a failed
						// query.
						lastFailure = exists == false
							? $"el comprobante {vou[i].Year}-{vou[i].Month}-{vou[i].Number} ya no existe en FENRINO"
							: $"{checkFailure ?? $"FENRINO no pudo confirmar el comprobante {vou[i].Year}-{vou[i].Month}-{vou[i].Number}"}";
						found.Add(new MissingFound(o, vou[i].Text, lastFailure, false));

						if (apply)
						{
							// After a failed check, goneFromFenrino is false. For these Sent or
							// Confirmed entries CancelOutboxAsync then throws, which ends the
							// whole run.
							await CancelOutboxAsync(db, o, cancellationToken, goneFromFenrino: exists == false);
							Solvedex.Application.Auditing.AuditTrail.Record("Integracion.RevertirFenriNoMissing",
								$"comprobante ya no existe en FENRINO: {vou[i].Text}", o.Id.ToString());
							// Reverted is set only after the cancel and the audit entry succeed.
							// RevertMissingInFenrinoAsync counts these.
							found[^1] = found[^1] with { Reverted = true };
						}
						else
						{
							// An existing note is not overwritten, so UpdatedAt keeps the time the
							// missing voucher was first detected rather than the last check. A failed
							// check writes no note: the voucher may still exist.
							if (exists == false && o.ErrorMessage?.StartsWith(DeletedInFenrinoNote) != true)
							{
								o.ErrorMessage = $"{DeletedInFenrinoNote} (comprobante {vou[i].Text})";
								o.UpdatedAt = DateTime.UtcNow;
							}
						}

						continue;
					}
				}

				step++;
			}

			// Only check mode needs this save for the notes. In apply mode each cancel has already
			// saved its own changes.
			if (!apply) await db.SaveChangesAsync(cancellationToken);
		}

		return (found, lastFailure);
	}

	/// <summary>
	/// Splits a comma-separated list and keeps pieces of exactly three dash-separated parts with a
	/// non-empty last part. For example, "1-03-15, 7" gives ("1-03-15", "1", "03", "15"), and "7"
	/// is dropped.
	/// </summary>
	private static List<(string Text, string Year, string Month, string Number)> VouchersOfTransaction(string externalVou)
	{
		var result = new List<(string Text, string Year, string Month, string Number)>();
		foreach (var piece in externalVou.Split(','))
		{
			var voucherParts = piece.Trim().Split('-');
			if (voucherParts.Length == 3 && voucherParts[2].Trim().Length > 0)
				result.Add((piece.Trim(), voucherParts[0].Trim(), voucherParts[1].Trim(), voucherParts[2].Trim()));
		}
		return result;
	}

	private static List<(string Year, string Month, string Number)> VouchersInNote(string? note)
	{
		var result = new List<(string Year, string Month, string Number)>();
		if (string.IsNullOrEmpty(note)) return result;

		// Lazily captures the text after "(voucher " up to the first ", por ", ", indicado" or
		// ")". A note without this marker yields an empty list.
		var match = Regex.Match(note, @"\(voucher (?<list>.+?)(?:, por |, indicado|\))");
		if (!match.Success) return result;

		foreach (var piece in match.Groups["list"].Value.Split(','))
		{
			var voucherParts = piece.Trim().Split('-');
			// The number must be all digits. For example, the list "1-03-15, 1-04-x" keeps only
			// ("1", "03", "15").
			if (voucherParts.Length == 3 && voucherParts[2].Trim().Length != 0
				&& voucherParts[2].Trim().All(char.IsDigit))
				result.Add((voucherParts[0].Trim(), voucherParts[1].Trim(), voucherParts[2].Trim()));
		}
		return result;
	}

	/// <summary>
	/// One entry that was not confirmed present: Voucher is the key text, Reason is the failure
	/// text, and Reverted is set afterwards with a `with` copy.
	/// </summary>
	private sealed record MissingFound(IntegrationOutbox Outbox, string Voucher, string Reason, bool Reverted);
}
