using System.Text.Json;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Accounting;
using Solvedex.Application.Banking;
using Solvedex.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.CompanyDb;

// Comprueba si un movimiento que iba a la cola hacia FENRINO ya está asentado allí.
//
// Cuando ya está, la fila no se envía y queda una anotación que dice qué línea había y por qué.
internal static class FenrinoAlreadyPosted
{
    // Traer las líneas de FENRINO pesa algo más que una consulta, y la cola, el modal y los
    // nombres de cuenta tocan seguido la misma cuenta bancaria. Se guardan un instante.
    private static readonly TimeSpan LinesTtl = TimeSpan.FromSeconds(45);

    /// <summary>Días antes y después del movimiento en que se busca su línea de FENRINO en la revisión.</summary>
    internal const int DateWindowDays = 10;
    private static readonly object Gate = new();
    private static readonly Dictionary<Guid, (DateTime Loaded, IReadOnlyList<FenrinoVoucherRawRow> Lines)>
        LinesCache = [];

    internal static async Task<IReadOnlyList<FenrinoVoucherRawRow>> BankLinesAsync(
        IIntegrationConfigurationService integration, Guid bankAccountId, string code,
        CancellationToken cancellationToken, bool fresh = false)
    {
        // When fresh is true the cache is skipped but still refreshed with the new lines.
        if (!fresh)
        {
            lock (Gate)
            {
                // An entry older than 45 seconds is ignored and reloaded rather than removed.
                if (LinesCache.TryGetValue(bankAccountId, out var hit)
                    && DateTime.UtcNow - hit.Loaded < LinesTtl)
                    return hit.Lines;
            }
        }

        var rows = await integration.FetchFenrinoBankLinesAsync(code, cancellationToken: cancellationToken);
        // If two loads run at once, whichever finishes last replaces the cache entry. The fetch
        // runs outside the lock so the lock is not held during I/O.
        lock (Gate) LinesCache[bankAccountId] = (DateTime.UtcNow, rows);
        return rows;
    }

    // La línea de FENRINO que ya cubre un movimiento: el voucher completo y, si se puede leer,
    // sus partes (mes, tipo y número).
    internal sealed record Hit(FenrinoMatch Match, string Voucher, string? Mesv, string? T, int? Vou);

    // Movimientos iguales (misma fecha e importe) con líneas en FENRINO que calzan, sin saber
    // cuál de ellos ya está. Enviar encima duplicaría.
    internal sealed record Doubt(string Message, int InSolvedex, int InFenrino);

    internal sealed class Result
    {
        public Dictionary<Guid, Hit> Hits { get; } = [];
        public HashSet<Guid> Exact { get; } = [];
        public Dictionary<Guid, Doubt> Ambiguous { get; } = [];

        // Movimientos cuya cuenta bancaria no tiene cuenta contable de FENRINO, así que no se
        // pueden comparar (clave: el movimiento; valor: la cuenta bancaria).
        public Dictionary<Guid, Guid> MissingAccount { get; } = [];
    }

    // Busca, por cuenta bancaria, qué candidatos ya tienen su línea en FENRINO.
    public static async Task<Result> FindAsync(
        CompanyDbContext db, IIntegrationConfigurationService integration,
        IReadOnlyCollection<BankTransaction> candidates, CancellationToken cancellationToken)
    {
        var result = new Result();
        // An empty candidate list returns an empty result with no queries.
        if (candidates.Count == 0) return result;
        var candidateIds = candidates.Select(c => c.Id).ToHashSet();

        foreach (var byAccount in candidates.GroupBy(c => c.BankAccountId))
        {
            // Sin cuenta de FENRINO no hay con quién comparar: el movimiento se enumera para
            // corregirla.
            var account = await db.BankAccounts.AsNoTracking()
                .FirstOrDefaultAsync(a => a.Id == byAccount.Key, cancellationToken);
            var code = account?.ChartAccountCode?.Trim();
            // A blank or whitespace-only code counts as missing.
            if (string.IsNullOrEmpty(code))
            {
                foreach (var c in byAccount) result.MissingAccount[c.Id] = byAccount.Key;
                continue;
            }

            // The window reaches 10 days before the earliest movement and up to 11 days after the
            // latest, with an exclusive upper bound. For movements from 3 Mar to 5 Mar it is 21
            // Feb up to but not including 16 Mar, so it covers through 15 Mar.
            var from = byAccount.Min(t => t.TransactionDate).Date.AddDays(-DateWindowDays);
            var to = byAccount.Max(t => t.TransactionDate).Date.AddDays(DateWindowDays + 1);
            var all = await BankLinesAsync(integration, byAccount.Key, code, cancellationToken);
            // Lines without a date are always kept, because there is no date to rule them out.
            var around = all.Where(r => r.Fecha is null
                                        || (r.Fecha.Value.Date >= from && r.Fecha.Value.Date < to))
                .ToList();
            // With no lines in the window, the movements of this account get neither a hit nor a
            // doubt, so they stay free to be sent.
            if (around.Count == 0) continue;

            // Los movimientos de la cuenta en el rango, más los candidatos que la consulta no trajo.
            var accountId = byAccount.Key;
            var acct = db.BankTransactions.AsNoTracking();
            var withinRange = acct.Where(t => t.BankAccountId == accountId && t.TransactionDate >= from
                                              && t.TransactionDate < to);
            var bankMovements = await withinRange
                .Select(t => new { t.Id, t.TransactionDate, t.Credit, t.Debit, t.Reference, t.Status })
                .ToListAsync(cancellationToken);
            var movementsInWindow = bankMovements
                .Select(t => new Mov(t.Id, t.TransactionDate, t.Credit, t.Debit, t.Reference, t.Status))
                .ToList();
            // A candidate the database query did not return, for example one not yet saved, is
            // still added so it takes part in matching.
            foreach (var extra in byAccount.Where(c => movementsInWindow.All(a => a.Id != c.Id)))
                movementsInWindow.Add(new Mov(extra.Id, extra.TransactionDate, extra.Credit, extra.Debit,
                    extra.Reference, extra.Status));

            // Los movimientos ya enviados a la cola llevan su Mtv; las líneas del programa en
            // FENRINO con ese Mtv son el enlace exacto.
            var recorded = await RecordedMtvsAsync(db, movementsInWindow.Select(a => a.Id), cancellationToken);
            var byMtv = around.Where(r => r.IsFromSolvedex)
                .GroupBy(r => r.Mtv.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

            // Reference equality keeps FENRINO lines with identical values apart, so two equal
            // lines count as two and consuming one leaves the other free for another movement.
            var consumed = new HashSet<FenrinoVoucherRawRow>(ReferenceEqualityComparer.Instance);
            var exactIds = new HashSet<Guid>();
            foreach (var t in movementsInWindow)
            {
                if (!recorded.TryGetValue(t.Id, out var mtvs)) continue;

                var rows = new List<FenrinoVoucherRawRow>();
                foreach (var mtv in mtvs)
                    if (byMtv.TryGetValue(mtv, out var found)) rows.AddRange(found);
                if (rows.Count == 0) continue;

                consumed.UnionWith(rows);
                exactIds.Add(t.Id);
                // Movements that are not candidates still consume their linked lines. Those lines
                // then cannot be matched to a candidate by amount and date.
                if (!candidateIds.Contains(t.Id)) continue;

                var isIncome = t.Credit > 0;
                var importeNorm = rows.Sum(r => isIncome ? r.Debe : r.Haber);
                // Trimming '-' tidies the text when Mesv or T is empty; a missing Vou still leaves
                // a trailing dash, so only a fully empty line gives an empty voucher text.
                var vouchers = rows.Select(r => $"{r.Mesv}-{r.T}-{r.Vou}".Trim('-')).Distinct().ToList();
                result.Hits[t.Id] = NewHit(new FenrinoMatch(FenrinoMatchKind.FenrinoReceipt,
                    importeNorm, vouchers, true, "", true));
                result.Exact.Add(t.Id);
            }

            var unlinked = around.Where(r => !consumed.Contains(r)).ToList();

            // El resto se casa con las líneas sin enlazar; sólo es seguro si casó por número de
            // operación.
            var exactMovs = movementsInWindow.Where(t => t.Status == BankTransactionStatus.Credited
                                               && !exactIds.Contains(t.Id)).ToList();
            var pool = movementsInWindow.Where(t => t.Status != BankTransactionStatus.Credited
                                          && !exactIds.Contains(t.Id)).ToList();
            var matches = BankFenrinoMatcher.Match(
                exactMovs.Concat(pool).Select(Dto).ToList(), unlinked);
            // Only a match by operation number is certain enough to mark a movement definite
            // without comparing counts.
            var definite = pool.Where(t => matches.TryGetValue(t.Id, out var m)
                                           && m.Kind == FenrinoMatchKind.FenrinoReceipt && m.ByOperationNumber)
                .Select(t => t.Id).ToHashSet();
            foreach (var id in definite.Where(candidateIds.Contains))
                result.Hits[id] = NewHit(matches[id]);

            // Mismo importe y misma fecha: si FENRINO tiene al menos tantas líneas que calzan como
            // movimientos hay, todos están; si tiene menos, no se sabe cuáles y quedan en duda
            // hasta que se diga cuál ya está.
            foreach (var g in pool.Where(t => !definite.Contains(t.Id))
                .GroupBy(t => new { Fecha = t.TransactionDate.Date, t.Credit, t.Debit }))
            {
                // Groups made only of non-candidates do not matter to this run.
                if (!g.Any(t => candidateIds.Contains(t.Id))) continue;

                var inSolvedex = g.Count();
                var others = g.Where(t => !definite.Contains(t.Id))
                    .Where(t => matches.TryGetValue(t.Id, out var m)
                                && m.Kind == FenrinoMatchKind.FenrinoReceipt)
                    .ToList();
                if (others.Count == 0) continue;
                // If there are 3 equal movements and FENRINO has 3 or more matching lines, all are
                // taken as posted. With only 2, nobody knows which one is missing, so the whole
                // group is held for review.
                if (others.Count >= inSolvedex)
                {
                    foreach (var t in others.Where(t => candidateIds.Contains(t.Id)))
                        result.Hits[t.Id] = NewHit(matches[t.Id]);
                    continue;
                }

                var shown = g.Key.Credit > 0 ? g.Key.Credit : g.Key.Debit;
                var doubt = new Doubt($"Por revisar: hay {inSolvedex} movimientos iguales del " +
                                      $"{g.Key.Fecha:dd/MM/yyyy} por {shown:N2} " +
                                      $"y en FENRINO {others.Count} línea(s) que calzan. No se envía " +
                                      "hasta que indiques cuál ya está (botón «Revisar»).",
                    inSolvedex, others.Count);
                foreach (var t in g.Where(t => !definite.Contains(t.Id) && candidateIds.Contains(t.Id)))
                    result.Ambiguous[t.Id] = doubt;
            }
        }

        return result;
    }

    private static Hit NewHit(FenrinoMatch m)
    {
        // Only the first voucher is split into parts. "05-21-123" gives Mesv "05", T "21" and Vou
        // 123; any other shape leaves all three null.
        var first = (m.Vouchers.FirstOrDefault() ?? string.Empty).Split('-');
        string? mesv = null, t = null;
        int? vou = null;
        if (first.Length == 3)
        {
            mesv = first[0].Trim();
            t = first[1].Trim();
            if (int.TryParse(first[2].Trim(), out var n)) vou = n;
        }

        // Voucher keeps every voucher joined with ", ", even when the parts come only from the
        // first.
        return new Hit(m, string.Join(", ", m.Vouchers), mesv, t, vou);
    }

    internal static Hit HitFromVoucher(string voucher) =>
        NewHit(new FenrinoMatch(FenrinoMatchKind.FenrinoReceipt, 0m, new[] { voucher.Trim() }, false, "", true));

    internal static string MissingAccountMessage(string accountName) =>
        "Falta la cuenta contable: la cuenta bancaria " + accountName +
        " no tiene su cuenta contable de FENRINO y no se puede comprobar si el movimiento ya está asentado. " +
        "No se envía: usa «Revisar» para asignarla.";

    // El voucher es del mismo origen y mes si su T coincide con el origen y su Mesv con el mes
    // del movimiento, sin contar ceros a la izquierda.
    public static bool SameOriginAndMonth(Hit hit, string origin, DateTime transactionDate)
    {
        static string NoZeros(string s) => s.Trim().TrimStart('0');

        // Without all three parts there is no way to compare, so the result is false.
        if (hit.Vou is null || hit.T is null || hit.Mesv is null) return false;
        // Leading zeros are ignored on both sides, so "05" equals "5" and an origin of "021"
        // equals T "21".
        return string.Equals(NoZeros(hit.T), NoZeros(origin ?? string.Empty), StringComparison.OrdinalIgnoreCase)
               && NoZeros(hit.Mesv) == NoZeros(transactionDate.ToString("MM"));
    }

    // Ya está en FENRINO: la fila de la cola queda como procesada sin enviarse y el movimiento
    // como acreditado. El voucher se guarda sólo cuando es del mismo origen y mes.
    public static void MarkAsProcessed(IntegrationOutbox outbox, BankTransaction? transaction,
        Hit hit, string? origin)
    {
        // Without a transaction the month check falls back to today's date.
        var movDate = transaction?.TransactionDate ?? DateTime.Today;
        outbox.Status = IntegrationOutboxStatus.Processed;
        // A null origin is handled inside SameOriginAndMonth, which treats it as an empty string.
        outbox.ExternalVou = SameOriginAndMonth(hit, origin!, movDate) ? hit.Vou : null;
        // An earlier send time is kept; it is set only if none was recorded.
        outbox.SentAt ??= DateTime.UtcNow;
        outbox.ProcessedAt = DateTime.UtcNow;
        var how = hit.Match.ByOperationNumber ? "por el n.º de operación" : "por importe y fecha";
        var note = $"Ya estaba en FENRINO (voucher {hit.Voucher}, {how}): no se envió " +
                   "para no duplicar el asiento. Si no es ese, pulsa «No está en FENRINO».";
        // The note is cut to 500 characters, the same limit SetReview uses.
        outbox.ErrorMessage = note.Length > 500 ? note[..500] : note;
        outbox.UpdatedAt = DateTime.UtcNow;
        // The status is only written when it actually changes, so already credited movements get
        // no new UpdatedAt.
        if (transaction is not null && transaction.Status != BankTransactionStatus.Credited)
        {
            transaction.Status = BankTransactionStatus.Credited;
            transaction.UpdatedAt = DateTime.UtcNow;
        }
    }

    // El motivo de la duda se repite en cada corrida; tocar la fila sólo cuando cambia evita
    // escrituras inútiles. Devuelve si de verdad cambió.
    public static bool SetReview(IntegrationOutbox outbox, string message)
    {
        var clipped = message.Length > 500 ? message[..500] : message;
        // The comparison uses the clipped text. Otherwise a long message would never equal the
        // stored value and would be rewritten on every run.
        if (outbox.ErrorMessage == clipped) return false;
        outbox.ErrorMessage = clipped;
        outbox.UpdatedAt = DateTime.UtcNow;
        return true;
    }

    // Los Mtv que llevan en su JSON las filas de la cola no canceladas de cada movimiento; se
    // consulta por bloques de cien movimientos.
    internal static async Task<Dictionary<Guid, HashSet<string>>> RecordedMtvsAsync(
        CompanyDbContext db, IEnumerable<Guid> transactionIds, CancellationToken cancellationToken)
    {
        var byTransaction = new Dictionary<Guid, HashSet<string>>();
        // Distinct avoids asking twice for the same movement. Chunks of 100 keep each Contains
        // list in the query bounded.
        foreach (var page in transactionIds.Distinct().Chunk(100))
        {
            var ids = page.ToList();
            var lines = await db.IntegrationOutboxes.AsNoTracking()
                .Where(o => ids.Contains(o.BankTransactionId) && o.Status != IntegrationOutboxStatus.Cancelled)
                .Select(o => new { o.BankTransactionId, o.LinesJson })
                .ToListAsync(cancellationToken);
            foreach (var line in lines)
            {
                // Rows whose text lacks the compact "Mtv":" form are skipped without parsing, and
                // so are rows that fail to parse. Only rows that pass both checks add Mtvs.
                if (string.IsNullOrEmpty(line.LinesJson) || !line.LinesJson.Contains("\"Mtv\":\"", StringComparison.Ordinal))
                    continue;
                List<IntegrationOutboxLine>? rows;
                try { rows = JsonSerializer.Deserialize<List<IntegrationOutboxLine>>(line.LinesJson); }
                catch (JsonException) { continue; }
                if (rows is null) continue;
                foreach (var row in rows)
                {
                    var mtv = row.Mtv?.Trim();
                    if (string.IsNullOrEmpty(mtv)) continue;
                    // Sets compare without case, matching the byMtv lookup built in FindAsync.
                    if (!byTransaction.TryGetValue(line.BankTransactionId, out var set)) byTransaction[line.BankTransactionId] = set = new(StringComparer.OrdinalIgnoreCase);
                    set.Add(mtv);
                }
            }
        }
        return byTransaction;
    }

    // Las cinco cuentas de FENRINO cuyas líneas casan con más movimientos recientes de la cuenta
    // bancaria, con su nombre del plan de cuentas.
    public static async Task<IReadOnlyList<OutboxAccountSuggestion>> SuggestAccountsAsync(
        CompanyDbContext db, IIntegrationConfigurationService integration, Guid bankAccountId,
        CancellationToken cancellationToken)
    {
        // Only the 300 most recent movements of the account are used.
        var movements = (await db.BankTransactions.AsNoTracking()
                .Where(t => t.BankAccountId == bankAccountId)
                .OrderByDescending(t => t.TransactionDate).Take(300)
                .Select(t => new { t.Id, t.TransactionDate, t.Credit, t.Debit, t.Reference, t.Status })
                .ToListAsync(cancellationToken))
            .Select(t => new Mov(t.Id, t.TransactionDate, t.Credit, t.Debit, t.Reference, t.Status))
            .Select(Dto)
            .ToList();
        if (movements.Count == 0) return [];

        var from = movements.Min(m => m.TransactionDate).Date.AddDays(-DateWindowDays);
        var to = movements.Max(m => m.TransactionDate).Date.AddDays(DateWindowDays + 1);
        // A null code asks for lines of every account in the window, so each account can be scored
        // on its own.
        var raws = await integration.FetchFenrinoBankLinesAsync(null, from, to, cancellationToken);

        var top = raws.Where(row => !string.IsNullOrWhiteSpace(row.Cuenta))
            .GroupBy(row => row.Cuenta.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => (Code: g.Key, Hits: BankFenrinoMatcher.Match(movements, g.ToList()).Values
                .Count(m => m.Kind == FenrinoMatchKind.FenrinoReceipt)))
            .Where(x => x.Hits > 0)
            .OrderByDescending(x => x.Hits)
            .Take(5)
            .ToList();
        if (top.Count == 0) return [];

        var codes = top.Select(s => s.Code).ToList();
        var accounts = await db.ChartOfAccounts.AsNoTracking()
            .Where(c => codes.Contains(c.Code))
            .Select(c => new { c.Code, c.Name })
            .ToListAsync(cancellationToken);
        // Codes are grouped without case so a duplicate in the chart of accounts does not break
        // the dictionary; the first name wins.
        var names = accounts
            .GroupBy(c => c.Code, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Name, StringComparer.OrdinalIgnoreCase);
        // A code missing from the chart of accounts is still suggested, with a null name.
        return top.Select(s => new OutboxAccountSuggestion(s.Code,
                names.GetValueOrDefault(s.Code), s.Hits, movements.Count))
            .ToList();
    }

    private sealed record Mov(Guid Id, DateTime TransactionDate, decimal Credit, decimal Debit,
        string? Reference, BankTransactionStatus Status);

    private static BankTransactionDto Dto(Mov t) => new()
    {
        Id = t.Id,
        TransactionDate = t.TransactionDate,
        Credit = t.Credit,
        Debit = t.Debit,
        Reference = t.Reference,
        Status = t.Status
    };
}
