using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Sunat;
using Solvedex.Application.Integrations;
using Solvedex.Domain.Interfaces;
using Serilog;

namespace Solvedex.Persistence.Sunat;

public partial class SunatSireService : ISunatSireService
{
    // ---- registro directo contra la base Fenrino -------------------------

    /// <summary>Registro del libro en Fenrino, un documento por
    /// (MESV, T, Vou, Doc, número, RUC).</summary>
    private async Task<IReadOnlyList<FenrinoRegisterDoc>?> ReadYearRegisterAsync(
        SireBook book, CancellationToken cancellationToken)
    {
        var connection = await _integrationService.OpenFenrinoConnectionAsync(cancellationToken);
        // A null result means no Fenrino connection could be opened, which is different from an
        // empty register.
        if (connection is null) return null;
        try
        {
            var lines = new List<VouLine>();
            await using (var command = connection.CreateCommand(
                             $"SELECT * FROM mdh_vou WHERE RTRIM(TL) = {connection.Param(0)}",
                             book.FenrinoTl()))
            await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
            {
                var o = new VouOrdinals(reader);
                while (await reader.ReadAsync(cancellationToken))
                    lines.Add(o.Read(reader));
            }

            // Las líneas sin número no son comprobantes y se ignoran.
            return lines
                .Where(l => l.Numero.Length > 0)
                .GroupBy(l => (l.Mesv, l.T, l.Vou, l.Doc, l.Numero, l.Rut))
                .Select(g =>
                {
                    // The line with the largest |IGV| + |net amount| stands for the document, so
                    // tax or rounding lines in the same group do not supply its date, currency or
                    // amounts. For example, lines with (IGV 18, net 100) and (0, 0.50) pick the
                    // first.
                    var main = g.OrderByDescending(l => Math.Abs(l.Igv) + Math.Abs(l.NetoSum)).First();
                    var (serie, number) = SplitNumero(main);
                    return new FenrinoRegisterDoc
                    {
                        Mesv = main.Mesv,
                        Origen = main.T,
                        Voucher = main.Vou,
                        TipoDoc = main.Doc,
                        NumeroRaw = main.Numero,
                        Serie = serie,
                        Numero = number,
                        Rut = main.Rut,
                        FechaDoc = main.FechaDoc,
                        Igv = main.Igv,
                        Total = Math.Abs(main.NetoSum) + Math.Abs(main.Igv),
                        TotalFromAccountLine = false,
                        Moneda = main.Moneda,
                        Glosa = main.Glosa.Length > 0 ? main.Glosa
                            : g.Select(l => l.Glosa).FirstOrDefault(t => t.Length > 0) ?? string.Empty,
                        BaseGravada = SireComparer.DetectBase(main.Igv, main.Netos),
                        TipoCambio = main.Tc,
                    };
                })
                .ToList();
        }
        finally
        {
            // The connection is disposed in finally so it is released even when the query or the
            // grouping throws.
            await connection.DisposeAsync();
        }
    }

    /// <summary>Cuenta principal del asiento de un documento, con su centro de costo, su
    /// presupuesto y cuántas cuentas distintas compiten.</summary>
    private static (string account, string costCenter, string budget, int distinctAccounts) MainAccountOf(
        SireBook book, VouLine main, IReadOnlyList<VouLine> voucherLines)
    {
        var counter = book == SireBook.Rvie
            ? new[] { "12", "13" }   // cuentas por cobrar 12*/13*
            : new[] { "42", "43", "46" };
        var preferred = book == SireBook.Rvie ? "7" : "6";

        // Primero las líneas del propio documento; si no hay candidatas, todo el voucher.
        var fromDocFirst = voucherLines
            .Where(l => l.Numero == main.Numero && l.Doc == main.Doc).ToList();

        // The document's own lines are tried first, and the whole voucher only when they give no
        // candidate, so another document in the same voucher cannot supply the account when this
        // one has its own.
        foreach (var pool in new[] { fromDocFirst, voucherLines })
        {
            // Lado de la cuenta principal: el opuesto al de la cuenta por cobrar o por
            // pagar; si esa no se movió, según el libro.
            var counterDebit = pool.Where(l => l.Cuenta.Length >= 2 && counter.Contains(l.Cuenta[..2])).Sum(l => l.Haber - l.Debe);
            // A positive Haber minus Debe on the 12/13 (or 42/43/46) accounts puts the main
            // account on the debit side. When those accounts net to zero, purchases default to
            // debit and sales to credit.
            var lado = counterDebit != 0 ? counterDebit > 0 : book != SireBook.Rvie;

            // Only lines moving on the chosen side are candidates. Receivable and payable accounts
            // are excluded by their first two characters, then ordered by MainPrecedence, and the
            // largest movement breaks ties.
            var cands = pool.Where(
                    l => l.Cuenta.Length >= preferred.Length
                         && !(l.Cuenta.Length >= 2 && counter.Contains(l.Cuenta[..2]))
                         && (lado ? l.Debe - l.Haber > 0 : l.Haber - l.Debe > 0))
                .OrderBy(l => MainPrecedence(l.Cuenta)).ThenByDescending(l => Math.Abs(l.Debe - l.Haber))
                .ToList();
            if (cands.Count == 0) continue;

            var best = cands[0];
            // Cost center and budget come from the best line, or else from the first candidate
            // that has one, so they may belong to a different line than the account.
            var cc = best.Cc.Length > 0 ? best.Cc : cands.Select(l => l.Cc).FirstOrDefault(c => c.Length > 0) ?? string.Empty;
            var pres = best.Pre.Length > 0 ? best.Pre : cands.Select(l => l.Pre).FirstOrDefault(p => p.Length > 0) ?? string.Empty;
            var distinct = cands.Where(l => l.Cuenta.Length >= preferred.Length).Select(l => l.Cuenta)
                .Distinct(StringComparer.Ordinal).Count();
            return (best.Cuenta, cc, pres, distinct);
        }

        // All empty with zero means no account was found. Callers check the empty account and skip
        // the row.
        return (string.Empty, string.Empty, string.Empty, 0);
    }

    /// <summary>
    /// Para los comprobantes que solo están en Fenrino y no traen cuenta, busca la cuenta
    /// en su voucher original (MES-T-VOU) de otro mes.
    /// Solo lectura: un error se registra y no corta la comparación.
    /// </summary>
    private async Task FillOtherMonthAccountsAsync(
        SireBook book, IReadOnlyList<SireComparisonRow> rows, CancellationToken cancellationToken)
    {
        // VoucherFenrino may list several originals separated by commas, each as MES-T-VOU.
        // Split('-', 3) keeps any further dashes inside the voucher part, and entries without
        // three parts are dropped.
        var pending = rows
            .Where(r => r.Status == SireMatchStatus.OnlyInFenrino
                        && r.CuentaFenrino.Length == 0 && r.VoucherFenrino.Length > 0)
            .Select(r => (Row: r,
                Originals: r.VoucherFenrino.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                    .Select(v => v.Split('-', 3))
                    .Where(p => p.Length == 3)
                    .Select(p => (Mes: p[0], Origen: p[1], Vou: p[2]))
                    .ToList()))
            .Where(x => x.Originals.Count > 0)
            .ToList();
        if (pending.Count == 0) return;

        // Everything is read-only, so any failure is logged and the rows simply keep an empty
        // account.
        try
        {
            var connection = await _integrationService.OpenFenrinoConnectionAsync(cancellationToken);
            if (connection is null) return;
            try
            {
                var tl = book.FenrinoTl();
                var byMonthOrigin = new Dictionary<(string, string), List<VouLine>>();
                // One query is run per distinct (month, origin) pair rather than per voucher, so
                // rows that share a month and origin reuse the same lines.
                foreach (var key in pending.SelectMany(x => x.Originals).Select(v => (v.Mes, v.Origen)).Distinct())
                {
                    var lines = new List<VouLine>();
                    await using var command = connection.CreateCommand(
                        $"SELECT * FROM mdh_vou WHERE MESV = {connection.Param(0)} AND T = {connection.Param(1)}",
                        key.Mes, key.Origen);
                    await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                    var o = new VouOrdinals(reader);
                    while (await reader.ReadAsync(cancellationToken))
                        lines.Add(o.Read(reader));
                    byMonthOrigin[key] = lines;
                }

                foreach (var (row, originals) in pending)
                {
                    foreach (var (mes, origen, vou) in originals)
                    {
                        // A (month, origin) pair with no stored lines means nothing was read for
                        // it, and that original is skipped.
                        if (!byMonthOrigin.TryGetValue((mes, origen), out var monthLines)) continue;
                        var voucherLines = monthLines
                            .Where(l => string.Equals(l.Vou, vou, StringComparison.OrdinalIgnoreCase)).ToList();
                        // El documento buscado, por su número; a falta de eso, el de mayor movimiento.
                        var docLines = voucherLines.Where(l => string.Equals(l.Tl, tl, StringComparison.OrdinalIgnoreCase)
                            && l.Numero.Length > 0).ToList();
                        // If no line matches by serie and number, the line with the largest
                        // movement is used instead.
                        var main = docLines.FirstOrDefault(l =>
                        {
                            var (s, n) = SplitNumero(l);
                            // Leading zeros are ignored when comparing the number, so "000123"
                            // matches "123".
                            return string.Equals(s, row.Serie, StringComparison.OrdinalIgnoreCase)
                                   && string.Equals(n.TrimStart('0'), row.Numero.TrimStart('0'),
                                       StringComparison.OrdinalIgnoreCase);
                        }) ?? docLines.OrderByDescending(l => Math.Abs(l.Igv) + Math.Abs(l.NetoSum)).FirstOrDefault();
                        if (main is null) continue;

                        var acc = MainAccountOf(book, main, voucherLines);
                        if (acc.account.Length == 0) continue;
                        row.CuentaFenrino = acc.account;
                        row.CentroCostoFenrino = acc.costCenter;
                        row.PresupuestoFenrino = acc.budget;
                        row.CuentasFenrinoDistintas = acc.distinctAccounts;
                        // The first original that yields an account wins, and any remaining
                        // originals for that row are not read.
                        break;
                    }
                }
            }
            finally
            {
                await connection.DisposeAsync();
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "SIRE: no se pudo leer la cuenta de los comprobantes registrados en otro mes");
        }
    }

    private static (string serie, string number) SplitNumero(VouLine line)
    {
        var (s, n) = SireComparer.SplitFenrinoNumero(line.Numero);
        // When the number text carries no serie, the separate serie column is used, uppercased so
        // it compares the same way as the parsed one.
        if (s.Length == 0 && line.Serie.Length > 0) s = line.Serie.ToUpperInvariant();
        return (s, n);
    }

    private static string Str(System.Data.Common.DbDataReader reader, int ordinal)
    {
        // A negative ordinal or a database NULL yields an empty string, so callers never handle
        // null text.
        if (ordinal < 0 || reader.IsDBNull(ordinal)) return string.Empty;
        return Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
    }

    private static decimal Dec(System.Data.Common.DbDataReader reader, int ordinal)
    {
        if (ordinal < 0 || reader.IsDBNull(ordinal)) return decimal.Zero;
        var raw = reader.GetValue(ordinal);
        try
        {
            // Text amounts go through the proposal parser and other types through an invariant
            // conversion. Any format, cast or overflow error counts as zero instead of aborting
            // the read.
            return raw is string s ? SireProposalParser.ParseAmount(s) : Convert.ToDecimal(raw, CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            return decimal.Zero;
        }
    }

    private static DateTime? Date(System.Data.Common.DbDataReader reader, int ordinal)
    {
        if (ordinal < 0 || reader.IsDBNull(ordinal)) return null;
        var raw = reader.GetValue(ordinal);
        // Only the date part is kept, so times stored in the column do not affect comparisons.
        return raw is DateTime dt
            ? dt.Date
            : SireProposalParser.ParseDate(Convert.ToString(raw, CultureInfo.InvariantCulture) ?? string.Empty);
    }

    // ---- iniciar sesión en SOL ------------------------------------------

    /// <summary>RUC, usuario y clave SOL guardados, para prellenar la ventana de inicio
    /// de sesión.</summary>
    public async Task<(string Ruc, string SolUser, string SolPassword)> GetSolLoginPrefillAsync(
        CancellationToken cancellationToken = default)
    {
        var creds = await LoadCredentialsAsync(cancellationToken);
        return (creds.Ruc, creds.SolUser, creds.SolPassword);
    }

    /// <summary>
    /// A two-minute margin makes the caller ask for a new login before the token can expire in the
    /// middle of a download. The one-minute margin in PortalTokenOrThrow leaves room for work
    /// already started.
    /// </summary>
    public bool HasPortalCpeToken()
        => PortalTokens.TryGetValue(_companyContext.CompanyId, out var cached)
           && cached.ExpiresAtUtc > DateTime.UtcNow.AddMinutes(2);

    public async Task<SunatOperationResult> SetPortalCpeTokenAsync(string token, CancellationToken cancellationToken = default)
    {
        // El token tiene que ser para consultacpe.
        if (!TokenAudience(token).Contains("consultacpe", StringComparison.OrdinalIgnoreCase))
            return SunatOperationResult.Fail("La sesión SOL no trae acceso a la consulta de comprobantes. Vuelve a abrir la ventana SOL.");

        var sub = TokenClaim(token, "sub") ?? string.Empty;
        var expectedRuc = (await GetCredentialsAsync(cancellationToken)).Ruc;
        // A different RUC only produces a warning and is still accepted. It is flagged only when
        // the configured RUC has 11 digits and the token's sub does not start with it.
        var mismatch = expectedRuc.Length == 11 && sub.Length > 0 && !sub.StartsWith(expectedRuc, StringComparison.Ordinal)
            ? $" Ojo: la sesión SOL es del RUC {sub} y en Integraciones está el RUC {expectedRuc}; SUNAT solo entregará los comprobantes que ese RUC pueda ver."
            : string.Empty;
        if (mismatch.Length > 0) Log.Warning("SIRE: sesión SOL del RUC {Sesion} distinta al RUC configurado {Config}", sub, expectedRuc);

        // Vence cuando dice el token; si no lo dice, en 50 minutos.
        var exp = TokenClaim(token, "exp");
        // exp is taken as Unix seconds. For example, 1700000000 becomes a UTC instant, and an exp
        // that is missing or not a plain digit string falls back to 50 minutes from now.
        var expiresAt = long.TryParse(exp, NumberStyles.None, CultureInfo.InvariantCulture, out var expUnix)
            ? DateTimeOffset.FromUnixTimeSeconds(expUnix).UtcDateTime
            : DateTime.UtcNow.AddMinutes(50);
        // Tokens are stored per company, so switching companies never reuses another company's
        // session.
        PortalTokens[_companyContext.CompanyId] = new CachedToken(token, expiresAt);
        return SunatOperationResult.Ok($"Sesión SOL lista hasta las {expiresAt.ToLocalTime():HH:mm}.{mismatch}");
    }

    private string PortalTokenOrThrow()
        => PortalTokens.TryGetValue(_companyContext.CompanyId, out var cached)
           && cached.ExpiresAtUtc > DateTime.UtcNow.AddMinutes(1)
            ? cached.AccessToken
            : throw new SunatException(NeedsSolLoginMessage);


    // ---- XML/CDR desde SUNAT (api-cpe.sunat.gob.pe) ---------------------

    /// <summary>
    /// Baja de SUNAT los archivos electrónicos de los comprobantes (XML, CDR y PDF)
    /// a la carpeta del período; lo que ya está en la carpeta no se vuelve a bajar.
    /// <paramref name="xml"/>, <paramref name="pdf"/> y <paramref name="cdr"/> eligen
    /// qué tipos bajar.
    /// </summary>
    public async Task<CpeDownloadResult> DownloadCpeFilesAsync(SireBook book, string perTributario,
        IReadOnlyList<SireComparisonRow> rows, bool xml, bool pdf, bool cdr,
        IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        var folder = Path.Combine(await GetPeriodFolderAsync(book, perTributario, cancellationToken), "comprobantes");
        Directory.CreateDirectory(folder);

        var kinds = new List<(string DocCode, CpeFileKind Kind)>();
        if (xml) kinds.Add(("02", CpeFileKind.Xml));
        if (cdr) kinds.Add(("03", CpeFileKind.Cdr));
        if (pdf) kinds.Add(("01", CpeFileKind.Pdf));
        // If no file type is chosen, the method returns before the folder index or any request.
        if (kinds.Count == 0) return new CpeDownloadResult { Message = "Elige al menos un tipo de archivo (XML, CDR o PDF)." };

        // Filtro de la consulta: 1 en ventas, 2 en compras.
        var filtro = book == SireBook.Rvie ? "1" : "2";

        var phase = Stopwatch.StartNew();
        // The folder is indexed once, so files already present are skipped without asking SUNAT.
        var existing = IndexCpeFolder(folder);
        _phases.Add($"revisar la carpeta ({existing.Count} ya bajados)", phase.ElapsedMilliseconds);

        // Un archivo por comprobante (Fenrino trae varias filas por línea cuando el gasto se reparte
        // entre centros de costo o subcuentas).
        var candidates = rows
            .Where(r => r.RucEmisor.Length == 11 && ElectronicTypes.Contains(r.TipoCp)
                        && r.Serie.Trim().Length == 4 && char.IsLetter(r.Serie.Trim()[0])
                        && long.TryParse(SireProposalParser.NormalizeNumero(r.Numero), NumberStyles.None, CultureInfo.InvariantCulture, out _))
            .GroupBy(r => CpeFileName.FileKey(r.RucEmisor, r.TipoCp, r.Serie, r.Numero), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();
        if (candidates.Count == 0) return new CpeDownloadResult { Message = "No hay comprobantes con RUC del emisor, tipo, serie y número para descargar." };

        // Hasta tres descargas en paralelo.
        var downloaded = 0; var skipped = 0; var notFound = 0; var failed = 0; var started = 0;

        // Cuando SUNAT corta el canal o pasa la sesión, se deja de pedir el resto (no
        // tiene sentido seguir) y no se reintenta solo: el camino ahora es el "Pedir
        // solo lo que falta" del mismo menú, minutos después.
        string? fatal = null;
        // The throttle flag is reset for each run, so a slowdown from an earlier download is not
        // reported again.
        _cpeThrottled = 0;
        var queue = new ConcurrentQueue<SireComparisonRow>(candidates);
        var total = candidates.Count;

        async Task DownloadWorkerAsync()
        {
            // Workers stop taking rows once a fatal message is set. Rows still queued are left for
            // a later "Pedir solo lo que falta".
            while (fatal == null && queue.TryDequeue(out var row))
            {
                var auth = ApiCpeHandler.Authenticator(SendAsync);
                // Los tres tipos de un comprobante salen seguidos, sin soltar su fila
                // entre medias (y sin pausa entre un tipo y el siguiente).
                foreach (var (docCode, kind) in kinds)
                {
                    // The fatal flag is checked again between file types so a block stops the
                    // current document too.
                    if (fatal != null) break;
                    // El nombre corto viejo también vale: se reconoce por el sufijo "-SERIE-NUMERO".
                    var hasShort = kind switch
                    {
                        CpeFileKind.Xml => HasCpeFileSuffixed(existing, $"{row.Serie.Trim()}-{SireProposalParser.NormalizeNumero(row.Numero)}"),
                        CpeFileKind.Pdf => HasCpeFilePrefixed(existing, $"{docCode}_{SireProposalParser.NormalizeNumero(row.Numero)}{row.Serie.Trim()}"),
                        _ => false,
                    };
                    var doc = new CpeDocument(docCode, row.RucEmisor, row.Serie, row.Numero);
                    var result = await DownloadCpeFileAsync(auth, filtro, doc, kind, folder, hasShort, cancellationToken);
                    switch (result)
                    {
                        case CpeFileResult.Downloaded: Interlocked.Increment(ref downloaded); break;
                        case CpeFileResult.AlreadyExists: Interlocked.Increment(ref skipped); break;
                        case CpeFileResult.NotFound: Interlocked.Increment(ref notFound); break;
                        default:
                            // A WAF block becomes the single fatal message, and ??= keeps
                            // whichever worker set it first. Other failures are only counted.
                            if (result == CpeFileResult.WafBlock)
                                fatal ??= "SUNAT está cortando las descargas de archivos electrónicos en este momento (api-cpe frena este canal). Espera unos minutos y pulsa `Pedir solo lo que falta`.";
                            else
                                Interlocked.Increment(ref failed);
                            break;
                    }
                }
                // Progress is counted per document and reported every 20 documents and at the last
                // one, to limit UI updates.
                var n = Interlocked.Increment(ref started);
                if (n % 20 == 0 || n == total)
                    progress?.Report($"Descargando de SUNAT ({n} de {total})… {downloaded} bajados · {skipped} ya estaban · {notFound} sin disponibilidad.");
            }
        }

        Task SendAsync(HttpRequestMessage request) => SendApiCpeAsync(request, Guid.Empty, cancellationToken);
        // At most three workers run, and never more than there are documents. With one candidate,
        // only one worker starts.
        var workers = Math.Max(1, Math.Min(CpeMaxParallel, candidates.Count));
        await Task.WhenAll(Enumerable.Range(0, workers).Select(_ => DownloadWorkerAsync()));
        if (Volatile.Read(ref _cpeThrottled) != 0)
            Log.Information("SIRE: api-cpe frenó o cortó la conexión durante la descarga; se siguió de a un comprobante");

        var parts = new List<string> { $"{downloaded} archivos descargados de SUNAT" };
        if (skipped > 0) parts.Add($"{skipped} ya estaban");
        if (notFound > 0) parts.Add($"{notFound} que SUNAT no tiene");
        if (failed > 0) parts.Add($"{failed} con error de SUNAT (vuelve a intentar: solo se piden los que faltan)");
        var message = string.Join(", ", parts) + ".";
        // A fatal message goes before the counts so the reason the download stopped is read first.
        if (fatal != null) message = fatal + " " + message;

        return new CpeDownloadResult
        {
            Succeeded = fatal == null,
            NeedsSolLogin = fatal == NeedsSolLoginMessage,
            Downloaded = downloaded,
            Skipped = skipped,
            NotFound = notFound,
            Failed = failed,
            Message = message,
            Timings = $"{candidates.Count} comprobantes, {workers} a la vez" +
                      (Volatile.Read(ref _cpeThrottled) != 0 ? " (luego de a uno: SUNAT frenó)" : string.Empty) +
                      "; " + _phases.Format(),
        };
    }
}
