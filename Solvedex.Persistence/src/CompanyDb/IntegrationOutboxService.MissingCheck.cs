/*
 * Checks exported outbox entries against FENRINO and reverts the ones whose voucher is gone.
 * Exported entries with a voucher number are grouped by origin so that FENRINO is read once per
 * origin; entries not found there are marked as deleted. Entries that were found then pass three
 * more checks: a voucher number reused by a later send, a comparison of bank-account lines that
 * can repair a voucher number that moved, and a recheck of entries whose note says they were
 * already in FENRINO. The fields _found, _revertedCount, _repairedCount and _deletedOutboxIds are
 * reset during the run and read at its end. Tracked changes are saved before RevertAsync runs once
 * for each id left in _deletedOutboxIds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Accounting;
using Solvedex.Application.Banking;
using Solvedex.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace Solvedex.Persistence.CompanyDb;

public partial class IntegrationOutboxService : IIntegrationOutboxService
{
    /// <summary>
    /// Reconciles exported outbox entries against FENRINO in stages: vouchers no longer present,
    /// voucher numbers reused by a later send, bank lines that moved to another voucher, and
    /// entries earlier noted as already in FENRINO. Returns what was found plus a warning when any
    /// FENRINO read failed; a failed read skips that group instead of treating its entries as
    /// deleted.
    /// </summary>
    private async Task<(List<MissingFound> Found, string? Warning)> CheckMissingLogicInternalAsync(
        IProgress<string>? progress = null,
        bool only = false,
        bool apply = false,
        CancellationToken cancellationToken = default)
    {
        progress?.Report("Leyendo los asientos enviados por Solvedex…");
        // A new list is created on every run; the same instance is kept in the field for the
        // helpers and returned to the caller.
        _found = new List<MissingFound>();
        var queryFailed = false;
        string? firstError = null;

        // When FENRINO is disabled, the method returns an empty list and no warning without
        // opening the company database.
        if (!await _integrationConfigurationService.IsFenrinoEnabledAsync(cancellationToken))
            return (_found, null);

        await using var db = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        // PARTE A — qué movimiento no está en FENRINO. Solo los asientos YA
        // enviados (Status=4) con voucher asignado, agrupados por origen.
        var sent = await db.IntegrationOutboxes
            .Where(o => o.Status == IntegrationOutboxStatus.ExportedSuccessfully && o.ExternalVou != null)
            .ToListAsync(cancellationToken);

        // Each exported entry's bank transaction date supplies the voucher month used in the
        // FENRINO key. Entries without a matching transaction get no month.
        var bankInfo = await (from o in db.IntegrationOutboxes.AsNoTracking()
                              join t in db.BankTransactions.AsNoTracking() on o.BankTransactionId equals t.Id
                              where o.Status == IntegrationOutboxStatus.ExportedSuccessfully && o.ExternalVou != null
                              select new { o.Id, t.TransactionDate })
            .ToListAsync(cancellationToken);
        // The month is two digits, so a March date gives "03". ToDictionary throws if the join
        // yields the same outbox id twice.
        var monthByOutboxId = bankInfo.ToDictionary(x => x.Id, x => x.TransactionDate.ToString("MM"));

        // Agrupados por origen (voucher), igual que el envío, para poder leer
        // de FENRINO cada origen UNA sola vez aunque tenga N asientos.
        var byOrigin = new List<(IntegrationOutbox Outbox, string Origen, string Vou, string? Mes)>();
        // The entries in sent are tracked, so edits made to them later in this method are written
        // by the SaveChangesAsync near the end.
        foreach (var o in sent)
        {
            List<IntegrationOutboxLine>? lines;
            // Lines that cannot be parsed count as null, so a single bad row does not stop the
            // scan.
            try { lines = JsonSerializer.Deserialize<List<IntegrationOutboxLine>>(o.LinesJson); }
            catch (JsonException) { lines = null; }

            var first = lines?.FirstOrDefault();
            // An entry with no readable first line gets no origin and is never checked in any
            // later stage.
            if (first is null) continue;
            // Single-digit codes are left-padded, so "7" becomes "07"; "12" is unchanged, and an
            // empty code stays empty.
            var origen = string.IsNullOrEmpty(first.MovementTypeCode) ? string.Empty : first.MovementTypeCode.PadLeft(2, '0');
            byOrigin.Add((o, origen, o.ExternalVou!.Value.ToString(), monthByOutboxId.GetValueOrDefault(o.Id)));
        }

        _revertedCount = 0;
        _deletedOutboxIds = new List<Guid>();
        // Only entries confirmed present in FENRINO move on to the reuse check and the bank-line
        // check.
        var confirmed = new List<(IntegrationOutbox Outbox, string Origen, string Vou, string? Mes)>();

        foreach (var group in byOrigin.GroupBy(c => c.Origen))
        {
            progress?.Report($"Buscando en FENRINO {group.Count():N0} voucher(s) del origen {(group.Key.Length > 0 ? group.Key : "(sin origen)")}…");
            IReadOnlySet<string> existing;
            try
            {
                existing = await _integrationConfigurationService.FetchExistingFenrinoVoucherKeysAsync(
                    group.Key, group.Select(c => c.Vou).ToList(), cancellationToken);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "No se pudieron verificar en FENRINO los vouchers del origen {Origen} — se omiten esta vez", group.Key);
                queryFailed = true;
                firstError ??= "vouchers del origen " + group.Key + ": " + ex.Message;
                // A failed read skips the whole origin group: its entries are neither marked
                // deleted nor added to confirmed, so the later stages do not see them either.
                continue;
            }

            foreach (var (outbox, origen, vou, mes) in group)
            {
                // With a known month the exact key is looked up. Without a month, any key that
                // starts with this origin's part and ends with this voucher's part counts,
                // whatever its month.
                var present = mes != null
                    ? existing.Contains(IIntegrationConfigurationService.VoucherKey(origen, mes, vou))
                    : existing.Any(k => k.StartsWith(IIntegrationConfigurationService.VoucherKey(origen, string.Empty, string.Empty).Split('|')[0] + "|", StringComparison.OrdinalIgnoreCase)
                        && k.EndsWith(IIntegrationConfigurationService.VoucherKey(string.Empty, string.Empty, vou).Substring(1), StringComparison.OrdinalIgnoreCase));
                if (present)
                {
                    confirmed.Add((outbox, origen, vou, mes));
                    continue;
                }

                await MarkDeletedInFenrinoAsync(db, outbox, $"{origen}-{outbox.ExternalVou} (mes {mes})", "Se borró en FENRINO", only, apply, cancellationToken);
            }
        }

        // Confirmed entries with a known month that CanBeSuperseded accepts are grouped by their
        // full voucher key. Several sends sharing one key means the number was reused.
        foreach (var sameKey in confirmed
            .Where(k => k.Mes != null && CanBeSuperseded(k.Outbox))
            .GroupBy(k => IIntegrationConfigurationService.VoucherKey(k.Origen, k.Mes, k.Vou)))
        {
            // One send may span several outbox rows that share a GroupKey. Its time is the latest
            // SentAt, falling back to ProcessedAt and then CreatedAt, and sends are ordered newest
            // first.
            var sends = sameKey
                .GroupBy(k => k.Outbox.GroupKey ?? k.Outbox.Id)
                .Select(g => (Items: g.ToList(), LastSent: g.Max(k => k.Outbox.SentAt ?? k.Outbox.ProcessedAt ?? k.Outbox.CreatedAt)))
                .OrderByDescending(x => x.LastSent)
                .ToList();
            if (sends.Count < 2) continue;

            // The newest send keeps the voucher; every row of each older send is marked deleted.
            // For example, sends at 10:00 and 11:00 with key 05|03|120 mark the 10:00 rows.
            foreach (var older in sends.Skip(1))
            {
                foreach (var k in older.Items)
                {
                    Log.Information("Cola: el voucher {Origen}-{Mes}-{Vou} se volvió a usar en un envío posterior; la operación {Id} se borró en FENRINO",
                        k.Origen, k.Mes, k.Vou, k.Outbox.Id);
                    await MarkDeletedInFenrinoAsync(db, k.Outbox, $"{k.Origen}-{k.Outbox.ExternalVou} (mes {k.Mes})",
                        "Se borró en FENRINO (ese n.º lo tiene ahora un asiento enviado después)", only, apply, cancellationToken);
                }
            }
        }

        // Only confirmed entries that NeedsBankLineCheck accepts are compared line by line with
        // FENRINO's bank-account lines.
        var toCheck = confirmed.Where(k => NeedsBankLineCheck(k)).ToList();
        _repairedCount = 0;
        if (toCheck.Count > 0)
        {
            var transactionIds = toCheck.Select(k => k.Outbox.BankTransactionId).Distinct().ToList();
            var txInfo = new Dictionary<Guid, (Guid BankAccountId, DateTime Date)>();
            // Transaction ids are queried in chunks of at most 100, keeping each Contains list
            // bounded.
            foreach (var chunk in transactionIds.Chunk(100))
            {
                var ids = chunk.ToList();
                var rows = await db.BankTransactions.AsNoTracking()
                    .Where(t => ids.Contains(t.Id))
                    .Select(t => new { t.Id, t.BankAccountId, t.TransactionDate })
                    .ToListAsync(cancellationToken);
                foreach (var t in rows)
                    txInfo[t.Id] = (t.BankAccountId, t.TransactionDate.Date);
            }

            var accountIds = txInfo.Values.Select(v => v.BankAccountId).Distinct().ToList();
            var accounts = await db.BankAccounts.AsNoTracking()
                .Where(a => accountIds.Contains(a.Id))
                .Select(a => new { a.Id, a.ChartAccountCode })
                .ToListAsync(cancellationToken);
            // Accounts with a blank chart account code are left out here, so the loop below skips
            // their entries.
            var codeByAccount = accounts
                .Where(a => !string.IsNullOrWhiteSpace(a.ChartAccountCode))
                .ToDictionary(a => a.Id, a => a.ChartAccountCode.Trim());

            foreach (var byAccount in toCheck
                .Where(k => txInfo.ContainsKey(k.Outbox.BankTransactionId))
                .GroupBy(k => txInfo[k.Outbox.BankTransactionId].BankAccountId))
            {
                // Bank accounts without a chart account code cannot be compared with FENRINO lines
                // and are skipped.
                if (!codeByAccount.TryGetValue(byAccount.Key, out var code)) continue;

                progress?.Report($"Comparando {byAccount.Count():N0} asiento(s) con las líneas de la cuenta {code} en FENRINO…");
                IReadOnlyList<FenrinoVoucherRawRow> bankLines;
                try
                {
                    bankLines = await _integrationConfigurationService.FetchFenrinoBankLinesAsync(code, null, null, cancellationToken);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "No se pudieron leer de FENRINO las líneas de la cuenta {Cuenta} — se omite esta vez", code);
                    queryFailed = true;
                    firstError ??= "líneas de la cuenta " + code + ": " + ex.Message;
                    // As with voucher reads, a failed account read leaves all of that account's
                    // entries unjudged and records the first error text.
                    continue;
                }
                // An account with no lines in FENRINO is left unjudged rather than marking all its
                // entries deleted.
                if (bankLines.Count == 0) continue;

                // FENRINO rows are grouped by the voucher key built from T, Mesv and Vou, so an
                // entry's own key finds all rows of its voucher.
                var rowsByKey = bankLines
                    .GroupBy(r => IIntegrationConfigurationService.VoucherKey(r.T, r.Mesv, r.Vou))
                    .ToDictionary(g => g.Key, g => g.ToList());
                // Index of FENRINO rows written by Solvedex by their movement reference, used to
                // find an entry whose voucher number changed.
                var byMtv = bankLines
                    .Where(r => r.IsFromSolvedex)
                    .GroupBy(r => r.Mtv.Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

                var items = new List<(IntegrationOutbox Outbox, string Origen, string? Mes, string Key, List<IntegrationOutboxLine> Lines, List<IntegrationOutboxLine> BankLines, decimal Debit, decimal Credit, List<string> Mtvs, DateTime Date)>();
                foreach (var k in byAccount)
                {
                    List<IntegrationOutboxLine>? lines;
                    try { lines = JsonSerializer.Deserialize<List<IntegrationOutboxLine>>(k.Outbox.LinesJson); }
                    catch (JsonException) { lines = null; }

                    // Only the entry's lines posted to this bank account's chart code are
                    // compared, with the code trimmed and matched case-insensitively.
                    var accountLines = lines?
                        .Where(l => string.Equals(l.AccountCode?.Trim(), code, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    // Entries without lines on this account are not judged in this stage.
                    if (lines != null && accountLines != null && accountLines.Count > 0)
                    {
                        // Debit and credit are the account lines' sums rounded to two decimals,
                        // and the movement references are trimmed with empty ones dropped.
                        items.Add((k.Outbox, k.Origen, k.Mes,
                            IIntegrationConfigurationService.VoucherKey(k.Origen, k.Mes, k.Vou),
                            lines, accountLines,
                            Math.Round(accountLines.Sum(l => l.Debit), 2),
                            Math.Round(accountLines.Sum(l => l.Credit), 2),
                            accountLines.Select(l => l.Mtv?.Trim()).Where(m => !string.IsNullOrEmpty(m)).Select(m => m!).ToList(),
                            txInfo[k.Outbox.BankTransactionId].Date));
                    }
                }

                // claimedKeys holds vouchers already matched to an entry so that no other entry
                // takes them. claimedMtvs starts with every reference held by this account's
                // entries, so a voucher carrying another entry's reference is not offered as a
                // candidate.
                var claimedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var claimedMtvs = new HashSet<string>(items.SelectMany(i => i.Mtvs), StringComparer.OrdinalIgnoreCase);
                var unmatched = new List<(IntegrationOutbox Outbox, string Origen, string? Mes, string Key, List<IntegrationOutboxLine> Lines, List<IntegrationOutboxLine> BankLines, decimal Debit, decimal Credit, List<string> Mtvs, DateTime Date)>();
                foreach (var it in items)
                {
                    var rows = rowsByKey.GetValueOrDefault(it.Key) ?? new List<FenrinoVoucherRawRow>();
                    // An entry with no movement reference passes the reference test and is matched
                    // on amounts alone.
                    var mtvMatches = it.Mtvs.Count == 0
                        || rows.Any(r => it.Mtvs.Contains(r.Mtv.Trim(), StringComparer.OrdinalIgnoreCase));
                    // A direct match needs equal amounts and, when references exist, a shared
                    // reference. The voucher is then claimed and the match is recorded.
                    if (AmountsMatch(rows, it.Debit, it.Credit) && mtvMatches)
                    {
                        claimedKeys.Add(it.Key);
                        foreach (var r in rows)
                        {
                            if (r.IsFromSolvedex) claimedMtvs.Add(r.Mtv.Trim());
                        }
                        RecordBankLineMatch(db, it, rows);
                    }
                    else
                    {
                        unmatched.Add(it);
                    }
                }

                // Fallback searches start only after all direct matches are claimed, so a moved
                // entry cannot take a voucher that an exact match already owns.
                foreach (var it in unmatched)
                {
                    List<FenrinoVoucherRawRow>? moved = null;
                    if (it.Mtvs.Count > 0)
                    {
                        // With references, FENRINO rows written by Solvedex that carry the same
                        // reference point to the voucher the entry moved to. The voucher of the
                        // first such row is used.
                        var byItsMtv = it.Mtvs
                            .SelectMany(m => byMtv.TryGetValue(m, out var mtvRows) ? mtvRows : Enumerable.Empty<FenrinoVoucherRawRow>())
                            .ToList();
                        if (byItsMtv.Count > 0)
                            moved = rowsByKey.GetValueOrDefault(IIntegrationConfigurationService.VoucherKey(byItsMtv[0].T, byItsMtv[0].Mesv, byItsMtv[0].Vou));
                    }
                    else
                    {
                        // Without references, the candidate vouchers are those not yet claimed,
                        // holding no Solvedex row with a claimed reference, and with matching
                        // amounts.
                        var glosa = NormalizeGlosa(it.BankLines[0].Glosa);
                        var candidates = bankLines
                            .Where(r => !claimedKeys.Contains(IIntegrationConfigurationService.VoucherKey(r.T, r.Mesv, r.Vou)))
                            .GroupBy(r => IIntegrationConfigurationService.VoucherKey(r.T, r.Mesv, r.Vou))
                            .Where(g => !g.Any(r => r.IsFromSolvedex && claimedMtvs.Contains(r.Mtv.Trim())))
                            .Where(g => AmountsMatch(g.ToList(), it.Debit, it.Credit))
                            .ToList();
                        // Ties are broken by description. For example, of three candidates, one
                        // with the same description is chosen; if two share it, both stay and
                        // nothing is chosen.
                        if (candidates.Count > 1)
                        {
                            var sameGlosa = candidates
                                .Where(g => g.Any(r => string.Equals(r.Glosa.Trim(), glosa, StringComparison.OrdinalIgnoreCase)))
                                .ToList();
                            if (sameGlosa.Count >= 1)
                                candidates = sameGlosa;
                        }
                        // Several equal candidates still remain, so the entry is left unchanged
                        // rather than assigned a guessed voucher.
                        if (candidates.Count > 1)
                        {
                            Log.Information("Cola: el asiento {Id} (voucher {Key}) no calza y hay {N} asientos iguales en FENRINO: no se adivina, queda como está",
                                it.Outbox.Id, it.Key, candidates.Count);
                            continue;
                        }
                        if (candidates.Count == 1)
                            moved = candidates[0].ToList();
                    }

                    // The entry is repaired only when a destination voucher was found and its
                    // number parses as an integer.
                    if (moved != null && moved.Count > 0 && int.TryParse(moved[0].Vou.Trim(), out var newVou))
                    {
                        var newKey = IIntegrationConfigurationService.VoucherKey(moved[0].T, moved[0].Mesv, moved[0].Vou);
                        Log.Information("Cola: el asiento {Id} está ahora en el voucher {Nuevo} (antes {Viejo}): se corrige el n.º",
                            it.Outbox.Id, newKey, it.Key);
                        // The counter rises only when the number actually changes. For example,
                        // 120 moving to 135 updates ExternalVou and adds one; a different month
                        // with the same number only logs.
                        if (it.Outbox.ExternalVou != newVou)
                        {
                            it.Outbox.ExternalVou = newVou;
                            it.Outbox.UpdatedAt = DateTime.UtcNow;
                            _repairedCount++;
                        }
                        // Claiming the new voucher stops a later unmatched entry from being moved
                        // onto it.
                        claimedKeys.Add(newKey);
                        foreach (var r in moved)
                        {
                            if (r.IsFromSolvedex) claimedMtvs.Add(r.Mtv.Trim());
                        }
                        RecordBankLineMatch(db, it, moved);
                        continue;
                    }

                    // The reported amount is the debit when it is positive, otherwise the credit.
                    var amount = it.Debit > 0m ? it.Debit : it.Credit;
                    // The message depends on whether FENRINO still has lines of this account at
                    // the entry's old key.
                    var rowsAtKey = rowsByKey.GetValueOrDefault(it.Key) ?? new List<FenrinoVoucherRawRow>();
                    await MarkDeletedInFenrinoAsync(db, it.Outbox, $"{it.Origen}-{it.Outbox.ExternalVou} (mes {it.Mes})",
                        rowsAtKey.Count == 0
                            ? $"Ese n.º de voucher hoy es otro asiento en FENRINO y la línea del banco por {amount:N2} no está en ningún voucher: se borró o se anuló"
                            : $"En FENRINO ya no está la línea del banco por {amount:N2} (ni en ese voucher ni en otro): se borró, anuló o cambió",
                        only, apply, cancellationToken);
                }
            }
        }

        // These entries have no voucher number, but their note names one or more vouchers.
        // VouchersInNote splits the note into (month, origin, voucher) triples, and notes that
        // yield none are dropped.
        var noted = (await db.IntegrationOutboxes
                .Where(o => o.Status == IntegrationOutboxStatus.ExportedSuccessfully
                    && o.ExternalVou == null
                    && o.ErrorMessage != null
                    && o.ErrorMessage.Contains("(voucher "))
                .ToListAsync(cancellationToken))
            .Select(o => (Outbox: o, Vouchers: VouchersInNote(o.ErrorMessage)))
            .Where(x => x.Vouchers.Count > 0)
            .ToList();

        if (noted.Count > 0)
        {
            progress?.Report($"Revisando {noted.Count:N0} asiento(s) que estaban «ya en FENRINO»…");
            var existingByOrigin = new Dictionary<string, IReadOnlySet<string>?>(StringComparer.OrdinalIgnoreCase);
            // Vouchers from all notes are grouped by origin, case-insensitively, so each origin is
            // fetched once with its distinct voucher numbers.
            foreach (var group in noted.SelectMany(x => x.Vouchers).GroupBy(v => v.Item2, StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    existingByOrigin[group.Key] = await _integrationConfigurationService.FetchExistingFenrinoVoucherKeysAsync(
                        group.Key, group.Select(v => v.Item3).Distinct().ToList(), cancellationToken);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "No se pudieron verificar en FENRINO los vouchers detectados del origen {Origen} — se omiten esta vez", group.Key);
                    // A null entry marks a failed read, so the check below skips every entry that
                    // depends on this origin.
                    existingByOrigin[group.Key] = null;
                    queryFailed = true;
                    firstError ??= "vouchers del origen " + group.Key + ": " + ex.Message;
                }
            }

            foreach (var (outbox, vouchers) in noted)
            {
                // An entry is left alone if any of its vouchers has an unread origin or still
                // exists. Only when every listed voucher is gone is it marked deleted.
                if (vouchers.Any(v => !existingByOrigin.TryGetValue(v.Item2, out var existing)
                    || existing is null
                    || existing.Contains(IIntegrationConfigurationService.VoucherKey(v.Item2, v.Item1, v.Item3))))
                    continue;

                await MarkDeletedInFenrinoAsync(db, outbox,
                    string.Join(", ", vouchers.Select(v => $"{v.Item1}-{v.Item2}-{v.Item3}")),
                    "El voucher con que se dio por asentado ya no está en FENRINO", only, apply, cancellationToken);
            }
        }

        // Changes are written only when a counter is above zero, and this happens before any
        // revert runs.
        if (_revertedCount > 0 || _repairedCount > 0)
            await db.SaveChangesAsync(cancellationToken);

        var progressed = 0;
        foreach (var outboxId in _deletedOutboxIds)
        {
            progress?.Report($"Revirtiendo {++progressed:N0} de {_deletedOutboxIds.Count:N0}…");
            try
            {
                // Reverts run one id at a time; a failure or a skipped revert is logged and the
                // loop continues with the next id.
                var reverted = await RevertAsync(outboxId, true, true, cancellationToken);
                if (reverted.Reverted)
                {
                    // Only the first found record with this outbox id is flagged as reverted.
                    var own = _found.FirstOrDefault(m => m.OutboxId == outboxId);
                    if (own is not null) own.Reverted = true;
                }
                if (!reverted.Reverted)
                    Log.Warning("Cola: el asiento {OutboxId} se borró en FENRINO pero no se pudo revertir: {Reason}", outboxId, reverted.SkippedReason);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Cola: el asiento {OutboxId} se borró en FENRINO pero no se pudo dejar el movimiento por vincular", outboxId);
            }
        }

        if (_revertedCount > 0)
        {
            Log.Information("Cola: {Count} asiento(s) borrados en FENRINO; sus movimientos quedaron por vincular", _revertedCount);
            // Listeners are notified once after all reverts, and only when the counter is above
            // zero.
            _changeNotifier.NotifyChanged(null);
        }

        // The warning is the first failure's text, a generic text if a read failed without one, or
        // null when every FENRINO read succeeded.
        var warning = firstError ?? (queryFailed ? "error al leer" : null);
        return (_found, warning);
    }
}
